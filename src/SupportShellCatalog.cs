/*
 * Rebuilds the ammo spawner's display class array for two round types from their registered class
 * lists, so newly registered classes such as the support shell's show up in the panel. Harmony
 * prefixes run this before the spawner redraws or changes the selected class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FistVR;
using HarmonyLib;

namespace quaternion.MrZippy
{
    internal static class SupportShellAmmoPanel
    {
        internal static void Synchronize()
        {
            if (AM.Instance == null) return;
            foreach (FireArmRoundType type in new[]
            {
                (FireArmRoundType)23, (FireArmRoundType)68
            })
            {
                // A type is skipped unless it is registered, already contains the support shell
                // class, and has both display data and a class list.
                if (!AM.STypeDic.ContainsKey(type) ||
                    !AM.STypeDic[type].ContainsKey(SupportShellRound.AmmoClass) ||
                    !AM.SRoundDisplayDataDic.ContainsKey(type) ||
                    !AM.STypeClassLists.ContainsKey(type)) continue;
                FVRFireArmRoundDisplayData data = AM.SRoundDisplayDataDic[type];
                List<FireArmRoundClass> classes = AM.STypeClassLists[type];
                // Nothing is rebuilt when the displayed classes already match the list in count
                // and order.
                if (data.Classes != null && data.Classes.Length == classes.Count &&
                    data.Classes.Select(c => c.Class).SequenceEqual(classes)) continue;
                // The rebuild looks up every listed class, so any unregistered class aborts it for
                // that type.
                if (classes.Any(c => !AM.STypeDic[type].ContainsKey(c))) continue;
                data.Classes = classes.Select(c => AM.STypeDic[type][c]).ToArray();
            }
        }
    }

    [HarmonyPatch(typeof(AmmoSpawnerV2), "UpdateDisplay")]
    internal static class SupportShellAmmoPanelDisplayHook
    {
        static void Prefix() { SupportShellAmmoPanel.Synchronize(); }
    }

    [HarmonyPatch(typeof(AmmoSpawnerV2), "PButton_SetClass")]
    internal static class SupportShellAmmoPanelSelectionHook
    {
        static void Prefix() { SupportShellAmmoPanel.Synchronize(); }
    }
}
