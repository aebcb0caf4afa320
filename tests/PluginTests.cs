/*
 * These tests check the plugin's load and unload against a started world. On load, every Harmony
 * patch class in the assembly must be installed under the plugin's owner id, and the config file
 * must hold exactly the listed settings at their defaults. An edited config file must be reloaded
 * and clamped within about a second. Destroying the plugin object must undo its patches and its
 * harness state. OwnedPatches filters Harmony's global patch table by owner, so patches from other
 * sources are not counted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace quaternion.MrZippy.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Keys are the setting names as written in the config file. Booleans are stored as 1 and
        /// 0, so one float comparison covers every setting.
        /// </summary>
        private static readonly Dictionary<string, float> Defaults = new Dictionary<string, float>
        {
            ["Maximum Rope Length"] = 30f, ["Swing Damping"] = 0.65f, ["Hook Pickup Radius"] = 0.09f,
            ["Pitch"] = 90f, ["Yaw"] = 0f, ["Roll"] = 0f,
            ["Local X"] = 0.001974964f, ["Local Y"] = -0.4597312f, ["Local Z"] = 0.1787724f,
            ["Body Mass kg"] = 75f, ["Each Arm Mass kg"] = 3.5f, ["Airborne Timeout"] = 2f, ["Minimum Throw Speed"] = 0.7f,
            ["Line Grab V2"] = 1f, ["Maximum Hand Force N"] = 1100f, ["Maximum Haul Speed"] = 1.2f,
            ["Thrown Impact Multiplier"] = 2f, ["Held Gun Wall Reaction"] = 1f,
        };

        /// <summary>
        /// Only key = value lines count: lines starting with '#' and lines without '=' (such as
        /// section headers) are skipped. A duplicate key makes ToDictionary throw.
        /// </summary>
        private static Dictionary<string, string> Values(string path)
        {
            return File.ReadAllLines(path).Where(l => l.Contains('=') && !l.StartsWith("#"))
                .ToDictionary(l => l.Split('=')[0].Trim(), l => l.Split('=')[1].Trim());
        }

        private static IEnumerable<Patch> OwnedPatches()
        {
            // ToList copies the patched methods before they are walked.
            foreach (var method in Harmony.GetAllPatchedMethods().ToList())
            {
                Patches info = Harmony.GetPatchInfo(method);
                foreach (Patch p in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                    if (p.owner == "quaternion.MrZippy") yield return p;
            }
        }

        [Fact]
        public void LoadInstallsEveryPatchAndWritesEverySettingAtItsDefault()
        {
            Example.Host host = World.Start();
            // Patch classes are the assembly's types that carry HarmonyPatch directly, without
            // inherited attributes.
            Type[] hooks = typeof(MrZippyPlugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToArray();
            HashSet<Type> patched = new HashSet<Type>(OwnedPatches().Select(p => p.PatchMethod.DeclaringType));
            Assert.Equal(17, hooks.Length);
            // Every one of the 17 classes needs at least one patch method owned by the plugin.
            Assert.All(hooks, hook => Assert.Contains(hook, patched));
            Dictionary<string, string> values = Values(World.Config());
            Assert.Equal(Defaults.Count, values.Count);
            foreach (var pair in Defaults)
            {
                string text = values[pair.Key];
                // The invariant culture keeps the decimal point from depending on the machine's
                // culture.
                float value = text == "true" ? 1f : text == "false" ? 0f : float.Parse(text, CultureInfo.InvariantCulture);
                Assert.Equal(pair.Value, value);
            }
            Assert.Contains(Sodalite.Api.GameAPI.PreloadedFolders, f => f.EndsWith("mrzippy_preload"));
            Assert.Contains(ManualLogSource.History, l => l.Contains("Mr.Zippy 0.9.5 loaded"));
        }

        [Fact]
        public void AnEditedSettingIsInForceWithinASecondAndClamped()
        {
            Example.Host host = World.Start();
            string path = World.Config();
            // A length of 500 is written to the file. After 0.5 + 0.6 = 1.1 s it must read back
            // clamped to 100.
            File.WriteAllText(path, File.ReadAllText(path).Replace("Maximum Rope Length = 30", "Maximum Rope Length = 500"));
            host.Run(0.5f);
            host.Run(0.6f);
            Assert.Equal(100f, MrZippyPlugin.MaximumLength.Value);
            Assert.Contains(ManualLogSource.History, l => l.Contains("Reloaded Mr.Zippy configuration"));
        }

        [Fact]
        public void DestroyingThePluginRetrievesTheHarnessAndRemovesItsPatchesAndTheChestPoint()
        {
            Example.Host host = World.Start();
            Example.Player player = new Example.Player(host);
            ZippyHarness harness = player.WearHarness();
            World.Attach(host, player, harness);
            Assert.Equal(HarnessState.Attached, harness.State);
            UnityEngine.Object.Destroy(host.Plugin.gameObject);
            // Destroy takes effect at the end of a frame, so one frame is run before the checks.
            EngineLoop.RunFrame(Example.Host.Frame);
            Assert.Empty(OwnedPatches());
            Assert.Equal(HarnessState.Returning, harness.State);
            Assert.Null(PlayerHarnessPoint.Instance);
        }
    }
}
