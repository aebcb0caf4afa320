// Stand-in for the game (FistVR): rounds, chambers, guns, projectiles, ammo and sound managers.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    /// <summary>
    /// Imitates the game's ammunition and gun classes with plain bookkeeping in place of their
    /// effects: a chamber keeps the prefab round of what was loaded, a trigger press spends it and
    /// launches the round's projectile (if it has one) from the muzzle, the projectile steps under
    /// gravity by ray casts until it hits or reaches its range, and impact sounds are only
    /// recorded.
    /// </summary>
    public enum FireArmRoundType { Default = 0 }
    public enum FireArmRoundClass { Default = 0 }
    public enum ImpactType { Generic = 0 }
    public enum AudioImpactIntensity { Light = 0, Medium = 1, Hard = 2 }
    public enum FVRPooledAudioType { Generic = 0 }

    public class AM : MonoBehaviour
    {
        public static AM Instance;
        public static Dictionary<FireArmRoundType, Dictionary<FireArmRoundClass, FVRFireArmRoundDisplayData.DisplayDataClass>> STypeDic =
            new Dictionary<FireArmRoundType, Dictionary<FireArmRoundClass, FVRFireArmRoundDisplayData.DisplayDataClass>>();
        public static Dictionary<FireArmRoundType, List<FireArmRoundClass>> STypeClassLists = new Dictionary<FireArmRoundType, List<FireArmRoundClass>>();
        public static Dictionary<FireArmRoundType, FVRFireArmRoundDisplayData> SRoundDisplayDataDic = new Dictionary<FireArmRoundType, FVRFireArmRoundDisplayData>();
        public static FVRObject GetRoundSelfPrefab(FireArmRoundType rType, FireArmRoundClass rClass) { return STypeDic[rType][rClass].ObjectID; }
    }

    public class FVRFireArmRoundDisplayData : ScriptableObject
    {
        public DisplayDataClass[] Classes;
        [Serializable] public class DisplayDataClass { public FireArmRoundClass Class; public FVRObject ObjectID; }
    }

    // Keeps the last impact sound asked for and how many there were.
    public class SM : MonoBehaviour
    {
        public static int ImpactSounds;
        public static ImpactType LastImpactType;
        public static MatSoundType LastMatType;
        public static AudioImpactIntensity LastImpactIntensity;
        public static Vector3 LastImpactPosition;
        public static FVRPooledAudioType LastAudioType;
        public static float LastDistLimit;
        public static void PlayImpactSound(ImpactType impactType, MatSoundType matType, AudioImpactIntensity impactIntensity, Vector3 pos, FVRPooledAudioType type, float distLimit)
        {
            ImpactSounds++; LastImpactType = impactType; LastMatType = matType; LastImpactIntensity = impactIntensity;
            LastImpactPosition = pos; LastAudioType = type; LastDistLimit = distLimit;
        }
    }

    public class AudioImpactController : MonoBehaviour { public ImpactType ImpactType; public bool SoundOnRB; public bool SoundOnNonRb; }

    public class FVRFireArmRound : FVRPhysicalObject
    {
        public FireArmRoundType RoundType;
        public FireArmRoundClass RoundClass;
        public bool IsSpent { get; private set; }
        [NonSerialized] public bool IsChambered;
        public bool IsCaseless;
        public Renderer FiredRenderer, UnfiredRenderer;
        public int TailClass, TailClassSuppressed, ImpactSound_Unfired, ImpactSound_Fired, PopType, HandlingGrabSound;
        public bool IsHighPressure;
        public GameObject BallisticProjectilePrefab;

        public void Fire() { IsSpent = true; ShowState(); }
        public void Recharge() { IsSpent = false; ShowState(); }
        private void ShowState()
        {
            if (UnfiredRenderer != null) UnfiredRenderer.enabled = !IsSpent;
            if (FiredRenderer != null) FiredRenderer.enabled = IsSpent;
        }
        // Cook-off: launches the projectile from the round along its forward axis (isRandomDir is ignored).
        public void Splode(float velMultiplier, bool isRandomDir)
        {
            if (IsSpent) return;
            if (BallisticProjectilePrefab != null)
                BallisticProjectile.Launch(BallisticProjectilePrefab, transform, 75f * velMultiplier, transform, null);
            Fire();
        }
        public override GameObject DuplicateFromSpawnLock(FVRViveHand hand) { return base.DuplicateFromSpawnLock(hand); }
    }

    public class FVRFireArmChamber : MonoBehaviour
    {
        public FireArmRoundType RoundType;
        public Transform ProxyRound;
        public FVRPhysicalObject Firearm;
        public bool IsFull { get; private set; }
        public bool IsSpent { get; private set; }
        private FVRFireArmRound m_round;
        public FVRFireArmRound GetRound() { return m_round; }

        // Takes in a loose round (its item's prefab round is kept) and destroys it; null empties the chamber.
        public void SetRound(FVRFireArmRound round, bool animate = false)
        {
            if (round == null) { m_round = null; IsFull = false; IsSpent = false; return; }
            m_round = round.ObjectWrapper.Prefab.GetComponent<FVRFireArmRound>();
            IsFull = true; IsSpent = round.IsSpent;
            Destroy(round.gameObject);
        }
        public void SetRound(FireArmRoundClass rClass, Vector3 pos, Quaternion rot)
        {
            m_round = AM.GetRoundSelfPrefab(RoundType, rClass).Prefab.GetComponent<FVRFireArmRound>();
            IsFull = true; IsSpent = false;
        }
        public bool Fire()
        {
            if (!IsFull || IsSpent) return false;
            IsSpent = true;
            return true;
        }
        public FVRFireArmRound EjectRound(Vector3 ejectionPosition, Vector3 ejectionVelocity, Vector3 ejectionAngularVelocity, bool forceCaseLessEject = false)
        {
            if (!IsFull || m_round == null) return null;
            FVRFireArmRound copy = Instantiate(m_round);
            copy.ObjectWrapper = m_round.ObjectWrapper;
            copy.transform.position = ejectionPosition;
            copy.transform.rotation = ProxyRound != null ? ProxyRound.rotation : transform.rotation;
            Rigidbody rb = copy.GetComponent<Rigidbody>();
            if (rb != null) { rb.velocity = ejectionVelocity; rb.angularVelocity = ejectionAngularVelocity; }
            if (IsSpent) copy.Fire();
            SetRound((FVRFireArmRound)null, false);
            return copy;
        }
    }

    public class BallisticProjectile : MonoBehaviour
    {
        public float MaxRange = 500f;
        // Stand-in only: colliders under this root (the firing gun or round) are not hit.
        [NonSerialized] public Transform IgnoreRoot;
        private bool m_isMoving;
        private RaycastHit m_hit;
        private Vector3 m_velocity;
        private float m_distanceTravelled;
        public bool IsMoving() { return m_isMoving; }

        public void Fire(float muzzleVelocity, Vector3 upDir, FVRFireArm firearm, bool randomize)
        {
            if (firearm != null) IgnoreRoot = firearm.transform;
            m_velocity = transform.forward * muzzleVelocity;
            m_isMoving = true;
        }
        private void Update() { if (m_isMoving) UpdateBulletPath(); }

        // One step under gravity, ray-cast against non-trigger colliders; a hit or the end of the range stops it.
        private void UpdateBulletPath()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            m_velocity += Physics.gravity * dt;
            Vector3 step = m_velocity * dt;
            float len = step.magnitude;
            if (len <= 0f) return;
            bool found = false;
            RaycastHit best = default(RaycastHit);
            foreach (RaycastHit h in Physics.RaycastAll(transform.position, step / len, len, ~0, QueryTriggerInteraction.Ignore))
            {
                Transform t = h.collider.transform;
                if (t.IsChildOf(transform) || (IgnoreRoot != null && t.IsChildOf(IgnoreRoot))) continue;
                if (!found || h.distance < best.distance) { best = h; found = true; }
            }
            if (found) { transform.position = best.point; m_hit = best; m_isMoving = false; return; }
            transform.position += step;
            transform.rotation = Quaternion.LookRotation(m_velocity);
            m_distanceTravelled += len;
            if (m_distanceTravelled >= MaxRange) { m_hit = default(RaycastHit); m_isMoving = false; }
        }

        // Stand-in only: spawns a projectile at a pose and fires it.
        internal static void Launch(GameObject prefab, Transform at, float speed, Transform ignore, FVRFireArm gun)
        {
            GameObject go = Instantiate(prefab);
            go.transform.position = at.position;
            go.transform.rotation = at.rotation;
            BallisticProjectile p = go.GetComponent<BallisticProjectile>();
            if (p == null) return;
            p.IgnoreRoot = ignore;
            p.Fire(speed, at.up, gun, false);
        }
        // Stand-in only: the shot both gun kinds share.
        internal static void Shoot(FVRFireArmChamber chamber, Transform muzzle, float speed, Transform gunRoot, FVRFireArm gun)
        {
            FVRFireArmRound round = chamber == null ? null : chamber.GetRound();
            if (round == null || chamber.IsSpent || !chamber.IsFull) return;
            if (round.BallisticProjectilePrefab != null)
                Launch(round.BallisticProjectilePrefab, muzzle != null ? muzzle : gunRoot, speed, gunRoot, gun);
            chamber.Fire();
        }
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public Transform MuzzlePos;
        public FVRFireArmChamber Chamber;
        public float MuzzleVelocity = 75f; // stand-in only
        public void Fire(FVRFireArmChamber chamber, Transform muzzle, bool doBuzz, float velMult = 1f)
        { BallisticProjectile.Shoot(chamber, muzzle, MuzzleVelocity * velMult, transform, this); }
        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            if (hand.Input.TriggerDown && Chamber.IsFull && !Chamber.IsSpent) Fire(Chamber, MuzzlePos, false);
        }
    }

    public class AttachableFirearm : FVRPhysicalObject
    {
        public Transform MuzzlePos;
        public FVRFireArmChamber Chamber;
        public float MuzzleVelocity = 75f; // stand-in only
        public void Fire(FVRFireArmChamber chamber, Transform muzzle, bool doBuzz, float velMult = 1f)
        { BallisticProjectile.Shoot(chamber, muzzle, MuzzleVelocity * velMult, transform, null); }
        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            if (hand.Input.TriggerDown && Chamber.IsFull && !Chamber.IsSpent) Fire(Chamber, MuzzlePos, false);
        }
    }

    public class AmmoSpawnerV2 : MonoBehaviour
    {
        public FireArmRoundType RoundType;
        [NonSerialized] public List<FireArmRoundClass> DisplayedClasses = new List<FireArmRoundClass>();
        [NonSerialized] public FireArmRoundClass SelectedClass;
        public void UpdateDisplay()
        {
            DisplayedClasses.Clear();
            FVRFireArmRoundDisplayData data;
            if (AM.SRoundDisplayDataDic.TryGetValue(RoundType, out data) && data != null && data.Classes != null)
                foreach (FVRFireArmRoundDisplayData.DisplayDataClass c in data.Classes) DisplayedClasses.Add(c.Class);
        }
        public void PButton_SetClass(int i)
        {
            if (i >= 0 && i < DisplayedClasses.Count) SelectedClass = DisplayedClasses[i];
            UpdateDisplay();
        }
    }
}
