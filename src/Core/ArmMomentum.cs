/*
 * Turns successive left and right hand positions into a recoil velocity for the body. Sample
 * differences each hand against its previous position and low-pass filters that per-hand velocity.
 * It returns the change in filtered velocity, scaled by an arm-to-body mass ratio and with the
 * opposite sign. Bad input, or either hand moving faster than 8 units per second, resets the
 * filter. The first call after any reset only records positions and returns zero.
 */
using System;

namespace quaternion.MrZippy.Core
{
    public sealed class ArmMomentum
    {
        private bool initialized;
        private V3 previousLeft;
        private V3 previousRight;
        private V3 leftVelocity;
        private V3 rightVelocity;

        public void Reset()
        {
            initialized = false;
            leftVelocity = rightVelocity = new V3();
        }

        public V3 Sample(V3 left, V3 right, float dt, float bodyMass, float armMass)
        {
            if (!left.Finite || !right.Finite || !V3.Valid(dt) || dt <= 0f || dt > .15f
                || !V3.Valid(bodyMass) || bodyMass <= 0f || !V3.Valid(armMass) || armMass < 0f)
            {
                Reset();
                return new V3();
            }
            if (!initialized)
            {
                previousLeft = left;
                previousRight = right;
                initialized = true;
                return new V3();
            }
            V3 leftAverage = (left - previousLeft) / dt;
            V3 rightAverage = (right - previousRight) / dt;
            previousLeft = left;
            previousRight = right;
            if (leftAverage.Length > 8f || rightAverage.Length > 8f)
            {
                Reset();
                return new V3();
            }
            const float Tau = .06f;
            // Example: dt .011 gives blend 1 - e^(-.011/.06) ≈ .168, so each call moves the
            // filtered velocity about 17% of the way to the measured one.
            float blend = 1f - (float)Math.Exp(-dt / Tau);
            V3 nextLeft = leftVelocity + (leftAverage - leftVelocity) * blend;
            V3 nextRight = rightVelocity + (rightAverage - rightVelocity) * blend;
            // With bodyMass 70 and armMass 4 the factor is -4/78 ≈ -.051, so a combined gain of 1
            // unit/s in filtered hand velocity moves the body back about .051 unit/s.
            V3 impulse = (nextLeft - leftVelocity + nextRight - rightVelocity)
                * (-armMass / (bodyMass + 2f * armMass));
            leftVelocity = nextLeft;
            rightVelocity = nextRight;
            return impulse;
        }
    }
}
