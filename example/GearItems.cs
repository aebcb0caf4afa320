// The host's part: the hard hat, the manual card and the game's construction helmet, laid out as their prefabs are.
using System.Collections.Generic;
using FistVR;
using quaternion.MrZippy;
using UnityEngine;

namespace Example
{
    public static partial class Items
    {
        static partial void RegisterGear()
        {
            Enter(ZippyHardHat.NativeId, Helmet());
            Enter(ZippyHardHat.ItemId, HardHat());
            Enter(ZippyManualCard.ItemId, Card());
        }

        /// <summary>
        /// A saved item brought back as the game's vault loading does: spawned, then configured from its flags.
        /// </summary>
        public static T Restore<T>(string id, Vector3 position, Dictionary<string, string> flags) where T : FVRPhysicalObject
        {
            T item = Spawn<T>(id, position);
            item.ConfigureFromFlagDic(flags);
            return item;
        }

        /// <summary>
        /// The game's construction helmet: a scaled, tilted shell with a lamp on it, a brim that makes it 0.34 m wide,
        /// and a collision mesh with no renderer.
        /// </summary>
        private static GameObject Helmet()
        {
            GameObject root = new GameObject(ZippyHardHat.NativeId);
            Transform shell = Visual<MeshRenderer>(root.transform, "Shell", new Vector3(0.2f, 0.15f, 0.24f)).transform;
            shell.localPosition = new Vector3(0f, 0.08f, 0f);
            shell.localScale = Vector3.one * 1.1f;
            shell.localRotation = Quaternion.Euler(-8f, 0f, 0f);
            Transform brim = Visual<MeshRenderer>(root.transform, "Brim", new Vector3(0.2f, 0.01f, 0.2f)).transform;
            brim.localScale = new Vector3(1.7f, 1f, 1.8f);
            brim.localPosition = new Vector3(0f, 0f, 0.03f);
            Transform lamp = Visual<MeshRenderer>(shell, "Lamp", new Vector3(0.04f, 0.04f, 0.06f)).transform;
            lamp.localPosition = new Vector3(0f, 0.06f, 0.16f);
            lamp.localRotation = Quaternion.Euler(30f, 0f, 0f);
            Part(root.transform, "Collision", new Vector3(0f, 0.08f, 0f)).gameObject.AddComponent<MeshFilter>().sharedMesh = BoxMesh(Vector3.one * 0.1f);
            return root;
        }

        /// <summary>
        /// The hard hat: a placeholder Solid box that the native helmet's look is fitted into.
        /// </summary>
        private static GameObject HardHat()
        {
            GameObject root = new GameObject("MrZippy hard hat") { layer = LayerMask.NameToLayer("Interactable") };
            root.AddComponent<Rigidbody>().mass = 0.4f;
            ZippyHardHat hat = root.AddComponent<ZippyHardHat>();
            hat.Solid = root.AddComponent<BoxCollider>();
            hat.Solid.size = new Vector3(0.2f, 0.1f, 0.2f);
            hat.Size = FVRPhysicalObject.FVRPhysicalObjectSize.Medium;
            return root;
        }

        /// <summary>
        /// The manual card on NoSelfCol: the card face, its grab pose and the legacy line instructions.
        /// </summary>
        private static GameObject Card()
        {
            GameObject root = new GameObject("MrZippy manual") { layer = LayerMask.NameToLayer("NoSelfCol") };
            root.AddComponent<BoxCollider>().size = new Vector3(0.21f, 0.15f, 0.01f);
            root.AddComponent<Rigidbody>().mass = 0.05f;
            Visual<MeshRenderer>(root.transform, "Card face", new Vector3(0.21f, 0.15f, 0.005f));
            ZippyManualCard card = root.AddComponent<ZippyManualCard>();
            card.Size = FVRPhysicalObject.FVRPhysicalObjectSize.Small;
            card.PoseOverride = Part(root.transform, "Pose", new Vector3(0f, -0.06f, 0f));
            card.LegacyLineInstructions = Visual<MeshRenderer>(root.transform, "Legacy line instructions", new Vector3(0.2f, 0.05f, 0.001f)).gameObject;
            card.LegacyLineInstructions.transform.localPosition = new Vector3(0f, -0.04f, -0.006f);
            return root;
        }
    }
}
