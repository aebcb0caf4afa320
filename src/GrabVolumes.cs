/*
 * Finds the grabbable object that a hand or a point is touching, so a tether can attach to it.
 * Both finders overlap every layer, triggers included, and pass each collider through Resolve.
 * Resolve maps a collider to an interactive object and drops any that cannot anchor; the finder
 * then keeps the closest candidate. FindHeld searches a thin capsule and ranks by how near the
 * attachment volume comes to top. Find searches a tiny sphere and requires the point to lie on or
 * inside the volume.
 */
using FistVR;
using UnityEngine;

namespace quaternion.MrZippy
{
    internal static class GrabVolumes
    {
        internal static bool FindHeld(Vector3 hand, Vector3 top, out FVRInteractiveObject grab,
            out Collider volume, out Vector3 contact)
        {
            grab = null;
            volume = null;
            // contact stays at top when nothing is found.
            contact = top;
            float best = float.MaxValue;
            // Capsule of radius .012 from hand to top; -1 selects every layer.
            Collider[] colliders = Physics.OverlapCapsule(hand, top, .012f, -1,
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < colliders.Length; i++)
            {
                FVRInteractiveObject candidate = Resolve(colliders[i]);
                if (candidate == null) continue;
                Collider candidateVolume = AttachmentVolume(candidate, colliders[i]);
                // Ranked by squared distance from top to the attachment volume, which may not be
                // the collider that was hit.
                Vector3 candidateContact = candidateVolume.ClosestPoint(top);
                float candidateDistance = (candidateContact - top).sqrMagnitude;
                if (candidateDistance >= best) continue;
                best = candidateDistance;
                grab = candidate;
                volume = candidateVolume;
                contact = candidateContact;
            }
            return grab != null;
        }

        internal static FVRInteractiveObject Resolve(Collider collider)
        {
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) return null;
            FVRInteractiveObject candidate = collider.GetComponent<FVRInteractiveObject>();
            MrGrippy grippy = candidate as MrGrippy;
            // A MrGrippy stands in for its climb point; if that is null, the rigidbody fallback
            // below still applies.
            if (grippy != null) candidate = grippy.ClimbPoint;
            // A collider with no interactive object of its own resolves through a rigidbody tagged
            // RawGrab.
            if (candidate == null && collider.attachedRigidbody != null
                && collider.attachedRigidbody.CompareTag("RawGrab"))
                candidate = collider.attachedRigidbody.GetComponent<FVRInteractiveObject>();
            return CanAttachTo(candidate) ? candidate : null;
        }

        internal static bool CanAttachTo(FVRInteractiveObject target)
        {
            if (!ValidAnchor(target)) return false;
            // Climb points and support shell anchors may attach even when not interactable; other
            // objects must be interactable.
            return target is GrippyClimbPoint || target is SupportShellAnchor
                || target.IsInteractable();
        }

        internal static Collider AttachmentVolume(FVRInteractiveObject target, Collider fallback)
        {
            GrippyClimbPoint point = target as GrippyClimbPoint;
            SupportShellAnchor support = target as SupportShellAnchor;
            // Climb points and support anchors expose their own volume; anything else uses the
            // collider that was hit.
            return point != null ? point.Volume : support != null ? support.Volume : fallback;
        }

        internal static bool ValidAnchor(FVRInteractiveObject target)
        {
            if (target == null || !target.enabled || !target.gameObject.activeInHierarchy) return false;
            GrippyClimbPoint point = target as GrippyClimbPoint;
            SupportShellAnchor support = target as SupportShellAnchor;
            // Climb points and support anchors follow TetherAvailable; other objects must work as
            // grab points.
            return point != null ? point.TetherAvailable : support != null ? support.TetherAvailable
                : target.DoesFunctionAsGrabPoint();
        }

        internal static bool Find(Vector3 point, out FVRInteractiveObject grab, out Collider volume)
        {
            grab = null;
            volume = null;
            Collider[] colliders = Physics.OverlapSphere(point, .002f, -1, QueryTriggerInteraction.Collide);
            float best = float.MaxValue;
            for (int i = 0; i < colliders.Length; i++)
            {
                FVRInteractiveObject candidate = Resolve(colliders[i]);
                if (candidate == null) continue;
                Collider candidateVolume = AttachmentVolume(candidate, colliders[i]);
                // Unity's ClosestPoint returns the query point itself when it lies inside the
                // collider. So this keeps volumes within 1 mm of the point, whose square is 1e-6.
                if ((candidateVolume.ClosestPoint(point) - point).sqrMagnitude > 1e-6f)
                    continue;
                // Unlike FindHeld, ties are broken by the hit collider's transform position, not
                // by the volume.
                float distance = (colliders[i].transform.position - point).sqrMagnitude;
                if (distance >= best) continue;
                best = distance;
                grab = candidate;
                volume = candidateVolume;
            }
            return grab != null;
        }
    }
}
