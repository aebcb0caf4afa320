// The host's part: the plug-in's items and the game's native items, laid out as their prefabs are and entered in
// the item database as loading the asset bundle would. Missing art is a blank placeholder (a plain box mesh).
using FistVR;
using quaternion.MrZippy;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public static partial class Items
    {
        /// <summary>
        /// Builds every item as a prefab asset and enters it in IM.OD.
        /// </summary>
        public static void Register()
        {
            // The flag stays set for the whole build and is cleared in finally, so an exception in
            // any builder still leaves it false afterwards.
            EngineLoop.AssetMode = true;
            try
            {
                Enter("BackpackA", Backpack());
                Enter(ZippyHarness.ItemId, Harness());
                RegisterHook();
                RegisterShells();
                RegisterGear();
            }
            finally { EngineLoop.AssetMode = false; }
        }

        /// <summary>
        /// These are partial methods. A part of the class that gives no body for one of them makes
        /// the compiler drop both its declaration and its call in Register. RegisterShells has its
        /// body in the shells part of this class.
        /// </summary>
        static partial void RegisterHook();
        static partial void RegisterShells();
        static partial void RegisterGear();

        internal static void Enter(string id, GameObject prefab)
        {
            // Each id gets a new FVRObject whose name and ItemID both equal the id. Assigning
            // through IM.OD's indexer replaces an earlier entry with the same id.
            FVRObject item = ScriptableObject.CreateInstance<FVRObject>();
            item.name = item.ItemID = id;
            item.Prefab = prefab;
            FVRPhysicalObject physical = prefab.GetComponent<FVRPhysicalObject>();
            // The prefab's physical object is pointed back at its database entry; a prefab without
            // an FVRPhysicalObject component is skipped here.
            if (physical != null) physical.ObjectWrapper = item;
            IM.OD[id] = item;
        }

        /// <summary>
        /// A spawned copy of an item, live in the scene at the given place.
        /// </summary>
        public static T Spawn<T>(string id, Vector3 position) where T : Component
        {
            // The prefab is instantiated from the item's database entry and then moved to the
            // given position. The requested component comes from the copy's root only, so a T that
            // sits on a child object, or is missing, gives null.
            GameObject copy = Object.Instantiate(IM.OD[id].Prefab);
            copy.transform.position = position;
            return copy.GetComponent<T>();
        }

        public static Mesh BoxMesh(Vector3 size)
        {
            Vector3 h = size * 0.5f;
            Mesh mesh = new Mesh();
            Vector3[] corners = new Vector3[8];
            // Corner i takes its signs from its bits: bit 0 picks x, bit 1 picks y and bit 2 picks
            // z, each negative when the bit is 0. For example, i = 5 (binary 101) gives (+h.x,
            // -h.y, +h.z).
            for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            mesh.vertices = corners;
            // There are 12 triangles, two for each face. The first six indices use corners 0 to 3
            // (bit 2 clear), which is the −z face; the next six are +z, then −y, +y, −x and +x.
            // Only vertices and triangles are set, with no normals or UVs.
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            return mesh;
        }

        public static Transform Part(Transform parent, string name, Vector3 localPosition, string layer = "Default")
        {
            Transform t = Host.Child(parent, name, localPosition);
            // A layer given by name sets only this object's layer, not the layers of its children.
            t.gameObject.layer = LayerMask.NameToLayer(layer);
            return t;
        }

        internal static T Visual<T>(Transform parent, string name, Vector3 size) where T : Renderer
        {
            // The visual is a child at its parent's origin with a box mesh of the given size. Each
            // call makes its own Material, so two visuals never share one.
            Transform t = Part(parent, name, Vector3.zero);
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = BoxMesh(size);
            T renderer = t.gameObject.AddComponent<T>();
            renderer.sharedMaterial = new Material();
            return renderer;
        }

        internal static AudioClip Clip(string name) { return new AudioClip(name, 0.05f); }

        private static FVRQuickBeltSlot Slot(Transform parent, string name, Vector3 localPosition)
        {
            Transform t = Part(parent, name, localPosition);
            FVRQuickBeltSlot slot = t.gameObject.AddComponent<FVRQuickBeltSlot>();
            // Every slot gets a Pose child at its origin and a 0.5 m hover box that is a child of
            // the slot.
            slot.PoseOverride = Part(t, "Pose", Vector3.zero);
            slot.HoverGeo = Visual<MeshRenderer>(t, "Hover", new Vector3(0.5f, 0.5f, 0.5f)).gameObject;
            return slot;
        }

        /// <summary>
        /// The game's backpack: a Massive extraction slot and a sphere equipment slot.
        /// </summary>
        private static GameObject Backpack()
        {
            GameObject root = new GameObject("BackpackA") { layer = LayerMask.NameToLayer("Interactable") };
            root.AddComponent<BoxCollider>().size = new Vector3(0.35f, 0.45f, 0.2f);
            root.AddComponent<Rigidbody>();
            PlayerBackPack pack = root.AddComponent<PlayerBackPack>();
            // In Slots, the extraction slot is index 0 (15 cm behind the pack, Massive, Rectangle)
            // and the equipment slot is index 1 (20 cm to the right, Medium, Sphere).
            FVRQuickBeltSlot extraction = Slot(root.transform, "Extraction", new Vector3(0f, 0f, -0.15f));
            extraction.SizeLimit = FVRPhysicalObject.FVRPhysicalObjectSize.Massive;
            extraction.Shape = FVRQuickBeltSlot.QuickbeltSlotShape.Rectangle;
            FVRQuickBeltSlot equipment = Slot(root.transform, "Equipment", new Vector3(0.2f, 0f, 0f));
            equipment.SizeLimit = FVRPhysicalObject.FVRPhysicalObjectSize.Medium;
            equipment.Shape = FVRQuickBeltSlot.QuickbeltSlotShape.Sphere;
            pack.Slots = new[] { extraction, equipment };
            return root;
        }

        /// <summary>
        /// The harness: body box, dock, rope exit, carabiner, ropes, rope grip, audio, chest display and three
        /// slots on mount pivots beside the waist pivot.
        /// </summary>
        private static GameObject Harness()
        {
            GameObject root = new GameObject("MrZippy") { layer = LayerMask.NameToLayer("Interactable") };
            Transform t = root.transform;
            root.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.2f);
            root.AddComponent<Rigidbody>().mass = 2f;
            Visual<MeshRenderer>(t, "Harness visual", new Vector3(0.3f, 0.3f, 0.2f));
            ZippyHarness harness = root.AddComponent<ZippyHarness>();
            harness.Size = FVRPhysicalObject.FVRPhysicalObjectSize.Large;
            harness.PoseOverride = Part(t, "Pose", Vector3.zero);
            // When worn, the harness is posed from a point 5 cm above its root. When held, the
            // pose is the root itself.
            harness.QBPoseOverride = Part(t, "Worn pose", new Vector3(0f, 0.05f, 0f));
            // The dock, rope exit and retrieval point all sit 10 to 12 cm up and at the front, 10
            // to 14 cm forward of the centre, with the retrieval point furthest out.
            harness.Dock = Part(t, "Dock", new Vector3(0f, 0.1f, 0.12f));
            harness.RopeExit = Part(t, "RopeExit", new Vector3(0f, 0.12f, 0.1f));
            harness.RetrievalPoint = Part(t, "RetrievalPoint", new Vector3(0f, 0.1f, 0.14f));

            // The carabiner is a child of the Dock at zero offset, so it starts seated at the
            // dock, and it is on the Interactable layer so it can be picked up.
            Transform clip = Part(harness.Dock, "Carabiner", Vector3.zero, "Interactable");
            ZippyCarabiner carabiner = clip.gameObject.AddComponent<ZippyCarabiner>();
            carabiner.Gate = Part(clip, "Gate", new Vector3(0.01f, 0f, 0f));
            carabiner.ClipPoint = Part(clip, "ClipPoint", new Vector3(0f, 0.04f, 0f));
            carabiner.RopePoint = Part(clip, "RopePoint", new Vector3(0f, -0.03f, 0f));
            carabiner.HeldGrip = Part(clip, "HeldGrip", Vector3.zero);
            // The pickup volume is a trigger sphere on the carabiner's own object, left at its
            // default size.
            carabiner.PickupVolume = clip.gameObject.AddComponent<SphereCollider>();
            carabiner.PickupVolume.isTrigger = true;
            Visual<MeshRenderer>(clip, "Carabiner body", new Vector3(0.03f, 0.08f, 0.01f));
            Visual<MeshRenderer>(clip, "CordHitch", new Vector3(0.01f, 0.01f, 0.01f));
            harness.Carabiner = carabiner;

            harness.Rope = Part(t, "Rope", Vector3.zero).gameObject.AddComponent<LineRenderer>();
            // The rope's texture repeats 12 times along the line. FeedRope is given two points
            // below, so it draws a single straight segment.
            harness.Rope.sharedMaterial = new Material { mainTextureScale = new Vector2(12f, 1f) };
            harness.FeedRope = Part(t, "FeedRope", Vector3.zero).gameObject.AddComponent<LineRenderer>();
            harness.FeedRope.positionCount = 2;

            Transform gripObject = Part(t, "RopeGrip", Vector3.zero, "Interactable");
            ZippyRopeGrip grip = gripObject.gameObject.AddComponent<ZippyRopeGrip>();
            // Harness and grip reference each other: grip.Harness is set here and harness.RopeGrip
            // below. The upper rope segment also points back to the grip through Owner.
            grip.Harness = harness;
            grip.GrabVolume = gripObject.gameObject.AddComponent<CapsuleCollider>();
            grip.GrabVolume.isTrigger = true;
            Transform upper = Part(gripObject, "Upper rope", Vector3.zero, "Interactable");
            ZippyRopeSegment segment = upper.gameObject.AddComponent<ZippyRopeSegment>();
            segment.Owner = grip;
            segment.Volume = upper.gameObject.AddComponent<CapsuleCollider>();
            segment.Volume.isTrigger = true;
            grip.UpperVolume = segment;
            harness.RopeGrip = grip;

            Transform audioObject = Part(t, "Audio", Vector3.zero);
            ZippyAudio audio = audioObject.gameObject.AddComponent<ZippyAudio>();
            // Each of the four audio sources sits on its own child object under Audio.
            audio.Events = Part(audioObject, "Events", Vector3.zero).gameObject.AddComponent<AudioSource>();
            audio.Retrieval = Part(audioObject, "Retrieval", Vector3.zero).gameObject.AddComponent<AudioSource>();
            audio.Ratchets = Part(audioObject, "Ratchets", Vector3.zero).gameObject.AddComponent<AudioSource>();
            audio.Slide = Part(audioObject, "Slide", Vector3.zero).gameObject.AddComponent<AudioSource>();
            // Each Clip call makes a new clip, so no two fields share one.
            audio.Attachment = Clip("Attachment"); audio.Detachment = Clip("Detachment"); audio.Breakaway = Clip("Breakaway");
            audio.RetrievalLoop = Clip("RetrievalLoop"); audio.PayoutRatchet = Clip("PayoutRatchet");
            audio.HaulRatchet = Clip("HaulRatchet"); audio.SlideLoop = Clip("SlideLoop");
            harness.Audio = audio;

            // The chest display is built while AssetMode is still set by Register, and it is
            // stored as a prefab reference rather than placed under the harness.
            harness.HarnessPointPrefab = Display();

            // The waist pivot is 10 cm below the root. The three mounts share that height: the
            // rear mount is 12 cm behind it, and the left and right mounts are 16 cm to either
            // side. Each slot sits at its mount's origin.
            Transform waist = Part(t, "WaistVisualPivot", new Vector3(0f, -0.1f, 0f));
            harness.Slots = new[]
            {
                Slot(Part(t, "Rear mount", new Vector3(0f, -0.1f, -0.12f)), "Rear slot", Vector3.zero),
                Slot(Part(t, "Left mount", new Vector3(-0.16f, -0.1f, 0f)), "Left slot", Vector3.zero),
                Slot(Part(t, "Right mount", new Vector3(0.16f, -0.1f, 0f)), "Right slot", Vector3.zero),
            };
            // Slot leaves Type and SizeLimit unset, so all three are made Standard and Medium
            // here, after they are built.
            foreach (FVRQuickBeltSlot slot in harness.Slots) { slot.Type = FVRQuickBeltSlot.QuickbeltSlotType.Standard; slot.SizeLimit = FVRPhysicalObject.FVRPhysicalObjectSize.Medium; }
            // NativeBackpackSlots is added last and handed the finished harness, with its Slots
            // already filled.
            root.AddComponent<NativeBackpackSlots>().Harness = harness;
            return root;
        }

        /// <summary>
        /// The chest display prefab: status images and labels, their sprites, the housing, Dock and Feed.
        /// </summary>
        private static GameObject Display()
        {
            // No layer is named here, so the display root stays on layer 0, unlike the
            // Interactable item roots.
            GameObject root = new GameObject("Harness point display");
            Transform t = root.transform;
            Visual<MeshRenderer>(t, "Housing", new Vector3(0.08f, 0.05f, 0.02f));
            ZippyStatusDisplay display = root.AddComponent<ZippyStatusDisplay>();
            display.LineImage = Part(t, "Line image", Vector3.zero).gameObject.AddComponent<ZippyStatusImage>();
            display.RailImage = Part(t, "Rail image", Vector3.zero).gameObject.AddComponent<ZippyStatusImage>();
            display.ReleaseImage = Part(t, "Release image", Vector3.zero).gameObject.AddComponent<ZippyStatusImage>();
            display.ReverseImage = Part(t, "Reverse image", Vector3.zero).gameObject.AddComponent<ZippyStatusImage>();
            display.LineLabel = Part(t, "Line label", Vector3.zero).gameObject.AddComponent<ZippyStatusText>();
            display.RailLabel = Part(t, "Rail label", Vector3.zero).gameObject.AddComponent<ZippyStatusText>();
            display.Fixed = new Sprite { name = "Fixed" }; display.Automatic = new Sprite { name = "Automatic" };
            display.Braked = new Sprite { name = "Braked" }; display.Sliding = new Sprite { name = "Sliding" };
            display.Dock = Part(t, "Dock", Vector3.zero);
            // Feed sits 3 cm below the display's Dock, which is at the display's origin.
            display.Feed = Part(t, "Feed", new Vector3(0f, -0.03f, 0f));
            return root;
        }
    }
}
