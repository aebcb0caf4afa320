/*
 * Carries an anchor along with a fired support shell and hands it off when the flight ends. Launch
 * must run first: it takes the given anchor or makes one from AnchorPrefab, and it sets
 * Initialized, which the other steps check. LateUpdate turns the anchor's visual half a turn over
 * the first 0.04 s. Once the ballistic projectile stops, the anchor is released to plant on the
 * hit collider or to fall.
 */
using FistVR;
using UnityEngine;

namespace quaternion.MrZippy
{
    public sealed class SupportShellProjectile : MonoBehaviour
    {
        public const float PhysicalMass = 0.45f;
        public const float LaunchSpeed = 55f;
        public const float ProjectileMass = 3.3471074f;
        public SupportShellAnchor AnchorPrefab;
        public SupportShellAnchor Anchor { get; private set; }
        public bool Initialized { get; private set; }
        BallisticProjectile projectile;
        float firedAt;

        internal void Launch(SupportShellAnchor endpoint)
        {
            projectile = GetComponent<BallisticProjectile>(); Initialized = true; firedAt = Time.time;
            // A null endpoint makes a new anchor from AnchorPrefab.
            Anchor = endpoint != null ? endpoint : Instantiate(AnchorPrefab);
            Anchor.Follow(transform, new Vector3(0f, 0f, -Anchor.EyeZ), flight: true);
            SetFlip(0f);
        }

        void SetFlip(float t)
        {
            if (Anchor == null || Anchor.SupportVisual == null) return;
            var vis = Anchor.SupportVisual.transform;
            // Trace with EyeZ 0.1: at t=0 the visual sits at z -0.1, at t=0.5 it is turned 90° and
            // sits at x -0.1, and at t=1 it is turned 180° and sits at z +0.1.
            vis.localRotation = Quaternion.Euler(0f, Mathf.Lerp(0f, 180f, t), 0f);
            vis.localPosition = -(vis.localRotation * new Vector3(0f, 0f, Anchor.EyeZ));
        }

        internal void AfterPath(bool moving, RaycastHit hit, Vector3 velocity)
        {
            // Anchor is cleared before planting, so only one handoff runs and LateUpdate stops its
            // work afterwards.
            if (!Initialized || Anchor == null || moving) return;
            SetFlip(1f);
            var endpoint = Anchor;
            Anchor = null;
            bool planted = hit.collider != null && endpoint.Plant(hit.collider, hit.point, hit.normal);
            // With no collider or a failed Plant, the anchor falls with 15% of the velocity. The
            // LateUpdate path passes zero.
            if (!planted) endpoint.Fall(velocity * 0.15f);
        }

        void LateUpdate()
        {
            if (!Initialized || Anchor == null) return;
            // For example, 0.02 s after firing t is 0.5, which is a 90° turn.
            SetFlip(Mathf.Clamp01((Time.time - firedAt) / 0.04f));
            if (!projectile.IsMoving()) AfterPath(false, default(RaycastHit), Vector3.zero);
        }

        void OnDestroy()
        {
            if (Anchor != null && Anchor.transform.IsChildOf(transform)) Destroy(Anchor.gameObject);
        }
    }
}
