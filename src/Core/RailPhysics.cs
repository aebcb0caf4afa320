/*
 * Moves a player hanging from a rope whose top end rides a carriage along a straight rail, over
 * one time step. Positions are relative to the rail start, where the carriage sits at axis times
 * position. Player and carriage are predicted separately, then pulled together until the rope is
 * no longer over length, with each correction split by inverse mass. Velocities come from the net
 * displacement, and invalid input returns the input velocity and position with zero speed.
 */
using System;

namespace quaternion.MrZippy.Core
{
    public static class RailPhysics
    {
        public static RailStep Step(V3 player, V3 velocity, V3 direction, float railLength,
            float position, float speed, V3 gravity, float ropeLength,
            float playerMass, float carriageMass, float damping, float dt)
        {
            RailStep result = new RailStep { PlayerVelocity = velocity, Position = position, Speed = 0f };
            float length = direction.Length;
            if (!player.Finite || !velocity.Finite || !direction.Finite || !gravity.Finite || length < .0001f
                || !V3.Valid(dt) || dt <= 0f || dt > .15f || !V3.Valid(railLength) || railLength <= 0f
                || !V3.Valid(position) || !V3.Valid(speed) || !V3.Valid(ropeLength)
                || ropeLength < TetherMath.MinimumLength || !V3.Valid(playerMass) || playerMass <= 0f
                || !V3.Valid(carriageMass) || carriageMass <= 0f) return result;
            V3 axis = direction / length;
            float inverseMass = 1f / playerMass;
            float inverseCarriageMass = 1f / carriageMass;
            float initial = Math.Max(0f, Math.Min(railLength, position));
            V3 tangentVelocity = axis * V3.Dot(velocity, axis);
            // Only the velocity across the rail decays; the part along it is kept.
            float decay = !V3.Valid(damping) || damping <= 0f ? 1f : (float)Math.Exp(-damping * dt);
            V3 predicted = player + (tangentVelocity + (velocity - tangentVelocity) * decay) * dt;
            // The carriage gains gravity along the axis and loses a small fixed drag.
            float predictedSpeed = (speed + V3.Dot(gravity, axis) * dt) * (float)Math.Exp(-.025f * dt);
            float cart = Math.Max(0f, Math.Min(railLength, initial + predictedSpeed * dt));
            for (int iteration = 0; iteration < 24; iteration++)
            {
                V3 delta = predicted - axis * cart;
                float distance = delta.Length;
                if (distance <= ropeLength + 1e-6f) break;
                V3 unit = delta / distance;
                float normal = V3.Dot(unit, axis);
                float normalInverseMass = inverseCarriageMass;
                // At an end stop, a pull that would push the carriage further out gets no carriage
                // share, so the player takes the whole correction.
                if ((cart <= 1e-6f && normal < 0f) || (cart >= railLength - 1e-6f && normal > 0f))
                    normalInverseMass = 0f;
                // Example: distance 2.1, rope 2, player mass 70, carriage mass 10 and normal 1
                // give alpha = .1 / (1/70 + 1/10) ≈ .875. That moves the player .0125 and the
                // carriage .0875.
                float alpha = (distance - ropeLength) / (inverseMass + normalInverseMass * normal * normal);
                predicted -= unit * (alpha * inverseMass);
                cart = Math.Max(0f, Math.Min(railLength, cart + alpha * normal * normalInverseMass));
            }
            result.PlayerVelocity = (predicted - player) / dt;
            result.Position = cart;
            result.Speed = (cart - initial) / dt;
            if (Math.Abs(result.Speed) < .0001f)
            {
                // A carriage resting at an end reports the predicted speed rather than zero.
                if (cart == 0f || cart == railLength) result.Speed = predictedSpeed;
            }
            return result;
        }
    }
}
