// The host's part: starts the plug-in in the stand-in host (its log goes to the console), then a player puts the
// harness on, clips the carabiner onto a grab point, loses the floor, is caught by the rope and detaches; back on
// the floor, a hard hat and the manual card are spawned and the card is pulled in with the laser.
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

            // Back on the floor: a hard hat and the manual card are spawned, and the card is pulled in by the laser.
            host.Floor.SetActive(true);
            host.Rig.TeleportToPoint(Vector3.zero, true, Vector3.forward);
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
