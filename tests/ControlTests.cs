// The chest point's buttons, moving the chest point and hauling on the rope, done with the hands.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using FistVR;
using UnityEngine;
using Xunit;

namespace quaternion.MrZippy.Tests
{
    /// <summary>
    /// Every test starts its own world through Wear or Hang, so no state carries from one test to
    /// the next except the config file.
    /// </summary>
    public class ControlTests
    {
        /// <summary>
        /// These three fields are set only by Wear, so every test must call Wear or Hang before it
        /// uses them.
        /// </summary>
        private Host host;
        private Player player;
        private ZippyHarness harness;

        private void Wear(bool streamlined = false)
        {
            host = World.Start();
            // The control mode is a global option, and it is set here before the player and
            // harness are created, so each test chooses Standard or Streamlined once for both
            // hands.
            GM.Options.ControlOptions.CCM = streamlined ? ControlOptions.CoreControlMode.Streamlined : ControlOptions.CoreControlMode.Standard;
            player = new Player(host);
            harness = player.WearHarness();
        }

        // Worn and clipped onto the wall's grab point, standing on the floor, hands at rest.
        private void Hang(bool streamlined = false)
        {
            Wear(streamlined);
            player.TakeCarabiner(host.Right, harness);
            player.ClipOnto(host.Right, harness, host.GrabPoint.transform.position);
            // TransformPoint turns the rig-local offset into a world position, so the right hand
            // rests clear of the chest point and the rope wherever the rig stands.
            player.Reach(host.Right, host.Rig.transform.TransformPoint(new Vector3(0.25f, 1.2f, 0.3f)));
        }

        /// <summary>
        /// Interpolates on the straight chord from the tether origin (t = 0) to the carabiner's
        /// rope position (t = 1). Along(0.5f) is the midpoint, where several tests grab the rope.
        /// Once the rope wraps around something, this chord no longer follows it.
        /// </summary>
        private Vector3 Along(float t) => Vector3.Lerp(harness.TetherOrigin, harness.Carabiner.RopePosition, t);

        /// <summary>
        /// Joins the line and rail labels with a slash, so one assertion checks both at once, for
        /// example "LOCKED/NO RAIL".
        /// </summary>
        private static string Shown() => PlayerHarnessPoint.Instance.Display.LineLabel.text + "/" + PlayerHarnessPoint.Instance.Display.RailLabel.text;

        private void Pad(FVRViveHand hand, float x, float y, bool keep = false)
        {
            // The axes are written before the click, so the press carries the direction. With keep
            // set, the pad stays clicked until the test releases it, which is how a held
            // down-press keeps the lock override alive.
            hand.Pressed.TouchpadAxes = new Vector2(x, y);
            player.Press(hand, c => c.Touchpad = true);
            if (!keep) player.Press(hand, c => c.Touchpad = false);
        }

        private void Button(FVRViveHand hand, bool ax, float seconds)
        {
            // Holds AX or BY for the given time and then releases both. The tests use 0.1 s as a
            // tap and 0.5 s as a hold, which fall on either side of the 0.35 s hold time checked
            // in the core tests.
            player.Press(hand, c => { if (ax) c.AX = true; else c.BY = true; }, seconds);
            player.Press(hand, c => c.AX = c.BY = false);
        }

        private void Set(string key, string value)
        {
            // The pattern ".*" stops at the end of a line, so only the value after "key = " is
            // replaced, on every line that matches. The key is not regex-escaped, so a key with
            // regex characters would not match literally.
            File.WriteAllText(World.Config(), Regex.Replace(File.ReadAllText(World.Config()), key + " = .*", key + " = " + value));
            // The host runs for 1.1 s before the caller goes on. The callers then assert behaviour
            // that depends on the new value.
            host.Run(1.1f);
        }

        /// <summary>
        /// Reads the first "key = value" match straight from the config file and parses it with the
        /// invariant culture, so a decimal point is read the same whatever the machine's locale.
        /// </summary>
        private static float Saved(string key) => float.Parse(Regex.Match(File.ReadAllText(World.Config()), key + " = (.*)").Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void ClassicPadAtTheChestPointLocksBrakesOverridesAndDetaches()
        {
            Hang();
            ZippyStatusDisplay display = PlayerHarnessPoint.Instance.Display;
            player.Reach(host.Left, PlayerHarnessPoint.Instance.Position);
            // Before any click the line starts locked and the harness has no rail.
            Assert.Equal("LOCKED/NO RAIL", Shown());
            // Left on the pad toggles the line lock, right toggles the brake, a held down-press is
            // a temporary override, and up detaches.
            Pad(host.Left, -1f, 0f);
            Assert.False(harness.LineLocked);
            Assert.Equal("UNLOCKED", display.LineLabel.text);
            Assert.Same(display.Automatic, display.LineImage.sprite);
            Pad(host.Left, 1f, 0f);
            Assert.True(harness.BrakeOn);
            Assert.Same(display.Braked, display.RailImage.sprite);
            Pad(host.Left, 0f, -1f, true);
            // The override reverses the lock while the pad stays down. The line is now unlocked,
            // so the effective state turns locked.
            Assert.True(harness.HasLockOverride && harness.EffectiveLineLocked);
            player.Press(host.Left, c => c.Touchpad = false);
            Assert.False(harness.HasLockOverride || harness.EffectiveLineLocked);
            Pad(host.Left, 0f, 1f);
            Assert.Equal(HarnessState.Returning, harness.State);
            // After detaching, the labels still show the last lock and brake settings.
            Assert.Equal("UNLOCKED/BRAKE ON", Shown());
        }

        [Fact]
        public void StreamlinedTapsAndHoldsOnTheHeldChestPointLockBrakeOverrideAndDetach()
        {
            Hang(true);
            ZippyStatusDisplay display = PlayerHarnessPoint.Instance.Display;
            player.Reach(host.Left, PlayerHarnessPoint.Instance.Position);
            // In Streamlined the face buttons only act while the grip is holding the chest point.
            player.Press(host.Left, c => c.Grip = true);
            Button(host.Left, false, 0.1f);
            Assert.False(harness.LineLocked);
            // The BY hold is pressed on top of the unlocked line, so the override reads as locked.
            // Releasing it leaves the persistent lock as it was, because the hold does not toggle
            // it.
            player.Press(host.Left, c => c.BY = true, 0.5f);
            Assert.True(harness.HasLockOverride && harness.EffectiveLineLocked);
            player.Press(host.Left, c => c.BY = false);
            Assert.False(harness.LineLocked || harness.HasLockOverride);
            Button(host.Left, true, 0.1f);
            Assert.True(harness.BrakeOn);
            // A second AX tap turns the brake off again, and the rail image switches to the
            // sliding sprite.
            Button(host.Left, true, 0.1f);
            Assert.Same(display.Sliding, display.RailImage.sprite);
            Button(host.Left, true, 0.5f);
            Assert.Equal(HarnessState.Returning, harness.State);
            Assert.Equal("UNLOCKED/SLIDING", Shown());
        }

        [Fact]
        public void ClassicPadActsOnlyNearThePointAndForOneHandAtATime()
        {
            Hang();
            // The left hand is still at its starting pose, away from the chest point, so this
            // click does nothing and the line stays locked.
            Pad(host.Left, -1f, 0f);
            Assert.True(harness.LineLocked);
            Vector3 point = PlayerHarnessPoint.Instance.Position;
            player.Reach(host.Left, point);
            // The right hand is 3 cm from the point, close enough to use it, so both hands are in
            // reach together.
            player.Reach(host.Right, point + new Vector3(0.03f, 0f, 0f));
            Pad(host.Left, 0f, -1f, true);
            // The left hand already holds the override, so the right hand's left click is ignored:
            // the line stays locked.
            Pad(host.Right, -1f, 0f);
            Assert.True(harness.LineLocked && harness.HasLockOverride);
            player.Press(host.Left, c => c.Touchpad = false);
            Assert.False(harness.HasLockOverride);
        }

        [Fact]
        public void StreamlinedButtonsNeedAHoldOfThePointWhichEndsWithTheGrip()
        {
            Hang(true);
            player.Reach(host.Left, PlayerHarnessPoint.Instance.Position);
            // Without the grip on the point, a BY tap leaves the lock alone.
            Button(host.Left, false, 0.1f);
            Assert.True(harness.LineLocked);
            player.Press(host.Left, c => c.Grip = true);
            // Gripping the point hides the controller model. Releasing the grip drops the point
            // and shows the model again.
            Assert.False(host.Left.Display_Controller.activeSelf);
            player.Press(host.Left, c => c.Grip = false);
            Assert.Null(host.Left.CurrentInteractable);
            Assert.True(host.Left.Display_Controller.activeSelf);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void GripTriggerAndAClickMoveTheChestPointAndLettingGoSavesIt(bool streamlined)
        {
            Wear(streamlined);
            PlayerHarnessPoint point = PlayerHarnessPoint.Instance;
            Vector3 target = point.Position + new Vector3(-0.1f, 0.1f, 0.05f);
            player.Reach(host.Left, point.Position);
            // In both modes grip and trigger come first, then BY or a pad click starts moving the
            // point, and after that the point follows the hand exactly.
            player.Press(host.Left, c => c.Grip = c.Trigger = true);
            player.Press(host.Left, c => { if (streamlined) c.BY = true; else c.Touchpad = true; });
            Assert.True(point.IsAdjusting);
            player.Reach(host.Left, target);
            Assert.Equal(target, point.Position);
            // The trigger is released before the grip, so the move ends only when the grip lets
            // go.
            player.Press(host.Left, c => c.Trigger = false);
            player.Press(host.Left, c => c.Grip = c.BY = c.Touchpad = false);
            player.Reach(host.Left, new Vector3(-0.25f, 1.2f, 0.3f));
            // The config stores the offset from the head, rotated into the point's frame, as Local
            // X/Y/Z. It is compared within 0.1 mm, the same bound used for the position kept after
            // the hand leaves.
            Vector3 saved = Quaternion.Inverse(point.FrameRotation) * (target - host.Head.position);
            Assert.Equal(saved, new Vector3(Saved("Local X"), Saved("Local Y"), Saved("Local Z")), (a, b) => Vector3.Distance(a, b) < 1e-4f);
            Assert.True(!point.IsAdjusting && Vector3.Distance(target, point.Position) < 1e-4f);
        }

        [Fact]
        public void TheChordWhilePlacingSendsTheClipHomeAndLettingGoOfTheGripSavesAClampedOffset()
        {
            Wear();
            player.TakeCarabiner(host.Left, harness);
            player.Press(host.Left, c => c.Grip = true);
            // With the carabiner in hand, the grip-and-pad chord starts moving the point, and the
            // harness leaves the Placing state.
            player.Press(host.Left, c => c.Touchpad = true);
            Assert.True(PlayerHarnessPoint.Instance.IsAdjusting);
            Assert.NotEqual(HarnessState.Placing, harness.State);
            // The hand goes 2.5 m below the head, yet the saved Local Y is -2, so the stored
            // offset is clamped.
            player.Reach(host.Left, host.Head.position + Vector3.down * 2.5f, 5f);
            player.Press(host.Left, c => c.Grip = false);
            Assert.False(PlayerHarnessPoint.Instance.IsAdjusting);
            Assert.Equal(-2f, Saved("Local Y"));
        }

        [Fact]
        public void TakingTheHarnessOffWhileMovingThePointDropsTheMoveUnsaved()
        {
            Wear();
            // The whole config text is captured so the end of the test can prove nothing at all
            // was written.
            string before = File.ReadAllText(World.Config());
            player.Reach(host.Left, PlayerHarnessPoint.Instance.Position);
            player.Press(host.Left, c => c.Grip = c.Trigger = true);
            player.Press(host.Left, c => c.Touchpad = true);
            player.Reach(host.Left, host.Left.transform.position + Vector3.up * 0.1f);
            player.Reach(host.Right, harness.transform.position);
            player.Press(host.Right, c => c.Grip = true);
            // The right hand carries the harness 1.5 m away and lets go, which takes it off while
            // the point is still being moved.
            player.Reach(host.Right, new Vector3(1.5f, 1f, 0f));
            player.Press(host.Right, c => c.Grip = false);
            Assert.False(PlayerHarnessPoint.Instance.IsAdjusting);
            Assert.Equal(before, File.ReadAllText(World.Config()));
        }

        [Fact]
        public void GripSteadiesTheRopeGripAndTriggerReelWithinTheHaulSpeedAndPadUpDetaches()
        {
            Hang();
            player.Reach(host.Right, Along(0.5f));
            player.Press(host.Right, c => c.Grip = true);
            float start = harness.LockedLength;
            Vector3 inward = harness.TowardRope;
            // Grip alone holds the rope steady: pulling away does not change the locked length.
            player.Pull(host.Right, -inward * 0.2f);
            Assert.Equal(start, harness.LockedLength);
            player.Pull(host.Right, inward * 0.2f);
            player.Press(host.Right, c => c.Trigger = true);
            // With the trigger held, the length right after the pull has shortened by at least 1
            // cm but by no more than the asserted bound, so the reel lags the hand. One more
            // second lets it catch up to the full 0.3 m, to two decimals.
            player.Pull(host.Right, -inward * 0.3f, 3f);
            Assert.InRange(start - harness.LockedLength, 0.01f, 1.2f * 0.15f);
            host.Run(1f);
            Assert.Equal(start - 0.3f, harness.LockedLength, 2);
            // Pad up while holding the rope detaches too, not only at the chest point.
            Pad(host.Right, 0f, 1f);
            Assert.Equal(HarnessState.Returning, harness.State);
        }

        [Fact]
        public void WithLineGrabV2OffTheTriggerShortensTheRopeByThePullAlongIt()
        {
            Hang();
            // With the V2 grab off, the trigger alone takes the rope. The length then follows the
            // pull at once, with no reel lag, and releasing the trigger lets go.
            Set("Line Grab V2", "false");
            player.Reach(host.Right, Along(0.5f));
            player.Press(host.Right, c => c.Trigger = true);
            Assert.True(harness.RopeGrip.IsHeld);
            float start = harness.LockedLength;
            player.Pull(host.Right, -harness.TowardRope * 0.2f);
            Assert.Equal(start - 0.2f, harness.LockedLength, 2);
            player.Press(host.Right, c => c.Trigger = false);
            Assert.False(harness.RopeGrip.IsHeld);
        }

        [Fact]
        public void StreamlinedRopeHoldOverridesOnBYDetachesOnAnAXHoldAndEndsWithTheGrip()
        {
            Hang(true);
            player.Reach(host.Right, Along(0.5f));
            player.Press(host.Right, c => c.Grip = true);
            // In Streamlined, an AX tap with the grip down takes hold of the rope, and a BY hold
            // while gripping sets the lock override.
            Button(host.Right, true, 0.1f);
            Assert.True(harness.RopeGrip.IsHeld);
            player.Press(host.Right, c => c.BY = true, 0.5f);
            Assert.True(harness.HasLockOverride);
            // Releasing the grip ends both the rope hold and the override. The second grip
            // followed by an AX hold detaches.
            player.Press(host.Right, c => c.Grip = c.BY = false);
            Assert.False(harness.RopeGrip.IsHeld || harness.HasLockOverride);
            player.Press(host.Right, c => c.Grip = true);
            Button(host.Right, true, 0.5f);
            Assert.Equal(HarnessState.Returning, harness.State);
        }

        [Fact]
        public void AHandWeakerThanTheWeightAlongTheRopeCannotHaulInButPaysOut()
        {
            Hang();
            // A 100 N limit is below the weight pulling along the rope, so hauling in leaves the
            // length unchanged to three decimals.
            Set("Maximum Hand Force N", "100");
            player.Reach(host.Right, Along(0.5f));
            player.Press(host.Right, c => c.Grip = c.Trigger = true);
            float start = harness.LockedLength;
            Vector3 inward = harness.TowardRope;
            player.Pull(host.Right, -inward * 0.2f);
            host.Run(0.5f);
            Assert.Equal(start, harness.LockedLength, 3);
            // Moving the hand 0.4 m back ends up 0.2 m past the start, and the rope pays out by
            // those 0.2 m.
            player.Pull(host.Right, inward * 0.4f);
            host.Run(1f);
            Assert.Equal(start + 0.2f, harness.LockedLength, 2);
        }

        [Fact]
        public void TheOtherHandTakesTheRopeOverAndHaulsOnAfterTheFirstLetsGo()
        {
            Hang();
            player.Reach(host.Right, Along(0.6f));
            player.Press(host.Right, c => c.Grip = true);
            player.Reach(host.Left, Along(0.3f));
            // The left hand taking the rope makes the right hand drop it: it holds nothing and its
            // controller model shows again.
            player.Press(host.Left, c => c.Grip = c.Trigger = true);
            Assert.Null(host.Right.CurrentInteractable);
            Assert.True(host.Right.Display_Controller.activeSelf);
            player.Press(host.Right, c => c.Grip = false);
            float start = harness.LockedLength;
            // After the handover the left hand alone hauls, shortening the rope by the 0.1 m
            // pulled within half a second.
            player.Pull(host.Left, -harness.TowardRope * 0.1f);
            host.Run(0.5f);
            Assert.Equal(start - 0.1f, harness.LockedLength, 2);
        }

        [Fact]
        public void EverySpanOfAWrappedRopeHasAGrabCapsuleAlongIt()
        {
            Hang();
            player.Reach(host.Left, PlayerHarnessPoint.Instance.Position);
            // Unlocks the line first, so the rope can wrap.
            Pad(host.Left, -1f, 0f);
            // Two bars placed just off the rope at 35 % and 70 % of the chord make it wrap twice,
            // giving four points and three spans.
            Host.Box("Low bar", Along(0.35f) + new Vector3(0f, -0.02f, 0.02f), new Vector3(1f, 0.06f, 0.06f));
            Host.Box("High bar", Along(0.7f) + new Vector3(0f, -0.02f, 0.02f), new Vector3(1f, 0.06f, 0.06f));
            host.Run(0.3f);
            List<Vector3> points = new List<Vector3>();
            harness.GetRopePoints(points);
            CapsuleCollider[] capsules = harness.RopeGrip.GetComponentsInChildren<CapsuleCollider>().Where(c => c.enabled).ToArray();
            Assert.Equal(4, points.Count);
            Assert.Equal(3, capsules.Length);
            for (int i = 0; i < 3; i++)
            {
                Vector3 span = (points[i + 1] - points[i]).normalized;
                // The cross product with the unit span gives the capsule centre's distance from
                // the span's line, here under 2 mm. A dot product above 0.999 means the capsule's
                // forward axis lies along the span.
                Assert.True(Vector3.Cross(span, capsules[i].transform.position - points[i]).magnitude < 0.002f);
                Assert.True(Vector3.Dot(span, capsules[i].transform.forward) > 0.999f);
            }
            // Grabbing the middle of the last span holds the rope, so the capsules past the first
            // wrap can also be grabbed.
            player.Reach(host.Right, Vector3.Lerp(points[2], points[3], 0.5f));
            player.Press(host.Right, c => c.Grip = true);
            Assert.True(harness.RopeGrip.IsHeld);
        }
    }
}
