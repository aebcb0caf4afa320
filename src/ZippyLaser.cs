/*
 * Redirects matching Physics.Raycast calls in FVRViveHand.Update to a helper. The helper skips
 * this mod's rope and harness colliders and lets the manual card be hit on the NoSelfCol layer. A
 * prefix on RetrieveObject also prepares a manual card's pose or detaches a MrGrippy before the
 * hand retrieves it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FistVR;
using HarmonyLib;
using UnityEngine;

namespace quaternion.MrZippy
{
    internal static class ZippyLaser
    {
        internal static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float distance, int mask, QueryTriggerInteraction triggers)
        {
            // Also cast against NoSelfCol so the manual card can be hit there.
            int noSelfColliders = LayerMask.NameToLayer("NoSelfCol");
            // RaycastAll returns hits in no set order, so they are sorted by distance next.
            var hits = Physics.RaycastAll(origin, direction, distance, mask | (1 << noSelfColliders), triggers);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var candidate in hits)
            {
                var target = candidate.collider;
                // Ignore this mod's own equipment colliders.
                if (target.GetComponentInParent<ZippyCarabiner>() != null || target.GetComponentInParent<ZippyRopeGrip>() != null || target.GetComponentInParent<ZippyRopeSegment>() != null || target.GetComponentInParent<PlayerHarnessPoint>() != null) continue;
                // Hits on layers outside the caller's mask count only when they belong to a manual
                // card.
                if ((mask & (1 << target.gameObject.layer)) == 0 && target.GetComponentInParent<ZippyManualCard>() == null) continue;
                // The nearest surviving hit is returned, matching what the single Raycast
                // reported.
                hit = candidate; return true;
            }
            hit = new RaycastHit(); return false;
        }
    }

    [HarmonyPatch(typeof(FVRViveHand), "Update")]
    internal static class ZippyLaserQueryHook
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Only this exact six-parameter overload is matched; other Raycast overloads stay
            // untouched.
            var raycast = typeof(Physics).GetMethod("Raycast", new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int), typeof(QueryTriggerInteraction) });
            var helper = typeof(ZippyLaser).GetMethod("Raycast", BindingFlags.Static | BindingFlags.NonPublic);
            // The helper has the same parameter list, so the arguments already on the stack fit
            // without change.
            foreach (var instruction in instructions) yield return instruction.opcode == System.Reflection.Emit.OpCodes.Call && Equals(instruction.operand, raycast) ? new CodeInstruction(System.Reflection.Emit.OpCodes.Call, helper) : instruction;
        }
    }

    [HarmonyPatch(typeof(FVRViveHand), "RetrieveObject")]
    internal static class ZippyLaserRetrieveHook
    {
        /// <summary>
        /// Runs before RetrieveObject; Harmony binds obj by parameter name.
        /// </summary>
        private static void Prefix(FVRViveHand __instance, FVRPhysicalObject obj)
        {
            var card = obj as ZippyManualCard;
            if (card != null) card.PrepareLaserPose(__instance);
            var grip = obj as MrGrippy;
            if (grip != null) grip.DetachForLaser();
        }
    }
}
