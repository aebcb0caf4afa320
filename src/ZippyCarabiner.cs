/*
 * Drives a carabiner object that follows a hand, aligns itself along a rope, swings its gate and
 * tints its meshes as an attach preview, all through internal methods. It is never directly
 * interactable. Ending an interaction asks its harness to retrieve it unless that harness is
 * attached, placing or flying. Reach and held rotation come from plugin config entries, with fixed
 * fallbacks when those entries are null.
 */
using FistVR;
using UnityEngine;

namespace quaternion.MrZippy
{
    public sealed class ZippyCarabiner : FVRInteractiveObject
    {
        public ZippyHarness Harness;
        public Transform Gate;
        public Transform ClipPoint;
        public Transform RopePoint;
        public Transform HeldGrip;
        public SphereCollider PickupVolume;
        public Vector3 GateOpenEuler = new Vector3(0f, 0f, 30f);
        /// <summary>
        /// Filled lazily on the first preview change, so meshes added after that are never tinted.
        /// </summary>
        private MeshRenderer[] previewMeshes;
        private MaterialPropertyBlock previewProperties;
        /// <summary>
        /// Captured once in Awake; SetGate applies the open angle on top of this, so repeated calls
        /// do not accumulate.
        /// </summary>
        private Quaternion closedGate;

        public Vector3 RopePosition => RopePoint != null ? RopePoint.position : transform.position;
        /// <summary>
        /// World position of the pickup sphere's centre, falling back to the object's origin.
        /// </summary>
        public Vector3 PickupPosition => PickupVolume != null ? transform.TransformPoint(PickupVolume.center) : transform.position;
        public float PickupRadius => MrZippyPlugin.CarabinerReach != null ? MrZippyPlugin.CarabinerReach.Value : 0.09f;
        public bool ReadyToAttach { get; private set; }

        internal void ShowAttachmentPreview(bool ready)
        {
            // Returning early when nothing changed avoids resetting property blocks each call;
            // because ReadyToAttach starts false, a first call with false does nothing.
            if (ReadyToAttach == ready) return; ReadyToAttach = ready;
            if (previewMeshes == null) previewMeshes = GetComponentsInChildren<MeshRenderer>();
            if (previewProperties == null) previewProperties = new MaterialPropertyBlock();
            previewProperties.SetColor("_Color", new Color(.12f, .65f, 1f, 1f));
            // A null block clears the tint and restores the material colours; the mesh named
            // "CordHitch" is always skipped.
            foreach (MeshRenderer mesh in previewMeshes) if (mesh.name != "CordHitch") mesh.SetPropertyBlock(ready ? previewProperties : null);
        }
        internal Quaternion HeldRotation(FVRViveHand hand)
        {
            // Hand rotation followed by a config Euler offset, defaulting to (90, 0, 0), a 90
            // degree pitch.
            return hand.Input.Rot * Quaternion.Euler(MrZippyPlugin.HookPitch != null ? MrZippyPlugin.HookPitch.Value : 90f, MrZippyPlugin.HookYaw != null ? MrZippyPlugin.HookYaw.Value : 0f, MrZippyPlugin.HookRoll != null ? MrZippyPlugin.HookRoll.Value : 0f);
        }

        internal void OrientAttached(Vector3 top, Vector3 belt, Quaternion reference)
        {
            // The rope axis runs from belt to top; if the points are under 0.001 apart it falls
            // back to the reference up axis.
            Vector3 rope = top - belt; if (rope.sqrMagnitude < .000001f) rope = reference * Vector3.up; rope.Normalize();
            // Facing is the reference forward flattened perpendicular to the rope, then reference
            // up, then world right when a candidate is nearly parallel to it.
            Vector3 face = Vector3.ProjectOnPlane(reference * Vector3.forward, rope);
            if (face.sqrMagnitude < .0001f) face = Vector3.ProjectOnPlane(reference * Vector3.up, rope);
            if (face.sqrMagnitude < .0001f) face = Vector3.ProjectOnPlane(Vector3.right, rope);
            // The model-space axis from RopePoint to ClipPoint is first turned onto up, so
            // LookRotation then lays it along the rope.
            Vector3 local = RopePoint != null && ClipPoint != null ? (ClipPoint.localPosition - RopePoint.localPosition).normalized : Vector3.up;
            transform.rotation = Quaternion.LookRotation(face.normalized, rope) * Quaternion.FromToRotation(local, Vector3.up);
            // Shifts the body so the clip point's offset lands exactly on top.
            transform.position = top - transform.TransformVector(ClipPoint != null ? ClipPoint.localPosition : Vector3.zero);
        }

        public override void Awake()
        {
            base.Awake(); if (Gate != null) closedGate = Gate.localRotation;
            // The radius is read from config only here, so later config changes do not resize the
            // sphere.
            if (PickupVolume != null) PickupVolume.radius = PickupRadius;
        }
        public override bool IsInteractable() { return false; }
        public override void EndInteraction(FVRViveHand hand)
        {
            base.EndInteraction(hand);
            if (Harness != null && Harness.State != HarnessState.Attached && Harness.State != HarnessState.Placing && Harness.State != HarnessState.Flying) Harness.Retrieve();
        }
        internal void Follow(FVRViveHand hand)
        {
            transform.rotation = HeldRotation(hand);
            // Subtracting the rotated grip offset puts HeldGrip's local position at the hand.
            transform.position = hand.Input.Pos - transform.rotation * (HeldGrip != null ? HeldGrip.localPosition : Vector3.zero);
        }
        internal void SetGate(bool open)
        {
            if (Gate != null) Gate.localRotation = closedGate * Quaternion.Euler(open ? GateOpenEuler : Vector3.zero);
        }
    }
}
