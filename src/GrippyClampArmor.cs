/*
 * Adjusts blunt damage to a sosig link when armor covers the hit. Protection is read from the
 * contact collider, if its wearable belongs to this link, and from a ray cast inward along the hit
 * normal against the link's wearables; the stronger one is used. Light armor found by the ray
 * divides out that wearable's blunt melee multiplier. Medium or heavy armor caps blunt damage so
 * that damage times a computed integrity factor is at most 60. Total kinetic damage is then set
 * equal to blunt damage.
 */
using System;
using FistVR;
using UnityEngine;

namespace quaternion.MrZippy
{
    internal static class GrippyClampArmor
    {
        private const float ProtectedIntegrityLimit = 60f;

        /// <summary>
        /// Ordered from weakest to strongest, so protections can be compared with &gt;.
        /// </summary>
        private enum Protection
        {
            None,
            Light,
            MediumOrHeavy
        }

        internal static void Apply(SosigLink link, Collider contact, Damage damage)
        {
            Protection colliderProtection = Protection.None;
            if (contact != null && contact.enabled && contact.gameObject.activeInHierarchy)
            {
                SosigWearable colliderWearable = contact.GetComponentInParent<SosigWearable>();
                if (colliderWearable != null && colliderWearable.L == link)
                    colliderProtection = Classify(contact);
            }
            // With no contact armor and no wearables there is nothing to reduce.
            if (colliderProtection == Protection.None && !link.HasWearables()) return;

            // The ray starts one hit normal's length outside the hit point, points back through
            // it, and is cast for 1.5.
            Ray ray = new Ray(damage.point + damage.hitNormal, -damage.hitNormal);
            SosigWearable hit = null;
            float meleeMultiplier = 1f;
            Protection wearableProtection = Protection.None;
            if (link.HitsWearable(ray.origin, ray.direction, 1.5f, ref hit))
            {
                meleeMultiplier = hit.MeleeDamMult_Blunt;
                float distance = 1.5f;
                Collider nearest = null;
                // Keeps the nearest of the wearable's colliders that the ray hits, shrinking the
                // search distance with each hit.
                foreach (Collider collider in hit.Cols)
                {
                    RaycastHit rayHit;
                    if (collider != null && collider.Raycast(ray, out rayHit, distance))
                    {
                        distance = rayHit.distance;
                        nearest = collider;
                    }
                }
                wearableProtection = Classify(nearest);
                if (wearableProtection > colliderProtection) colliderProtection = wearableProtection;
            }
            if (colliderProtection == Protection.None || meleeMultiplier <= 0f) return;

            // Light protection counts only when the ray's wearable is light; a light contact
            // collider on its own leaves damage unchanged. Example: multiplier .5 turns 40 blunt
            // into 80.
            if (colliderProtection == Protection.Light)
            {
                if (wearableProtection != Protection.Light) return;
                damage.Dam_Blunt /= meleeMultiplier;
            }
            else
            {
                Sosig sosig = link.S;
                // The factor multiplies the link, sosig and wearable multipliers with the sosig's
                // state multipliers. With every multiplier at 1 the factor is .032, so the cap is
                // 60/.032 = 1875. Armor seen only on the contact collider keeps a wearable
                // multiplier of 1.
                float integrityStatus = 0.032f * link.DamMult * sosig.DamMult_Melee * meleeMultiplier;
                if (sosig.AppliesDamageResistToIntegrityLoss) integrityStatus *= sosig.DamMult_Blunt;
                if (sosig.IsDamResist || sosig.IsDamMult) integrityStatus *= sosig.BuffIntensity_DamResistHarm;
                if (sosig.IsFrozen) integrityStatus *= 3f;
                if (sosig.IsFragile) integrityStatus *= 100f;
                if (integrityStatus > 0f) damage.Dam_Blunt = Mathf.Min(damage.Dam_Blunt,
                    ProtectedIntegrityLimit / integrityStatus);
            }
            damage.Dam_TotalKinetic = damage.Dam_Blunt;
        }

        private static Protection Classify(Collider collider)
        {
            if (collider == null) return Protection.None;
            PMat pmat = collider.GetComponentInParent<PMat>();
            if (pmat == null || pmat.MatDef == null) return Protection.None;
            MatDef def = pmat.MatDef;
            // Material names are checked first, ignoring case, with medium and heavy ahead of
            // light; the ballistic type is consulted only when no name matches.
            if (def.name.StartsWith("MediumArmor_", StringComparison.OrdinalIgnoreCase)
                || def.name.StartsWith("HeavyArmor_", StringComparison.OrdinalIgnoreCase))
                return Protection.MediumOrHeavy;
            if (def.name.StartsWith("LightArmor_", StringComparison.OrdinalIgnoreCase)) return Protection.Light;
            switch (def.BallisticType)
            {
                case MatBallisticType.VestSMALL:
                case MatBallisticType.VestMEDIUM:
                case MatBallisticType.VestLARGE:
                    return Protection.MediumOrHeavy;
                case MatBallisticType.VestLIGHT:
                    return Protection.Light;
            }
            return Protection.None;
        }
    }
}
