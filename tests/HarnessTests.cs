/*
 * Drives the harness through its rope cycle: worn at the back slot, carabiner taken from its dock,
 * clipped to a grab volume, thrown, reeled back, and the line locked or paid out from the chest
 * pad. Tests start with Wear, which starts the world and puts the harness on, or with Attach,
 * which also has World.Attach clip it on so the state is Attached. They then act through Player
 * calls and advance time with host.Run, checking harness.State, LineLocked and LockedLength.
 * ChestToClip is the live rope span used to check LockedLength.
 */
using System.Linq;
using Example;
using FistVR;
using UnityEngine;
using Xunit;

namespace quaternion.MrZippy.Tests
{
    public class HarnessTests
    {
        private Host host;
        private Player player;
        private ZippyHarness harness;

        private void Wear()
        {
            host = World.Start();
            player = new Player(host);
            harness = player.WearHarness();
        }

        private void Attach()
        {
            Wear();
            World.Attach(host, player, harness);
        }

        /// <summary>
        /// Straight-line distance from the tether origin to the clip point; tests use it as the
        /// rope's current length.
        /// </summary>
        private float ChestToClip { get { return Vector3.Distance(harness.TetherOrigin, harness.Carabiner.ClipPoint.position); } }

        [Fact]
        public void ReleasedAtTheBackSlotTheHarnessIsWornWithItsChestPointAndNativeSlots()
        {
            host = World.Start();
            player = new Player(host);
            // Spawned loose instead of through Wear, so this test covers picking the harness up
            // and releasing it at the back slot.
            harness = Items.Spawn<ZippyHarness>(ZippyHarness.ItemId, new Vector3(0.3f, 0.15f, 0.45f));
            host.Run(0.2f);
            player.Reach(host.Right, harness.transform.position);
            player.Press(host.Right, c => c.Grip = true);
            // While held in the hand, the harness reports a Small quickbelt slot type.
            Assert.Equal(FVRQuickBeltSlot.QuickbeltSlotType.Small, harness.QBSlotType);
            player.Reach(host.Right, host.BackSlot.transform.position);
            player.Press(host.Right, c => c.Grip = false, 0.2f);

            Assert.Same(host.BackSlot, harness.QuickbeltSlot);
            Assert.True(harness.PlayerCarried);
            PlayerHarnessPoint point = PlayerHarnessPoint.Instance;
            // The chest point's expected spot is a fixed offset from the head, turned by the
            // point's FrameRotation.
            Vector3 expected = host.Head.position + point.FrameRotation * new Vector3(0.001974964f, -0.4597312f, 0.1787724f);
            Assert.True(Vector3.Distance(expected, point.transform.position) < 0.001f);
            Assert.Equal("LOCKED", point.Display.LineLabel.text);
            // Wearing adds one huge and two large native backpack slots, all registered with the
            // body's quickbelt slots; the first takes Massive items.
            Assert.Equal(new[] { "Huge_NativeBackpackSlot", "Large_NativeBackpackSlot", "Large_NativeBackpackSlot" }, harness.Slots.Select(s => s.name));
            Assert.All(harness.Slots, s => Assert.Contains(s, host.Body.QuickbeltSlots));
            Assert.Equal(FVRPhysicalObject.FVRPhysicalObjectSize.Massive, harness.Slots[0].SizeLimit);
        }

        [Fact]
        public void TheTriggerAtTheDockedCarabinerTakesItIntoTheHandWithTheGateOpen()
        {
            Wear();
            // The gate rotation is recorded while docked; taking the carabiner must turn it 30
            // degrees about local Z.
            Quaternion closed = harness.Carabiner.Gate.localRotation;
            player.TakeCarabiner(host.Right, harness);
            // Moving the hand afterwards shows the carabiner follows it: HeldGrip must stay on the
            // hand's position.
            player.Reach(host.Right, host.Right.transform.position + new Vector3(0.1f, 0.2f, 0.1f));

            Assert.Equal(HarnessState.Placing, harness.State);
            Assert.True(Vector3.Distance(host.Right.transform.position, harness.Carabiner.HeldGrip.position) < 0.001f);
            Assert.True(Quaternion.Angle(closed * Quaternion.Euler(0f, 0f, 30f), harness.Carabiner.Gate.localRotation) < 0.1f);
        }

        [Fact]
        public void LettingGoInAGrabVolumeClipsOnLockedAtThatLength()
        {
            Wear();
            player.TakeCarabiner(host.Right, harness);
            // Shifts the hand by the gap between the clip point and the grab point, so the clip
            // lands right on the grab volume.
            player.Reach(host.Right, host.Right.transform.position + host.GrabPoint.transform.position - harness.Carabiner.ClipPoint.position);
            Assert.True(harness.Carabiner.ReadyToAttach);
            player.Press(host.Right, c => c.Trigger = false);

            Assert.Equal(HarnessState.Attached, harness.State);
            Assert.True(harness.LineLocked);
            // LockedLength must equal the rope span at the moment of clipping, to two decimal
            // places.
            Assert.Equal(ChestToClip, harness.LockedLength, 2);
        }

        [Fact]
        public void LettingGoSlowlyOutsideAnyVolumeReelsTheClipBack()
        {
            Wear();
            player.TakeCarabiner(host.Right, harness);
            player.Reach(host.Right, host.Right.transform.position + new Vector3(0f, 0.3f, 0.2f));
            // Released away from any grab volume without a throw, the clip goes to Returning, not
            // Flying.
            player.Press(host.Right, c => c.Trigger = false);
            Assert.Equal(HarnessState.Returning, harness.State);
        }

        [Fact]
        public void AThrownClipAttachesToTheGrabVolumeItMeets()
        {
            Wear();
            player.TakeCarabiner(host.Right, harness);
            // The clip starts 0.45 below and 0.45 behind the grab point, and the throw carries it
            // up and forward into the volume.
            Vector3 start = host.GrabPoint.transform.position + new Vector3(0f, -0.45f, -0.45f);
            player.Reach(host.Right, host.Right.transform.position + start - harness.Carabiner.ClipPoint.position);
            player.Throw(host.Right, new Vector3(0f, 3.2f, 3f));
            host.Run(0.3f);
            Assert.Equal(HarnessState.Attached, harness.State);
        }

        [Fact]
        public void AClipThrownIntoABareWallReelsBackAndDocks()
        {
            Wear();
            player.TakeCarabiner(host.Right, harness);
            player.Throw(host.Right, new Vector3(1.5f, 1f, 3f));
            Assert.Equal(HarnessState.Flying, harness.State);
            // After 0.5 s the clip must have hit the wall and stopped flying; after 1.5 s more it
            // must be docked.
            host.Run(0.5f);
            Assert.NotEqual(HarnessState.Flying, harness.State);
            host.Run(1.5f);
            Assert.Equal(HarnessState.Docked, harness.State);
        }

        [Fact]
        public void AClipThrownAtNothingReelsBackAtTheTimeout()
        {
            Wear();
            player.TakeCarabiner(host.Right, harness);
            // Thrown up and back with nothing to hit, the clip is still Flying at 1.85 s and
            // Returning by 2.05 s, so the flight timeout falls between the two.
            player.Throw(host.Right, new Vector3(0f, 9f, -1f));
            host.Run(1.85f);
            Assert.Equal(HarnessState.Flying, harness.State);
            host.Run(0.2f);
            Assert.Equal(HarnessState.Returning, harness.State);
        }

        [Fact]
        public void ALockedRopeCatchesAFallThatWouldOtherwiseGoOn()
        {
            Attach();
            float start = host.Rig.transform.position.y;
            // With the floor gone the rig falls; the locked rope must keep the span within 0.02 of
            // LockedLength and the rig within 0.5 of its start height.
            host.Floor.SetActive(false);
            host.Run(2f);
            Assert.Equal(HarnessState.Attached, harness.State);
            Assert.True(ChestToClip <= harness.LockedLength + 0.02f);
            Assert.True(host.Rig.transform.position.y > start - 0.5f);

            // In a fresh world with no harness attached, the same fall drops more than 5 in 2 s,
            // which shows the catch above comes from the rope.
            host = World.Start();
            host.Floor.SetActive(false);
            host.Run(2f);
            Assert.True(host.Rig.transform.position.y < start - 5f);
        }

        [Fact]
        public void UnlockedTheRopePaysOutAndLockedAgainItHolds()
        {
            Attach();
            float locked = harness.LockedLength;
            // Left on the chest pad toggles the lock. The first press unlocks, so falling
            // lengthens the rope by over 0.3 in 0.4 s with LockedLength following the span; the
            // second press locks it again.
            player.ChestPad(new Vector2(-1f, 0f));
            Assert.False(harness.LineLocked);
            host.Floor.SetActive(false);
            host.Run(0.4f);
            Assert.True(harness.LockedLength > locked + 0.3f);
            Assert.Equal(ChestToClip, harness.LockedLength, 2);
            player.ChestPad(new Vector2(-1f, 0f));
            Assert.True(harness.LineLocked);
            float held = harness.LockedLength;
            host.Run(1f);
            // Once locked again, the length must stay put through another second of falling.
            Assert.Equal(held, harness.LockedLength, 2);
            Assert.True(ChestToClip <= held + 0.02f);
        }

        [Fact]
        public void DetachingReelsTheClipIntoTheDockWithinASecond()
        {
            Attach();
            // Up on the chest pad detaches the clip and starts it reeling in.
            player.ChestPad(new Vector2(0f, 1f));
            Assert.Equal(HarnessState.Returning, harness.State);
            host.Run(1f);
            Assert.Equal(HarnessState.Docked, harness.State);
            // Docking reparents the carabiner under the harness Dock.
            Assert.Same(harness.Dock, harness.Carabiner.transform.parent);
        }

        [Fact]
        public void ClipsOnlyBetweenFiveCentimetresAndTheMaximumRopeLength()
        {
            Wear();
            // With MaximumLength at 0.5, the grab point is out of rope reach, so clipping must
            // fail.
            MrZippyPlugin.MaximumLength.Value = 0.5f;
            player.TakeCarabiner(host.Right, harness);
            player.ClipOnto(host.Right, harness, host.GrabPoint.transform.position);
            Assert.NotEqual(HarnessState.Attached, harness.State);

            // Waits for the clip to come back before the second try.
            host.Run(1.5f);
            MrZippyPlugin.MaximumLength.Value = 30f;
            // The grab point is moved to 3 cm above the chest point, under the 5 cm minimum, so
            // clipping must fail even with a 30 limit.
            host.GrabPoint.transform.position = PlayerHarnessPoint.Instance.Position + new Vector3(0f, 0.03f, 0f);
            player.TakeCarabiner(host.Right, harness);
            player.ClipOnto(host.Right, harness, PlayerHarnessPoint.Instance.Position + new Vector3(0f, 0.03f, 0f));
            Assert.NotEqual(HarnessState.Attached, harness.State);
        }

        [Fact]
        public void TheHarnessRefusesASlotThatIsNotABackpackSlot()
        {
            host = World.Start();
            player = new Player(host);
            // A Standard-type back slot must be refused, leaving the harness in no slot and not
            // player-carried.
            host.BackSlot.Type = FVRQuickBeltSlot.QuickbeltSlotType.Standard;
            harness = player.WearHarness();
            Assert.Null(harness.QuickbeltSlot);
            Assert.False(harness.PlayerCarried);
        }

        [Fact]
        public void AHarnessTakenOffWhileAttachedReelsIn()
        {
            Attach();
            // The left hand takes the worn harness off and carries it away; it stays Attached
            // while held, and only letting go starts the reel-in to Docked.
            player.Reach(host.Left, harness.transform.position, 2f);
            player.Press(host.Left, c => c.Grip = true);
            player.Reach(host.Left, new Vector3(-1f, 0.5f, 0f), 2f);
            Assert.Equal(HarnessState.Attached, harness.State);
            player.Press(host.Left, c => c.Grip = false);
            Assert.NotEqual(HarnessState.Attached, harness.State);
            host.Run(1.5f);
            Assert.Equal(HarnessState.Docked, harness.State);
        }
    }
}
