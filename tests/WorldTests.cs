// The rope in the world, played as a player would: the harness worn, the clip put on by hand, the
// player walking, hanging, swinging a gun or the arms, and the game turning the rig.
using System.Collections.Generic;
using Example;
using FistVR;
using UnityEngine;
using Xunit;

namespace quaternion.MrZippy.Tests
{
    public class WorldTests
    {
        private static readonly Vector3 Spot = new Vector3(10f, 0f, 0f);
        private Host host;
        private Player player;
        private ZippyHarness harness;

        private Vector3 Velocity => NativeMovement.GetVelocity(host.Rig);
        private Vector3 Chest => harness.TetherOrigin;

        /// <summary>
        /// A fresh world with the player standing at the given spot, facing +z, the harness worn.
        /// </summary>
        private void Wear(Vector3 at)
        {
            host = World.Start();
            player = new Player(host);
            host.Rig.TeleportToPoint(at, true, Vector3.forward);
            harness = player.WearHarness();
        }

        private void ClipToNewPoint(Vector3 point)
        {
            WorldItems.GrabPoint("Anchor", point);
            ClipOn(point);
        }

        private void ClipOn(Vector3 point)
        {
            player.TakeCarabiner(host.Right, harness);
            player.ClipOnto(host.Right, harness, point);
            player.Reach(host.Right, host.Rig.transform.TransformPoint(new Vector3(0.25f, 1.2f, 0.3f)));
            Assert.Equal(HarnessState.Attached, harness.State);
        }

        /// <summary>
        /// Clipped to a point ahead at chest height, the player walks sideways past the post so the rope meets it;
        /// gives the rope's rests.
        /// </summary>
        private List<Vector3> WalkPast()
        {
            ClipToNewPoint(new Vector3(10f, 1.25f, 0.85f));
            player.Walk(new Vector3(0.6f, 0f, 0f), 0.5f);
            List<Vector3> points = new List<Vector3>();
            harness.GetRopePoints(points);
            return points.GetRange(1, points.Count - 2);
        }

        private static readonly Vector3 PostAt = new Vector3(10.3f, 1f, 0.5f), PostSize = new Vector3(0.1f, 2f, 0.1f);

        [Fact]
        public void ABoxInTheWayTakesTheRopeOnItsEdgesAndTheRoutedLengthHolds()
        {
            Wear(Spot);
            Collider post = Host.Box("Post", PostAt, PostSize).GetComponent<Collider>();
            List<Vector3> rests = WalkPast();
            Assert.NotEmpty(rests);
            // A box edge sits 1.44 cm out along both faces, about 2 cm from the box.
            foreach (Vector3 rest in rests) Assert.InRange(Vector3.Distance(rest, post.ClosestPoint(rest)), 0.019f, 0.022f);
            Assert.True(harness.RoutedLength > Vector3.Distance(Chest, harness.Carabiner.RopePosition) + 0.05f);
            Assert.InRange(harness.RoutedLength, harness.LockedLength - 0.01f, harness.LockedLength + 0.003f);
        }

        [Fact]
        public void AMeshObstacleTakesTheRopeOnItsCreases()
        {
            Wear(Spot);
            Collider post = WorldItems.MeshBox("Post", PostAt, PostSize).GetComponent<Collider>();
            List<Vector3> rests = WalkPast();
            Assert.NotEmpty(rests);
            // A crease edge is lifted 1.575 cm off the surface along the mean of its two faces' normals.
            foreach (Vector3 rest in rests) Assert.InRange(Vector3.Distance(rest, post.ClosestPoint(rest)), 0.0152f, 0.0163f);
            Assert.InRange(harness.RoutedLength, harness.LockedLength - 0.01f, harness.LockedLength + 0.003f);
        }

        [Fact]
        public void TheRopeUnwrapsOnlyOnceTheStraightLineHasStayedClearForTheDelay()
        {
            Wear(Spot);
            Host.Box("Post", PostAt, PostSize);
            WalkPast();
            // A quick step out of the post's shadow clears the straight line in one frame.
            player.Walk(new Vector3(0.2f, 0f, 0.26f), 100f);
            host.Run(0.04f);
            Assert.True(harness.RestCount > 0);
            host.Run(0.04f);
            Assert.Equal(0, harness.RestCount);
        }

        [Fact]
        public void ALooseBoxTheRopeRestsOnIsPushed()
        {
            Wear(Spot);
            Rigidbody box = WorldItems.LooseBox("Loose post", new Vector3(10.3f, 0.8f, 0.5f), new Vector3(0.1f, 1.6f, 0.1f), 2f);
            WalkPast();
            Assert.True(Vector3.Distance(box.position, new Vector3(10.3f, 0.8f, 0.5f)) > 0.05f);
        }

        [Fact]
        public void OnASlopingRailTheBrakeHoldsTheClipAndReleasedItRunsDownhillOntoTheNextRail()
        {
            Wear(Spot);
            FVRHandGrabPoint[] rails = WorldItems.Rails(new Vector3(10f, 2.2f, 0.15f), new Vector3(0f, -0.3f, 1f));
            player.ChestPad(new Vector2(1f, 0f));
            Assert.True(harness.BrakeOn);
            ClipOn(new Vector3(10f, 2.2f, 0.2f));
            host.Floor.SetActive(false);
            Vector3 start = harness.Carabiner.ClipPoint.position;
            host.Run(1f);
            Assert.True(Vector3.Distance(start, harness.Carabiner.ClipPoint.position) < 0.01f);
            float chest = Chest.z;
            player.ChestPad(new Vector2(1f, 0f));
            Assert.False(harness.BrakeOn);
            host.Run(1f);
            Assert.True(harness.UsesAnchor(rails[1]));
            Assert.True(harness.Carabiner.ClipPoint.position.z > start.z + 1.5f);
            Assert.True(Chest.z > chest + 1f);
        }

        [Fact]
        public void TheChestDrivenIntoAWallStaysOutTheRigMovedBackAndItsSpeedIntoItRemoved()
        {
            Wear(Vector3.zero);
            ClipOn(host.GrabPoint.transform.position);
            host.Floor.SetActive(false);
            float fastest = 0f;
            for (int i = 0; i < 70; i++) { EngineLoop.RunFrame(Host.Frame); fastest = Mathf.Max(fastest, Velocity.z); }
            // Swung into the wall (its face at z = 1; the chest point has a 4.5 cm radius), then leaning into it.
            Assert.True(fastest > 1f);
            Assert.InRange(Chest.z, 0.94f, 0.956f);
            Assert.True(Velocity.z < 0.05f);
            float rig = host.Rig.transform.position.z;
            player.Walk(new Vector3(0f, 0f, 0.2f));
            Assert.InRange(Chest.z, 0.94f, 0.956f);
            Assert.True(host.Rig.transform.position.z < rig - 0.15f);
            Assert.True(PlayerHarnessPoint.Instance.CollisionOffset.magnitude < 0.001f);
        }

        /// <summary>
        /// Clipped to a point overhead, holding a gun in the left hand beside a block, the player swings the gun
        /// into the block at 3 m/s.
        /// </summary>
        private FVRPhysicalObject StrikeWithGun(bool hanging)
        {
            Wear(Spot);
            ClipToNewPoint(new Vector3(10f, 2f, 0.3f));
            Host.Box("Block", new Vector3(9.45f, 1.2f, 0.3f), new Vector3(0.3f, 0.6f, 0.6f));
            FVRPhysicalObject gun = WorldItems.Gun(host.Left.transform.position);
            player.Press(host.Left, c => c.Grip = true);
            if (hanging) host.Floor.SetActive(false);
            host.Run(1f);
            for (int i = 0; i < 12; i++) { host.Left.transform.position += new Vector3(-3f * Host.Frame, 0f, 0f); EngineLoop.RunFrame(Host.Frame); }
            return gun;
        }

        [Fact]
        public void AHeldGunStrikingAWallPushesTheHangingPlayerAway()
        {
            Assert.True(StrikeWithGun(true).IsHeld);
            Assert.True(harness.GunContactImpulses > 0);
            // Swinging one 3.5 kg arm at 3 m/s gives the 82 kg player at most 0.13 m/s.
            Assert.True(Velocity.x > 3f * 3.5f / 82f + 0.05f);
        }

        [Fact]
        public void AGunStrikeStandingOnTheGroundDoesNothing()
        {
            StrikeWithGun(false);
            Assert.Equal(0, harness.GunContactImpulses);
            Assert.Equal(Vector3.zero, Velocity);
        }

        private void SwingArms(bool unlock)
        {
            Wear(Spot);
            ClipToNewPoint(new Vector3(10f, 2f, 0.2f));
            if (unlock) player.ChestPad(new Vector2(-1f, 0f));
            Assert.Equal(!unlock, harness.LineLocked);
            host.Floor.SetActive(false);
            host.Run(1f);
            for (int i = 0; i < 14; i++)
            {
                foreach (FVRViveHand hand in host.Rig.Hands) hand.transform.position += new Vector3(2f * Host.Frame, 0f, 0f);
                EngineLoop.RunFrame(Host.Frame);
            }
        }

        [Fact]
        public void SwingingBothArmsOneWayOnALockedRopeMovesTheBodyTheOtherWay()
        {
            SwingArms(false);
            Assert.True(Velocity.x < -0.08f);
        }

        [Fact]
        public void SwingingTheArmsOnAnUnlockedLineDoesNothing()
        {
            SwingArms(true);
            Assert.True(Mathf.Abs(Velocity.x) < 0.001f);
        }

        private Vector3 Neck => host.Body.NeckJointTransform.position;

        [Fact]
        public void ASnapTurnWhileAttachedKeepsTheTetherPivot()
        {
            Wear(Spot);
            ClipToNewPoint(new Vector3(10f, 2f, 0.3f));
            Vector3 pivot = Chest;
            host.Rig.TeleportToPoint(new Vector3(Neck.x, host.Rig.transform.position.y, Neck.z), false, Vector3.right);
            Assert.True(Vector3.Angle(host.Head.forward, Vector3.right) < 1f);
            Assert.True(Vector3.Distance(pivot, Chest) < 0.01f);
        }

        [Fact]
        public void TurnsWhileNotAttachedAndStepsAwayAreLeftToTheGame()
        {
            Wear(Spot);
            Vector3 before = Chest;
            host.Rig.TeleportToPoint(new Vector3(Neck.x, 0f, Neck.z), false, Vector3.right);
            Assert.True(Vector3.Distance(before, Chest) > 0.2f);
            host.Run(0.1f);
            ClipToNewPoint(Chest + new Vector3(0f, 0.5f, 0f));
            before = Chest;
            host.Rig.TeleportToPoint(new Vector3(Neck.x + 0.5f, 0f, Neck.z), false, Vector3.right);
            Assert.True(Vector3.Distance(before, Chest) > 0.45f);
        }
    }
}
