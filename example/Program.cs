// The host's part: starts the plug-in in the stand-in host (its log goes to the console), then a player puts the
// harness on, clips the carabiner onto a grab point, loses the floor, is caught by the rope and detaches; then moves
// the chest point and hauls on the rope.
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
            string config = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            Host host = Host.Start(config);
            host.Run(2f);
            Player player = new Player(host);
            ZippyHarness harness = Items.Spawn<ZippyHarness>(ZippyHarness.ItemId, new Vector3(0.3f, 0.15f, 0.45f));
            host.Run(0.2f);
            player.PutOn(harness);
            Step("harness worn at the back slot", harness);
            player.TakeCarabiner(host.Right, harness);
            Step("carabiner taken from the chest", harness);
            player.ClipOnto(host.Right, harness, host.GrabPoint.transform.position);
            Step("clipped onto the grab point", harness);
            player.Reach(host.Right, host.Rig.transform.TransformPoint(new Vector3(0.25f, 1.2f, 0.3f)));
            host.Floor.SetActive(false);
            host.Run(2f);
            Step("floor gone, caught by the rope", harness);
            player.Reach(host.Left, PlayerHarnessPoint.Instance.Position);
            host.Left.Pressed.TouchpadAxes = new Vector2(0f, 1f);
            player.Press(host.Left, c => c.Touchpad = true);
            player.Press(host.Left, c => c.Touchpad = false);
            Step("detached with the chest pad", harness);
            host.Run(1.5f);
            Step("carabiner reeled in", harness);

            // Back on the floor: move the chest point 5 cm up (grip + trigger + pad click, then let go), clip on
            // again and haul 20 cm of rope in (grip + trigger on the rope, pulling toward the chest).
            host.Floor.SetActive(true);
            host.Rig.TeleportToPoint(Vector3.zero, true, Vector3.forward);
            PlayerHarnessPoint point = PlayerHarnessPoint.Instance;
            player.Reach(host.Left, point.Position);
            player.Press(host.Left, c => c.Grip = c.Trigger = true);
            player.Press(host.Left, c => c.Touchpad = true);
            player.Reach(host.Left, point.Position + new Vector3(0f, 0.05f, 0f));
            player.Press(host.Left, c => c.Grip = c.Trigger = c.Touchpad = false);
            Console.WriteLine("chest point moved, config file: {0}", File.ReadAllLines(Host.ConfigFile(config)).First(l => l.StartsWith("Local Y")));
            player.TakeCarabiner(host.Right, harness);
            player.ClipOnto(host.Right, harness, host.GrabPoint.transform.position);
            Step("clipped on again", harness);
            Vector3 rope = harness.Carabiner.RopePosition - harness.TetherOrigin;
            player.Reach(host.Right, harness.TetherOrigin + rope * 0.5f);
            player.Press(host.Right, c => c.Grip = c.Trigger = true);
            player.Pull(host.Right, -rope.normalized * 0.2f);
            host.Run(0.5f);
            Step("hauled in on the rope", harness);
        }

        private static void Step(string what, ZippyHarness harness)
        {
            Console.WriteLine("{0,-34} state {1,-9} locked length {2:F3} m, chest to clip {3:F3} m", what, harness.State,
                harness.LockedLength, Vector3.Distance(harness.TetherOrigin, harness.Carabiner.ClipPoint.position));
        }
    }
}
