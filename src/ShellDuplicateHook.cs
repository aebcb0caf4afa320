using System.Linq;
using FistVR;
using HarmonyLib;

namespace quaternion.MrZippy
{
    // A duplicated support shell takes over the source round's anchor while a harness uses it.
    [HarmonyPatch(typeof(FVRFireArmRound), nameof(FVRFireArmRound.DuplicateFromSpawnLock))]
    static class ShellDuplicateHook
    {
        static void Postfix(FVRFireArmRound __instance, UnityEngine.GameObject __result)
        {
            // Foreign rounds and failed copies are left untouched.
            if (!SupportShellRound.IsOurs(__instance) || __result == null) return;
            var source = __instance.GetComponent<SupportShellRound>();
            var copy = __result.GetComponent<SupportShellRound>();
            // The anchor moves only while some harness still uses it; otherwise each round keeps
            // or creates its own.
            if (copy == null || source.Anchor == null || !ZippyHarness.Instances.Any(h => h != null && h.UsesAnchor(source.Anchor))) return;
            var anchor = source.Anchor;
            // The source round gives up the anchor before the copy adopts it.
            source.Anchor = null;
            copy.Adopt(anchor);
        }
    }
}
