/*
 * Gives a support shell round its own anchor, which is kept at EyeLocal on the live round. When
 * the round is spent, its collision capsules are refitted to the case mesh. Awake stores the live
 * capsule shapes and the case bounds, and only SyncCaseShape reads them. An anchor is made in
 * Start and made again in LateUpdate if it goes missing. ShellDuplicateHook moves an anchor to a
 * copy through Adopt. A static coroutine copies sound and tail settings from stock launcher rounds
 * onto both shell items before it raises NativeAudioReady.
 */
using System.Collections;
using FistVR;
using UnityEngine;

namespace quaternion.MrZippy
{
    public sealed class SupportShellRound : MonoBehaviour
    {
        public const string M203Id = "quaternion_SupportShell_M203";
        public const string GPId = "quaternion_SupportShell_GP";
        public const string M203Name = "MZ69 Grip";
        public const string GPName = "VOG-69 Grip";
        public const int ClassValue = 5339649;
        /// <summary>
        /// IsOurs compares a round's RoundClass with this cast value.
        /// </summary>
        public static FireArmRoundClass AmmoClass { get { return (FireArmRoundClass)ClassValue; } }

        public SupportShellAnchor AnchorPrefab;
        public Vector3 EyeLocal = new Vector3(0f, 0f, 0.104f);
        /// <summary>
        /// This field is internal, so other code can write to it. ShellDuplicateHook sets it to
        /// null on the source round.
        /// </summary>
        internal SupportShellAnchor Anchor;
        internal FVRFireArmRound Round { get { return GetComponent<FVRFireArmRound>(); } }

        CapsuleCollider pickup, solid;
        Vector3 livePickupCenter, liveSolidCenter;
        float livePickupRadius, livePickupHeight, liveSolidRadius, liveSolidHeight;
        Bounds caseBounds;
        void Awake()
        {
            // Without a FiredRenderer, solid stays null and SyncCaseShape does nothing. A child
            // named "RoundPhysics" with a capsule must exist.
            if (Round.FiredRenderer == null) return;
            pickup = GetComponent<CapsuleCollider>();
            solid = transform.Find("RoundPhysics").GetComponent<CapsuleCollider>();
            livePickupCenter = pickup.center; livePickupHeight = pickup.height; livePickupRadius = pickup.radius;
            liveSolidCenter = solid.center; liveSolidHeight = solid.height; liveSolidRadius = solid.radius;
            caseBounds = Round.FiredRenderer.GetComponent<MeshFilter>().sharedMesh.bounds;
        }

        // A spent round fits its capsules to the case; otherwise the live capsules are restored.
        internal void SyncCaseShape()
        {
            if (solid == null) return;
            if (Round.IsSpent)
            {
                FitCase(solid, 0f);
                FitCase(pickup, 0.002f);
                // The anchor is destroyed only if it is still under this round's transform.
                if (Anchor != null && Anchor.transform.IsChildOf(transform)) { Destroy(Anchor.gameObject); Anchor = null; }
            }
            else
            {
                solid.center = liveSolidCenter; solid.radius = liveSolidRadius; solid.height = liveSolidHeight;
                pickup.center = livePickupCenter; pickup.radius = livePickupRadius; pickup.height = livePickupHeight;
            }
        }

        void FitCase(CapsuleCollider volume, float padding)
        {
            volume.center = caseBounds.center;
            // Example: with extents (0.02, 0.02, 0.05) and padding 0.002, the radius is 0.022 and
            // the height is 0.1 + 0.004 = 0.104.
            volume.radius = Mathf.Min(caseBounds.extents.z, Mathf.Max(caseBounds.extents.x, caseBounds.extents.y)) + padding;
            volume.height = caseBounds.size.z + 2f * padding;
        }

        internal SupportShellAnchor EnsureAnchor()
        {
            // A spent round gets no anchor and returns null, but an anchor it already has is kept.
            if (Round.IsSpent) return null;
            if (Anchor == null) Anchor = Instantiate(AnchorPrefab);
            // Follow runs even when the anchor already exists, so each call attaches it again at
            // EyeLocal.
            Anchor.Follow(transform, EyeLocal, flight: false);
            return Anchor;
        }
        internal void Adopt(SupportShellAnchor endpoint)
        {
            // The old anchor is destroyed unless it is the endpoint being adopted. A null endpoint
            // only clears the field.
            if (Anchor != null && Anchor != endpoint) Destroy(Anchor.gameObject);
            Anchor = endpoint;
            if (Anchor != null) Anchor.Follow(transform, EyeLocal, flight: false);
        }

        void Start() { if (!Round.IsSpent) EnsureAnchor(); }

        void LateUpdate()
        {
            // A chambered round with no anchor does not get a new one until it leaves the chamber.
            if (Anchor == null && !Round.IsSpent && !Round.IsChambered) EnsureAnchor();
        }
        void OnDestroy()
        {
            if (Anchor != null && Anchor.transform.IsChildOf(transform)) Destroy(Anchor.gameObject);
        }

        public static bool NativeAudioReady { get; private set; }
        internal static bool IsOurs(FVRFireArmRound round)
        { return round != null && round.RoundClass == AmmoClass && round.GetComponent<SupportShellRound>() != null; }

        /// <summary>
        /// Waits for the managers, both shell items and both stock round types before patching either
        /// prefab.
        /// </summary>
        internal static IEnumerator ConfigureNativeAudio()
        {
            while (IM.Instance == null || AM.Instance == null || GM.Instance == null) yield return null;
            while (IM.OD == null || !IM.OD.ContainsKey(M203Id) || !IM.OD.ContainsKey(GPId) || !AM.STypeDic.ContainsKey((FireArmRoundType)23) || !AM.STypeDic.ContainsKey((FireArmRoundType)68)) yield return null;
            // Each shell takes its tail and sounds from a stock round of its own launcher type.
            foreach (var id in new[] { M203Id, GPId })
            {
                // Each shell item is loaded asynchronously, and the next step waits for it to
                // finish.
                var mineLoad = IM.OD[id].GetGameObjectAsync();
                while (mineLoad.keepWaiting) yield return null;
                FVRFireArmRound mine = mineLoad.Result.GetComponent<FVRFireArmRound>();
                // The stock round shares the shell's RoundType, and the class chosen depends on
                // which of the two ids is being handled.
                FireArmRoundClass tailSource = id == M203Id ? (FireArmRoundClass)70 : (FireArmRoundClass)120;
                var nativeLoad = AM.GetRoundSelfPrefab(mine.RoundType, tailSource).GetGameObjectAsync();
                while (nativeLoad.keepWaiting) yield return null;
                FVRFireArmRound nativeRound = nativeLoad.Result.GetComponent<FVRFireArmRound>();
                // Seven fields are copied: both tails, both impact sounds, the pop type, the
                // high-pressure flag and the grab sound.
                mine.TailClass = nativeRound.TailClass; mine.TailClassSuppressed = nativeRound.TailClassSuppressed;
                mine.ImpactSound_Unfired = nativeRound.ImpactSound_Unfired; mine.ImpactSound_Fired = nativeRound.ImpactSound_Fired;
                mine.PopType = nativeRound.PopType; mine.IsHighPressure = nativeRound.IsHighPressure;
                mine.HandlingGrabSound = nativeRound.HandlingGrabSound;
            }
            SupportShellAmmoPanel.Synchronize();
            // The flag is set only after both shells are done and the ammo panel is synchronized.
            // If any wait never ends, it stays false.
            NativeAudioReady = true;
            MrZippyPlugin.Log.LogInfo("Support shells: native launcher audio properties and ammo-panel classes ready.");
        }
    }
}
