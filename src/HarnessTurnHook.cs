using System.Reflection;
using FistVR;
using HarmonyLib;
using UnityEngine;

namespace quaternion.MrZippy
{
    /// <summary>
    /// While the harness is attached, an in-place turn through the game's teleport would
    /// move the tether origin. After the turn, shift the rig back so the tether pivot stays
    /// where it was, then restore the smooth locomotion velocity and the grab positions.
    /// </summary>
    [HarmonyPatch(typeof(FVRMovementManager), "TeleportToPoint",
        new System.Type[] { typeof(Vector3), typeof(bool), typeof(Vector3) })]
    static class HarnessTurnHook
    {
        internal sealed class TurnState
        {
            public ZippyHarness Kit;
            public Vector3 Pivot;
            public Vector3 Velocity;
        }

        static readonly FieldInfo Velocity = AccessTools.Field(typeof(FVRMovementManager), "m_smoothLocoVelocity");

        // Absolute teleports, other harness states and unsupported managers leave __state null, so
        // Postfix does nothing.
        static void Prefix(FVRMovementManager __instance, Vector3 point, bool isAbsolute, Vector3 lookDir, out TurnState __state)
        {
            __state = null;
            ZippyHarness kit = ZippyHarness.Active;
            if (kit == null || kit.State != HarnessState.Attached || isAbsolute || !ZippyHarness.Supported(__instance)) return;

            Vector3 head = __instance.Body.NeckJointTransform.position;
            // Horizontal neck-to-target distance must stay within 20 cm (0.04 squared) and the
            // height within 5 cm. lookDir needs a horizontal part of about 3 cm or more.
            Vector3 d = point - head;
            d.y = 0f;
            // Only a pure in-place turn is preserved. Actual translation must still be normal.
            if (d.sqrMagnitude > 0.04f || Mathf.Abs(point.y - __instance.transform.position.y) > 0.05f ||
                Vector3.ProjectOnPlane(lookDir, Vector3.up).sqrMagnitude < 0.001f) return;
            // Snapshot the pivot and the velocity before the teleport; Postfix puts both back.
            __state = new TurnState { Kit = kit, Pivot = kit.TetherOrigin, Velocity = (Vector3)Velocity.GetValue(__instance) };
        }

        // Last priority, so this correction runs after other postfixes on the teleport.
        [HarmonyPriority(Priority.Last)]
        static void Postfix(FVRMovementManager __instance, TurnState __state)
        {
            if (__state == null || __state.Kit == null) return;
            // Refresh the body so the positions read below reflect the teleported rig.
            __instance.Body.UpdatePlayerBodyPositions();
            Vector3 error = __state.Pivot - __state.Kit.TetherOrigin;
            float length = error.magnitude;
            if (length > 0.00001f)
            {
                // Cast the body/head path before moving the root back to the tether
                // so no part of the turned body lands in a wall.
                Vector3 h = __instance.Body.NeckJointTransform.position;
                // Capsule of radius 15 cm from the neck down to 25 cm above the root. A hit
                // shortens the move to 1 cm before the wall. For a 0.40 m error hitting at 0.25 m,
                // the rig moves 0.24 m.
                Vector3 feet = new Vector3(h.x, __instance.transform.position.y + 0.25f, h.z);
                if (Physics.CapsuleCast(h, feet, 0.15f, error.normalized, out RaycastHit wall, length + 0.01f,
                        __instance.LM_TeleCast, QueryTriggerInteraction.Ignore))
                    error = error.normalized * Mathf.Min(length, Mathf.Max(0f, wall.distance - 0.01f));
                __instance.transform.position += error;
                __instance.Body.MoveQuickbeltContents(error);
                // Preserve each climber-relative held object through a turned root advance.
                foreach (FVRViveHand hand in __instance.Hands)
                    if (hand.CurrentInteractable is FVRPhysicalObject o && !o.DoesDirectParent && !o.IsPivotLocked)
                        o.transform.position += error;
            }
            // Refresh again, now that the root has moved.
            __instance.Body.UpdatePlayerBodyPositions();
            Velocity.SetValue(__instance, __state.Velocity);
            foreach (FVRViveHand h in __instance.Hands)
            {
                // Re-poll and re-seed each grab point's last hand position, so the root shift is
                // not read as a hand pull on the next climb update.
                h.PollInput();
                h.FlushFilter();
                if (h.CurrentInteractable != null && h.CurrentInteractable.DoesFunctionAsGrabPoint())
                    h.CurrentInteractable.SetLastGrabHandPos(h.Input.Pos);
            }
            __instance.ResetNeckPoses();
            __state.Kit.RebaseAfterTurn();
        }
    }
}
