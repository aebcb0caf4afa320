/*
 * Throwable hook that can be free (held or flying), planted on a static or kinematic collider, or
 * clamped to a Sosig by a FixedJoint. In flight, FVRFixedUpdate turns the stem toward the velocity
 * and sweeps the head contact's path with raycasts, while OnCollisionEnter checks real contacts;
 * both try TryHitSosig before TryAttach. Planting makes the body kinematic and follows the anchor
 * collider every update, and while planted the climb point takes over grabbing. Clamping holds
 * back a single blunt hit until the prongs finish deploying. Detach and OpenSosigClamp undo those
 * states and set a 0.25 s delay before another hit can plant.
 */
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace quaternion.MrZippy
{
    /// <summary>Throwable hook that plants on static surfaces, clamps to Sosigs, and offers a climb point while attached.</summary>
    public sealed class MrGrippy : FVRPhysicalObject
    {
        public const string ItemId = "quaternion_MrGrippy";

        /// <summary>
        /// Parallel arrays: bone i turns by HookAngles[i] * Deployment degrees about its local back
        /// axis, on top of the rotation recorded in Awake, so HookAngles needs at least as many
        /// entries as HookBones.
        /// </summary>
        public Transform[] HookBones;
        public float[] HookAngles;
        public AudioSource MechanismAudio;
        public AudioClip AttachmentClick, DetachmentClick;

        /// <summary>
        /// Compared with the rigidbody speed in the sweep and with the relative collision speed in
        /// OnCollisionEnter.
        /// </summary>
        public float MinimumImpactSpeed = 0.5f;
        public float DeploySeconds = 0.18f;
        public float AlignmentMinimumSpeed = 1.25f;
        public float AlignmentTurnSpeed = 12f;   // rad/s
        public float AlignmentResponse = 24f;    // 1/s

        public bool IsAttached { get; private set; }
        public float Deployment { get; private set; }
        public Transform HeadContact;   // head placement references this prong
        public Collider PickupVolume;
        public GrippyClimbPoint ClimbPoint;
        /// <summary>
        /// Bone rotations at zero deployment, captured before anything else moves them.
        /// </summary>
        Quaternion[] readyRotations;
        Collider anchor;
        /// <summary>
        /// The planted pose in the anchor's local space, reapplied by FollowAnchor.
        /// </summary>
        Vector3 anchorPosition;
        Quaternion anchorRotation;
        /// <summary>
        /// The sweep needs a tip position from the previous physics step while free; sweepReady
        /// false means none exists yet, so one step is skipped.
        /// </summary>
        Vector3 previousTip;
        bool sweepReady;
        float retryAfter;
        bool alignInFlight;
        bool throwDamageArmed;
        /// <summary>
        /// Instance IDs of Sosigs already hit during this throw. The set is cleared on grab and
        /// release, so each Sosig takes at most one throw hit per throw.
        /// </summary>
        readonly HashSet<int> hitSosigs = new HashSet<int>();
        internal const float DamageMinimumSpeed = 2.5f;
        public bool IsClampedToSosig { get; private set; }
        SosigLink clampedLink;
        FixedJoint clampJoint;
        /// <summary>
        /// Held back until the prongs are fully deployed, then applied once and nulled.
        /// </summary>
        Damage pendingClampDamage;
        Collider clampContact;
        /// <summary>
        /// Scaled by the multiplier over 2, so the default multiplier of 2 gives exactly this
        /// value.
        /// </summary>
        const float DefaultClampBluntDamage = 4000f;

        public override void Awake()
        {
            base.Awake();
            readyRotations = new Quaternion[HookBones.Length];
            for (int i = 0; i < HookBones.Length; i++)
                readyRotations[i] = HookBones[i].localRotation;
            SetDeployment(0f);
            // Wires the climb point back to this hook before the volumes are set.
            if (ClimbPoint != null) ClimbPoint.Owner = this;
            RefreshVolumes();
        }

        public override bool IsInteractable()
        {
            // While attached, the climb point handles grabbing; the hook itself is not interactable.
            return !IsAttached && base.IsInteractable();
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            // Leaves any planted state and disarms the sweep, alignment and damage, so hand motion
            // while holding never plants or hits.
            Detach(true);
            sweepReady = false;
            alignInFlight = false;
            throwDamageArmed = false;
            hitSosigs.Clear();
            base.BeginInteraction(hand);
        }

        public override void EndInteraction(FVRViveHand hand)
        {
            if (IsClampedToSosig)
            {
                // Releasing while clamped to a Sosig keeps the clamp's motion; do not feed
                // the hand's release velocity into the body.
                Vector3 linearVelocity = RootRigidbody.velocity;
                Vector3 angularVelocity = RootRigidbody.angularVelocity;
                base.EndInteraction(hand);
                RootRigidbody.velocity = linearVelocity;
                RootRigidbody.angularVelocity = angularVelocity;
            }
            else
            {
                base.EndInteraction(hand);
                // A release into a quickbelt slot, or a hand that still holds the hook, is not a
                // throw.
                if (QuickbeltSlot != null || IsHeld) return;
                previousTip = HeadContact.position;
                sweepReady = true;
                // Release speed decides what the throw can do: at 2.0 m/s the stem aligns (at
                // least 1.25) but cannot damage a Sosig (below 2.5).
                alignInFlight = RootRigidbody.velocity.magnitude >= AlignmentMinimumSpeed;
                throwDamageArmed = RootRigidbody.velocity.magnitude >= DamageMinimumSpeed;
                hitSosigs.Clear();
                // Lets a hook let go with its crown already against a surface plant without being
                // thrown.
                TryHeadPlacement();
            }
        }

        public override void FVRUpdate()
        {
            base.FVRUpdate();
            if (IsClampedToSosig) return;
            if (IsAttached) FollowAnchor();
            // The step per frame is deltaTime over DeploySeconds. At 90 fps and 0.18 s that is
            // about 0.062, so a full open or close takes about 16 frames.
            float speed = DeploySeconds <= 0f ? 1f : Time.deltaTime / DeploySeconds;
            SetDeployment(Mathf.MoveTowards(Deployment, IsAttached ? 1f : 0f, speed));
        }

        public override void FVRFixedUpdate()
        {
            base.FVRFixedUpdate();
            // While clamped, UpdateSosigClamp drives deployment and the hit instead of the
            // free-flight path.
            if (IsClampedToSosig) { UpdateSosigClamp(); return; }
            if (IsAttached)
            {
                FollowAnchor();
                return;
            }
            // Disarming here makes the next free step record a fresh tip instead of sweeping a
            // segment across a grab or a slot move.
            if (IsHeld || QuickbeltSlot != null || Time.time < retryAfter)
            {
                sweepReady = false;
                alignInFlight = false;
                return;
            }

            AlignFlight();
            Vector3 tip = HeadContact.position;
            // Require a real tip displacement before sweeping for a hit.
            if (sweepReady)
            {
                Vector3 d = tip - previousTip;
                // Skips steps in which the tip moved 1 mm or less.
                if (d.sqrMagnitude > 0.000001f && RootRigidbody.velocity.magnitude >= MinimumImpactSpeed)
                {
                    RaycastHit[] hits = Physics.RaycastAll(previousTip, d.normalized,
                        d.magnitude + 0.008f, ~0, QueryTriggerInteraction.Ignore);
                    Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                    foreach (RaycastHit h in hits)
                    {
                        if (h.collider.transform.IsChildOf(transform)) continue;
                        // A Sosig is not stuck to: living physics segments are not valid anchors.
                        if (!TryHitSosig(h.collider, h.point, h.normal, RootRigidbody.velocity, true))
                            TryAttach(h.collider, h.point, h.normal);
                        // Only the nearest collider that is not part of this hook counts, even if
                        // it neither damages nor plants.
                        break;
                    }
                }
            }
            previousTip = tip;
            sweepReady = true;
        }

        public override void OnCollisionEnter(Collision collision)
        {
            base.OnCollisionEnter(collision);
            // Any collision ends flight alignment, even one that neither hits nor plants.
            alignInFlight = false;
            if (IsAttached || IsClampedToSosig || IsHeld || QuickbeltSlot != null || Time.time < retryAfter ||
                collision.relativeVelocity.magnitude < MinimumImpactSpeed) return;
            ContactPoint[] contacts = collision.contacts;
            foreach (ContactPoint contact in contacts)
            {
                // Skips contacts more than 3 cm behind the head contact along the stem, leaving
                // only contacts near the crown end.
                if (transform.InverseTransformPoint(contact.point).y < HeadContact.localPosition.y - 0.03f) continue;
                // A dot of 0.15 lets the stem point up to about 81 degrees away from straight into
                // the surface.
                if (Vector3.Dot(transform.up, -contact.normal) < 0.15f) continue;
                if (TryHitSosig(collision.collider, contact.point, contact.normal, -collision.relativeVelocity, true) ||
                    TryAttach(collision.collider, contact.point, contact.normal)) return;
            }
            // If no contact counted as a crown hit, the first contact is tried as a body strike,
            // which can still damage but never clamps.
            if (contacts.Length > 0)
            {
                ContactPoint contact = contacts[0];
                TryHitSosig(collision.collider, contact.point, contact.normal, -collision.relativeVelocity, false);
            }
        }

        /// <summary>
        /// Steers the stem (local up) toward the flight direction. A 30 degree error asks for about
        /// 6.28 rad/s, under the 12 rad/s clamp. Spin about the heading is projected out, so it is
        /// not damped.
        /// </summary>
        void AlignFlight()
        {
            if (!alignInFlight || RootRigidbody.isKinematic) return;
            Vector3 velocity = RootRigidbody.velocity;
            if (velocity.magnitude < AlignmentMinimumSpeed) return;
            Vector3 heading = velocity.normalized;
            Vector3 current = RootRigidbody.rotation * Vector3.up;
            Quaternion correction = Quaternion.FromToRotation(current, heading);
            correction.ToAngleAxis(out float angle, out Vector3 axis);
            // ToAngleAxis gives 0 to 360 degrees; wrapping picks the shorter way round.
            if (angle > 180f) angle -= 360f;
            // A degenerate axis, as when the stem is already aligned, becomes zero, so the torque
            // only damps sideways spin.
            if (float.IsNaN(axis.x) || axis.sqrMagnitude < 0.1f) axis = Vector3.zero;
            Vector3 desired = axis * Mathf.Clamp(angle * Mathf.Deg2Rad * 12f,
                -AlignmentTurnSpeed, AlignmentTurnSpeed);
            Vector3 tangential = Vector3.ProjectOnPlane(RootRigidbody.angularVelocity, heading);
            Vector3 torque = Vector3.ClampMagnitude((desired - tangential) * AlignmentResponse, 240f);
            RootRigidbody.AddTorque(torque, ForceMode.Acceleration);
        }

        /// <summary>
        /// Returns true when the hit was used. A repeat Sosig returns false and falls through to
        /// TryAttach, which CanStick rejects for Sosig colliders.
        /// </summary>
        bool TryHitSosig(Collider surface, Vector3 point, Vector3 normal, Vector3 impactVelocity, bool crownContact)
        {
            if (!throwDamageArmed || IsHeld || IsAttached || IsClampedToSosig || QuickbeltSlot != null ||
                surface == null || impactVelocity.magnitude < DamageMinimumSpeed) return false;
            SosigLink link = SosigTarget(surface);
            if (link == null || link.S == null || link.IsExploded ||
                !hitSosigs.Add(link.S.GetInstanceID())) return false;
            // Kinetic energy: 0.5 kg at 4 m/s gives 4 J. With a multiplier of 2 that is 4 blunt
            // damage and 0.96 stun, since 4 * 0.12 = 0.48 is inside the clamp.
            float energy = 0.5f * RootRigidbody.mass * impactVelocity.sqrMagnitude;
            float mult = MrZippyPlugin.GrippyImpactMultiplier != null
                ? MrZippyPlugin.GrippyImpactMultiplier.Value : 2f;
            Damage damage = new Damage
            {
                Class = Damage.DamageClass.Melee,
                point = point,
                hitNormal = normal,
                strikeDir = impactVelocity.normalized,
                Source_Point = transform.position,
                Source_IFF = GM.CurrentPlayerBody.GetPlayerIFF(),
                damageSize = 0.025f,
                Dam_Blunt = energy * 0.5f * mult,
                Dam_TotalKinetic = energy * 0.5f * mult,
                Dam_Stunning = Mathf.Clamp(energy * 0.12f, 0.4f, 3f) * mult
            };
            // A strike that is not head-first stays an ordinary hit.
            if (!crownContact || Vector3.Dot(transform.up, -normal) < 0.15f || link.R == null ||
                link.S.BodyState == Sosig.SosigBodyState.Dead)
            {
                link.Damage(damage);
                return true;
            }

            // A crown strike replaces ordinary throw damage with a
            // fixed blunt hit, then clamps to the Sosig.
            damage.Dam_Blunt = DefaultClampBluntDamage * (mult / 2f);
            damage.Dam_TotalKinetic = damage.Dam_Blunt;
            pendingClampDamage = damage;
            clampContact = surface;
            clampedLink = link;
            SeatCrown(point, normal);
            // Matching the linked body's motion at the centre of mass keeps the new joint from
            // jerking either body.
            RootRigidbody.angularVelocity = link.R.angularVelocity;
            RootRigidbody.velocity = link.R.GetPointVelocity(RootRigidbody.worldCenterOfMass);
            clampJoint = gameObject.AddComponent<FixedJoint>();
            clampJoint.anchor = transform.InverseTransformPoint(point);
            clampJoint.connectedBody = link.R;
            // Collision is off between the hook and the linked body so the seated crown does not
            // push them apart.
            clampJoint.enableCollision = false;
            IsClampedToSosig = true;
            sweepReady = alignInFlight = throwDamageArmed = false;
            Play(AttachmentClick);
            return true;
        }

        /// <summary>
        /// Opens the clamp once the link, its collider, its Sosig, the joint or the joint's
        /// connected body is gone or disabled, or the Sosig is dead.
        /// </summary>
        void UpdateSosigClamp()
        {
            if (clampedLink == null || clampedLink.IsExploded || !clampedLink.isActiveAndEnabled ||
                clampedLink.C == null || !clampedLink.C.enabled || clampedLink.S == null ||
                clampedLink.S.BodyState == Sosig.SosigBodyState.Dead || clampJoint == null ||
                clampJoint.connectedBody == null)
            {
                OpenSosigClamp(true);
                return;
            }
            if (pendingClampDamage == null) return;
            SetDeployment(DeploySeconds <= 0f ? 1f :
                Mathf.MoveTowards(Deployment, 1f, Time.fixedDeltaTime / DeploySeconds));
            if (Deployment < 1f) return;
            Damage d = pendingClampDamage;
            pendingClampDamage = null;
            // SeatCrown left HeadContact at point minus normal times PlantInset, with up equal to
            // minus normal, so this recovers the contact point as it has moved with the body.
            d.point = HeadContact.position - transform.up * PlantInset;
            d.hitNormal = -transform.up;
            d.strikeDir = transform.up;
            // Runs while clampContact is still set, because it takes that collider.
            GrippyClampArmor.Apply(clampedLink, clampContact, d);
            clampContact = null;
            clampedLink.Damage(d);
            // Rechecked because this hit can kill or explode the Sosig.
            if (clampedLink == null || clampedLink.IsExploded || clampedLink.S == null ||
                clampedLink.S.BodyState == Sosig.SosigBodyState.Dead) OpenSosigClamp(true);
        }

        /// <summary>
        /// Does nothing unless clamped; the 0.25 s delay also blocks an immediate plant.
        /// </summary>
        void OpenSosigClamp(bool sound)
        {
            if (!IsClampedToSosig) return;
            IsClampedToSosig = false;
            pendingClampDamage = null;
            clampContact = null;
            clampedLink = null;
            if (clampJoint != null) Destroy(clampJoint);
            clampJoint = null;
            retryAfter = Time.time + 0.25f;
            if (sound) Play(DetachmentClick);
        }

        public override void EndInteractionIntoInventorySlot(FVRViveHand hand, FVRQuickBeltSlot slot)
        {
            // A clamped hook is not stored; the release follows the clamped branch of
            // EndInteraction, which keeps it on the Sosig.
            if (IsClampedToSosig) EndInteraction(hand);
            else base.EndInteractionIntoInventorySlot(hand, slot);
        }

        public override void SetQuickBeltSlot(FVRQuickBeltSlot slot)
        {
            // Entering a slot opens any clamp without a sound.
            if (slot != null) OpenSosigClamp(false);
            base.SetQuickBeltSlot(slot);
        }

        /// <summary>
        /// Finds the link from a collider on the link itself or on a wearable that belongs to one.
        /// </summary>
        static SosigLink SosigTarget(Collider surface)
        {
            SosigLink link = surface.GetComponentInParent<SosigLink>();
            if (link != null) return link;
            SosigWearable wearable = surface.GetComponentInParent<SosigWearable>();
            return wearable != null ? wearable.L : null;
        }

        /// <summary>
        /// Rejects disabled, trigger, inactive or own colliders, Sosig parts, physical objects,
        /// hands and the player body, and anything on a non-kinematic rigidbody.
        /// </summary>
        internal bool CanStick(Collider surface)
        {
            if (surface == null || !surface.enabled || surface.isTrigger ||
                !surface.gameObject.activeInHierarchy || surface.transform.IsChildOf(transform)) return false;
            if (SosigTarget(surface) != null) return false;
            if (surface.GetComponentInParent<FVRPhysicalObject>() != null ||
                surface.GetComponentInParent<FVRViveHand>() != null ||
                surface.GetComponentInParent<FVRPlayerBody>() != null) return false;
            // Only static or kinematic surfaces are valid anchors.
            return surface.attachedRigidbody == null || surface.attachedRigidbody.isKinematic;
        }

        internal bool TryAttach(Collider surface, Vector3 point, Vector3 outwardNormal)
        {
            if (IsAttached || IsClampedToSosig || IsHeld || QuickbeltSlot != null || Time.time < retryAfter ||
                !CanStick(surface) || outwardNormal.sqrMagnitude < 0.9f) return false;
            Vector3 normal = outwardNormal.normalized;
            // The stem must be aimed into the surface; a side scrape does not attach.
            if (Vector3.Dot(transform.up, -normal) < 0.15f) return false;
            // Motion is zeroed before the body is made kinematic, so the hook stays where it is
            // seated.
            RootRigidbody.angularVelocity = RootRigidbody.velocity = Vector3.zero;
            IsKinematicLocked = true;
            RootRigidbody.isKinematic = true;
            RootRigidbody.useGravity = false;
            SeatCrown(point, normal);
            anchor = surface;
            // Stored relative to the surface, so a moving kinematic anchor carries the hook with
            // it.
            anchorPosition = surface.transform.InverseTransformPoint(transform.position);
            anchorRotation = Quaternion.Inverse(surface.transform.rotation) * transform.rotation;
            IsAttached = true;
            alignInFlight = false;
            throwDamageArmed = false;
            RefreshVolumes();
            Play(AttachmentClick);
            return true;
        }

        // 3 mm outside the contact: contact-only, never a prong piercing visual geometry.
        public const float PlantInset = 0.003f;

        // Turns the stem onto the surface normal and seats the head contact just off the point.
        void SeatCrown(Vector3 point, Vector3 normal)
        {
            transform.rotation = Quaternion.FromToRotation(transform.up, -normal) * transform.rotation;
            transform.position += point - HeadContact.position - normal * PlantInset;
            // Syncing the rigidbody keeps the next physics step from restoring the old pose.
            RootRigidbody.rotation = transform.rotation;
            RootRigidbody.position = transform.position;
        }

        void TryHeadPlacement()
        {
            Vector3 up = transform.up;
            // The ray starts 3.5 cm behind the head contact and runs 5.5 cm, reaching 2 cm beyond
            // it; only the nearest foreign hit is tried.
            RaycastHit[] hits = Physics.RaycastAll(HeadContact.position - up * 0.035f, up,
                0.055f, ~0, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in hits)
            {
                if (h.collider.transform.IsChildOf(transform)) continue;
                TryAttach(h.collider, h.point, h.normal);
                break;
            }
        }

        void FollowAnchor()
        {
            // A destroyed, disabled or inactive anchor drops the hook silently.
            if (anchor == null || !anchor.enabled || !anchor.gameObject.activeInHierarchy)
            {
                Detach(false);
                return;
            }
            RootRigidbody.position = anchor.transform.TransformPoint(anchorPosition);
            RootRigidbody.rotation = anchor.transform.rotation * anchorRotation;
        }

        internal void PickUpAttached(FVRViveHand hand)
        {
            if (!IsAttached) return;
            // Detach frees the climber's hand before that hand takes the hook, and the Detach
            // inside BeginInteraction then does nothing.
            Detach(true);
            hand.ForceSetInteractable(this);
            BeginInteraction(hand);
        }

        /// <summary>
        /// Opens a clamp and unplants, each with a sound; either call does nothing if the hook is
        /// not in that state.
        /// </summary>
        internal void DetachForLaser()
        {
            OpenSosigClamp(true);
            Detach(true);
        }

        void Detach(bool sound)
        {
            if (!IsAttached) return;
            // Release the climber's hold first so no grip lingers on a detached hook.
            if (ClimbPoint != null) ClimbPoint.ReleaseClimber();
            IsAttached = false;
            anchor = null;
            IsKinematicLocked = false;
            if (RootRigidbody != null)
            {
                RootRigidbody.isKinematic = false;
                // Gravity returns to the object's own setting rather than always on.
                RootRigidbody.useGravity = UsesGravity;
            }
            retryAfter = Time.time + 0.25f;
            sweepReady = false;
            alignInFlight = false;
            RefreshVolumes();
            if (sound) Play(DetachmentClick);
        }

        void RefreshVolumes()
        {
            // The pickup volume is on only while free; the climb volume follows only the enabled
            // state, and the climb point checks IsAttached itself.
            if (PickupVolume != null) PickupVolume.enabled = isActiveAndEnabled && !IsAttached;
            if (ClimbPoint != null && ClimbPoint.Volume != null) ClimbPoint.Volume.enabled = isActiveAndEnabled;
        }

        // A spawn-lock duplicate hands any harness tether on this climb point over to the
        // copy's climb point.
        public override GameObject DuplicateFromSpawnLock(FVRViveHand hand)
        {
            GameObject clone = base.DuplicateFromSpawnLock(hand);
            MrGrippy copy = clone == null ? null : clone.GetComponent<MrGrippy>();
            // Only a duplicate taken by a hand passes its tether on, and every live harness is
            // offered the transfer.
            if (hand != null && copy != null)
                foreach (ZippyHarness kit in ZippyHarness.Instances)
                    if (kit != null) kit.TransferGrippyTether(ClimbPoint, copy.ClimbPoint);
            return clone;
        }

        internal void SetDeployment(float amount)
        {
            // Example: a 60 degree HookAngles entry at Deployment 0.5 turns that bone 30 degrees.
            Deployment = Mathf.Clamp01(amount);
            for (int i = 0; i < HookBones.Length; i++)
                HookBones[i].localRotation = readyRotations[i] *
                    Quaternion.AngleAxis(HookAngles[i] * Deployment, Vector3.back);
        }

        void Play(AudioClip clip)
        {
            if (MechanismAudio != null && clip != null) MechanismAudio.PlayOneShot(clip, 0.9f);
        }

        // The kinematic lock of a planted hook is never saved or restored.
        public override Dictionary<string, string> GetFlagDic()
        {
            Dictionary<string, string> flags = base.GetFlagDic();
            // Always written as False, so a saved hook never loads locked.
            flags["IsKinematicLocked"] = "False";
            return flags;
        }

        public override void ConfigureFromFlagDic(Dictionary<string, string> flags)
        {
            // Changes a copy, so the caller's dictionary is left as it was.
            Dictionary<string, string> sanitized = new Dictionary<string, string>(flags);
            sanitized["IsKinematicLocked"] = "False";
            base.ConfigureFromFlagDic(sanitized);
        }

        void OnEnable() { RefreshVolumes(); }

        void OnDisable()
        {
            alignInFlight = false;
            throwDamageArmed = false;
            hitSosigs.Clear();
            // The clamp opens before Detach runs; after both, RefreshVolumes turns both volumes
            // off because the object is no longer enabled.
            OpenSosigClamp(false);
            Detach(false);
            RefreshVolumes();
        }

        public override void OnDestroy()
        {
            // Joint and planted state are undone silently before the base teardown.
            OpenSosigClamp(false);
            Detach(false);
            base.OnDestroy();
        }

    }
}
