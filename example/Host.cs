// The host's part: the managers, the level, the player rig and the loader, as the game would set them up.
using System.IO;
using BepInEx;
using FistVR;
using quaternion.MrZippy;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Builds a minimal game world for running the plug-in outside the game: it fills the game's
    /// static managers, lays out a floor, a wall and a grab point, rigs a player with two hands and
    /// a back slot, then loads the plug-in, keeping references for callers to drive and inspect.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// One step of 1/90 s, which is 90 steps per simulated second; Run divides a duration by it
        /// to count frames.
        /// </summary>
        public const float Frame = 1f / 90f;
        public MrZippyPlugin Plugin;
        public FVRMovementManager Rig;
        public FVRPlayerBody Body;
        public FVRViveHand Left, Right;
        public Transform Head;
        public FVRQuickBeltSlot BackSlot;
        public GameObject Floor, Wall;
        public FVRHandGrabPoint GrabPoint;

        /// <summary>
        /// A fresh world: managers, item database, level and player, then the plug-in through the loader.
        /// </summary>
        public static Host Start(string configFolder)
        {
            EngineLoop.Reset();
            // This must be set before LoadPlugin, because the BaseUnityPlugin constructor reads
            // Paths.ConfigPath to place the plug-in's .cfg file; ConfigFile below builds a path
            // inside the same kind of folder.
            Paths.ConfigPath = configFolder;
            Host host = new Host();
            GM.Instance = new GameObject("GM").AddComponent<GM>();
            GM.Options = new GameOptions();
            IM.Instance = new GameObject("IM").AddComponent<IM>();
            // The item table is emptied and then refilled by Items.Register, so ids entered by an
            // earlier Start do not stay behind; GM, IM and AM must already exist because Register
            // writes into IM.OD and AM's tables.
            IM.OD.Clear();
            AM.Instance = new GameObject("AM").AddComponent<AM>();
            Items.Register();
            host.BuildLevel();
            host.BuildPlayer();
            // The plug-in comes last, after the level, the player and the items exist. Chainloader
            // makes a new GameObject named after the plug-in's GUID and adds the plug-in to it.
            host.Plugin = Chainloader.LoadPlugin<MrZippyPlugin>();
            return host;
        }

        public static string ConfigFile(string folder) { return Path.Combine(folder, "quaternion.MrZippy.cfg"); }

        public void Run(float seconds)
        {
            // The frame count is the duration rounded to whole frames: 1 s gives 90 frames and 0.5
            // s gives 45, but 0.004 s gives 0.36, which rounds to 0, so no frame runs. Every frame
            // advances by the fixed Frame step.
            for (int i = 0; i < Mathf.RoundToInt(seconds / Frame); i++) EngineLoop.RunFrame(Frame);
        }

        public static GameObject Box(string name, Vector3 position, Vector3 size, string layer = "Environment")
        {
            // The layer is looked up by name; the default "Environment" is the only layer in
            // Rig.LM_TeleCast, so boxes made with it can be hit by the teleport cast.
            GameObject box = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            box.transform.position = position;
            box.AddComponent<BoxCollider>().size = size;
            return box;
        }

        private void BuildLevel()
        {
            Floor = Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
            // The wall is centred at z 1.25 and is 0.5 m deep, so its near face is at z 1.0; the
            // grab point below sits at z 0.92, 8 cm in front of that face.
            Wall = Box("Wall", new Vector3(0f, 3f, 1.25f), new Vector3(10f, 6f, 0.5f));
            GameObject grab = new GameObject("Wall grab point") { layer = LayerMask.NameToLayer("Interactable") };
            grab.transform.position = new Vector3(0f, 2.1f, 0.92f);
            SphereCollider volume = grab.AddComponent<SphereCollider>();
            // The grab point is only a 10 cm trigger sphere on the Interactable layer, so it stays
            // out of the Environment-only teleport mask.
            volume.isTrigger = true; volume.radius = 0.1f;
            GrabPoint = grab.AddComponent<FVRHandGrabPoint>();
            GM.CurrentSceneSettings = new GameObject("Scene settings").AddComponent<FVRSceneSettings>();
        }

        private void BuildPlayer()
        {
            GameObject root = new GameObject("Player");
            Head = Child(root.transform, "Head", new Vector3(0f, 1.7f, 0f));
            GameObject bodyObject = Child(root.transform, "Body", Vector3.zero).gameObject;
            Body = bodyObject.AddComponent<FVRPlayerBody>();
            Body.Head = Head;
            // Child positions are local, and Body sits at the root's origin, so the neck is at
            // 1.58 m and the torso at 1.33 m, both below the 1.7 m head.
            Body.NeckJointTransform = Child(bodyObject.transform, "Neck", new Vector3(0f, 1.58f, 0f));
            Body.Torso = Body.TorsoTransform = Child(bodyObject.transform, "Torso", new Vector3(0f, 1.33f, 0f));
            // The back slot hangs 25 cm behind the torso and moves with it.
            Transform back = Child(Body.Torso, "Back slot", new Vector3(0f, 0f, -0.25f));
            BackSlot = back.gameObject.AddComponent<FVRQuickBeltSlot>();
            BackSlot.Type = FVRQuickBeltSlot.QuickbeltSlotType.Backpack;
            BackSlot.SizeLimit = FVRPhysicalObject.FVRPhysicalObjectSize.Massive;
            BackSlot.Shape = FVRQuickBeltSlot.QuickbeltSlotShape.Sphere;
            BackSlot.IsPlayer = true;
            BackSlot.PoseOverride = Child(back, "Pose", Vector3.zero);
            // The same slot goes into both of the body's slot lists.
            Body.QBSlots_Internal.Add(BackSlot);
            Body.QuickbeltSlots.Add(BackSlot);
            Left = Hand(root.transform, "Left hand", new Vector3(-0.25f, 1.2f, 0.3f));
            Right = Hand(root.transform, "Right hand", new Vector3(0.25f, 1.2f, 0.3f));
            // Each hand is linked to the other in both directions.
            Left.OtherHand = Right; Right.OtherHand = Left;
            Rig = root.AddComponent<FVRMovementManager>();
            Rig.Mode = FVRMovementManager.MovementMode.TwinStick;
            Rig.Body = Body;
            Rig.Hands = new[] { Left, Right };
            Rig.LM_TeleCast = LayerMask.GetMask("Environment");
            GM.CurrentPlayerBody = Body;
            GM.CurrentMovementManager = Rig;
            // This runs after the head, neck, torso, hands and manager are all assigned, so the
            // body's positions come from the finished rig.
            Body.UpdatePlayerBodyPositions();
        }

        private static FVRViveHand Hand(Transform rig, string name, Vector3 position)
        {
            Transform tracked = Child(rig, name, position);
            FVRViveHand hand = tracked.gameObject.AddComponent<FVRViveHand>();
            hand.Display_Controller = Child(tracked, "Controller", Vector3.zero).gameObject;
            return hand;
        }

        public static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            Transform t = new GameObject(name).transform;
            // With worldPositionStays set to false, the localPosition set next is relative to the
            // parent, whatever the parent's own place.
            t.SetParent(parent, false);
            t.localPosition = localPosition;
            return t;
        }
    }
}
