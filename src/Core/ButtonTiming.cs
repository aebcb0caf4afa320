/*
 * Sorts face button presses into tap or hold, and pad clicks into belt gestures. TimedFaceButton
 * starts timing on a down edge and reports Hold once after .35 seconds, or Tap on an earlier
 * release, then clears on release. BeltControls reads the primary pad first and then the
 * secondary, turning a click into one of four directions. It remembers which pad holds a downward
 * lock override until that pad is let go.
 */
using System;

namespace quaternion.MrZippy.Core
{
    public struct TimedFaceButton
    {
        public const float HoldSeconds = .35f;
        private float started;
        private bool active;
        private bool holdReported;

        public bool Active { get { return active; } }

        /// <summary>
        /// Example: down at 1.00, and a call at 1.35 with the button still pressed returns Hold.
        /// The later release then returns None, because the hold was already reported. A down and a
        /// release in the same call return Tap.
        /// </summary>
        public FacePress Update(bool down, bool pressed, float now)
        {
            if (down && !active)
            {
                started = now;
                active = true;
                holdReported = false;
            }
            if (!active) return FacePress.None;
            FacePress result = FacePress.None;
            if (!holdReported && now >= started + HoldSeconds)
            {
                result = FacePress.Hold;
                holdReported = true;
            }
            else if (!pressed && !holdReported) result = FacePress.Tap;
            if (!pressed) Clear();
            return result;
        }

        public void Clear()
        {
            active = holdReported = false;
        }
    }

    public struct BeltPad
    {
        public float X;
        public float Y;
        public bool Clicked;
        public bool Held;

        public BeltPad(float x, float y, bool clicked, bool held)
        {
            X = x;
            Y = y;
            Clicked = clicked;
            Held = held;
        }
    }

    public sealed class BeltControls
    {
        private int channel;

        /// <summary>
        /// Channel 1 means the primary pad holds the override, 2 means the secondary, and 0 means
        /// none.
        /// </summary>
        public bool HasLockOverride { get { return channel != 0; } }

        /// <summary>
        /// Exclusive or: the temporary flag inverts the persistent lock, so true with true gives
        /// false.
        /// </summary>
        public static bool ResolveLock(bool persistent, bool temporaryReverse)
        {
            return persistent != temporaryReverse;
        }

        public void Clear()
        {
            channel = 0;
        }

        public BeltGesture Update(bool active, BeltPad primary, BeltPad secondary)
        {
            if (!active)
            {
                Clear();
                return BeltGesture.None;
            }
            if ((channel == 1 && !primary.Held) || (channel == 2 && !secondary.Held)) Clear();
            // If both idle pads click the same event, primary owns it.
            int direction = Direction(primary);
            int padChannel = 1;
            if (direction == 0)
            {
                direction = Direction(secondary);
                padChannel = 2;
            }
            if (direction == 1)
            {
                Clear();
                return BeltGesture.Detach;
            }
            // A downward click claims the override for the clicking pad only while that pad is
            // held, and clears it otherwise; this direction returns no gesture.
            if (direction == 2)
                channel = !(padChannel == 1 ? primary.Held : secondary.Held) ? 0 : padChannel;
            if (direction == 3) return BeltGesture.ToggleSlide;
            if (direction == 4) return BeltGesture.ToggleLock;
            return BeltGesture.None;
        }

        /// <summary>
        /// Returns 1 up, 2 down, 3 right, 4 left, and 0 for no click, non-finite input or a
        /// deflection under .5. Ties go to the vertical axis, so X .6, Y .6 gives 1.
        /// </summary>
        private static int Direction(BeltPad pad)
        {
            if (!pad.Clicked || float.IsNaN(pad.X) || float.IsNaN(pad.Y)
                || float.IsInfinity(pad.X) || float.IsInfinity(pad.Y)) return 0;
            if (Math.Abs(pad.Y) >= .5f && Math.Abs(pad.Y) >= Math.Abs(pad.X)) return pad.Y > 0f ? 1 : 2;
            if (Math.Abs(pad.X) >= .5f && Math.Abs(pad.X) > Math.Abs(pad.Y)) return pad.X > 0f ? 3 : 4;
            return 0;
        }
    }
}
