// The host's part: the climbing hook laid out as its prefab is, and the game's sosigs (links, armor wearables) built in
// the level.
using FistVR;
using quaternion.MrZippy;
using UnityEngine;

namespace Example
{
    public static partial class Items
    {
        static partial void RegisterHook() { Enter(MrGrippy.ItemId, Hook()); }

        /// <summary>
        /// The hook: a stem along +up (the solid pickup capsule), HeadContact at its tip, four prongs (HookBones with
        /// their solid colliders) beside the head, the mechanism audio and the climb point at the butt. Held in a
        /// hand, the head points where the hand points.
        /// </summary>
        private static GameObject Hook()
        {
            GameObject root = new GameObject("MrGrippy") { layer = LayerMask.NameToLayer("Interactable") };
            Transform t = root.transform;
            root.AddComponent<Rigidbody>().mass = 0.5f;
            CapsuleCollider stem = root.AddComponent<CapsuleCollider>();
            stem.center = new Vector3(0f, 0.05f, 0f); stem.radius = 0.02f; stem.height = 0.16f;
            Visual<MeshRenderer>(t, "Hook visual", new Vector3(0.04f, 0.16f, 0.04f)).transform.localPosition = stem.center;
            MrGrippy hook = root.AddComponent<MrGrippy>();
            hook.Size = FVRPhysicalObject.FVRPhysicalObjectSize.Small;
            hook.PoseOverride = Part(t, "Pose", Vector3.zero);
            hook.PoseOverride.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            hook.PickupVolume = stem;
            hook.HeadContact = Part(t, "HeadContact", new Vector3(0f, 0.13f, 0f));
            hook.HookBones = new Transform[4];
            hook.HookAngles = new float[4];
            for (int i = 0; i < 4; i++)
            {
                Quaternion around = Quaternion.Euler(0f, 90f * i, 0f);
                Transform bone = Part(t, "Prong " + i, new Vector3(0f, 0.11f, 0f) + around * new Vector3(0.025f, 0f, 0f), "Interactable");
                bone.localRotation = around;
                bone.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.008f, 0.04f, 0.008f);
                hook.HookBones[i] = bone;
                hook.HookAngles[i] = 70f;
            }
            hook.MechanismAudio = Part(t, "Mechanism", Vector3.zero).gameObject.AddComponent<AudioSource>();
            hook.AttachmentClick = Clip("AttachmentClick"); hook.DetachmentClick = Clip("DetachmentClick");
            Transform brim = Part(t, "ClimbPoint", Vector3.zero, "Interactable");
            GrippyClimbPoint climb = brim.gameObject.AddComponent<GrippyClimbPoint>();
            SphereCollider volume = brim.gameObject.AddComponent<SphereCollider>();
            volume.isTrigger = true; volume.radius = 0.04f;
            climb.Volume = volume;
            hook.ClimbPoint = climb;
            return root;
        }

        /// <summary>
        /// A standing sosig (kinematic head and torso links) at a place in the level. With armor, the torso wears a vest
        /// whose material is named armor ("LightArmor_Vest", "MediumArmor_Vest", ...), blunt melee multiplier 0.5.
        /// </summary>
        public static Sosig Sosig(Vector3 position, string armor = null)
        {
            Sosig sosig = new GameObject("Sosig").AddComponent<Sosig>();
            sosig.transform.position = position;
            SosigLink torso = Link(sosig, "Torso", new Vector3(0f, 1.2f, 0f), 0.15f, 0.6f);
            Link(sosig, "Head", new Vector3(0f, 1.65f, 0f), 0.12f, 0.24f);
            if (armor == null) return sosig;
            GameObject vest = new GameObject("Vest");
            vest.transform.SetParent(torso.transform, false);
            SosigWearable wearable = vest.AddComponent<SosigWearable>();
            wearable.L = torso;
            wearable.MeleeDamMult_Blunt = 0.5f;
            wearable.Cols.Add(vest.AddComponent<BoxCollider>());
            ((BoxCollider)wearable.Cols[0]).size = new Vector3(0.36f, 0.5f, 0.36f);
            MatDef material = ScriptableObject.CreateInstance<MatDef>();
            material.name = armor;
            vest.AddComponent<PMat>().MatDef = material;
            torso.Wearables.Add(wearable);
            return sosig;
        }

        private static SosigLink Link(Sosig sosig, string name, Vector3 localPosition, float radius, float height)
        {
            GameObject o = Host.Child(sosig.transform, name, localPosition).gameObject;
            SosigLink link = o.AddComponent<SosigLink>();
            link.S = sosig;
            link.R = o.AddComponent<Rigidbody>();
            link.R.isKinematic = true;
            CapsuleCollider c = o.AddComponent<CapsuleCollider>();
            c.radius = radius; c.height = height;
            link.C = c;
            sosig.Links.Add(link);
            return link;
        }
    }
}
