/*
 * Each test drives a thrown climbing hook through a simulated world and then checks its physics
 * state, damage records, audio and hand interactions. The helpers stack: Grab spawns a hook in the
 * right hand, Thrown releases it with a velocity and advances time, and Plant makes the one throw
 * at the wall that most tests start from. Control mode and the plugin's impact multiplier are
 * global settings, so each test that depends on them sets them itself. Damage is read from each
 * sosig's first link, which keeps one record per hit.
 */
using System.Collections.Generic;
using Example;
using FistVR;
using UnityEngine;
using Xunit;

namespace quaternion.MrZippy.Tests
{
    /// <summary>The climbing hook: one test per job as a player does it, then the rules they rest on.</summary>
    public class HookTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so each test starts from its
        /// own host.
        /// </summary>
        private readonly Host host = World.Start();
        private readonly Player player;
        /// <summary>
        /// The player is made in the constructor because a field initializer cannot read the host
        /// field.
        /// </summary>
        public HookTests() { player = new Player(host); }

        /// <summary>The right hand takes a fresh hook at a place, its head pointing along aim.</summary>
        private MrGrippy Grab(Vector3 at, Vector3 aim)
        {
            // The hand is posed first and the hook spawns at that same point, so the grip press
            // that follows finds the hook within reach and holds it facing along aim.
            host.Right.transform.SetPositionAndRotation(at, Quaternion.LookRotation(aim));
            MrGrippy hook = Items.Spawn<MrGrippy>(MrGrippy.ItemId, at);
            player.Press(host.Right, c => c.Grip = true);
            return hook;
        }

        /// <summary>
        /// The hook flies for `after` seconds (0.4 by default) before it is returned, which is long
        /// enough to strike. Zero returns it just after release, so the caller can step through the
        /// flight frame by frame.
        /// </summary>
        private MrGrippy Thrown(Vector3 at, Vector3 aim, Vector3 velocity, float after = 0.4f)
        {
            MrGrippy hook = Grab(at, aim);
            player.Throw(host.Right, velocity);
            host.Run(after);
            return hook;
        }

        /// <summary>Thrown head first at the wall (its face at z = 1) from in front of the player.</summary>
        private MrGrippy Plant() { return Thrown(new Vector3(0.25f, 1.3f, 0.3f), Vector3.forward, new Vector3(0f, 0f, 3f)); }

        /// <summary>
        /// Moving the hand onto the climb point before gripping makes the grip take the climb point
        /// instead of the hook body.
        /// </summary>
        private void GrabClimbPoint(FVRViveHand hand, MrGrippy hook)
        {
            player.Reach(hand, hook.ClimbPoint.transform.position);
            player.Press(hand, c => c.Grip = true);
        }

        private static SosigLink Torso(Sosig sosig) { return sosig.Links[0]; }

        [Fact]
        public void ThrownHeadFirstAtTheWallItPlantsAndItsProngsDeploy()
        {
            // A plant is shown by a kinematic root, full deployment and a head contact at z = 1 to
            // two decimals, which is the wall face.
            MrGrippy hook = Plant();
            Assert.True(hook.IsAttached);
            Assert.True(hook.RootRigidbody.isKinematic);
            Assert.Equal(1f, hook.Deployment);
            Assert.Equal(1f, hook.HeadContact.position.z, 2);
            Assert.Same(hook.AttachmentClick, hook.MechanismAudio.LastOneShot);
        }

        [Fact]
        public void AHandOnTheClimbPointClimbsAndHoldingAXTakesTheHookIntoIt()
        {
            MrGrippy hook = Plant();
            // Streamlined mode is set because this test uses AX to take the hook, and the mode is
            // global.
            GM.Options.ControlOptions.CCM = ControlOptions.CoreControlMode.Streamlined;
            GrabClimbPoint(host.Left, hook);
            float start = host.Rig.transform.position.y;
            // Thirty frames of 1 cm each move the hand 0.3 m down, and a climbing grip lifts the
            // rig by that same 0.3 m.
            for (int i = 0; i < 30; i++)
            {
                host.Left.transform.localPosition += Vector3.down * 0.01f;
                EngineLoop.RunFrame(Host.Frame);
            }
            Assert.Equal(start + 0.3f, host.Rig.transform.position.y, 3);
            // Holding AX for 0.4 s takes the hook into the hand. The 0.2 s press in the touchpad
            // test is only a tap and leaves the hook planted.
            player.Press(host.Left, c => c.AX = true, 0.4f);
            Assert.Same(hook, host.Left.CurrentInteractable);
            Assert.True(hook.IsHeld);
            Assert.False(hook.IsAttached);
            Assert.Same(hook.DetachmentClick, hook.MechanismAudio.LastOneShot);
        }

        [Fact]
        public void ABodyHitAt4MetresASecondDealsBluntFromItsEnergyAndASlowOneNone()
        {
            // Each sosig stands in the path of one throw. Both hooks are aimed backward, so the
            // body leads instead of the head.
            Sosig struck = Items.Sosig(new Vector3(0.25f, 0f, 0.75f)), missed = Items.Sosig(new Vector3(-0.5f, 0f, 0.75f));
            MrGrippy hook = Thrown(new Vector3(0.25f, 1.2f, 0.15f), Vector3.back, new Vector3(0f, 0f, 4f));
            Thrown(new Vector3(-0.5f, 1.2f, 0.3f), Vector3.back, new Vector3(0f, 0f, 2f));
            // The product works out to 4, and the range below accepts up to 2 % above it.
            float expected = 0.5f * 0.5f * 4f * 4f * 0.5f * 2f;
            Assert.InRange(Assert.Single(Torso(struck).Damages).Dam_Blunt, expected, expected * 1.02f);
            // A hit body first never clamps, even when it deals damage.
            Assert.False(hook.IsClampedToSosig);
            // The 2 m/s throw must leave the second sosig with no damage record at all.
            Assert.Empty(Torso(missed).Damages);
        }

        [Fact]
        public void PullingAPlantedOrClampedHookInWithTheLaserFreesIt()
        {
            // The sosig at x = -1 stands in the path of the first throw, so that hook clamps to
            // it, while Plant gives the wall hook.
            Items.Sosig(new Vector3(-1f, 0f, 0.75f));
            MrGrippy clamped = Thrown(new Vector3(-1f, 1.2f, 0f), Vector3.forward, new Vector3(0f, 0f, 3f));
            MrGrippy planted = Plant();
            Assert.True(clamped.IsClampedToSosig && planted.IsAttached);
            foreach (MrGrippy hook in new[] { planted, clamped })
            {
                // Turning the left hand toward the hook's first bone points its laser at the hook,
                // so the grip pulls it in from a distance.
                host.Left.transform.rotation = Quaternion.LookRotation(hook.HookBones[0].position - host.Left.transform.position);
                player.Press(host.Left, c => c.Grip = true);
                Assert.Same(hook, host.Left.CurrentInteractable);
                Assert.False(hook.IsAttached || hook.IsClampedToSosig || hook.RootRigidbody.isKinematic);
                // Releasing and waiting half a second frees the hand before the next hook is
                // pulled.
                player.Press(host.Left, c => c.Grip = false, 0.5f);
            }
        }

        [Fact]
        public void ThrownAtALooseBoxAtThePlayerOrSidewaysItDoesNotPlant()
        {
            // The first throw strikes this loose rigidbody box. The second comes back at the
            // player's torso, and the third travels along z while its head faces sideways.
            Host.Box("Loose box", new Vector3(1.5f, 0.7f, 0.8f), new Vector3(0.5f, 1.4f, 0.3f), "Default").AddComponent<Rigidbody>();
            host.Body.Torso.gameObject.AddComponent<SphereCollider>().radius = 0.2f; // the stand-in player has no body collider
            // Each is looked at once it has struck, before it falls to the floor (where, head down, it may plant).
            foreach (var (at, aim, velocity) in new[] { (new Vector3(1.5f, 1.3f, 0.3f), Vector3.forward, new Vector3(0f, 0f, 3f)),
                (new Vector3(0f, 1.43f, 0.9f), Vector3.back, new Vector3(0f, 0f, -3f)), (new Vector3(-1f, 1.3f, 0.75f), Vector3.right, new Vector3(0f, 0f, 1f)) })
            {
                MrGrippy hook = Thrown(at, aim, velocity, 0.25f);
                Assert.False(hook.IsAttached || hook.RootRigidbody.isKinematic);
                // A z speed near zero, to one decimal, shows each hook stopped its travel at the
                // strike instead of passing through.
                Assert.Equal(0f, hook.RootRigidbody.velocity.z, 1);
            }
        }

        [Fact]
        public void ATapOfAXOrAPadPushOffDownKeepsItPlantedAndAPadPushDownTakesIt()
        {
            MrGrippy hook = Plant();
            GM.Options.ControlOptions.CCM = ControlOptions.CoreControlMode.Streamlined;
            GrabClimbPoint(host.Left, hook);
            // A 0.2 s press followed by a release counts as a tap, not a hold.
            player.Press(host.Left, c => c.AX = true, 0.2f);
            player.Press(host.Left, c => c.AX = false, 0.3f);
            Assert.True(hook.IsAttached);
            GM.Options.ControlOptions.CCM = ControlOptions.CoreControlMode.Standard;
            // In Standard mode this press leans further sideways (0.7) than down (0.6), so the
            // hook stays planted and the hand keeps the climb point.
            player.Press(host.Left, c => { c.TouchpadAxes = new Vector2(0.7f, -0.6f); c.Touchpad = true; });
            player.Press(host.Left, c => c.Touchpad = false);
            Assert.True(hook.IsAttached);
            Assert.Same(hook.ClimbPoint, host.Left.CurrentInteractable);
            // This press is mostly down (0.3 across, 0.6 down), and it hands the hook to the hand,
            // detached.
            player.Press(host.Left, c => { c.TouchpadAxes = new Vector2(0.3f, -0.6f); c.Touchpad = true; });
            Assert.Same(hook, host.Left.CurrentInteractable);
            Assert.False(hook.IsAttached);
        }

        [Fact]
        public void AHeadFirstHitClampsAndDealsTheClampDamageOnceDeployed()
        {
            // The plugin's impact multiplier scales the clamp damage, so 3 here gives 4000 × 3 / 2
            // = 6000 below.
            MrZippyPlugin.GrippyImpactMultiplier.Value = 3f;
            SosigLink torso = Torso(Items.Sosig(new Vector3(0.25f, 0f, 0.75f)));
            MrGrippy hook = Thrown(new Vector3(0.25f, 1.2f, 0f), Vector3.forward, new Vector3(0f, 0f, 3f), 0f);
            // Up to 45 frames are stepped, stopping on the frame the hook clamps, so the damage
            // check that follows sees the moment of clamping.
            for (int i = 0; i < 45 && !hook.IsClampedToSosig; i++) EngineLoop.RunFrame(Host.Frame);
            Assert.True(hook.IsClampedToSosig);
            // Clamping alone deals nothing. The single damage record arrives only after another
            // 0.3 s, once deployment reaches 1.
            Assert.Empty(torso.Damages);
            host.Run(0.3f);
            Assert.Equal(1f, hook.Deployment);
            Assert.Equal(4000f * 3f / 2f, Assert.Single(torso.Damages).Dam_Blunt);
            Assert.True(hook.IsClampedToSosig);
            Assert.False(hook.IsAttached);
        }

        [Fact]
        public void LightArmorUndoesItsMeleeMultiplierAndHeavyArmorCapsTheIntegrityLoss()
        {
            SosigLink light = Torso(Items.Sosig(new Vector3(0.25f, 0f, 0.75f), "LightArmor_Vest"));
            SosigLink heavy = Torso(Items.Sosig(new Vector3(-0.75f, 0f, 0.75f), "HeavyArmor_Plate"));
            Thrown(new Vector3(0.25f, 1.2f, 0f), Vector3.forward, new Vector3(0f, 0f, 3f));
            Thrown(new Vector3(-0.75f, 1.2f, 0f), Vector3.forward, new Vector3(0f, 0f, 3f));
            // With light armor the expected blunt is 4000 / 0.5 = 8000.
            Assert.Equal(4000f / 0.5f, Assert.Single(light.Damages).Dam_Blunt);
            Damage capped = Assert.Single(heavy.Damages);
            // With heavy armor the blunt is 60 / (0.032 × 0.5) = 3750 to two decimals, and total
            // kinetic must match it exactly.
            Assert.Equal(60f / (0.032f * 0.5f), capped.Dam_Blunt, 2);
            Assert.Equal(capped.Dam_Blunt, capped.Dam_TotalKinetic);
        }

        [Fact]
        public void SavedFlagsNeverKeepTheKinematicLock()
        {
            // A planted hook is kinematically locked, yet its saved flags report False.
            MrGrippy hook = Plant();
            Assert.True(hook.IsKinematicLocked);
            Assert.Equal("False", hook.GetFlagDic()["IsKinematicLocked"]);
            MrGrippy loose = Items.Spawn<MrGrippy>(MrGrippy.ItemId, new Vector3(-1f, 0.5f, 0f));
            Dictionary<string, string> flags = new Dictionary<string, string> { ["IsKinematicLocked"] = "True" };
            // Loading flags that say True still leaves the hook unlocked and non-kinematic. The
            // caller's dictionary is read without being changed.
            loose.ConfigureFromFlagDic(flags);
            Assert.False(loose.IsKinematicLocked);
            Assert.False(loose.RootRigidbody.isKinematic);
            Assert.Equal("True", flags["IsKinematicLocked"]);
        }

        [Fact]
        public void TheHarnessClipsOntoTheClimbPointAndAHandsSpawnLockCopyTakesTheTetherOver()
        {
            MrGrippy hook = Plant();
            ZippyHarness harness = player.WearHarness();
            player.TakeCarabiner(host.Right, harness);
            player.ClipOnto(host.Right, harness, hook.ClimbPoint.transform.position);
            Assert.Equal(HarnessState.Attached, harness.State);
            Assert.True(harness.UsesAnchor(hook.ClimbPoint));
            // A copy with no hand leaves the tether on the original's climb point.
            hook.DuplicateFromSpawnLock(null);
            Assert.True(harness.UsesAnchor(hook.ClimbPoint));
            // A copy made into the left hand takes the tether over, and after 0.1 s the harness is
            // still attached, now to the copy's climb point.
            MrGrippy copy = hook.DuplicateFromSpawnLock(host.Left).GetComponent<MrGrippy>();
            host.Run(0.1f);
            Assert.Equal(HarnessState.Attached, harness.State);
            Assert.True(harness.UsesAnchor(copy.ClimbPoint));
            host.Left.RetrieveObject(copy);
            player.Press(host.Left, c => c.Grip = true);
            float held = copy.transform.position.y;
            player.Press(host.Left, c => c.Grip = false, 0.4f);
            // Released for 0.4 s, the copy drops more than 0.3 m, so it carries no kinematic lock
            // from the planted original.
            Assert.True(copy.transform.position.y < held - 0.3f);
        }
    }
}
