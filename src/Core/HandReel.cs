/*
 * Advances a rope length toward a target by one time step under a force limit and a speed cap, and
 * reports how much force is left over. The step is limited by acceleration, by maximumSpeed and by
 * the remaining distance, so it never passes the target. Bad input returns the length unchanged
 * with zero speed.
 */
using System;

namespace quaternion.MrZippy.Core
{
    public static class HandReel
    {
        public static HandReelStep Step(float length, float target, float speed, float mass,
            float force, float maximumSpeed, float gravityToward, float dt)
        {
            HandReelStep result = new HandReelStep { Length = length, Speed = 0f,
                RemainingForce = !V3.Valid(force) ? 0f : Math.Max(0f, force) };
            if (!V3.Valid(length) || !V3.Valid(target) || !V3.Valid(speed) || !V3.Valid(mass)
                || mass <= 0f || !V3.Valid(force) || force < 0f || !V3.Valid(maximumSpeed) || maximumSpeed < 0f
                || !V3.Valid(gravityToward) || !V3.Valid(dt) || dt <= 0f || dt > .15f) return result;
            float error = target - length;
            if (Math.Abs(error) < 1e-5f) return result;
            // Shortening adds gravityToward to the available acceleration; lengthening uses the
            // force alone.
            float acceleration = error < 0f ? Math.Max(0f, force / mass + gravityToward) : force / mass;
            float desired = Math.Sign(error) * Math.Min(maximumSpeed, Math.Abs(error) / dt);
            float nextSpeed = speed + Clamp(desired - speed, -acceleration * dt, acceleration * dt);
            float nextLength = nextSpeed * dt;
            if (Math.Sign(nextLength) != Math.Sign(error)) nextLength = 0f;
            if (Math.Abs(nextLength) > Math.Abs(error)) nextLength = error;
            result.Length = length + nextLength;
            result.Speed = Math.Abs(nextLength - error) < 1e-6f ? 0f : nextLength / dt;
            if (nextLength < 0f)
            {
                // Example: length 1, target .5, speed 0, mass 2, force 20, gravityToward 0, dt .01
                // gives acceleration 10, speed -.1 and length .999. The acceleration used is 10,
                // so all 20 of the force is spent and none remains.
                float actualAcceleration = Math.Max(0f, -(nextLength / dt - speed) / dt);
                float used = mass * Math.Max(0f, actualAcceleration - gravityToward);
                result.RemainingForce = Math.Max(0f, force - used);
            }
            return result;
        }

        private static float Clamp(float value, float min, float max)
        {
            return Math.Max(min, Math.Min(max, value));
        }
    }
}
