/*
 * Holds the vector type and tether math shared by the rope code, plus a solver for a two-segment
 * rope: anchor to hand point, then hand point to body. TetherMath clamps and checks single-segment
 * lengths and limits a velocity so an offset stays within a length. TwoSegmentRope.Step splits the
 * frame into substeps of at most 8 ms. Each substep couples body and hand point with a spring,
 * moves both and an optional rail carriage, then projects the two length limits and rebuilds
 * velocities from the motion.
 */
using System;

namespace quaternion.MrZippy.Core
{
    public struct V3
    {
        public float X;
        public float Y;
        public float Z;
        public V3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float Length { get { return (float)Math.Sqrt(Dot(this, this)); } }
        public bool Finite { get { return Valid(X) && Valid(Y) && Valid(Z); } }
        public static bool Valid(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        public static float Dot(V3 a, V3 b) { return a.X*b.X + a.Y*b.Y + a.Z*b.Z; }
        public static V3 operator +(V3 a, V3 b) { return new V3(a.X+b.X,a.Y+b.Y,a.Z+b.Z); }
        public static V3 operator -(V3 a, V3 b) { return new V3(a.X-b.X,a.Y-b.Y,a.Z-b.Z); }
        public static V3 operator *(V3 a, float scale) { return new V3(a.X*scale,a.Y*scale,a.Z*scale); }
        /// <summary>
        /// Division multiplies by the reciprocal, so dividing by zero gives non-finite components,
        /// which Finite reports as false.
        /// </summary>
        public static V3 operator /(V3 a, float scale) { return a*(1f/scale); }
    }

    public static class TetherMath
    {
        public const float MinimumLength = .05f;
        public const float LimitTolerance = .015f;
        public static bool CanAttach(float distance, float maximum)
        {
            return V3.Valid(distance) && V3.Valid(maximum) && distance >= MinimumLength && distance <= maximum;
        }
        /// <summary>
        /// Invalid delta or maximum returns length as is, without clamping. Otherwise the result
        /// stays in [MinimumLength, maximum], so length 1, delta .3 and maximum 1.2 give 1.2.
        /// </summary>
        public static float AdjustLength(float length, float handDelta, float maximum)
        {
            if (!V3.Valid(handDelta) || !V3.Valid(maximum) || maximum < MinimumLength) return length;
            return Math.Max(MinimumLength, Math.Min(maximum, length + handDelta));
        }
        public static float ReelLength(float retained, float distance, float maximum, bool automatic)
        {
            if (!automatic || !V3.Valid(distance) || !V3.Valid(maximum) || maximum < MinimumLength) return retained;
            return Math.Max(MinimumLength, Math.Min(maximum, distance));
        }
        /// <summary>
        /// Returns the fraction of delta the offset can travel before leaving a sphere of radius
        /// maximum, taken from the larger root of |offset + t·delta|² = maximum². Example: offset
        /// (.5,0,0), delta (1,0,0) and maximum 1 give aa 1, bb 1, cc -.75, discriminant 4 and t .5.
        /// An offset already outside gives 0.
        /// </summary>
        public static float TravelFraction(V3 offset, V3 delta, float maximum)
        {
            if (!offset.Finite || !delta.Finite || !V3.Valid(maximum) || maximum <= 0f) return 0f;
            if (offset.Length > maximum + .0001f) return 0f;
            if ((offset + delta).Length <= maximum) return 1f;
            float aa = V3.Dot(delta, delta);
            if (aa < 1e-8f) return 0f;
            float bb = 2f * V3.Dot(offset, delta);
            float cc = V3.Dot(offset, offset) - maximum * maximum;
            float discriminant = bb * bb - 4f * aa * cc;
            return Math.Max(0f, Math.Min(1f, (-bb + (float)Math.Sqrt(Math.Max(0f, discriminant)))
                / (2f * aa)));
        }
        /// <summary>
        /// True only under an active outward pull, when the new length is past maximum by more than
        /// LimitTolerance and grew by more than .001 since before.
        /// </summary>
        public static bool ClimbingBreakaway(float before, float after, float maximum, bool activeOutwardPull)
        {
            return activeOutwardPull && V3.Valid(before) && V3.Valid(after) && V3.Valid(maximum)
                && after > maximum + LimitTolerance && after > before + .001f;
        }

        /// <summary>
        /// Returns a velocity that keeps offset within length of the anchor after dt. It works in
        /// the anchor's frame and adds anchorVelocity back at the end; slack that stays slack
        /// returns velocity unchanged.
        /// </summary>
        public static V3 Constrain(V3 offset, V3 velocity, V3 anchorVelocity, float length, float damping, float dt)
        {
            if (!offset.Finite || !velocity.Finite || !anchorVelocity.Finite || !V3.Valid(length)
                || length < MinimumLength || !V3.Valid(dt) || dt <= 0f) return velocity;
            V3 relative = velocity - anchorVelocity;
            float distance = offset.Length;
            if (distance < length - .0001f
                && (offset + relative * dt).Length <= length) return velocity;
            V3 unit = new V3();
            float radial;
            V3 tangential;
            if (distance > 1e-5f)
            {
                unit = offset / distance;
                radial = V3.Dot(relative, unit);
                tangential = relative - unit * radial;
                if (V3.Valid(damping) && damping > 0f)
                    tangential *= (float)Math.Exp(-damping * dt);
                // At or past the limit, outward radial speed is removed and inward speed is kept.
                if (distance >= length - .0001f && radial > 0f) radial = 0f;
                relative = tangential + unit * radial;
            }
            V3 predicted = offset + relative * dt;
            float after = predicted.Length;
            // Example: offset (1,0,0), length 1, relative (0,1,0) and dt .1 predict (1,.1,0), of
            // length 1.005. That is scaled back to about (.995,.0995), giving velocity
            // (-.050,.995,0) plus anchorVelocity.
            if (after > length) predicted *= length / after;
            return (predicted - offset) / dt + anchorVelocity;
        }
    }

    public static class TwoSegmentRope
    {
        /// <summary>
        /// Mass-weighted average where point carries pointMass of totalMass. X velocities 1 and 3
        /// with masses 80 and 5 give 1.125, and a pointMass at or above totalMass returns body.
        /// </summary>
        public static V3 MergeVelocity(V3 body, V3 point, float totalMass, float pointMass)
        {
            if (!body.Finite || !point.Finite || !V3.Valid(totalMass) || !V3.Valid(pointMass)
                || totalMass <= 0f || pointMass < 0f || pointMass >= totalMass) return body;
            return (body * (totalMass - pointMass) + point * pointMass) / totalMass;
        }

        /// <summary>
        /// Implicit damped spring on the reduced mass, at 6 Hz with damping ratio 1. The impulse
        /// (k·error + c·velocity)·dt is divided by 1 + (c·dt + k·dt²)/reduced. With masses 70 and 2
        /// and dt .008, each unit of error yields about 13 units of impulse.
        /// </summary>
        public static V3 SpringImpulse(V3 error, V3 relativeVelocity, float bodyMass, float handMass, float dt)
        {
            if (!error.Finite || !relativeVelocity.Finite || bodyMass <= 0f || handMass <= 0f || dt <= 0f)
                return new V3();
            const float NaturalFrequency = 6f * 2f * (float)Math.PI;
            const float DampingRatio = 1f;
            float reduced = bodyMass * handMass / (bodyMass + handMass);
            float stiffness = reduced * NaturalFrequency * NaturalFrequency;
            float damping = 2f * reduced * NaturalFrequency * DampingRatio;
            return (error * stiffness + relativeVelocity * damping) * (dt / (1f + (damping * dt + stiffness * dt * dt) / reduced));
        }

        /// <summary>
        /// When enabled, the rail lets the anchor slide along a unit axis as a carriage of its own
        /// mass. maximumHandForce caps the spring impulse per substep, and infinity fails Valid, so
        /// it means no cap.
        /// </summary>
        public static RopeNodeStep Step(V3 body, V3 velocity, V3 point, V3 pointVelocity,
            V3 handOffset, V3 handVelocity, V3 anchor, V3 anchorVelocity,
            float upper, float lower, float bodyMass, float handMass, V3 gravity, float damping, float dt,
            RopeRail rail, float maximumHandForce = float.PositiveInfinity)
        {
            RopeNodeStep result = new RopeNodeStep { PlayerVelocity = velocity, Point = point,
                PointVelocity = pointVelocity, RailPosition = rail.Position, RailSpeed = rail.Speed };
            if (!body.Finite || !velocity.Finite || !point.Finite || !pointVelocity.Finite
                || !handOffset.Finite || !handVelocity.Finite || !anchor.Finite || !anchorVelocity.Finite
                || !gravity.Finite || !V3.Valid(dt) || dt <= 0f || dt > .15f
                || !V3.Valid(upper) || !V3.Valid(lower)
                || upper < .025f || lower < .025f
                || !V3.Valid(bodyMass) || !V3.Valid(handMass) || bodyMass <= 0f || handMass <= 0f) return result;
            if (rail.Enabled && (!rail.Axis.Finite || Math.Abs(rail.Axis.Length - 1f) > .001f
                || rail.Length <= 0f || rail.Mass <= 0f)) return result;
            V3 inputBody = body, inputHand = point;
            float railPosition = rail.Position, railStart = rail.Position, railSpeed = rail.Speed;
            // The rail origin puts the carriage at anchor when it sits at the input position.
            // Later anchor points add anchorVelocity times elapsed time and the current rail
            // position.
            V3 railOrigin = rail.Enabled ? anchor - rail.Axis * railPosition : new V3();
            float inverseBody = 1f / bodyMass, inverseHand = 1f / handMass;
            // Example: dt .02 gives ceil(2.5) = 3 substeps of about .0067 s.
            int substeps = Math.Max(1, (int)Math.Ceiling(dt / .008f));
            float substep = dt / substeps;
            for (int i = 0; i < substeps; i++)
            {
                V3 legAnchor = rail.Enabled
                    ? railOrigin + anchorVelocity * (i * substep) + rail.Axis * railPosition
                    : anchor + anchorVelocity * (i * substep);
                // Error points from the hand point to where the hand should sit relative to the
                // body. The impulse pulls the point toward that spot and the body the opposite
                // way.
                V3 impulse = SpringImpulse(body + handOffset - point, velocity + handVelocity - pointVelocity,
                    bodyMass, handMass, substep);
                float maximumImpulse = maximumHandForce * substep;
                if (V3.Valid(maximumHandForce) && maximumHandForce >= 0f && impulse.Length > maximumImpulse)
                    impulse *= maximumImpulse / impulse.Length;
                velocity -= impulse * inverseBody;
                pointVelocity += impulse * inverseHand;
                // Gravity is added to the hand point here; this method adds none to the body.
                pointVelocity += gravity * substep;
                // While the upper segment is taut, damping removes a share 1 -
                // e^(-damping·substep) of the body's velocity across the anchor-to-body line,
                // measured relative to the anchor. Damping 2 with substep .008 removes about 1.6%.
                if (damping > 0f)
                {
                    V3 upperSpan = point - legAnchor;
                    if (upperSpan.Length >= upper - .001f)
                    {
                        V3 bodyOffset = body - legAnchor;
                        float dist = bodyOffset.Length;
                        if (dist > .0001f)
                        {
                            V3 u = bodyOffset / dist;
                            V3 relative = velocity - anchorVelocity;
                            V3 across = relative - u * V3.Dot(relative, u);
                            velocity -= across * (1f - (float)Math.Exp(-damping * substep));
                        }
                    }
                }
                V3 previousBody = body, previousHand = point;
                float previousRailPosition = railPosition;
                body += velocity * substep; point += pointVelocity * substep;
                if (rail.Enabled)
                {
                    railSpeed += V3.Dot(gravity, rail.Axis) * substep;
                    railPosition = Clamp(railPosition + railSpeed * substep, 0f, rail.Length);
                }
                // Up to 8 passes enforce |point - anchor| ≤ upper and |body - point| ≤ lower. The
                // anchor is rebuilt each pass because the carriage may have moved.
                for (int iteration = 0; iteration < 8; iteration++)
                {
                    legAnchor = rail.Enabled
                        ? railOrigin + anchorVelocity * ((i + 1) * substep) + rail.Axis * railPosition
                        : anchor + anchorVelocity * ((i + 1) * substep);
                    V3 xi = point - legAnchor, epsilon = body - point;
                    float xiLength = xi.Length, epsilonLength = epsilon.Length;
                    V3 xiDir = xiLength > 1e-6f ? xi / xiLength : new V3();
                    V3 epsilonDir = epsilonLength > 1e-6f ? epsilon / epsilonLength : new V3();
                    float pointError = Math.Max(0f, xiLength - upper), bodyError = Math.Max(0f, epsilonLength - lower);
                    if (pointError < 1e-6f && bodyError < 1e-6f) break;
                    // radialA is how far the upper segment lies along the rail, so only that share
                    // of the correction moves the carriage. A carriage at an end is never pushed
                    // further out.
                    float radialA = rail.Enabled ? V3.Dot(xiDir, rail.Axis) : 0f;
                    float railInverseMass = rail.Enabled ? 1f / rail.Mass : 0f;
                    if ((railPosition <= 0f && radialA < 0f) || (railPosition >= rail.Length && radialA > 0f))
                        railInverseMass = 0f;
                    // pointD and bodyD are the effective inverse masses of the two rows. bodyW
                    // couples them through the shared hand point and equals -inverseHand when both
                    // segments point the same way.
                    float pointD = inverseHand + railInverseMass * radialA * radialA, bodyD = inverseBody + inverseHand;
                    float bodyW = -inverseHand * V3.Dot(xiDir, epsilonDir);
                    float pointAlpha = pointError / pointD, bodyBeta = bodyError / bodyD;
                    // With both segments taut, the coupled 2x2 system is solved. A negative
                    // multiplier drops that row and solves the other alone, since a rope can only
                    // pull.
                    if (xiLength >= upper - 1e-5f && epsilonLength >= lower - 1e-5f)
                    {
                        float determinant = pointD * bodyD - bodyW * bodyW;
                        pointAlpha = (pointError * bodyD - bodyError * bodyW) / determinant;
                        bodyBeta = (bodyError * pointD - pointError * bodyW) / determinant;
                        if (pointAlpha < 0f)
                        {
                            pointAlpha = 0f;
                            bodyBeta = bodyError / bodyD;
                        }
                        if (bodyBeta < 0f)
                        {
                            bodyBeta = 0f;
                            pointAlpha = pointError / pointD;
                        }
                    }
                    body = body - epsilonDir * (bodyBeta * inverseBody);
                    point = point + (epsilonDir * bodyBeta - xiDir * pointAlpha) * inverseHand;
                    if (rail.Enabled) railPosition = Clamp(railPosition
                        + pointAlpha * radialA * railInverseMass, 0f, rail.Length);
                }
                // Velocities come from the projected displacement, so the constraint pull carries
                // into the next substep.
                velocity = (body - previousBody) / substep;
                pointVelocity = (point - previousHand) / substep;
                if (rail.Enabled) railSpeed = (railPosition - previousRailPosition) / substep;
            }
            // Returned velocities are averaged over the whole dt from the input positions, not
            // taken from the last substep.
            result.PlayerVelocity = (body - inputBody) / dt;
            result.Point = point;
            result.PointVelocity = (point - inputHand) / dt;
            result.RailPosition = railPosition;
            result.RailSpeed = rail.Enabled ? (railPosition - railStart) / dt : 0f;
            return result;
        }

        private static float Clamp(float x, float min, float max)
        {
            return Math.Max(min, Math.Min(max, x));
        }
    }
}
