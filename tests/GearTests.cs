/*
 * Checks the hard hat and manual card gear items in a simulated world. Each test calls Begin for a
 * fresh host and player, spawns items, advances simulated time with host.Run, then checks
 * transforms, layers, colliders and what the hand's laser selects. Dropped waits after spawning so
 * an item has settled before it is used. GameCast repeats the game's own laser raycast, so tests
 * can show where the plug-in's selection differs from it. Extent and Near compare mesh geometry
 * and positions within small tolerances.
 */
using System.Collections.Generic;
using Example;
using FistVR;
using UnityEngine;
using Xunit;

namespace quaternion.MrZippy.Tests
{
    public class GearTests
    {
        private Host host;
        private Player player;
        /// <summary>
        /// Layer indices are looked up once by name; the card tests compare the card's
        /// gameObject.layer against them.
        /// </summary>
        private static readonly int NoCol = LayerMask.NameToLayer("NoCol"), NoSelfCol = LayerMask.NameToLayer("NoSelfCol");

        /// <summary>
        /// Every test calls this first because host and player are per-test fields; the short run
        /// lets the world finish its first frames before items spawn.
        /// </summary>
        private void Begin() { host = World.Start(); player = new Player(host); host.Run(0.1f); }

        /// <summary>
        /// The 0.6 s run gives the spawned item time to fall and settle, so later reaches and aims
        /// use its resting position.
        /// </summary>
        private T Dropped<T>(string id, Vector3 position) where T : Component
        {
            T item = Items.Spawn<T>(id, position);
            host.Run(0.6f);
            return item;
        }

        /// <summary>
        /// Points the hand's forward axis straight at target; GameCast and the grip laser both cast
        /// along that axis.
        /// </summary>
        private static void Aim(FVRViveHand hand, Vector3 target) { hand.transform.rotation = Quaternion.LookRotation(target - hand.transform.position); }

        // What the game's own laser cast, without the plug-in's swap, would hit.
        private static Collider GameCast(FVRViveHand hand)
        {
            RaycastHit hit;
            // Casts 10 m along the hand's forward axis with the hand's own LaserMask, counting
            // triggers; a miss returns null, so null means the game alone would select nothing.
            return Physics.Raycast(hand.transform.position, hand.transform.forward, out hit, 10f, hand.LaserMask, QueryTriggerInteraction.Collide) ? hit.collider : null;
        }

        // Every mesh vertex under root, as a box in space's frame.
        private static Bounds Extent(Transform root, Transform space)
        {
            // first marks that box is still the default, so the first vertex seeds a zero-size box
            // instead of also enclosing the origin.
            Bounds box = new Bounds(); bool first = true;
            foreach (MeshFilter f in root.GetComponentsInChildren<MeshFilter>())
                foreach (Vector3 v in f.sharedMesh.vertices)
                {
                    // Each vertex goes from mesh space to world space to space's frame, so child
                    // offsets, rotations and scales all count.
                    Vector3 p = space.InverseTransformPoint(f.transform.TransformPoint(v));
                    if (first) { box = new Bounds(p, Vector3.zero); first = false; } else box.Encapsulate(p);
                }
            return box;
        }

        /// <summary>
        /// Compares by distance, so the tolerance acts as a radius; the failure message shows both
        /// vectors.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) { Assert.True(Vector3.Distance(expected, actual) < tolerance, expected + " vs " + actual); }

        [Fact]
        public void AHatTakesTheHelmetsMeshesScaledTo24CmWideWithItsColliderFitted()
        {
            Begin();
            ZippyHardHat hat = Items.Spawn<ZippyHardHat>(ZippyHardHat.ItemId, new Vector3(0.5f, 0.3f, 0.7f));
            host.Run(0.1f);
            Transform visual = hat.transform.Find("Native construction helmet");
            Assert.Equal(3, visual.GetComponentsInChildren<MeshFilter>().Length);
            // Measured in the hat's own frame, so wherever the hat has moved since spawning does
            // not change the sizes.
            Bounds built = Extent(visual, hat.transform);
            Assert.Equal(0.24f, built.size.x, 3);
            Transform native = IM.OD[ZippyHardHat.NativeId].Prefab.transform;
            Bounds whole = Extent(native, native);
            // Scaling must be uniform: a native helmet 0.30 wide would be scaled by 0.8 on every
            // axis, so the built size must equal the whole native size times that same factor.
            Near(whole.size * (0.24f / whole.size.x), built.size);
            Near(Vector3.zero, built.center);
            // The hat's Solid collider must match the built mesh box exactly.
            Near(built.size, hat.Solid.size);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void AHatWithoutTheNativeHelmetKeepsItsPlaceholderCollider()
        {
            Begin();
            // Removing the native entry before spawning leaves nothing to copy; the hat must then
            // have no helmet child, the 0.2 x 0.1 x 0.2 collider, and no logged errors.
            IM.OD.Remove(ZippyHardHat.NativeId);
            ZippyHardHat hat = Dropped<ZippyHardHat>(ZippyHardHat.ItemId, new Vector3(0.5f, 0.3f, 0.7f));
            Assert.Null(hat.transform.Find("Native construction helmet"));
            Assert.Equal(new Vector3(0.2f, 0.1f, 0.2f), hat.Solid.size);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void AFreshCardFacesAwayAndRisesWhileARestoredOneKeepsItsPose()
        {
            Begin();
            Vector3 at = new Vector3(0.8f, 0.5f, 0.6f), kept = new Vector3(-0.8f, 0.5f, 0.6f);
            ZippyManualCard fresh = Items.Spawn<ZippyManualCard>(ZippyManualCard.ItemId, at);
            // The saved state with IsKinematicLocked set marks this card as restored rather than
            // freshly spawned.
            ZippyManualCard restored = Items.Restore<ZippyManualCard>(ZippyManualCard.ItemId, kept, new Dictionary<string, string> { ["IsKinematicLocked"] = "True" });
            // One frame is enough: by then the fresh card must already sit 0.15 above its spawn
            // height.
            EngineLoop.RunFrame(Host.Frame);
            Assert.Equal(at.y + 0.15f, fresh.transform.position.y, 2);
            // The away direction is flattened onto the horizontal plane, so only the card's
            // heading is compared.
            Vector3 away = Vector3.ProjectOnPlane(at - host.Head.position, Vector3.up).normalized;
            Near(away, fresh.transform.forward);
            Assert.Equal(kept, restored.transform.position);
            Assert.Equal(Quaternion.identity, restored.transform.rotation);
        }

        [Fact]
        public void TheCardIsOnNoColInASlotAndOnNoSelfColOnceTakenOut()
        {
            Begin();
            ZippyManualCard card = Dropped<ZippyManualCard>(ZippyManualCard.ItemId, new Vector3(0.3f, 0.1f, 0.5f));
            // The card is gripped and then released over the back slot to store it there.
            player.Reach(host.Right, card.transform.position);
            player.Press(host.Right, c => c.Grip = true);
            player.Reach(host.Right, host.BackSlot.transform.position);
            player.Press(host.Right, c => c.Grip = false);
            Assert.Equal(host.BackSlot, card.QuickbeltSlot);
            Assert.Equal(NoCol, card.gameObject.layer);
            // Gripping again while the hand is still at the slot takes the card back out into the
            // hand.
            player.Press(host.Right, c => c.Grip = true);
            Assert.True(card.IsHeld);
            Assert.Equal(NoSelfCol, card.gameObject.layer);
        }

        [Fact]
        public void LegacyLineInstructionsShowOnlyWithLineGrabV2OffInStandardControls()
        {
            Begin();
            ZippyManualCard card = Dropped<ZippyManualCard>(ZippyManualCard.ItemId, new Vector3(0.8f, 0.1f, 0.6f));
            Assert.False(card.LegacyLineInstructions.activeSelf);
            // Within 0.05 s of running, the instructions must follow the setting, so they are
            // updated during play and not just at spawn.
            MrZippyPlugin.LineGrabV2.Value = false;
            host.Run(0.05f);
            Assert.True(card.LegacyLineInstructions.activeSelf);
            // Switching to Streamlined controls hides them again even though LineGrabV2 is still
            // off.
            GM.Options.ControlOptions.CCM = ControlOptions.CoreControlMode.Streamlined;
            host.Run(0.05f);
            Assert.False(card.LegacyLineInstructions.activeSelf);
        }

        [Fact]
        public void TheLaserPullsInTheCardOnNoSelfColInTheFlatHeadToHandPose()
        {
            Begin();
            ZippyManualCard card = Dropped<ZippyManualCard>(ZippyManualCard.ItemId, new Vector3(0.6f, 0.1f, 0.8f));
            Aim(host.Right, card.transform.position);
            // The game's own cast misses the card, so selecting it on grip can come only from the
            // plug-in's laser.
            Assert.Null(GameCast(host.Right));
            player.Press(host.Right, c => c.Grip = true);
            Assert.Equal(card, host.Right.CurrentInteractable);
            // The expected rotation looks from the head to the hand with world up; the card must
            // hold it on the grab and still hold it two seconds later.
            Quaternion flat = Quaternion.LookRotation(host.Right.transform.position - host.Head.position, Vector3.up);
            Assert.True(Quaternion.Angle(flat, card.transform.rotation) < 0.5f);
            host.Run(2f);
            Assert.True(Quaternion.Angle(flat, card.transform.rotation) < 0.5f);
        }

        [Fact]
        public void TheLaserPassesThroughTheHeldCarabinerToTheHatBehind()
        {
            Begin();
            ZippyHardHat hat = Dropped<ZippyHardHat>(ZippyHardHat.ItemId, new Vector3(0.2f, 0.1f, 0.8f));
            ZippyHarness harness = player.WearHarness();
            player.TakeCarabiner(host.Right, harness);
            Vector3 left = host.Left.transform.position;
            // Puts the held carabiner 30% of the way from the left hand toward the hat, right in
            // the left hand's line of aim.
            player.Reach(host.Right, Vector3.Lerp(left, hat.transform.position, 0.3f));
            Aim(host.Left, hat.transform.position);
            // The game's cast stops at the carabiner's pickup volume, yet the plug-in's laser must
            // still select the hat behind it.
            Assert.Equal(harness.Carabiner.PickupVolume, GameCast(host.Left));
            player.Press(host.Left, c => c.Grip = true);
            Assert.Equal(hat, host.Left.CurrentInteractable);
            // The harness must stay worn in the back slot while the left hand grabs the hat.
            Assert.Equal(host.BackSlot, harness.QuickbeltSlot);
        }

        [Fact]
        public void TheLaserPassesOverOtherObjectsOnNoSelfCol()
        {
            Begin();
            ZippyHardHat hat = Dropped<ZippyHardHat>(ZippyHardHat.ItemId, new Vector3(0.25f, 0.1f, 0.9f));
            Vector3 hand = host.Right.transform.position;
            // A NoSelfCol box halfway between the hand and the hat sits across the laser's path;
            // the grab must still reach the hat.
            Host.Box("Screen", Vector3.Lerp(hand, hat.transform.position, 0.5f), new Vector3(0.3f, 0.3f, 0.3f), "NoSelfCol");
            Aim(host.Right, hat.transform.position);
            player.Press(host.Right, c => c.Grip = true);
            Assert.Equal(hat, host.Right.CurrentInteractable);
        }
    }
}
