/*
 * These tests cover the anchor that rides on launcher shells. They check where a shell's anchor
 * sits, how it moves into the chamber, and how it plants in the wall when fired. They also check
 * that it falls and expires on a miss, follows or dies with its surface, and passes between
 * ejected, cooked-off and copied rounds. Each test calls Start itself, so a static setting can be
 * reset before the world starts. The helpers stack: Hold puts a launcher in a hand with a shell
 * chambered, Fire pulls the trigger and returns the anchor that left, and Wear readies a harness
 * carabiner in the right hand.
 */
using System.Collections.Generic;
using Example;
using FistVR;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace quaternion.MrZippy.Tests
{
    public class ShellTests
    {
        /// <summary>
        /// The host and player are made by Start, not a constructor, because the audio test must
        /// clear a static flag before the world starts.
        /// </summary>
        private Host host;
        private Player player;

        private ShellTests Start()
        {
            host = World.Start();
            player = new Player(host);
            return this;
        }

        private static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-4f)
        {
            // The check passes when the two points lie closer than the tolerance, 1e-4 by default.
            Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");
        }

        private T Loose<T>(string id, Vector3 at) where T : Component
        {
            // Running 0.02 s after the spawn lets the item finish starting up before the test uses
            // it.
            T item = Items.Spawn<T>(id, at);
            host.Run(0.02f);
            return item;
        }

        /// <summary>
        /// The hand grips a launcher spawned at it, and a loose shell is put in its chamber.
        /// </summary>
        private FVRFireArmChamber Hold(FVRViveHand hand, string launcher, string shell = SupportShellRound.M203Id)
        {
            FVRPhysicalObject gun = Items.Spawn<FVRPhysicalObject>(launcher, hand.transform.position);
            player.Press(hand, c => c.Grip = true);
            FVRFireArmChamber chamber = gun.GetComponentInChildren<FVRFireArmChamber>();
            // The shell spawns 0.3 m below the hand and is then set into the chamber, so the
            // chamber receives it as a loose round.
            chamber.SetRound(Loose<FVRFireArmRound>(shell, hand.transform.position + Vector3.down * 0.3f));
            return chamber;
        }

        /// <summary>
        /// The anchor is read through the chamber's SupportShellChamber component. The test expects
        /// null from it once the anchor has left the chamber.
        /// </summary>
        private static SupportShellAnchor Chambered(FVRFireArmChamber chamber) { return chamber.GetComponent<SupportShellChamber>().Anchor; }

        private SupportShellAnchor Fire(FVRViveHand hand)
        {
            // The anchor is read before the trigger pull, because firing sends it off with the
            // shot.
            SupportShellAnchor anchor = Chambered(hand.CurrentInteractable.GetComponentInChildren<FVRFireArmChamber>());
            player.Press(hand, c => c.Trigger = true, 0.1f);
            return anchor;
        }

        private ZippyHarness Wear()
        {
            ZippyHarness harness = player.WearHarness();
            player.TakeCarabiner(host.Right, harness);
            return harness;
        }

        [Fact]
        public void AShellsAnchorRidesAtItsEyeAndMovesIntoTheChamber()
        {
            Start();
            FVRFireArmRound round = Loose<FVRFireArmRound>(SupportShellRound.M203Id, new Vector3(0f, 1f, 0.5f));
            SupportShellRound shell = round.GetComponent<SupportShellRound>();
            SupportShellAnchor anchor = shell.Anchor;
            // A loose shell's anchor sits at the shell's eye point, EyeLocal, carried into world
            // space.
            Near(round.transform.TransformPoint(shell.EyeLocal), anchor.transform.position);
            FVRFireArmChamber chamber = Loose<AttachableFirearm>(Items.M203Launcher, new Vector3(1f, 0.1f, 0f)).Chamber;
            chamber.SetRound(round);
            host.Run(0.05f);
            Assert.Same(anchor, Chambered(chamber));
            // Once chambered, the same anchor sits under the chamber's proxy round at the same
            // local eye offset.
            Assert.Same(chamber.ProxyRound, anchor.transform.parent);
            Near(shell.EyeLocal, anchor.transform.localPosition);
            // Setting a round by class replaces the chambered one. The old anchor is destroyed,
            // and a new one takes its place under the proxy round.
            chamber.SetRound(SupportShellRound.AmmoClass, chamber.transform.position, chamber.transform.rotation);
            host.Run(0.05f);
            Assert.True(anchor == null);
            Assert.Same(chamber.ProxyRound, Chambered(chamber).transform.parent);
            FVRFireArmRound spent = Loose<FVRFireArmRound>(SupportShellRound.GPId, new Vector3(-1f, 1f, 0f));
            SupportShellAnchor old = spent.GetComponent<SupportShellRound>().Anchor;
            // Firing a loose round destroys its anchor and clears the reference to it.
            spent.Fire();
            host.Run(0.05f);
            Assert.True(old == null);
            Assert.Null(spent.GetComponent<SupportShellRound>().Anchor);
        }

        [Fact]
        public void EitherLauncherPlantsTheAnchorInTheWallAndTheCaseTakesItsSpentShape()
        {
            Start();
            foreach (string launcher in new[] { Items.M203Launcher, Items.GPLauncher })
            {
                // Each launcher is given its own shell: the M203 shell for the M203 launcher, the
                // GP shell otherwise.
                FVRFireArmChamber chamber = Hold(host.Right, launcher, launcher == Items.M203Launcher ? SupportShellRound.M203Id : SupportShellRound.GPId);
                int sounds = SM.ImpactSounds;
                SupportShellAnchor anchor = Fire(host.Right);
                Assert.True(anchor.Planted);
                // The tip, TipDistance along the anchor's z, ends at 1.003, which is 3 mm past the
                // wall face at z = 1.
                Assert.Equal(1.003f, anchor.transform.TransformPoint(new Vector3(0f, 0f, anchor.TipDistance)).z, 4);
                Assert.Equal(sounds + 1, SM.ImpactSounds);
                // The strike plays exactly one impact sound, of the type cast from 61.
                Assert.Equal((ImpactType)61, SM.LastImpactType);
                player.Press(host.Right, c => c.Trigger = false);
                // A second pull after a release finds no anchor left in the chamber.
                player.Press(host.Right, c => c.Trigger = true, 0.1f);
                Assert.Null(Chambered(chamber));
                FVRFireArmRound round = chamber.EjectRound(new Vector3(1f, 1f, 0f), Vector3.zero, Vector3.zero);
                CapsuleCollider pickup = round.GetComponent<CapsuleCollider>();
                Assert.True(round.IsSpent);
                // A spent case has a pickup capsule of radius 0.027 and height 0.104. Recharge
                // restores 0.03 and 0.17.
                Assert.Equal(0.027f, pickup.radius, 4);
                Assert.Equal(0.104f, pickup.height, 4);
                round.Recharge();
                Assert.Equal(0.03f, pickup.radius, 4);
                Assert.Equal(0.17f, pickup.height, 4);
                // Releasing grip and trigger frees the hand for the next launcher.
                player.Press(host.Right, c => { c.Grip = false; c.Trigger = false; });
            }
        }

        [Fact]
        public void AMissFallsAtFifteenPercentAndLivesTheShorterOfItsTimes()
        {
            Start();
            // The infinite spent-shell time is why the discard time below reads 30 s.
            GM.Options.SimulationOptions.ShellTime = SimulationOptions.SpentShellDespawnTime.Infinite;
            // The hand turns 180° to face away from the wall at +z, so the shot misses.
            host.Right.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            Hold(host.Right, Items.M203Launcher);
            SupportShellAnchor anchor = Fire(host.Right);
            BallisticProjectile projectile = anchor.GetComponentInParent<BallisticProjectile>();
            for (int i = 0; i < 500 && !anchor.Discarded; i++) EngineLoop.RunFrame(Host.Frame);
            // On discard, the anchor's velocity is 15 % of the projectile's, read from its private
            // m_velocity field.
            Near(Traverse.Create(projectile).Field<Vector3>("m_velocity").Value * 0.15f, anchor.GetComponent<Rigidbody>().velocity);
            Assert.Equal(30f, anchor.DiscardSeconds);
            // Forcing casing despawn shortens the anchor's life to about five seconds: it is still
            // there at 4.9 s and gone by 5.1 s.
            GM.CurrentSceneSettings.ForcesCasingDespawn = true;
            host.Run(4.9f);
            Assert.False(anchor == null);
            host.Run(0.2f);
            Assert.True(anchor == null);
        }

        [Fact]
        public void APlantedAnchorTakesTheClipAndAClimbingHand()
        {
            Start();
            ZippyHarness harness = Wear();
            Hold(host.Left, Items.M203Launcher);
            SupportShellAnchor anchor = Fire(host.Left);
            // The right-hand carabiner clips onto the planted anchor while the left hand still
            // holds the launcher.
            player.ClipOnto(host.Right, harness, anchor.transform.position);
            Assert.True(harness.UsesAnchor(anchor));
            // The launcher is let go so the left hand can climb on the anchor.
            player.Press(host.Left, c => { c.Grip = false; c.Trigger = false; });
            player.Reach(host.Left, anchor.transform.position);
            player.Press(host.Left, c => c.Grip = true);
            Assert.Same(anchor, host.Left.CurrentInteractable);
            float y = host.Rig.transform.position.y;
            // Twenty frames of 1 cm each move the hand 0.2 m down, and the rig must rise more than
            // 0.15 m.
            for (int i = 0; i < 20; i++) { host.Left.transform.position += Vector3.down * 0.01f; EngineLoop.RunFrame(Host.Frame); }
            Assert.True(host.Rig.transform.position.y > y + 0.15f);
        }

        [Fact]
        public void APlantedAnchorFollowsItsSurfaceAndGoesWithIt()
        {
            Start();
            Hold(host.Right, Items.M203Launcher);
            SupportShellAnchor anchor = Fire(host.Right);
            Vector3 before = anchor.transform.position;
            // Moving the wall 0.3 m along x and 0.2 m up carries the anchor by the same offset.
            // Destroying the wall then destroys the anchor.
            host.Wall.transform.position += new Vector3(0.3f, 0.2f, 0f);
            host.Run(0.02f);
            Near(before + new Vector3(0.3f, 0.2f, 0f), anchor.transform.position);
            Object.Destroy(host.Wall);
            host.Run(0.05f);
            Assert.True(anchor == null);
        }

        [Fact]
        public void AnAnchorThatCannotPlantFallsItsHarnessReelsInAndItExpires()
        {
            Start();
            ZippyHarness harness = Wear();
            FVRFireArmChamber chamber = Hold(host.Left, Items.M203Launcher);
            // The harness is clipped to the anchor while it is still in the chamber, and it is
            // attached before the shot.
            player.ClipOnto(host.Right, harness, Chambered(chamber).transform.position);
            Assert.Equal(HarnessState.Attached, harness.State);
            // A kinematic backpack 0.6 m ahead blocks the shot. The anchor is discarded at once,
            // the harness starts returning, and the anchor is gone within 5.1 s.
            Rigidbody pack = Items.Spawn<Rigidbody>("BackpackA", host.Left.transform.position + new Vector3(0f, 0f, 0.6f));
            pack.isKinematic = true;
            SupportShellAnchor anchor = Fire(host.Left);
            Assert.True(anchor.Discarded);
            Assert.Equal(HarnessState.Returning, harness.State);
            host.Run(5.1f);
            Assert.True(anchor == null);
        }

        [Fact]
        public void EjectedCookedOffAndCopiedShellsTakeTheirAnchors()
        {
            Start();
            FVRFireArmChamber chamber = Loose<FVRFireArm>(Items.GPLauncher, new Vector3(1f, 0.1f, 0f)).Chamber;
            chamber.SetRound(Loose<FVRFireArmRound>(SupportShellRound.GPId, new Vector3(1f, 1f, 0f)));
            SupportShellAnchor anchor = Chambered(chamber);
            // An unfired ejected round carries the chamber's anchor as its child.
            FVRFireArmRound ejected = chamber.EjectRound(new Vector3(1f, 1f, 0.5f), Vector3.zero, Vector3.zero);
            Assert.Same(anchor, ejected.GetComponent<SupportShellRound>().Anchor);
            Assert.Same(ejected.transform, anchor.transform.parent);
            host.Run(0.05f);
            // Cooking off the ejected round sends the anchor flying with the new
            // SupportShellProjectile.
            ejected.Splode(1f, false);
            Assert.True(anchor.Flying);
            Assert.Same(anchor, anchor.GetComponentInParent<SupportShellProjectile>().Anchor);

            ZippyHarness harness = Wear();
            FVRFireArmRound round = Items.Spawn<FVRFireArmRound>(SupportShellRound.M203Id, host.Left.transform.position);
            player.Press(host.Left, c => c.Grip = true);
            anchor = round.GetComponent<SupportShellRound>().Anchor;
            player.ClipOnto(host.Right, harness, anchor.transform.position);
            // A copy of a shell whose anchor is clipped takes that same anchor, holds only one,
            // and leaves the original with none. The harness keeps the anchor throughout.
            SupportShellRound copy = round.DuplicateFromSpawnLock(host.Left).GetComponent<SupportShellRound>();
            Assert.Same(anchor, copy.Anchor);
            Assert.Single(copy.GetComponentsInChildren<SupportShellAnchor>());
            Assert.Null(round.GetComponent<SupportShellRound>().Anchor);
            Assert.True(harness.UsesAnchor(anchor));
        }

        [Fact]
        public void OnlyAnUnspentShellLeavesWithTheAnchorAndAnUnusedOneStaysWithItsRound()
        {
            Start();
            FVRFireArmChamber chamber = Loose<FVRFireArm>(Items.GPLauncher, new Vector3(1f, 0.1f, 0f)).Chamber;
            chamber.SetRound(SupportShellRound.AmmoClass, chamber.transform.position, chamber.transform.rotation);
            SupportShellAnchor anchor = Chambered(chamber);
            // A round chambered by class and then fired is ejected spent, and its anchor is
            // destroyed instead of leaving with it.
            chamber.Fire();
            FVRFireArmRound ejected = chamber.EjectRound(new Vector3(1f, 1f, 0.5f), Vector3.zero, Vector3.zero);
            host.Run(0.05f);
            Assert.True(anchor == null);
            Assert.Null(ejected.GetComponent<SupportShellRound>().Anchor);
            FVRFireArmRound round = Loose<FVRFireArmRound>(SupportShellRound.M203Id, new Vector3(0f, 1f, 0.5f));
            anchor = round.GetComponent<SupportShellRound>().Anchor;
            // With no clip on it, the original round keeps its anchor and the copy gets a new one
            // of its own.
            SupportShellRound copy = round.DuplicateFromSpawnLock(host.Left).GetComponent<SupportShellRound>();
            host.Run(0.05f);
            Assert.Same(anchor, round.GetComponent<SupportShellRound>().Anchor);
            Assert.NotNull(copy.Anchor);
            Assert.NotSame(anchor, copy.Anchor);
        }

        [Fact]
        public void BothShellsCarryTheStockRoundsAudioAndThePanelListsTheirClass()
        {
            // The static flag is cleared by reflection before Start, so the start-up has to set it
            // again.
            AccessTools.Property(typeof(SupportShellRound), "NativeAudioReady").SetValue(null, false);
            Start();
            Assert.True(SupportShellRound.NativeAudioReady);
            foreach (var pair in new Dictionary<string, string> { [SupportShellRound.M203Id] = Items.StockM203, [SupportShellRound.GPId] = Items.StockGP })
            {
                // The shell prefabs are compared with the stock rounds field by field, as two
                // arrays in the same order.
                FVRFireArmRound mine = IM.OD[pair.Key].Prefab.GetComponent<FVRFireArmRound>(), stock = IM.OD[pair.Value].Prefab.GetComponent<FVRFireArmRound>();
                Assert.Equal(new object[] { stock.TailClass, stock.TailClassSuppressed, stock.ImpactSound_Unfired, stock.ImpactSound_Fired, stock.PopType, stock.HandlingGrabSound, stock.IsHighPressure },
                    new object[] { mine.TailClass, mine.TailClassSuppressed, mine.ImpactSound_Unfired, mine.ImpactSound_Fired, mine.PopType, mine.HandlingGrabSound, mine.IsHighPressure });
            }
            AmmoSpawnerV2 panel = Items.Spawn<AmmoSpawnerV2>(Items.AmmoPanel, Vector3.zero);
            // A panel set to the round type cast from 68 lists the stock class cast from 120
            // first, then the shell's class.
            panel.RoundType = (FireArmRoundType)68;
            panel.UpdateDisplay();
            Assert.Equal(new[] { (FireArmRoundClass)120, SupportShellRound.AmmoClass }, panel.DisplayedClasses);
        }

        [Fact]
        public void NativeSetupWaitsForBothShellsAndStockRoundsAndThePanelFollowsLaterClasses()
        {
            Start();
            // The plugin is destroyed and its inputs removed: the GP round type entry and the GP
            // shell item. The flag is reset and the plugin loaded again, and the setup must wait
            // until both inputs are back.
            Object.Destroy(host.Plugin.gameObject);
            host.Run(0.02f);
            var gp = AM.STypeDic[(FireArmRoundType)68];
            FVRObject gpShell = IM.OD[SupportShellRound.GPId];
            AM.STypeDic.Remove((FireArmRoundType)68);
            IM.OD.Remove(SupportShellRound.GPId);
            AccessTools.Property(typeof(SupportShellRound), "NativeAudioReady").SetValue(null, false);
            BepInEx.Chainloader.LoadPlugin<MrZippyPlugin>();
            host.Run(0.05f);
            Assert.False(SupportShellRound.NativeAudioReady);
            AM.STypeDic[(FireArmRoundType)68] = gp;
            host.Run(0.02f);
            Assert.False(SupportShellRound.NativeAudioReady);
            IM.OD[SupportShellRound.GPId] = gpShell;
            host.Run(0.02f);
            Assert.True(SupportShellRound.NativeAudioReady);

            AmmoSpawnerV2 panel = Items.Spawn<AmmoSpawnerV2>(Items.AmmoPanel, Vector3.zero);
            // A class added to a type's list without display data does not change the panel, which
            // still shows two classes.
            AM.STypeClassLists[(FireArmRoundType)23].Add((FireArmRoundClass)71);
            panel.UpdateDisplay();
            Assert.Equal(2, panel.DisplayedClasses.Count);
            AM.STypeDic[(FireArmRoundType)23][(FireArmRoundClass)71] = new FVRFireArmRoundDisplayData.DisplayDataClass { Class = (FireArmRoundClass)71 };
            // Once the display data exists, the panel shows three classes, and the button at index
            // 1 selects the shell's class.
            panel.PButton_SetClass(1);
            Assert.Equal(SupportShellRound.AmmoClass, panel.SelectedClass);
            Assert.Equal(3, panel.DisplayedClasses.Count);
        }
    }
}
