// The host's part: starts the plug-in in the stand-in host (its log goes to the console) and plays a few scenes as a
// player would: the harness (worn, clipped onto a grab point, caught by the rope, detached), its controls (the
// chest point moved, the rope hauled in), the rope in the world (a snap turn, a post it bends on), a support shell fired
// at the wall and clipped onto, the climbing hook thrown into the wall, climbed on and taken back, the hard hat and
// the manual card pulled in with the laser.
using System;
using System.IO;
using System.Linq;
using FistVR;
using quaternion.MrZippy;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            // Each run starts from the default settings; the controls scene saves a moved chest point.
            if (File.Exists(Host.ConfigFile(Config))) File.Delete(Host.ConfigFile(Config));
            Harness();
            Controls();
            World();
            Shells();
            Hook();
            Gear();
        }

        private static readonly string Config = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

        private static Host Begin(string scene, out Player player)
        {
            Console.WriteLine("== " + scene);
            Host host = Host.Start(Config);
            host.Run(0.5f);
            player = new Player(host);
            return host;
        }

        private static void Harness()
        {
            Host host = Begin("The harness", out Player player);
            ZippyHarness harness = player.WearHarness();
            Step("harness worn at the back slot", harness);
            player.TakeCarabiner(host.Right, harness);
            Step("carabiner taken from the chest", harness);
            player.ClipOnto(host.Right, harness, host.GrabPoint.transform.position);
            Step("clipped onto the grab point", harness);
            player.Reach(host.Right, host.Rig.transform.TransformPoint(new Vector3(0.25f, 1.2f, 0.3f)));
            host.Floor.SetActive(false);
            host.Run(2f);
            Step("floor gone, caught by the rope", harness);
            player.ChestPad(new Vector2(0f, 1f));
            Step("detached with the chest pad", harness);
            host.Run(1.5f);
            Step("carabiner reeled in", harness);
        }

        private static void Controls()
        {
            // Move the chest point 5 cm up (grip + trigger + pad click, then let go), clip on and haul 20 cm of rope
            // in (grip + trigger on the rope, pulling toward the chest).
            Host host = Begin("The harness controls", out Player player);
            ZippyHarness harness = player.WearHarness();
            PlayerHarnessPoint point = PlayerHarnessPoint.Instance;
            player.Reach(host.Left, point.Position);
            player.Press(host.Left, c => c.Grip = c.Trigger = true);
            player.Press(host.Left, c => c.Touchpad = true);
            player.Reach(host.Left, point.Position + new Vector3(0f, 0.05f, 0f));
            player.Press(host.Left, c => c.Grip = c.Trigger = c.Touchpad = false);
            Console.WriteLine("chest point moved, config file: {0}", File.ReadAllLines(Host.ConfigFile(Config)).First(l => l.StartsWith("Local Y")));
            player.TakeCarabiner(host.Right, harness);
            player.ClipOnto(host.Right, harness, host.GrabPoint.transform.position);
            Step("clipped on", harness);
            Vector3 rope = harness.Carabiner.RopePosition - harness.TetherOrigin;
            player.Reach(host.Right, harness.TetherOrigin + rope * 0.5f);
            player.Press(host.Right, c => c.Grip = c.Trigger = true);
            player.Pull(host.Right, -rope.normalized * 0.2f);
            host.Run(0.5f);
            Step("hauled in on the rope", harness);
        }

        private static void World()
        {
            // Clipped to a point ahead, the player turns in place, then walks past a post.
            Host host = Begin("The rope in the world", out Player player);
            host.Rig.TeleportToPoint(new Vector3(10f, 0f, 0f), true, Vector3.forward);
            ZippyHarness harness = player.WearHarness();
            Host.Box("Post", new Vector3(10.3f, 1f, 0.5f), new Vector3(0.1f, 2f, 0.1f));
            WorldItems.GrabPoint("Post anchor", new Vector3(10f, 1.25f, 0.85f));
            player.TakeCarabiner(host.Right, harness);
            player.ClipOnto(host.Right, harness, new Vector3(10f, 1.25f, 0.85f));
            Vector3 pivot = harness.TetherOrigin, neck = host.Body.NeckJointTransform.position;
            host.Rig.TeleportToPoint(new Vector3(neck.x, host.Rig.transform.position.y, neck.z), false, Vector3.right);
            Console.WriteLine("snap turn moved the tether pivot {0:F4} m", Vector3.Distance(pivot, harness.TetherOrigin));
            player.Walk(new Vector3(0.6f, 0f, 0f), 0.5f);
            Step("walked past a post", harness);
            Console.WriteLine("the rope bends on {0} of the post's edges", harness.Rope.positionCount - 2);
        }

        private static void Shells()
        {
            // The left hand fires a support shell at the wall and the clip goes onto its anchor.
            Host host = Begin("A support shell", out Player player);
            ZippyHarness harness = player.WearHarness();
            AttachableFirearm launcher = Items.Spawn<AttachableFirearm>(Items.M203Launcher, host.Left.transform.position);
            player.Press(host.Left, c => c.Grip = true);
            launcher.Chamber.SetRound(Items.Spawn<FVRFireArmRound>(SupportShellRound.M203Id, host.Left.transform.position));
            SupportShellAnchor anchor = launcher.Chamber.ProxyRound.GetComponentInChildren<SupportShellAnchor>();
            player.Press(host.Left, c => c.Trigger = true, 0.1f);
            Console.WriteLine("support shell fired at the wall: anchor planted {0} at {1}", anchor.Planted, anchor.transform.position);
            player.TakeCarabiner(host.Right, harness);
            player.ClipOnto(host.Right, harness, anchor.transform.position);
            Step("clipped onto the shell's anchor", harness);
        }

        private static void Hook()
        {
            // The climbing hook: thrown head first at the wall, climbed on, then taken back with a held A/X.
            Host host = Begin("The climbing hook", out Player player);
            MrGrippy hook = Items.Spawn<MrGrippy>(MrGrippy.ItemId, host.Right.transform.position);
            player.Press(host.Right, c => c.Grip = true);
            player.Throw(host.Right, new Vector3(0f, 0f, 3f));
            host.Run(0.4f);
            Console.WriteLine("hook thrown at the wall: planted {0}, prongs deployed {1:P0}", hook.IsAttached, hook.Deployment);
            player.Reach(host.Left, hook.ClimbPoint.transform.position);
            player.Press(host.Left, c => c.Grip = true);
            float start = host.Rig.transform.position.y;
            for (int i = 0; i < 30; i++) { host.Left.transform.localPosition += Vector3.down * 0.01f; EngineLoop.RunFrame(Host.Frame); }
            Console.WriteLine("left hand on its climb point pulls down: the player rises {0:F2} m", host.Rig.transform.position.y - start);
            GM.Options.ControlOptions.CCM = ControlOptions.CoreControlMode.Streamlined;
            player.Press(host.Left, c => c.AX = true, 0.4f);
            Console.WriteLine("A/X held 0.4 s: hook in the left hand {0}, planted {1}", host.Left.CurrentInteractable == hook, hook.IsAttached);
        }

        private static void Gear()
        {
            // The hard hat builds its look from the game's helmet; the laser pulls the manual card into the hand.
            Host host = Begin("The hard hat and the manual card", out Player player);
            ZippyHardHat hat = Items.Spawn<ZippyHardHat>(ZippyHardHat.ItemId, new Vector3(-0.6f, 0.3f, 0.6f));
            ZippyManualCard card = Items.Spawn<ZippyManualCard>(ZippyManualCard.ItemId, new Vector3(0.6f, 0.1f, 0.8f));
            host.Run(0.6f);
            Console.WriteLine("hard hat fitted to the helmet      collider {0:F3} x {1:F3} x {2:F3} m", hat.Solid.size.x, hat.Solid.size.y, hat.Solid.size.z);
            Console.WriteLine("manual card spawned                facing {0}, on layer {1}", card.transform.forward, LayerMask.LayerToName(card.gameObject.layer));
            host.Right.transform.rotation = Quaternion.LookRotation(card.transform.position - host.Right.transform.position);
            player.Press(host.Right, c => c.Grip = true);
            Console.WriteLine("laser aimed at the card, grip      card in the right hand: {0}", host.Right.CurrentInteractable == card);
        }

        private static void Step(string what, ZippyHarness harness)
        {
            Console.WriteLine("{0,-34} state {1,-9} locked length {2:F3} m, chest to clip {3:F3} m", what, harness.State,
                harness.LockedLength, Vector3.Distance(harness.TetherOrigin, harness.Carabiner.ClipPoint.position));
        }
    }
}
