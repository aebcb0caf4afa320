/*
 * Registers the Mr.Zippy plugin with BepInEx. Awake binds every tuning setting into static config
 * entries that other classes read, installs each Harmony patch class in the assembly, preloads the
 * item bundle through Sodalite and starts the support-shell audio setup. Update then polls the
 * config file once a second and reloads it when its write time changes, so edits made outside the
 * game take effect while it runs. SaveHarnessOffset is the write path for the harness point
 * position. OnDestroy retrieves the active harness, removes the patches and destroys the harness
 * point before clearing Instance.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace quaternion.MrZippy
{
    [BepInPlugin("quaternion.MrZippy", "Mr.Zippy", Version)]
    [BepInProcess("h3vr.exe")]
    [BepInDependency("nrgill28.Sodalite", "1.4.1")]
    [Description("Built with MeatKit")]
    public sealed class MrZippyPlugin : BaseUnityPlugin
    {
        public const string Version = "0.9.5";
        /// <summary>
        /// Folder holding the plugin assembly; LoadAssets resolves the preload bundle relative to
        /// it.
        /// </summary>
        private static readonly string BasePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        internal static ManualLogSource Log;
        internal static ConfigEntry<float> MaximumLength, SwingDamping, CarabinerReach;
        internal static ConfigEntry<float> HookPitch, HookYaw, HookRoll, HarnessX, HarnessY, HarnessZ;
        internal static ConfigEntry<float> BodyMass, ArmMass, ThrowTimeout, ThrowMinimumSpeed;
        internal static ConfigEntry<bool> LineGrabV2;
        internal static ConfigEntry<bool> GunWallReaction;
        internal static ConfigEntry<float> MaximumHandForce, MaximumHaulSpeed, GrippyImpactMultiplier;
        /// <summary>
        /// Write time of the config file as last seen; Update compares the file against it to
        /// detect outside edits.
        /// </summary>
        private DateTime configWriteTime;
        /// <summary>
        /// Unscaled time at which Update may next check the file.
        /// </summary>
        private float nextConfigRead;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; SaveHarnessOffset does nothing while it is null.
        /// </summary>
        internal static MrZippyPlugin Instance;
        private Harmony harmony;

        private void Awake()
        {
            Log = Logger; Instance = this;
            MaximumLength = Config.Bind("Harness", "Maximum Rope Length", 30f, new ConfigDescription("Maximum deployable rope in metres.", new AcceptableValueRange<float>(0.25f, 100f)));
            SwingDamping = Config.Bind("Harness", "Swing Damping", 0.65f, new ConfigDescription("Tangential speed damping per second. Zero disables added damping.", new AcceptableValueRange<float>(0f, 2f)));
            CarabinerReach = Config.Bind("Interaction", "Hook Pickup Radius", 0.09f, new ConfigDescription("Trigger pickup radius about the hook body; replaces the former backpack reach setting.", new AcceptableValueRange<float>(0.025f, 0.3f)));
            HookPitch = Config.Bind("Held Hook Pose", "Pitch", 90f, new ConfigDescription("Hook pitch relative to controller interaction pose.", new AcceptableValueRange<float>(-180f, 180f)));
            HookYaw = Config.Bind("Held Hook Pose", "Yaw", 0f, new ConfigDescription("Hook yaw relative to controller interaction pose.", new AcceptableValueRange<float>(-180f, 180f)));
            HookRoll = Config.Bind("Held Hook Pose", "Roll", 0f, new ConfigDescription("Hook roll relative to controller interaction pose.", new AcceptableValueRange<float>(-180f, 180f)));
            // The defaults put the harness point about 0.46 m below and 0.18 m in front of the
            // head. PlayerHarnessPoint.SavedLocalOffset repeats these numbers as its fallback, so
            // change both together.
            HarnessX = Offset("Local X", 0.001974964f); HarnessY = Offset("Local Y", -0.4597312f); HarnessZ = Offset("Local Z", 0.1787724f);
            BodyMass = Config.Bind("Arm Momentum", "Body Mass kg", 75f, new ConfigDescription("Body mass excluding the two modeled arm masses.", new AcceptableValueRange<float>(30f, 200f)));
            ArmMass = Config.Bind("Arm Momentum", "Each Arm Mass kg", 3.5f, new ConfigDescription("Effective moving mass of each arm. Zero disables arm momentum transfer.", new AcceptableValueRange<float>(0f, 8f)));
            ThrowTimeout = Config.Bind("Throwing", "Airborne Timeout", 2f, new ConfigDescription("Seconds before an unattached thrown hook retracts.", new AcceptableValueRange<float>(0.25f, 10f)));
            ThrowMinimumSpeed = Config.Bind("Throwing", "Minimum Throw Speed", 0.7f, new ConfigDescription("Release speed in metres per second required to throw rather than immediately retrieve.", new AcceptableValueRange<float>(0.1f, 5f)));
            LineGrabV2 = Config.Bind("Experiments", "Line Grab V2", true, "Grip steadies the line. Add Trigger to haul or pay out. In Classic controls, disable this to restore trigger-only hauling.");
            MaximumHandForce = Config.Bind("Line Grab", "Maximum Hand Force N", 1100f, new ConfigDescription("Maximum active force from the tracked hand, in newtons. Rope catches and native recoil are separate.", new AcceptableValueRange<float>(100f, 3000f)));
            MaximumHaulSpeed = Config.Bind("Line Grab", "Maximum Haul Speed", 1.2f, new ConfigDescription("Maximum manual shortening or payout speed in metres/second.", new AcceptableValueRange<float>(0.1f, 3f)));
            GrippyImpactMultiplier = Config.Bind("Mr.Grippy", "Thrown Impact Multiplier", 2f, new ConfigDescription("Blunt damage and stun multiplier for deliberate throws; physical mass and throw velocity stay native.", new AcceptableValueRange<float>(0.25f, 5f)));
            GunWallReaction = Config.Bind("Experiments", "Held Gun Wall Reaction", true, "While airborne and tethered, transfer real held-firearm world collision impulses into player momentum. No additional force multiplier.");
            harmony = new Harmony("quaternion.MrZippy");
            // Only types that carry HarmonyPatch directly are patched, because inherited
            // attributes are ignored. Each one gets its own class processor and a debug log line.
            foreach (Type t in typeof(MrZippyPlugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)) { Logger.LogDebug("Installing hook: " + t.Name); harmony.CreateClassProcessor(t).Patch(); }
            Logger.LogInfo("Loading Mr.Zippy item definitions");
            LoadAssets();
            StartCoroutine(SupportShellRound.ConfigureNativeAudio());
            Logger.LogInfo("Mr.Zippy " + Version + " loaded. Harness, Mr.Grippy and GL Support ammunition enabled.");
            // Taken after all binding, so the first poll compares against the file as it stands
            // once Awake has finished.
            configWriteTime = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
        }

        void Update()
        {
            // Unscaled time keeps the one-second poll running even when game time is slowed or
            // paused.
            if (Time.unscaledTime < nextConfigRead) return;
            nextConfigRead = Time.unscaledTime + 1f;
            DateTime writeTime = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
            if (writeTime == configWriteTime) return;
            // The stamp is read again after Reload rather than reusing writeTime. If the file is
            // busy and an IOException is thrown, the stamp stays stale, so the poll a second later
            // tries again.
            try { Config.Reload(); configWriteTime = File.GetLastWriteTimeUtc(Config.ConfigFilePath); Logger.LogInfo("Reloaded Mr.Zippy configuration"); }
            catch (IOException) { }
        }
        private void LoadAssets() { Sodalite.Api.GameAPI.PreloadAllAssets(Path.Combine(BasePath, "mrzippy_preload")); }
        private ConfigEntry<float> Offset(string name, float initial) { return Config.Bind("Chest Harness Point", name, initial, new ConfigDescription("Metres relative to head position in the upright torso heading frame. Adjust in VR by holding grip + trigger and clicking thumbstick; release either grip or trigger to save.", new AcceptableValueRange<float>(-2f, 2f))); }
        /// <summary>
        /// Called when an in-VR adjustment is saved. Config.Save changes the file's write time, so
        /// the next Update poll also reloads these values from disk.
        /// </summary>
        internal static void SaveHarnessOffset(Vector3 offset) { if (Instance == null) return; HarnessX.Value = offset.x; HarnessY.Value = offset.y; HarnessZ.Value = offset.z; Instance.Config.Save(); }
        /// <summary>
        /// The harness is retrieved while the patches are still installed. The harness point object
        /// is destroyed because it is parented to the player body, not to this plugin.
        /// </summary>
        private void OnDestroy() { if (ZippyHarness.Active != null) ZippyHarness.Active.Retrieve(); if (harmony != null) harmony.UnpatchSelf(); if (PlayerHarnessPoint.Instance != null) Destroy(PlayerHarnessPoint.Instance.gameObject); Instance = null; }
    }
}
