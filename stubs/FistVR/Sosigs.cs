// Stand-in for the game (FistVR): sosigs (enemies), their links and wearables, damage and surface materials.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum MatSoundType { Generic = 0, Metal = 1, Wood = 2, Stone = 3 }
    public enum MatBallisticType { None = 0, Flesh, Metal, VestLIGHT, VestSMALL, VestMEDIUM, VestLARGE }

    public class Damage
    {
        public enum DamageClass { Abstract, Projectile, Melee, Explosive, Environment }
        public DamageClass Class;
        public float Dam_Blunt, Dam_Stunning, Dam_TotalKinetic, damageSize;
        public Vector3 hitNormal, point, Source_Point, strikeDir;
        public int Source_IFF;
    }

    public class Sosig : MonoBehaviour
    {
        public enum SosigBodyState { InControl, Ballistic, Dead }
        [NonSerialized] public SosigBodyState BodyState;
        public float DamMult_Blunt = 1f, DamMult_Melee = 1f, BuffIntensity_DamResistHarm = 1f;
        [NonSerialized] public bool IsDamMult, IsDamResist, IsFragile, IsFrozen;
        public bool AppliesDamageResistToIntegrityLoss;
        public List<SosigLink> Links = new List<SosigLink>();
    }

    public class SosigLink : MonoBehaviour
    {
        public Sosig S;
        public Rigidbody R;
        public Collider C;
        [NonSerialized] public bool IsExploded;
        public float DamMult = 1f;
        public List<SosigWearable> Wearables = new List<SosigWearable>();
        [NonSerialized] public List<Damage> Damages = new List<Damage>(); // every Damage it got (stand-in only)
        public bool HasWearables() { return Wearables.Count > 0; }
        // The nearest wearable whose colliders the ray meets within dist.
        public bool HitsWearable(Vector3 origin, Vector3 direction, float dist, ref SosigWearable hit)
        {
            Ray ray = new Ray(origin, direction);
            bool found = false;
            foreach (SosigWearable w in Wearables)
            {
                if (w == null) continue;
                foreach (Collider c in w.Cols)
                {
                    RaycastHit h;
                    if (c != null && c.enabled && c.Raycast(ray, out h, dist)) { dist = h.distance; hit = w; found = true; }
                }
            }
            return found;
        }
        /// <summary>
        /// Only appends the hit to Damages. Nothing about the link or its sosig changes, unlike the
        /// game, where a hit can wound, stun or kill the sosig.
        /// </summary>
        public void Damage(Damage d) { Damages.Add(d); }
    }

    public class SosigWearable : MonoBehaviour
    {
        public SosigLink L;
        public float MeleeDamMult_Blunt = 1f;
        public List<Collider> Cols = new List<Collider>();
    }

    public class PMat : MonoBehaviour { public MatDef MatDef; }
    public class MatDef : ScriptableObject { public MatBallisticType BallisticType; public MatSoundType SoundType; }
}
