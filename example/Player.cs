// The host's part: a player's hands, moved and pressed frame by frame as a person would.
using System;
using FistVR;
using quaternion.MrZippy;
using UnityEngine;

namespace Example
{
    public sealed class Player
    {
        private readonly Host host;
        public Player(Host host) { this.host = host; }

        /// <summary>
        /// Moves the hand's tracked point toward a world position at the given speed, one frame at a time. A
        /// body-relative reach keeps the target where it is relative to the rig, so a falling player still gets there.
        /// </summary>
        public void Reach(FVRViveHand hand, Vector3 target, float speed = 0.5f, bool bodyRelative = false)
        {
            Vector3 local = host.Rig.transform.InverseTransformPoint(target);
            for (int i = 0; i < 2000; i++)
            {
                if (bodyRelative) target = host.Rig.transform.TransformPoint(local);
                if (hand.transform.position == target) break;
                hand.transform.position = Vector3.MoveTowards(hand.transform.position, target, speed * Host.Frame);
                EngineLoop.RunFrame(Host.Frame);
            }
        }

        /// <summary>
        /// Moves the hand by an offset within the tracked space (relative to the rig, which may itself move), one
        /// frame at a time.
        /// </summary>
        public void Pull(FVRViveHand hand, Vector3 offset, float speed = 0.5f)
        {
            Reach(hand, hand.transform.position + offset, speed, true);
        }

        /// <summary>
        /// Walks in the play space: the head and both hands move together by the offset, a step each frame.
        /// </summary>
        public void Walk(Vector3 offset, float speed = 1f)
        {
            int frames = Mathf.Max(1, Mathf.CeilToInt(offset.magnitude / (speed * Host.Frame)));
            for (int i = 0; i < frames; i++)
            {
                foreach (Transform t in new[] { host.Head, host.Left.transform, host.Right.transform }) t.position += offset / frames;
                EngineLoop.RunFrame(Host.Frame);
            }
        }

        /// <summary>
        /// Changes the hand's buttons, then lets a few frames pass.
        /// </summary>
        public void Press(FVRViveHand hand, Action<FVRViveHand.Controls> change, float seconds = 0.05f)
        {
            change(hand.Pressed);
            host.Run(seconds);
        }

        /// <summary>
        /// Picks the harness up, carries it to the back slot and lets go there.
        /// </summary>
        public void PutOn(ZippyHarness harness)
        {
            Reach(host.Right, harness.transform.position);
            Press(host.Right, c => c.Grip = true);
            Reach(host.Right, host.BackSlot.transform.position);
            Press(host.Right, c => c.Grip = false, 0.1f);
            Reach(host.Right, host.Rig.transform.TransformPoint(new Vector3(0.25f, 1.2f, 0.3f)));
        }

        /// <summary>
        /// A harness from the item database, picked up from the floor beside the player and worn at the back slot.
        /// </summary>
        public ZippyHarness WearHarness()
        {
            ZippyHarness harness = Items.Spawn<ZippyHarness>(ZippyHarness.ItemId, host.Rig.transform.TransformPoint(new Vector3(0.3f, 0.15f, 0.45f)));
            host.Run(0.2f);
            PutOn(harness);
            return harness;
        }

        /// <summary>
        /// A classic touchpad click in a direction with the left hand at the chest point; the hand then goes back.
        /// </summary>
        public void ChestPad(Vector2 direction)
        {
            Vector3 rest = host.Left.transform.localPosition;
            Reach(host.Left, PlayerHarnessPoint.Instance.Position, 2f, true);
            host.Left.Pressed.TouchpadAxes = direction;
            Press(host.Left, c => c.Touchpad = true);
            Press(host.Left, c => c.Touchpad = false);
            Reach(host.Left, host.Rig.transform.TransformPoint(rest), 2f, true);
        }

        /// <summary>
        /// Takes the docked carabiner from the chest with the trigger.
        /// </summary>
        public void TakeCarabiner(FVRViveHand hand, ZippyHarness harness)
        {
            Reach(hand, harness.Carabiner.PickupPosition);
            Press(hand, c => c.Trigger = true);
        }

        /// <summary>
        /// Brings the held carabiner's clip to a point and lets go of the trigger.
        /// </summary>
        public void ClipOnto(FVRViveHand hand, ZippyHarness harness, Vector3 point)
        {
            Reach(hand, hand.transform.position + point - harness.Carabiner.ClipPoint.position);
            Press(hand, c => c.Trigger = false);
        }

        /// <summary>
        /// Swings the hand along a direction at a speed and lets go (trigger and grip) mid-swing.
        /// </summary>
        public void Throw(FVRViveHand hand, Vector3 velocity)
        {
            for (int i = 0; i < 6; i++)
            {
                hand.transform.position += velocity * Host.Frame;
                if (i == 4) hand.Pressed.Trigger = hand.Pressed.Grip = false;
                EngineLoop.RunFrame(Host.Frame);
            }
        }
    }
}
