// The host's part: starts the plug-in in the stand-in host (its log goes to the console), then a player puts the
// harness on, clips the carabiner onto a grab point, loses the floor, is caught by the rope and detaches; back on
// the floor, fires a support shell at the wall and clips onto its anchor.
using System;
using System.IO;
using FistVR;
using quaternion.MrZippy;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            Host host = Host.Start(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));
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

            // Back on the floor, the left hand fires a support shell at the wall and the clip goes onto its anchor.
            host.Floor.SetActive(true);
            host.Rig.TeleportToPoint(Vector3.zero, true, Vector3.forward);
            host.Run(0.5f);
            player.Reach(host.Left, host.Rig.transform.TransformPoint(new Vector3(-0.25f, 1.2f, 0.3f)));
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

        private static void Step(string what, ZippyHarness harness)
        {
            Console.WriteLine("{0,-34} state {1,-9} locked length {2:F3} m, chest to clip {3:F3} m", what, harness.State,
                harness.LockedLength, Vector3.Distance(harness.TetherOrigin, harness.Carabiner.ClipPoint.position));
        }
    }
}
