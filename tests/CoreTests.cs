/*
 * Checks the engine-free core maths one call at a time: tether length limits and sphere crossing,
 * a two-segment rope stepped with a hand spring, a carriage on a rail, force- and speed-limited
 * reeling, an impulse solver for rope rows, arm-swing momentum, and the timed face button and pad
 * gestures. Each case builds its inputs with the shared Check helpers, calls one static step or a
 * fresh instance, and compares the result with a number worked out by hand or a closed form
 * repeated in the assertion. Stateful types get a sequence of calls, so their order is part of
 * what is checked. Input that is out of range or not finite comes back as the inputs unchanged or
 * as zero.
 */
using System;
using quaternion.MrZippy.Core;
using Xunit;
using static quaternion.MrZippy.Tests.Check;

namespace quaternion.MrZippy.Tests;

/// <summary>
/// Imported with using static, so every class here calls V, Near and Gravity without qualifying
/// them.
/// </summary>
internal static class Check
{
    public static readonly V3 Gravity = new V3(0f, -9.81f, 0f);

    /// <summary>
    /// Omitted components are zero, so V(1f) is (1, 0, 0) and V() is the zero vector.
    /// </summary>
    public static V3 V(float x = 0f, float y = 0f, float z = 0f) => new V3(x, y, z);

    /// <summary>
    /// The range is inclusive, so a tolerance of 0 demands an exact match.
    /// </summary>
    public static void Near(float expected, float actual, float tolerance = 1e-4f) =>
        Assert.InRange(actual, expected - tolerance, expected + tolerance);

    /// <summary>
    /// Compares each axis on its own, so the tolerance bounds every component rather than the
    /// distance between the vectors.
    /// </summary>
    public static void Near(V3 expected, V3 actual, float tolerance = 1e-4f)
    {
        Near(expected.X, actual.X, tolerance); Near(expected.Y, actual.Y, tolerance); Near(expected.Z, actual.Z, tolerance);
    }
}

public class TetherMathTests
{
    /// <summary>
    /// The accepted distance runs from 0.05 to the maximum, both ends included. 0.049 and 10.001
    /// fail, and so do a NaN distance and an infinite maximum.
    /// </summary>
    [Theory]
    [InlineData(.05f, 10f, true)]
    [InlineData(10f, 10f, true)]
    [InlineData(.049f, 10f, false)]
    [InlineData(10.001f, 10f, false)]
    [InlineData(float.NaN, 10f, false)]
    [InlineData(1f, float.PositiveInfinity, false)]
    public void CanAttach_FiniteDistanceFromMinimumToMaximum(float distance, float maximum, bool expected) =>
        Assert.Equal(expected, TetherMath.CanAttach(distance, maximum));

    /// <summary>
    /// The result is clamped to [0.05, maximum]: 1 + 5 = 6 becomes 2, and 1 - 5 = -4 becomes 0.05.
    /// </summary>
    [Theory]
    [InlineData(1f, .5f, 1.5f)]
    [InlineData(1f, 5f, 2f)]
    [InlineData(1f, -5f, .05f)]
    public void AdjustLength_AddsDeltaClamped(float length, float delta, float expected) =>
        Near(expected, TetherMath.AdjustLength(length, delta, 2f), 1e-6f);

    /// <summary>
    /// A NaN delta, or a maximum of 0.04 below the 0.05 minimum, returns the length untouched.
    /// </summary>
    [Theory]
    [InlineData(float.NaN, 2f)]
    [InlineData(.5f, .04f)]
    public void AdjustLength_InvalidDeltaOrMaximum_KeepsLength(float delta, float maximum) =>
        Assert.Equal(1f, TetherMath.AdjustLength(1f, delta, maximum));

    /// <summary>
    /// In automatic mode the retained 0.7 is ignored and the distance is clamped: 3 becomes 2 and
    /// 0.01 becomes 0.05.
    /// </summary>
    [Theory]
    [InlineData(1.5f, 1.5f)]
    [InlineData(3f, 2f)]
    [InlineData(.01f, .05f)]
    public void ReelLength_Automatic_SnapsToDistanceClamped(float distance, float expected) =>
        Assert.Equal(expected, TetherMath.ReelLength(.7f, distance, 2f, true));

    [Fact]
    public void ReelLength_ManualOrInvalid_KeepsRetained()
    {
        Assert.Equal(.7f, TetherMath.ReelLength(.7f, 1.5f, 2f, false));
        Assert.Equal(.7f, TetherMath.ReelLength(.7f, float.NaN, 2f, true));
    }

    /// <summary>
    /// Solves |offset + t·delta| = 2 along X and returns the larger root. For 1 + 2t = 2, t = 0.5.
    /// For 1 - 4t = -2, t = 0.75, where the other root is -0.25. For 8t = ±2, t = 0.25.
    /// </summary>
    [Theory]
    [InlineData(1f, 2f, .5f)]
    [InlineData(1f, -4f, .75f)]
    [InlineData(0f, 8f, .25f)]
    public void TravelFraction_CrossingTheSphere_ReturnsLargerRoot(float offset, float delta, float expected) =>
        Near(expected, TetherMath.TravelFraction(V(offset), V(delta), 2f), 1e-5f);

    [Fact]
    public void TravelFraction_EndStillInside_ReturnsOne() =>
        Assert.Equal(1f, TetherMath.TravelFraction(V(1f), V(0f, 1f), 2f));

    [Fact]
    public void TravelFraction_StartOutside_ReturnsZero() =>
        Assert.Equal(0f, TetherMath.TravelFraction(V(2.1f), V(-1f), 2f));

    [Fact]
    public void TravelFraction_TinyDeltaOnBoundary_ReturnsZero() =>
        Assert.Equal(0f, TetherMath.TravelFraction(V(2.00008f), V(-1e-5f), 2f));

    [Theory]
    [InlineData(float.NaN, 2f)]
    [InlineData(1f, 0f)]
    public void TravelFraction_InvalidInput_ReturnsZero(float offsetX, float maximum) =>
        Assert.Equal(0f, TetherMath.TravelFraction(V(offsetX), V(1f), maximum));

    /// <summary>
    /// With a maximum of 2, growing to 2.02 breaks away only when pulling. Reaching 2.01 is still
    /// within the tolerance. Starting past the tolerance at 2.02 and growing only 0.0005 is too
    /// little growth. A NaN start never breaks away.
    /// </summary>
    [Theory]
    [InlineData(2f, 2.02f, true, true)]
    [InlineData(2f, 2.02f, false, false)]
    [InlineData(2f, 2.01f, true, false)]
    [InlineData(2.02f, 2.0205f, true, false)]
    [InlineData(float.NaN, 2.02f, true, false)]
    public void ClimbingBreakaway_NeedsPullPastToleranceAndGrowth(float before, float after, bool pull, bool expected) =>
        Assert.Equal(expected, TetherMath.ClimbingBreakaway(before, after, 2f, pull));

    [Fact]
    public void Constrain_SlackStayingInside_KeepsVelocity() =>
        Near(V(1f, 2f), TetherMath.Constrain(V(1f), V(1f, 2f), V(), 2f, 5f, .1f), 0f);

    [Fact]
    public void Constrain_SlackButLeaving_ProjectsOntoTheSphere() =>
        Near(V(10f), TetherMath.Constrain(V(1f), V(20f), V(), 2f, 0f, .1f), 1e-3f);

    [Fact]
    public void Constrain_Taut_RemovesOutwardRadialWithinLength()
    {
        // Radial 3 is dropped; tangential 1 would end at (2, 0.1), which is pulled back onto the 2 m sphere.
        float scale = 2f / (float)Math.Sqrt(4.01);
        // The velocity is (end - start) / dt: X = (2·scale - 2) / 0.1 ≈ -0.025 and Y = 0.1·scale /
        // 0.1 = scale ≈ 0.9988.
        Near(V((2f * scale - 2f) / .1f, scale), TetherMath.Constrain(V(2f), V(3f, 1f), V(), 2f, 0f, .1f));
    }

    [Fact]
    public void Constrain_Taut_KeepsInwardRadial() =>
        Near(V(-1f), TetherMath.Constrain(V(2f), V(-1f), V(), 2f, 0f, .1f), 1e-5f);

    [Fact]
    public void Constrain_Taut_DampsTangentialVelocity()
    {
        // Damping 10 over 0.1 s scales the tangential speed by e^-1. The end (2, 0.1t) is then
        // pulled back onto the sphere, which scales Y by 2 / √(4 + 0.01t²).
        float t = (float)Math.Exp(-1.0);
        Near(t * 2f / (float)Math.Sqrt(4f + t * t * .01f), TetherMath.Constrain(V(2f), V(0f, 1f), V(), 2f, 10f, .1f).Y);
    }

    [Fact]
    public void Constrain_WorksRelativeToTheMovingAnchor() =>
        Near(V(5f), TetherMath.Constrain(V(2f), V(5f), V(5f), 2f, 0f, .1f), 1e-5f);

    /// <summary>
    /// dt 0, a length of 0.04 below the 0.05 minimum, and a NaN length all return the velocity
    /// exactly as given.
    /// </summary>
    [Theory]
    [InlineData(2f, 0f)]
    [InlineData(.04f, .1f)]
    [InlineData(float.NaN, .1f)]
    public void Constrain_InvalidInput_KeepsVelocity(float length, float dt) =>
        Near(V(30f), TetherMath.Constrain(V(2f), V(30f), V(), length, 0f, dt), 0f);
}

public class TwoSegmentRopeTests
{
    [Fact]
    public void MergeVelocity_IsMassWeightedMean() =>
        Near(V(.9f), TwoSegmentRope.MergeVelocity(V(1f), V(), 80f, 8f), 1e-6f);

    /// <summary>
    /// A point mass equal to or above the total, a negative point mass, a zero total or a NaN total
    /// all return the body velocity unchanged.
    /// </summary>
    [Theory]
    [InlineData(80f, 80f)]
    [InlineData(80f, -1f)]
    [InlineData(0f, 0f)]
    [InlineData(float.NaN, 8f)]
    public void MergeVelocity_InvalidMasses_ReturnsBody(float total, float pointMass) =>
        Near(V(1f, 2f, 3f), TwoSegmentRope.MergeVelocity(V(1f, 2f, 3f), V(9f, 9f, 9f), total, pointMass), 0f);

    [Fact]
    public void SpringImpulse_IsImplicitCriticallyDampedSpring()
    {
        // With reduced mass m and w = 12π the closed form is m·dt·(w²·e + 2w·v) / (1 + w·dt)².
        double w = 12.0 * Math.PI, dt = .01, reduced = 80.0 * 8.0 / 88.0;
        // The reduced mass is 80·8 / 88 ≈ 7.27 kg. With this factor, the X part is -scale·w² from
        // the -1 error and the Y part is scale·2w from the unit velocity.
        double scale = reduced * dt / ((1 + w * dt) * (1 + w * dt));
        V3 impulse = TwoSegmentRope.SpringImpulse(V(-1f), V(0f, 1f), 80f, 8f, .01f);
        Near(V((float)(-scale * w * w), (float)(scale * 2 * w)), impulse, 1e-3f);
    }

    /// <summary>
    /// A zero mass, a zero dt or a NaN error each give a zero impulse.
    /// </summary>
    [Theory]
    [InlineData(0f, 8f, .01f, 1f)]
    [InlineData(80f, 0f, .01f, 1f)]
    [InlineData(80f, 8f, 0f, 1f)]
    [InlineData(80f, 8f, .01f, float.NaN)]
    public void SpringImpulse_InvalidInput_ReturnsZero(float bodyMass, float handMass, float dt, float errorX) =>
        Near(V(), TwoSegmentRope.SpringImpulse(V(errorX), V(1f), bodyMass, handMass, dt), 0f);

    [Fact]
    public void Step_HangingBodyStaysWithinUpperPlusLower()
    {
        V3 point = V(0f, -1f), body = V(0f, -2f), velocity = V(4f), pointVelocity = V();
        // 150 steps of 20 ms is 3 s. The loop adds gravity itself and moves the body by the
        // returned velocity, so only the rope's correction comes from Step.
        for (int i = 0; i < 150; i++)
        {
            velocity += Gravity * .02f;
            var step = Rope(body, velocity, point, pointVelocity, V(0f, 1f), 0f, .02f, Gravity);
            body += step.PlayerVelocity * .02f;
            velocity = step.PlayerVelocity;
            point = step.Point;
            pointVelocity = step.PointVelocity;
            // Both 1 m segments, and the 2 m total, are held to within 1 mm on every step despite
            // the 4 m/s sideways start.
            Assert.InRange(point.Length, 0f, 1.001f);
            Assert.InRange((body - point).Length, 0f, 1.001f);
            Assert.InRange(body.Length, 0f, 2.001f);
        }
    }

    // Anchor at the origin, both segments 1 m, body 80 kg, hand point 8 kg, no rail.
    private static Core.RopeNodeStep Rope(V3 body, V3 velocity, V3 point, V3 pointVelocity, V3 hand,
        float damping = 0f, float dt = .008f, V3 gravity = default, V3 handVelocity = default, float maxHand = float.PositiveInfinity) =>
        TwoSegmentRope.Step(body, velocity, point, pointVelocity, hand, handVelocity, V(), V(), 1f, 1f, 80f, 8f, gravity, damping, dt, default, maxHand);

    [Fact]
    public void Step_FoldedRope_DropsWhicheverSegmentWouldPush()
    {
        // Body at the anchor, point hanging 1 m below. Body rising: only lower pulls, the point follows the body.
        var rising = Rope(V(), V(0f, 5f), V(0f, -1f), V(), V(0f, -1f), handVelocity: V(0f, -5f));
        // 80·5 / 88 ≈ 4.545: the body drags the 8 kg point along and they share momentum, so the
        // lower segment pulls while the upper, which would push, is dropped.
        Near(V(0f, 5f * 80f / 88f), rising.PlayerVelocity, 1e-3f);
        Near(V(0f, 5f * 80f / 88f), rising.PointVelocity, 1e-3f);
        // Both falling: only upper pulls, the point stops and the body falls on.
        var falling = Rope(V(), V(0f, -5f), V(0f, -1f), V(0f, -5f), V(0f, -1f));
        // Falling from the anchor, the upper segment catches the point while the lower would push,
        // so the body keeps -5.
        Near(V(0f, -5f), falling.PlayerVelocity, 1e-3f);
        Near(V(), falling.PointVelocity, 1e-3f);
    }

    [Fact]
    public void Step_DampingActsAcrossTheAnchorLineOnlyWhileUpperIsTaut()
    {
        // Damping 50 over the default 8 ms gives e^-0.4 on the X velocity while the upper segment
        // is taut. In the second call the point sits only 0.5 m below the anchor, so the upper is
        // slack and X stays 1.
        Near((float)Math.Exp(-.4), Rope(V(0f, -2f), V(1f), V(0f, -1f), V(1f), V(0f, 1f), 50f).PlayerVelocity.X, 5e-3f);
        Near(1f, Rope(V(0f, -1.5f), V(1f), V(0f, -.5f), V(1f), V(0f, 1f), 50f).PlayerVelocity.X, 1e-5f);
    }

    [Fact]
    public void Step_RailEnabled_CarriageRunsDownhill()
    {
        // The axis (0.8, -0.6) is a unit vector pointing down, and the anchor sits at the
        // carriage's position 5 on a 10 m rail.
        V3 axis = V(.8f, -.6f), anchor = axis * 5f;
        RopeRail rail = new RopeRail { Enabled = true, Axis = axis, Length = 10f, Position = 5f, Mass = 5f };
        var step = TwoSegmentRope.Step(anchor + V(0f, -2f), V(), anchor + V(0f, -1f),
            V(), V(0f, 1f), V(), anchor, V(), 1f, 1f, 80f, 8f, Gravity, 0f, .02f, rail);
        Assert.True(step.RailSpeed > .05f);
        // The position moves by the new speed times dt, not the old one.
        Near(5f + step.RailSpeed * .02f, step.RailPosition, 1e-5f);
    }

    [Fact]
    public void Step_DefaultHandForce_AppliesFullSpringImpulse()
    {
        // One 8 ms substep with slack ropes and the hand spring stretched 1 m along X.
        var step = Rope(V(), V(), V(), V(), V(1f));
        // Both ropes are slack, so only the hand spring acts, and it gives equal and opposite
        // momentum: the impulse divided by 8 kg for the point and by -80 kg for the body.
        V3 impulse = TwoSegmentRope.SpringImpulse(V(1f), V(), 80f, 8f, .008f);
        Near(impulse * (1f / 8f), step.PointVelocity);
        Near(impulse * (-1f / 80f), step.PlayerVelocity);
    }

    [Fact]
    public void Step_MaximumHandForce_CapsTheSpringImpulse()
    {
        var step = Rope(V(), V(), V(), V(), V(1f), maxHand: 100f);
        // The 100 N limit caps the impulse at 100·0.008 = 0.8 N·s, giving 0.1 m/s to the point and
        // -0.01 m/s to the body.
        Near(V(100f * .008f / 8f), step.PointVelocity);
        Near(V(-100f * .008f / 80f), step.PlayerVelocity);
    }

    /// <summary>
    /// dt 0, a dt of 0.2, an upper segment of 0.02, a zero body mass and a NaN dt all return every
    /// input unchanged, rail speed included.
    /// </summary>
    [Theory]
    [InlineData(0f, 1f, 80f)]
    [InlineData(.2f, 1f, 80f)]
    [InlineData(.02f, .02f, 80f)]
    [InlineData(.02f, 1f, 0f)]
    [InlineData(float.NaN, 1f, 80f)]
    public void Step_InvalidInput_ReturnsInputsUnchanged(float dt, float upper, float bodyMass) =>
        AssertUnchanged(new RopeRail { Position = 3f, Speed = 2f }, dt, upper, bodyMass);

    [Fact]
    public void Step_RailWithNonUnitAxis_ReturnsInputsUnchanged() =>
        AssertUnchanged(new RopeRail { Enabled = true, Axis = V(2f), Length = 10f, Position = 3f, Speed = 2f, Mass = 5f }, .02f, 1f, 80f);

    private static void AssertUnchanged(RopeRail rail, float dt, float upper, float bodyMass)
    {
        var step = TwoSegmentRope.Step(V(0f, -2f), V(1f, 2f, 3f), V(0f, -1f), V(4f, 5f, 6f), V(), V(),
            V(), V(), upper, 1f, bodyMass, 8f, Gravity, 0f, dt, rail);
        Near(V(1f, 2f, 3f), step.PlayerVelocity, 0f);
        Near(V(0f, -1f), step.Point, 0f);
        Near(V(4f, 5f, 6f), step.PointVelocity, 0f);
        Assert.Equal(3f, step.RailPosition);
        Assert.Equal(2f, step.RailSpeed);
    }
}

public class RailPhysicsTests
{
    // Rail 10 m from the origin, rope 2 m, player 80 kg, carriage 5 kg, carriage starting at rest.
    private static RailStep Rail(V3 player, V3 velocity, V3 direction, float position, float damping = 0f,
        float dt = .02f, float rope = 2f, float carriageMass = 5f, float speed = 0f) =>
        RailPhysics.Step(player, velocity, direction, 10f, position, speed, Gravity, rope, 80f, carriageMass, damping, dt);

    // Gravity along a 45° rail for one 20 ms step, less 2.5 %/s drag.
    private static readonly float Slope = 9.81f / (float)Math.Sqrt(2.0) * .02f * (float)Math.Exp(-.025 * .02);

    [Fact]
    public void CarriageRunsDownhillWithGravityAndDrag()
    {
        // The direction (1, -1) is passed unnormalised. The player hangs 2 m below the carriage's
        // point at 5 along the rail, so the rope is taut and vertical.
        var step = Rail(V(1f, -1f) * (5f / (float)Math.Sqrt(2.0)) + V(0f, -2f), V(), V(1f, -1f), 5f);
        Near(Slope, step.Speed, 1e-3f);
        Near(5f + Slope * .02f, step.Position, 1e-5f);
        // Within this first step the carriage takes up the slope while the player stays at rest.
        Near(V(), step.PlayerVelocity, 1e-5f);
    }

    [Fact]
    public void RopeLengthHeldAndCarriageDrawnTowardPlayer()
    {
        // The carriage is at (5, 0, 0), so the offset (1.2, -1.6) is exactly the 2 m rope, taut at
        // the start.
        V3 player = V(6.2f, -1.6f);
        var step = Rail(player, V(3f), V(1f), 5f);
        Assert.True(step.Position > 5f);
        Assert.True(step.PlayerVelocity.X < 3f);
        // After the step the rope is still 2 m long: the carriage is drawn along +X and the
        // player's X speed drops below 3.
        Near(2f, (player + step.PlayerVelocity * .02f - V(step.Position)).Length);
    }

    [Fact]
    public void Damping_DecaysOnlyVelocityAcrossTheRail() =>
        Near(V(1f, (float)Math.Exp(-.2)), Rail(V(5f, -.5f), V(1f, 1f), V(1f), 5f, 10f).PlayerVelocity, 1e-5f);

    [Fact]
    public void CarriageAtEnd_HoldsAgainstOutwardPull()
    {
        // The carriage sits at the 10 m end and the taut rope pulls straight outward, so the
        // carriage stays put and the player stops.
        var step = Rail(V(12f), V(1f), V(1f), 10f);
        Assert.Equal(10f, step.Position);
        Near(V(), step.PlayerVelocity);
    }

    [Fact]
    public void CarriageClampedAtStart_ReportsPredictedSpeed()
    {
        // The rail (1, 1) rises, so gravity drives the carriage back past 0. The position is
        // clamped at 0, but the speed still reports -Slope.
        var step = Rail(V(0f, -2f), V(), V(1f, 1f), 0f);
        Assert.Equal(0f, step.Position);
        Near(-Slope, step.Speed, 1e-5f);
    }

    /// <summary>
    /// A zero direction, a dt of 0 or 0.2, a 0.04 rope and a zero carriage mass keep the velocity
    /// and position, but the speed comes back 0, not the 7 passed in.
    /// </summary>
    [Theory]
    [InlineData(0f, .02f, 2f, 5f)]
    [InlineData(1f, 0f, 2f, 5f)]
    [InlineData(1f, .2f, 2f, 5f)]
    [InlineData(1f, .02f, .04f, 5f)]
    [InlineData(1f, .02f, 2f, 0f)]
    public void InvalidInput_KeepsVelocityAndPosition(float directionX, float dt, float rope, float carriageMass)
    {
        var step = Rail(V(5f, -3f), V(1f, 2f, 3f), V(directionX), 4f, 0f, dt, rope, carriageMass, 7f);
        Near(V(1f, 2f, 3f), step.PlayerVelocity, 0f);
        Assert.Equal(4f, step.Position);
        Assert.Equal(0f, step.Speed);
    }
}

public class HandReelTests
{
    private static void Is(HandReelStep step, float length, float speed)
    {
        Near(length, step.Length, 1e-5f);
        Near(speed, step.Speed, 1e-4f);
    }

    /// <summary>
    /// Arguments are length, target, speed, mass, force, maximum speed, gravity toward and dt.
    /// Lengthening to 2 m/s uses none of the 1000 N. Shortening to -2 m/s uses 1·2 / 0.1 = 20 N,
    /// leaving 980.
    /// </summary>
    [Theory]
    [InlineData(0f, 10f, .2f, 2f, 1000f)]
    [InlineData(10f, 0f, 9.8f, -2f, 980f)]
    public void ReelsNoFasterThanMaximumSpeed(float length, float target, float newLength, float speed, float remaining)
    {
        var step = HandReel.Step(length, target, 0f, 1f, 1000f, 2f, 0f, .1f);
        Is(step, newLength, speed);
        Near(remaining, step.RemainingForce, 1e-2f);
    }

    /// <summary>
    /// 10 N on 10 kg allows 1 m/s² over 0.1 s, so the speed is 0.1 and the length moves 0.1·0.1 =
    /// 0.01.
    /// </summary>
    [Fact]
    public void SpeedChangeLimitedByForceOverMass() => Is(HandReel.Step(0f, 10f, 0f, 10f, 10f, 5f, 0f, .1f), .01f, .1f);

    /// <summary>
    /// With no force, gravity of -5 toward the target would slow the shortening, but the
    /// acceleration is held at zero, so the speed stays -1. Gravity of 9.81 adds 0.981, giving
    /// -1.981 and a length of 10 - 0.1981.
    /// </summary>
    [Theory]
    [InlineData(-5f, 9.9f, -1f)]
    [InlineData(9.81f, 9.8019f, -1.981f)]
    public void Shortening_GravityHelpsButAccelerationNotNegative(float gravityToward, float length, float speed) =>
        Is(HandReel.Step(10f, 0f, -1f, 1f, 0f, 5f, gravityToward, .1f), length, speed);

    /// <summary>
    /// A speed of 5 would pass 1.01 within the step, so the length stops at the target with zero
    /// speed.
    /// </summary>
    [Fact]
    public void Overshoot_StopsAtTargetWithZeroSpeed() => Is(HandReel.Step(1f, 1.01f, 5f, 1f, 0f, 10f, 0f, .1f), 1.01f, 0f);

    [Fact]
    public void MotionAwayFromTarget_IsStopped() => Is(HandReel.Step(1f, 2f, -5f, 1f, 0f, 10f, 0f, .1f), 1f, 0f);

    /// <summary>
    /// A length within 1e-6 of the target returns the length exactly as given, not the target, and
    /// keeps the whole force.
    /// </summary>
    [Fact]
    public void AtTarget_ReturnsRestWithFullForce()
    {
        var step = HandReel.Step(1f, .999999f, 0f, 1f, 7f, 10f, 0f, .1f);
        Assert.Equal(1f, step.Length);
        Assert.Equal(0f, step.Speed);
        Assert.Equal(7f, step.RemainingForce);
    }

    [Theory]
    [InlineData(-5f, 70f)]
    [InlineData(20f, 100f)]
    public void Shortening_ReturnsUnusedForce(float gravityToward, float expected)
    {
        // Reaching -1 m/s needs 2·10 = 20 N. Gravity of -5 costs another 2·5 = 10, leaving 70.
        // Gravity of 20 toward the target covers it all, leaving the full 100.
        var step = HandReel.Step(10f, 0f, 0f, 2f, 100f, 1f, gravityToward, .1f);
        Is(step, 9.9f, -1f);
        Near(expected, step.RemainingForce, 1e-3f);
    }

    /// <summary>
    /// A zero mass, dt of 0 or 0.2, or a negative maximum speed keep length 3 and zero speed and
    /// return the force. A negative or NaN force returns 0 remaining.
    /// </summary>
    [Theory]
    [InlineData(0f, 5f, .1f, 2f, 5f)]
    [InlineData(1f, -1f, .1f, 2f, 0f)]
    [InlineData(1f, 5f, 0f, 2f, 5f)]
    [InlineData(1f, 5f, .2f, 2f, 5f)]
    [InlineData(1f, 5f, .1f, -1f, 5f)]
    [InlineData(1f, float.NaN, .1f, 2f, 0f)]
    public void InvalidInput_KeepsLengthWithZeroSpeed(float mass, float force, float dt, float maximumSpeed, float remaining)
    {
        var step = HandReel.Step(3f, 0f, 1f, mass, force, maximumSpeed, 0f, dt);
        Is(step, 3f, 0f);
        Assert.Equal(remaining, step.RemainingForce);
    }
}

public class RoutedConstraintTests
{
    /// <summary>
    /// The row's size matches the gradient it gets, so a short gradient here yields a short row.
    /// </summary>
    private static RopeRow R(params float[] gradient) => new RopeRow(gradient.Length) { Gradient = gradient };

    // Unit inverse masses, dt 0.1: checks the impulses and the velocities they leave.
    private static void Solves(float[] velocities, RopeRow[] rows, float[] impulses, params float[] after)
    {
        var bodies = new RopeDegree[velocities.Length];
        for (int i = 0; i < bodies.Length; i++) bodies[i] = new RopeDegree(velocities[i], 1f);
        // Each body is one velocity with unit inverse mass. Solve changes the velocities in place
        // and returns one impulse per row.
        float[] result = RoutedConstraint.Solve(bodies, rows, .1f);
        Assert.Equal(impulses.Length, result.Length);
        for (int i = 0; i < impulses.Length; i++) Near(impulses[i], result[i]);
        for (int i = 0; i < after.Length; i++) Near(after[i], bodies[i].Velocity);
    }

    [Fact]
    public void OneRow_ClosedFormWithErrorAndKinematicBias()
    {
        RopeRow row = R(1f, -1f);
        row.Error = .05f;
        row.KinematicRate = .5f;
        // Jv = 2 and J·M⁻¹·Jᵀ = 2. The error adds 0.05 / 0.1 = 0.5 and the kinematic rate 0.5, so
        // λ = (2 + 0.5 + 0.5) / 2 = 1.5. The velocities become 2 - 1.5 and 0 + 1.5.
        Solves(new[] { 2f, 0f }, new[] { row }, new[] { 1.5f }, .5f, 1.5f);
    }

    [Fact]
    public void OneRowSeparating_GivesNoImpulse() => Solves(new[] { -2f, 0f }, new[] { R(1f, -1f) }, new[] { 0f }, -2f, 0f);

    [Fact]
    public void TwoRows_JointSolution() =>
        Solves(new[] { 3f, 0f, -3f }, new[] { R(1f, -1f, 0f), R(0f, 1f, -1f) }, new[] { 3f, 3f }, 0f, 0f, 0f);

    [Fact]
    public void TwoRowsJointNeedsNegative_FirstRowAlone() =>
        Solves(new[] { 0f, -3f, 0f }, new[] { R(1f, -1f, 0f), R(1f, 0f, -1f) }, new[] { 1.5f, 0f }, -1.5f, -1.5f, 0f);

    // First alone (impulse 1) would leave the second row violated; second alone (2.4) satisfies the first.
    [Fact]
    public void TwoRowsJointNeedsNegative_SecondRowAlone() =>
        Solves(new[] { 2f, 2f }, new[] { R(2f, 0f), R(1f, .5f) }, new[] { 0f, 2.4f }, -.4f, .8f);

    [Fact]
    public void ThreeRows_GaussSeidelLeavesSeparatingRowAtZero() =>
        Solves(new[] { 3f, 1f, -1f, 5f }, new[] { R(1f, -1f, 0f, 0f), R(0f, 1f, -1f, 0f), R(0f, 0f, 1f, -1f) },
            new[] { 2f, 2f, 0f }, 1f, 1f, 1f, 5f);

    [Fact]
    public void WrongGradientLength_ReturnsZerosUntouched() =>
        Solves(new[] { 2f, 0f }, new[] { R(1f, -1f), R(1f) }, new[] { 0f, 0f }, 2f, 0f);

    /// <summary>
    /// dt 0, a dt of 0.2, a NaN dt or a negative inverse mass give a single zero impulse and leave
    /// the velocities untouched.
    /// </summary>
    [Theory]
    [InlineData(0f, 1f)]
    [InlineData(.2f, 1f)]
    [InlineData(float.NaN, 1f)]
    [InlineData(.1f, -1f)]
    public void InvalidStepOrInverseMass_ReturnsZerosUntouched(float dt, float inverseMass)
    {
        RopeDegree[] bodies = { new RopeDegree(2f, inverseMass), new RopeDegree(0f, 1f) };
        Assert.Equal(new[] { 0f }, RoutedConstraint.Solve(bodies, new[] { R(1f, -1f) }, dt));
        Assert.Equal(2f, bodies[0].Velocity);
        Assert.Equal(0f, bodies[1].Velocity);
    }
}

public class ArmMomentumTests
{
    // Left hand at x, right hand still; body 70 kg, arms 4 kg each.
    private static V3 Left(ArmMomentum arms, float x, float dt = .01f) => arms.Sample(V(x), V(), dt, 70f, 4f);

    // Body velocity change when smoothed hand velocity rises from rest toward 5 m/s, per moving hand.
    private static V3 Expected(int hands) => V(-hands * 5f * (1f - (float)Math.Exp(-.01 / .06)) * 4f / 78f);

    [Fact]
    public void FirstSample_ReturnsZero() => Near(V(), Left(new ArmMomentum(), .05f), 0f);

    [Fact]
    public void HandsSwingingOneWay_GiveOppositeScaledImpulse()
    {
        var arms = new ArmMomentum();
        // This sample sets the starting positions. The next one moves both hands 0.05 m in 0.01 s,
        // which is 5 m/s, and the body gets the opposite of that momentum on the 4 kg arms over
        // the 78 kg of body plus both arms.
        arms.Sample(V(), V(), .01f, 70f, 4f);
        Near(Expected(2), arms.Sample(V(.05f), V(.05f), .01f, 70f, 4f));
    }

    [Fact]
    public void HandOverEightMetresPerSecond_Resets()
    {
        var arms = new ArmMomentum();
        Left(arms, 0f);
        Left(arms, .05f);
        // 0.05 to 0.14 in 10 ms is 9 m/s, above 8, so the history resets. The next sample then
        // counts as a first sample again, and the 5 m/s move after it is smoothed from rest.
        Near(V(), Left(arms, .14f), 0f);
        Near(V(), Left(arms, .15f), 0f);
        Near(Expected(1), Left(arms, .2f));
    }

    /// <summary>
    /// A dt of 0, 0.2 or NaN resets the history just as a too-fast hand does.
    /// </summary>
    [Theory]
    [InlineData(0f)]
    [InlineData(.2f)]
    [InlineData(float.NaN)]
    public void BadStep_Resets(float dt)
    {
        var arms = new ArmMomentum();
        Left(arms, 0f);
        Left(arms, .05f);
        Near(V(), Left(arms, .1f, dt), 0f);
        Near(V(), Left(arms, .15f), 0f);
        Near(Expected(1), Left(arms, .2f));
    }
}

public class TimedFaceButtonTests
{
    [Fact]
    public void ReleaseBeforeHoldTime_IsTap()
    {
        var button = new TimedFaceButton();
        // Arguments are the down edge, whether the button is still pressed, and the current time.
        Assert.Equal(FacePress.None, button.Update(true, true, 0f));
        Assert.Equal(FacePress.Tap, button.Update(false, false, .2f));
        Assert.False(button.Active);
    }

    [Fact]
    public void HeldToHoldTime_FiresHoldOnceThenReleaseGivesNone()
    {
        var button = new TimedFaceButton();
        button.Update(true, true, 0f);
        Assert.Equal(FacePress.None, button.Update(false, true, .34f));
        // The hold fires exactly at 0.35 s, and only once, so releasing afterwards gives nothing.
        Assert.Equal(FacePress.Hold, button.Update(false, true, .35f));
        Assert.Equal(FacePress.None, button.Update(false, true, .5f));
        Assert.Equal(FacePress.None, button.Update(false, false, .6f));
        Assert.False(button.Active);
    }

    [Fact]
    public void FirstSeenReleaseAfterHoldTime_IsHoldNotTap()
    {
        var button = new TimedFaceButton();
        button.Update(true, true, 0f);
        // The first update after the press already finds the button released at 0.4 s, past the
        // hold time, so it counts as a hold.
        Assert.Equal(FacePress.Hold, button.Update(false, false, .4f));
        Assert.False(button.Active);
    }

    [Fact]
    public void PressedWithoutDownEdge_DoesNothing()
    {
        var button = new TimedFaceButton();
        // Pressed without ever seeing the down edge, the button never starts timing.
        Assert.Equal(FacePress.None, button.Update(false, true, 1f));
        Assert.Equal(FacePress.None, button.Update(false, false, 2f));
        Assert.False(button.Active);
    }
}

public class BeltControlsTests
{
    /// <summary>
    /// Neither clicked nor held.
    /// </summary>
    private static readonly BeltPad Idle = new BeltPad();

    /// <summary>
    /// Held down but not newly clicked, as a pad that is still pressed after its click.
    /// </summary>
    private static readonly BeltPad Held = new BeltPad(0f, 0f, false, true);

    private static BeltPad Click(float x, float y, bool held = true) => new BeltPad(x, y, true, held);

    /// <summary>
    /// A new BeltControls on every call, so no override is carried over between calls.
    /// </summary>
    private static BeltGesture Fresh(BeltPad primary, BeltPad secondary) => new BeltControls().Update(true, primary, secondary);

    [Fact]
    public void Up_DetachesAndClearsOverride()
    {
        var belt = new BeltControls();
        belt.Update(true, Click(0f, -1f), Idle);
        // The up click comes from the secondary pad while the primary is still held for the
        // override. It detaches and also clears the override.
        Assert.Equal(BeltGesture.Detach, belt.Update(true, Held, Click(0f, 1f)));
        Assert.False(belt.HasLockOverride);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DownHeld_IsOverrideUntilThatPadIsReleased(bool onSecondary)
    {
        var belt = new BeltControls();
        Assert.Equal(BeltGesture.None, onSecondary ? belt.Update(true, Idle, Click(0f, -1f)) : belt.Update(true, Click(0f, -1f), Idle));
        Assert.True(belt.HasLockOverride);
        // Releasing the other pad keeps the override.
        belt.Update(true, onSecondary ? Idle : Held, onSecondary ? Held : Idle);
        Assert.True(belt.HasLockOverride);
        belt.Update(true, Idle, Idle);
        Assert.False(belt.HasLockOverride);
    }

    [Fact]
    public void DownClickNotHeld_SetsNoOverride()
    {
        var belt = new BeltControls();
        // The down click makes an override only if the pad is also held.
        Assert.Equal(BeltGesture.None, belt.Update(true, Click(0f, -1f, false), Idle));
        Assert.False(belt.HasLockOverride);
    }

    [Theory]
    [InlineData(1f, BeltGesture.ToggleSlide)]
    [InlineData(-1f, BeltGesture.ToggleLock)]
    public void RightAndLeft_Toggle(float x, BeltGesture expected) =>
        Assert.Equal(expected, Fresh(Click(x, 0f), Idle));

    /// <summary>
    /// With |x| and |y| equal at 0.7, the vertical axis wins, so up detaches.
    /// </summary>
    [Fact]
    public void ExactDiagonal_GoesToVerticalAxis() =>
        Assert.Equal(BeltGesture.Detach, Fresh(Click(-.7f, .7f), Idle));

    /// <summary>
    /// Both axes must reach at least 0.5 for a direction to count, and 0.49 on each gives none.
    /// </summary>
    [Fact]
    public void BelowHalfOnBothAxes_IsNone() =>
        Assert.Equal(BeltGesture.None, Fresh(Click(.49f, .49f), Idle));

    [Fact]
    public void UnclickedOrNonFinitePad_IsNone()
    {
        var belt = new BeltControls();
        // Held without a click gives nothing, and a non-finite axis is ignored.
        Assert.Equal(BeltGesture.None, belt.Update(true, new BeltPad(0f, 1f, false, true), Idle));
        Assert.Equal(BeltGesture.None, belt.Update(true, Click(float.PositiveInfinity, 0f), Idle));
    }

    [Fact]
    public void BothPadsClick_PrimaryOwnsTheClick() =>
        Assert.Equal(BeltGesture.ToggleSlide, Fresh(Click(1f, 0f), Click(0f, 1f)));

    [Fact]
    public void PrimaryWithoutDirection_SecondaryClickCounts() =>
        Assert.Equal(BeltGesture.ToggleLock, Fresh(Click(.1f, .1f), Click(-1f, 0f)));

    [Fact]
    public void Inactive_ClearsOverrideAndIgnoresClicks()
    {
        var belt = new BeltControls();
        belt.Update(true, Click(0f, -1f), Idle);
        // Going inactive drops the held override and ignores the up click that would otherwise
        // detach.
        Assert.Equal(BeltGesture.None, belt.Update(false, Click(0f, 1f), Idle));
        Assert.False(belt.HasLockOverride);
    }

    /// <summary>
    /// The effective lock is the persistent lock XOR the temporary reverse.
    /// </summary>
    [Theory]
    [InlineData(false, false, false)]
    [InlineData(true, false, true)]
    [InlineData(false, true, true)]
    [InlineData(true, true, false)]
    public void ResolveLock_TemporaryReverseFlipsPersistent(bool persistent, bool reverse, bool expected) =>
        Assert.Equal(expected, BeltControls.ResolveLock(persistent, reverse));
}
