// Stand-in for the game (FistVR): game and item managers, options, scene settings and item assets.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class GM : MonoBehaviour
    {
        public static GM Instance;
        public static FVRPlayerBody CurrentPlayerBody;
        public static FVRMovementManager CurrentMovementManager;
        public static GameOptions Options = new GameOptions();
        public static FVRSceneSettings CurrentSceneSettings;
        private void Awake() { Instance = this; }
    }

    public class GameOptions
    {
        public ControlOptions ControlOptions = new ControlOptions();
        public QuickbeltOptions QuickbeltOptions = new QuickbeltOptions();
        public SimulationOptions SimulationOptions = new SimulationOptions();
    }

    public class ControlOptions
    {
        public enum CoreControlMode { Standard, Streamlined }
        public CoreControlMode CCM;
    }

    public class QuickbeltOptions { public bool HideControllerGeoWhenObjectHeld; }

    public class SimulationOptions
    {
        public enum SpentShellDespawnTime { Seconds_5, Seconds_10, Seconds_30, Infinite }
        public SpentShellDespawnTime ShellTime;
    }

    public class FVRSceneSettings : MonoBehaviour { public bool ForcesCasingDespawn; }

    public class IM : MonoBehaviour
    {
        public static IM Instance;
        /// <summary>
        /// OD starts empty and nothing in this stub fills it, unlike the game, which fills it with
        /// every loaded item keyed by its ItemID.
        /// </summary>
        public static Dictionary<string, FVRObject> OD = new Dictionary<string, FVRObject>();
        private void Awake() { Instance = this; }
    }

    // Loading is immediate here: the callback is complete from the start.
    public class AnvilCallback<T>
    {
        public AnvilCallback(T result) { Result = result; IsCompleted = true; }
        public bool IsCompleted { get; private set; }
        public bool keepWaiting => !IsCompleted;
        public T Result { get; private set; }
    }

    public class AnvilAsset : ScriptableObject
    {
        public GameObject Prefab;
        public AnvilCallback<GameObject> GetGameObjectAsync() => new AnvilCallback<GameObject>(Prefab);
    }

    public class FVRObject : AnvilAsset { public string ItemID; }
}
