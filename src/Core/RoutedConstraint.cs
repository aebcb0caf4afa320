/*
 * Solves a small set of one-sided velocity constraints over scalar degrees of freedom and applies
 * the resulting impulses. Each RopeRow holds one gradient entry per RopeDegree. Solve builds the
 * effective mass matrix as gradient times inverse mass times gradient, then finds impulses that
 * are zero or more. It uses a direct formula for one or two rows and projected Gauss-Seidel
 * otherwise. Velocities in the passed array change in place, and on invalid input the array is
 * left as it was and every impulse is zero.
 */
using System;

namespace quaternion.MrZippy.Core
{
    /// <summary>
    /// A zero inverse mass leaves this degree's velocity unchanged by Solve.
    /// </summary>
    public struct RopeDegree
    {
        public float Velocity;
        public float InverseMass;

        public RopeDegree(float velocity, float inverseMass)
        {
            Velocity = velocity;
            InverseMass = inverseMass;
        }
    }

    /// <summary>
    /// Gradient must have one entry per body passed to Solve, or Solve returns zero impulses.
    /// </summary>
    public sealed class RopeRow
    {
        public float[] Gradient;
        public float Error;
        public float KinematicRate;

        public RopeRow(int count)
        {
            Gradient = new float[count];
        }
    }

    public static class RoutedConstraint
    {
        public static float[] Solve(RopeDegree[] bodies, RopeRow[] rows, float dt)
        {
            float[] impulses = new float[rows.Length];
            if (!V3.Valid(dt) || dt <= 0f || dt > .15f) return impulses;
            int count = rows.Length;
            float[] matrix = new float[count * count];
            float[] bias = new float[count];
            for (int row = 0; row < count; row++)
            {
                if (rows[row].Gradient.Length != bodies.Length || !V3.Valid(rows[row].Error)
                    || !V3.Valid(rows[row].KinematicRate)) return impulses;
                // Bias is the rate the row must remove. After a direct solve, an active row ends
                // with gradient times velocity equal to -(KinematicRate + Error/dt).
                bias[row] = rows[row].KinematicRate + rows[row].Error / dt;
                for (int body = 0; body < bodies.Length; body++)
                {
                    if (!V3.Valid(bodies[body].Velocity) || !V3.Valid(bodies[body].InverseMass)
                        || bodies[body].InverseMass < 0f || !V3.Valid(rows[row].Gradient[body])) return impulses;
                    bias[row] += rows[row].Gradient[body] * bodies[body].Velocity;
                }
            }
            for (int i = 0; i < count; i++)
            {
                for (int j = 0; j < count; j++)
                {
                    for (int body = 0; body < bodies.Length; body++)
                        matrix[i * count + j] += rows[i].Gradient[body] * bodies[body].InverseMass
                            * rows[j].Gradient[body];
                }
            }
            // Example: gradient [1, -1], inverse masses [.5, .5], velocities [2, 0], and Error and
            // KinematicRate both 0. This gives bias 2, matrix 1 and impulse 2, and both velocities
            // become 1.
            if (count == 1 && matrix[0] > 1e-9f) impulses[0] = Math.Max(0f, bias[0] / matrix[0]);
            else if (count == 2 && matrix[0] > 1e-9f && matrix[3] > 1e-9f)
            {
                float determinant = matrix[0] * matrix[3] - matrix[1] * matrix[2];
                bool solved = false;
                // Cramer's rule is kept only when the determinant is not tiny relative to the
                // diagonal product and both impulses come out non-negative.
                if (determinant > matrix[0] * matrix[3] * 1e-6f)
                {
                    float first = (bias[0] * matrix[3] - bias[1] * matrix[1]) / determinant;
                    float second = (bias[1] * matrix[0] - bias[0] * matrix[2]) / determinant;
                    if (first >= 0f && second >= 0f)
                    {
                        impulses[0] = first;
                        impulses[1] = second;
                        solved = true;
                    }
                }
                if (!solved)
                {
                    float firstOnly = Math.Max(0f, bias[0] / matrix[0]);
                    float secondOnly = Math.Max(0f, bias[1] / matrix[3]);
                    // Otherwise each row is tried alone. It is accepted only if the other row's
                    // remaining bias is then no more than 1e-5, so that row needs no push.
                    if (bias[1] - matrix[2] * firstOnly <= 1e-5f)
                    {
                        impulses[0] = firstOnly;
                        solved = true;
                    }
                    else if (bias[0] - matrix[1] * secondOnly <= 1e-5f)
                    {
                        impulses[1] = secondOnly;
                        solved = true;
                    }
                }
                if (!solved) Iterate(matrix, bias, impulses);
            }
            else Iterate(matrix, bias, impulses);
            for (int body = 0; body < bodies.Length; body++)
            {
                float total = 0f;
                for (int row = 0; row < count; row++) total += rows[row].Gradient[body] * impulses[row];
                bodies[body].Velocity -= total * bodies[body].InverseMass;
            }
            return impulses;
        }

        /// <summary>
        /// Projected Gauss-Seidel runs 40 passes, updating each row from its residual and clamping
        /// at zero, starting from zero impulses. Rows with a near-zero diagonal stay at zero.
        /// </summary>
        private static void Iterate(float[] matrix, float[] bias, float[] impulses)
        {
            int count = bias.Length;
            for (int pass = 0; pass < 40; pass++)
            {
                for (int row = 0; row < count; row++)
                {
                    float diagonal = matrix[row * count + row];
                    if (diagonal <= 1e-9f) continue;
                    float residual = bias[row];
                    for (int column = 0; column < count; column++)
                        residual -= matrix[row * count + column] * impulses[column];
                    impulses[row] = Math.Max(0f, impulses[row] + residual / diagonal);
                }
            }
        }
    }
}
