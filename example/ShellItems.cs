// The host's part: the support shell rounds with their anchor and projectile, the two launchers they fire from,
// the game's stock grenade rounds (classes 70 and 120) and the ammo panel, entered in IM.OD and AM.
using System.Collections.Generic;
using FistVR;
using quaternion.MrZippy;
using UnityEngine;

namespace Example
{
    public static partial class Items
    {
        public const string M203Launcher = "M203Launcher", GPLauncher = "GPLauncher", AmmoPanel = "AmmoSpawnerV2";
        /// <summary>
        /// Each stock id names its round type and class: type 23 with class 70, and type 68 with
        /// class 120. These are the same numbers passed to StockRound below.
        /// </summary>
        public const string StockM203 = "StockRound_23_70", StockGP = "StockRound_68_120";

        static partial void RegisterShells()
        {
            // The three AM tables are emptied first, so a repeated Start does not keep rows from
            // before. StockRound then adds one row to each table for each round type.
            AM.STypeDic.Clear(); AM.STypeClassLists.Clear(); AM.SRoundDisplayDataDic.Clear();
            // One anchor and one projectile are built and shared by both support shell rounds. The
            // stock rounds use a separate grenade projectile, which is never entered in IM.OD.
            SupportShellAnchor anchor = Anchor();
            GameObject projectile = Projectile(anchor);
            // Both shell rounds must be entered before StockRound runs, because StockRound reads
            // IM.OD[M203Id] and IM.OD[GPId] to list the shell class beside each stock class.
            Enter(SupportShellRound.M203Id, ShellRound(SupportShellRound.M203Name, 23, anchor, projectile, new Vector3(0f, 0f, 0.104f)));
            Enter(SupportShellRound.GPId, ShellRound(SupportShellRound.GPName, 68, anchor, projectile, new Vector3(0f, 0f, 0.09f)));
            GameObject grenade = new GameObject("Grenade");
            grenade.AddComponent<BallisticProjectile>().MaxRange = 150f;
            StockRound(StockM203, 23, 70, 11, grenade);
            StockRound(StockGP, 68, 120, 12, grenade);
            // The 23 launcher is built as an AttachableFirearm and the 68 launcher as an
            // FVRFireArm. Launcher's two type checks fill in whichever of these the component is.
            Enter(M203Launcher, Launcher<AttachableFirearm>(M203Launcher, 23));
            Enter(GPLauncher, Launcher<FVRFireArm>(GPLauncher, 68));
            AmmoSpawnerV2 panel = new GameObject(AmmoPanel).AddComponent<AmmoSpawnerV2>();
            // The ammo panel's round type is 23, the same type as the M203 rounds and launcher.
            panel.RoundType = (FireArmRoundType)23;
            Enter(AmmoPanel, panel.gameObject);
        }

        /// <summary>
        /// The anchor: a trigger box volume and the support's visual, shown only in flight or once planted.
        /// </summary>
        private static SupportShellAnchor Anchor()
        {
            GameObject root = new GameObject("SupportShellAnchor") { layer = LayerMask.NameToLayer("Interactable") };
            SupportShellAnchor anchor = root.AddComponent<SupportShellAnchor>();
            anchor.Volume = root.AddComponent<BoxCollider>();
            anchor.Volume.isTrigger = true;
            // The support visual is a 4 × 4 × 11 cm box that is a child of the anchor.
            anchor.SupportVisual = Visual<MeshRenderer>(root.transform, "SupportVisual", new Vector3(0.04f, 0.04f, 0.11f)).gameObject;
            return anchor;
        }

        private static GameObject Projectile(SupportShellAnchor anchor)
        {
            GameObject root = new GameObject("SupportShellProjectile");
            // The shell projectile and the grenade both get a MaxRange of 150.
            root.AddComponent<BallisticProjectile>().MaxRange = 150f;
            root.AddComponent<SupportShellProjectile>().AnchorPrefab = anchor;
            return root;
        }

        /// <summary>
        /// A 40 mm round: pickup capsule on the root, the solid RoundPhysics capsule, live and fired case renderers.
        /// </summary>
        private static FVRFireArmRound Round(string name, int type, int roundClass, GameObject projectile)
        {
            GameObject root = new GameObject(name) { layer = LayerMask.NameToLayer("Interactable") };
            // Stock rounds get this mass too, because every round built here goes through Round.
            root.AddComponent<Rigidbody>().mass = SupportShellProjectile.PhysicalMass;
            CapsuleCollider pickup = root.AddComponent<CapsuleCollider>();
            // Direction 2 lays the capsule along local z. The pickup trigger has a 3 cm radius and
            // is 17 cm long, centred 3 cm forward. The solid capsule on the child shares that
            // centre but is narrower (2.1 cm) and shorter (16 cm), so a hand reaches the trigger
            // before it reaches the solid capsule.
            pickup.isTrigger = true; pickup.direction = 2;
            pickup.center = new Vector3(0f, 0f, 0.03f); pickup.radius = 0.03f; pickup.height = 0.17f;
            CapsuleCollider solid = Part(root.transform, "RoundPhysics", Vector3.zero).gameObject.AddComponent<CapsuleCollider>();
            solid.direction = 2; solid.center = pickup.center; solid.radius = 0.021f; solid.height = 0.16f;
            FVRFireArmRound round = root.AddComponent<FVRFireArmRound>();
            round.Size = FVRPhysicalObject.FVRPhysicalObjectSize.Small;
            round.RoundType = (FireArmRoundType)type;
            round.RoundClass = (FireArmRoundClass)roundClass;
            round.UnfiredRenderer = Visual<MeshRenderer>(root.transform, "Unfired", new Vector3(0.04f, 0.04f, 0.16f));
            round.FiredRenderer = Visual<MeshRenderer>(root.transform, "Fired", new Vector3(0.04f, 0.05f, 0.1f));
            // Only the unfired case shows when the round is built; the fired renderer starts
            // hidden.
            round.FiredRenderer.enabled = false;
            round.BallisticProjectilePrefab = projectile;
            return round;
        }

        private static GameObject ShellRound(string name, int type, SupportShellAnchor anchor, GameObject projectile, Vector3 eye)
        {
            // Shell rounds take their class from SupportShellRound.ClassValue, not from a number
            // passed in as the stock rounds do.
            FVRFireArmRound round = Round(name, type, SupportShellRound.ClassValue, projectile);
            SupportShellRound shell = round.gameObject.AddComponent<SupportShellRound>();
            shell.AnchorPrefab = anchor;
            shell.EyeLocal = eye;
            return round.gameObject;
        }

        /// <summary>
        /// A stock round of the game, with its tail and sounds, listed in AM as loading its bundle would; the
        /// support shell class of the same type is listed beside it, but the panel's display data shows only the
        /// stock class.
        /// </summary>
        private static void StockRound(string id, int type, int roundClass, int tail, GameObject projectile)
        {
            FVRFireArmRound round = Round(id, type, roundClass, projectile);
            // Six fields are counted up from one base number. For example, a base of 11 gives
            // TailClass 11, TailClassSuppressed 12, ImpactSound_Unfired 13, ImpactSound_Fired 14,
            // PopType 15 and HandlingGrabSound 16.
            round.TailClass = tail; round.TailClassSuppressed = tail + 1; round.ImpactSound_Unfired = tail + 2;
            round.ImpactSound_Fired = tail + 3; round.PopType = tail + 4; round.HandlingGrabSound = tail + 5; round.IsHighPressure = true;
            Enter(id, round.gameObject);
            FireArmRoundType t = (FireArmRoundType)type;
            var stock = new FVRFireArmRoundDisplayData.DisplayDataClass { Class = round.RoundClass, ObjectID = IM.OD[id] };
            // Type 23 pairs with the M203 shell. Any other type pairs with the GP shell.
            var shell = new FVRFireArmRoundDisplayData.DisplayDataClass { Class = SupportShellRound.AmmoClass, ObjectID = IM.OD[type == 23 ? SupportShellRound.M203Id : SupportShellRound.GPId] };
            AM.STypeDic[t] = new Dictionary<FireArmRoundClass, FVRFireArmRoundDisplayData.DisplayDataClass> { [stock.Class] = stock, [shell.Class] = shell };
            // Both lists put the stock class first and the shell class second.
            AM.STypeClassLists[t] = new List<FireArmRoundClass> { stock.Class, shell.Class };
            FVRFireArmRoundDisplayData data = ScriptableObject.CreateInstance<FVRFireArmRoundDisplayData>();
            data.Classes = new[] { stock };
            AM.SRoundDisplayDataDic[t] = data;
        }

        /// <summary>
        /// A launcher with one chamber (its ProxyRound where the loaded round shows) and a muzzle ahead of it.
        /// </summary>
        private static GameObject Launcher<T>(string name, int type) where T : FVRPhysicalObject
        {
            GameObject root = new GameObject(name) { layer = LayerMask.NameToLayer("Interactable") };
            root.AddComponent<BoxCollider>().size = new Vector3(0.06f, 0.08f, 0.35f);
            root.AddComponent<Rigidbody>().mass = 1.5f;
            Visual<MeshRenderer>(root.transform, "Tube", new Vector3(0.05f, 0.05f, 0.3f));
            T gun = root.AddComponent<T>();
            gun.Size = FVRPhysicalObject.FVRPhysicalObjectSize.Medium;
            // The muzzle is 18 cm forward and the chamber 8 cm back, so a fired round leaves 26 cm
            // ahead of where it sits in the chamber.
            Transform muzzle = Part(root.transform, "Muzzle", new Vector3(0f, 0f, 0.18f));
            FVRFireArmChamber chamber = Part(root.transform, "Chamber", new Vector3(0f, 0f, -0.08f)).gameObject.AddComponent<FVRFireArmChamber>();
            chamber.RoundType = (FireArmRoundType)type;
            chamber.ProxyRound = Part(chamber.transform, "ProxyRound", Vector3.zero);
            chamber.Firearm = gun;
            // Muzzle, chamber and launch speed are set only for whichever of the two types the
            // component is. A T that is neither keeps only the chamber's back-link through
            // chamber.Firearm.
            if (gun is FVRFireArm firearm) { firearm.MuzzlePos = muzzle; firearm.Chamber = chamber; firearm.MuzzleVelocity = SupportShellProjectile.LaunchSpeed; }
            if (gun is AttachableFirearm attachable) { attachable.MuzzlePos = muzzle; attachable.Chamber = chamber; attachable.MuzzleVelocity = SupportShellProjectile.LaunchSpeed; }
            return root;
        }
    }
}
