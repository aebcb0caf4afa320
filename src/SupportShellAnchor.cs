/*
 * A grabbable support point that a shell carries: while loaded or flying it rides a parent
 * transform at an eye offset, once planted it detaches and tracks the collider it struck, and once
 * discarded it becomes a loose physics prop that despawns on the spent-casing timer. Follow, Plant
 * and Fall each set Flying, Planted and Discarded together, so at most one of the three is true
 * after any of them. Hands can grab it only while planted, and LateUpdate either keeps a planted
 * anchor glued to its surface or removes an expired discarded one after telling each harness that
 * uses it to retrieve.
 */
using FistVR;
using UnityEngine;

namespace quaternion.MrZippy
{
    public sealed class SupportShellAnchor : FVRInteractiveObject
    {
        public BoxCollider Volume;
        public GameObject SupportVisual;
        /// <summary>
        /// Depth of the anchor body along local Z; the flying and planted boxes and the fallen
        /// capsule are all centred at half of it, so they reach from the origin out to EyeZ.
        /// </summary>
        public float EyeZ = 0.055f;
        /// <summary>
        /// Plant puts the origin TipDistance minus PlantInset behind the contact along the facing,
        /// so with the defaults it sits 0.057 back and the tip ends 0.003 inside the surface.
        /// </summary>
        public float TipDistance = 0.060f;
        public const float PlantInset = 0.003f;
        /// <summary>
        /// Kept in the anchor's local space so the reported grab point moves with the anchor once
        /// it is planted on a moving surface.
        /// </summary>
        private Vector3 lastHandLocal;
        private Collider surface;
        /// <summary>
        /// Pose relative to the planted collider, captured once in Plant and replayed every
        /// LateUpdate.
        /// </summary>
        private Vector3 surfacePosition;
        private Quaternion surfaceRotation;
        private float discardedAt;
        public bool Discarded { get; private set; }
        /// <summary>
        /// Lifetime captured when the anchor falls; LateUpdate takes the smaller of this and the
        /// current setting, so lowering the option mid-fall shortens the wait but raising it never
        /// lengthens it.
        /// </summary>
        public float DiscardSeconds { get; private set; }
        public bool Planted { get; private set; }
        public bool Flying { get; private set; }
        public bool TetherAvailable => !Discarded && isActiveAndEnabled && Volume != null && Volume.enabled;

        /// <summary>
        /// Only a planted anchor with a live, enabled volume accepts hands; flying or loaded
        /// anchors are never grab points.
        /// </summary>
        public override bool IsInteractable() { return Planted && TetherAvailable; }
        public override bool DoesFunctionAsGrabPoint() { return IsInteractable(); }
        public override Vector3 GetLastGrabHandPos() { return transform.TransformPoint(lastHandLocal); }
        public override void SetLastGrabHandPos(Vector3 p) { lastHandLocal = transform.InverseTransformPoint(p); }
        public override void BeginInteraction(FVRViveHand hand)
        {
            // A grab that begins before planting, or after the volume is gone, is ignored and
            // never reaches the base interaction.
            if (!IsInteractable()) return;
            SetLastGrabHandPos(hand.Input.Pos);
            GM.CurrentMovementManager.CleanupFlagsForModeSwitch();
            base.BeginInteraction(hand);
        }
        public override void EndInteraction(FVRViveHand hand)
        {
            base.EndInteraction(hand);
            if (GM.CurrentMovementManager != null)
            {
                GM.CurrentMovementManager.CleanupFlagsForModeSwitch();
                // Ends the grab-point movement started by the grab, passing a zero vector.
                GM.CurrentMovementManager.EndGrabPointMove(hand, default(Vector3));
            }
        }

        /// <summary>
        /// SetParent with false keeps the local values, so the anchor snaps to localEye with
        /// identity rotation; in flight it shows its visual and uses a long box (depth 0.085 at the
        /// default EyeZ), otherwise a small box at the origin.
        /// </summary>
        internal void Follow(Transform owner, Vector3 localEye, bool flight)
        {
            Planted = false;
            Flying = flight;
            Discarded = false;
            surface = null;
            transform.SetParent(owner, false);
            transform.localPosition = localEye;
            transform.localRotation = Quaternion.identity;
            SupportVisual.SetActive(flight);
            Volume.center = flight ? new Vector3(0, 0, EyeZ * 0.5f) : Vector3.zero;
            Volume.size = flight
                ? new Vector3(0.042f, 0.042f, EyeZ + 0.030f)
                : new Vector3(0.028f, 0.020f, 0.030f);
        }

        internal static bool CanPlant(Collider target)
        {
            // Disabled, trigger or inactive colliders never take an anchor.
            if (target == null || !target.enabled ||
                target.isTrigger || !target.gameObject.activeInHierarchy) return false;
            // Anything under a physical object, the player body, a hand or a sosig is refused, so
            // anchors only stick to world geometry.
            if (target.GetComponentInParent<FVRPhysicalObject>() != null ||
                target.GetComponentInParent<FVRPlayerBody>() != null ||
                target.GetComponentInParent<FVRViveHand>() != null ||
                target.GetComponentInParent<SosigLink>() != null) return false;
            // A free rigidbody would move away from the anchor, so only static colliders or
            // kinematic bodies are accepted.
            return target.attachedRigidbody == null || target.attachedRigidbody.isKinematic;
        }

        internal bool Plant(Collider target, Vector3 contact, Vector3 normal)
        {
            if (!CanPlant(target)) return false;
            // Unparents while keeping the world pose, so the anchor no longer follows the
            // projectile or chamber.
            transform.SetParent(null, true);
            Flying = false;
            Planted = true;
            Discarded = false;
            SupportVisual.SetActive(true);
            // Local forward is set to point into the surface, opposite the hit normal.
            Quaternion rotation = Quaternion.LookRotation(-normal);
            transform.SetPositionAndRotation(
                contact - rotation * new Vector3(0, 0, TipDistance - PlantInset), rotation);
            surface = target;
            // Stored relative to the target so LateUpdate can follow it if the surface moves or
            // rotates.
            surfacePosition = target.transform.InverseTransformPoint(transform.position);
            surfaceRotation = Quaternion.Inverse(target.transform.rotation) * transform.rotation;
            Volume.center = new Vector3(0, 0, EyeZ * 0.5f);
            Volume.size = new Vector3(0.050f, 0.050f, EyeZ + 0.030f);
            PMat pmat = target.GetComponent<PMat>();
            // Surfaces without a PMat or material definition fall back to the zero sound type.
            MatSoundType sound = pmat != null && pmat.MatDef != null ? pmat.MatDef.SoundType : (MatSoundType)0;
            SM.PlayImpactSound((ImpactType)61, sound, (AudioImpactIntensity)2, contact, (FVRPooledAudioType)41, 25f);
            return true;
        }

        /// <summary>
        /// Turns the anchor into a dropped prop thrown with the given velocity, giving up any
        /// surface and starting the despawn clock.
        /// </summary>
        internal void Fall(Vector3 velocity)
        {
            transform.SetParent(null, true);
            Flying = false;
            Planted = false;
            Discarded = true;
            surface = null;
            SupportVisual.SetActive(true);
            discardedAt = Time.time;
            DiscardSeconds = SpentLifetime();
            Rigidbody body = GetComponent<Rigidbody>();
            // Reuses an existing Rigidbody and adds one only when none is present.
            if (body == null) body = gameObject.AddComponent<Rigidbody>();
            body.isKinematic = false;
            body.mass = 0.45f;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            body.velocity = velocity;
            var child = new GameObject("FallenSupportCollision");
            child.transform.SetParent(transform, false);
            child.layer = 0;  // Default
            CapsuleCollider c = child.AddComponent<CapsuleCollider>();
            // Direction 2 aligns the capsule with local Z, matching the anchor body.
            c.direction = 2;
            c.center = new Vector3(0, 0, EyeZ * 0.5f);
            // The capsule height tracks EyeZ: at the default 0.055 it is exactly 0.075 and grows
            // one-for-one with EyeZ.
            c.height = 0.075f + EyeZ - 0.055f;
            c.radius = 0.0175f;
            AudioImpactController audio = gameObject.AddComponent<AudioImpactController>();
            audio.ImpactType = (ImpactType)61;
            audio.SoundOnRB = audio.SoundOnNonRb = true;
        }

        void LateUpdate()
        {
            // Example: discarded with a 30 s setting that is then changed to 5 s, the anchor goes
            // after 5 s.
            if (Discarded && Time.time - discardedAt >=
                Mathf.Min(DiscardSeconds, SpentLifetime()))
            {
                // Each harness still tied to this anchor is told to retrieve before the object is
                // destroyed.
                foreach (ZippyHarness harness in ZippyHarness.Instances)
                    if (harness != null && harness.UsesAnchor(this)) harness.Retrieve();
                Destroy(gameObject);
            }
            else if (Planted)
            {
                // A surface that was destroyed, disabled or deactivated takes the planted anchor
                // with it; otherwise the stored relative pose is replayed.
                if (surface == null || !surface.enabled || !surface.gameObject.activeInHierarchy)
                    Destroy(gameObject);
                else transform.SetPositionAndRotation(
                    surface.transform.TransformPoint(surfacePosition),
                    surface.transform.rotation * surfaceRotation);
            }
        }

        /// <summary>
        /// Scenes that force casing despawn give 5 s and missing options give 10 s; otherwise
        /// option value 0 gives 5 s, 1 gives 10 s and any other value 30 s.
        /// </summary>
        private static float SpentLifetime()
        {
            if (GM.CurrentSceneSettings != null && GM.CurrentSceneSettings.ForcesCasingDespawn) return 5f;
            if (GM.Options == null) return 10f;
            switch (GM.Options.SimulationOptions.ShellTime)
            {
                case (SimulationOptions.SpentShellDespawnTime)0: return 5f;
                case (SimulationOptions.SpentShellDespawnTime)1: return 10f;
                default: return 30f;
            }
        }
    }
}
