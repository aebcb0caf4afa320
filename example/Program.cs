// The host's part: starts the plug-in in the stand-in host (its log goes to the console), then a player puts the
// harness on, clips the carabiner onto a grab point, loses the floor, is caught by the rope and detaches; then walks
// past a post with the rope clipped on and turns in place.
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

            // Back on the ground: clipped to a point ahead, the player turns in place, then walks past a post.
            host.Floor.SetActive(true);
            host.Rig.TeleportToPoint(new Vector3(10f, 0f, 0f), true, Vector3.forward);
            host.Run(0.5f);
            Host.Box("Post", new Vector3(10.3f, 1f, 0.5f), new Vector3(0.1f, 2f, 0.1f));
            WorldItems.GrabPoint("Post anchor", new Vector3(10f, 1.25f, 0.85f));
            player.TakeCarabiner(host.Right, harness);
            player.ClipOnto(host.Right, harness, new Vector3(10f, 1.25f, 0.85f));
            Vector3 pivot = harness.TetherOrigin, neck = host.Body.NeckJointTransform.position;
            host.Rig.TeleportToPoint(new Vector3(neck.x, host.Rig.transform.position.y, neck.z), false, Vector3.right);
            Console.WriteLine("snap turn moved the tether pivot {0:F4} m", Vector3.Distance(pivot, harness.TetherOrigin));
            WorldItems.Walk(host, new Vector3(0.6f, 0f, 0f), 0.5f);
            Step("walked past a post", harness);
            Console.WriteLine("the rope bends on {0} of the post's edges", harness.Rope.positionCount - 2);
        }

        private static void Step(string what, ZippyHarness harness)
        {
            Console.WriteLine("{0,-34} state {1,-9} locked length {2:F3} m, chest to clip {3:F3} m", what, harness.State,
                harness.LockedLength, Vector3.Distance(harness.TetherOrigin, harness.Carabiner.ClipPoint.position));
        }
    }
}
