using System;
using System.Linq;
using BaseLibrary.Math;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Shape coefficients of the grain-size model at a reflection.
    /// </summary>
    public static class SizeDistributionMath
    {
        /// <summary>
        /// Coefficients of the sphere.
        /// </summary>
        public static readonly double[] SphereCoefficients = { 1.0, -1.5, 0.0, 0.5, 1.0 };

        /// <summary>
        /// Factor tying the grain size D of a shape to the cube root of its volume. Unity for the
        /// cube; the edge ratio for the tetrahedron and the octahedron; the cube root of π/6 for the
        /// sphere. NaN for any other shape.
        /// </summary>
        public static double PolyhedronCubeRootFactor(Enumerators.EnumeratorProperty shape)
        {
            // For example, the sphere gives (π/6)^(1/3) ≈ 0.806. The tetrahedron gives
            // (√2/12)^(1/3) ≈ 0.490 and the octahedron (√2/3)^(1/3) ≈ 0.778, since their volumes
            // are √2/12·a³ and √2/3·a³ for edge a.
            return shape switch
            {
                Enumerators.EnumeratorProperty.Spherical => System.Math.Cbrt(MathMethods.SphereVolumeFromDiameter(1.0)),
                Enumerators.EnumeratorProperty.Cube => 1.0,
                Enumerators.EnumeratorProperty.Tetrahedron => System.Math.Cbrt(System.Math.Sqrt(2) / 12),
                Enumerators.EnumeratorProperty.Octahedron => System.Math.Cbrt(System.Math.Sqrt(2) / 3),
                _ => double.NaN
            };
        }

        /// <summary>
        /// The five coefficients of <c>g(s)</c> for a crystallite of the given shape at the
        /// reflection (<paramref name="h"/> <paramref name="k"/> <paramref name="l"/>). Null when the
        /// shape is not a sphere, cube, tetrahedron or octahedron.
        /// </summary>
        public static double[] ShapeCoefficients(Enumerators.EnumeratorProperty shape, int h, int k, int l)
        {
            if (shape == Enumerators.EnumeratorProperty.Spherical)
            {
                // Returns a copy, so callers can change the result without touching the shared
                // array.
                return SphereCoefficients.ToArray();
            }
            if (shape != Enumerators.EnumeratorProperty.Cube &&
                shape != Enumerators.EnumeratorProperty.Tetrahedron &&
                shape != Enumerators.EnumeratorProperty.Octahedron)
            {
                return null;
            }

            (int A, int B, int C) sorted = SortedAbs(h, k, l);
            // Sorting to |h| ≥ |k| ≥ |l| gives the same result for every sign and every order of
            // the indices.
            int a = sorted.A;
            int b = sorted.B;
            int c = sorted.C;
            // Only the direction matters, so the indices are scaled to a unit vector. An all-zero
            // hkl gives hn = 0 and NaN coefficients.
            double hn = System.Math.Sqrt(MathMethods.IntPow(a, 2) + MathMethods.IntPow(b, 2) + MathMethods.IntPow(c, 2));
            double x = a / hn;
            double y = b / hn;
            double z = c / hn;
            double s = x + y + z;
            // The largest index is at least the sum of the other two.
            bool axisDominant = a >= b + c;

            switch (shape)
            {
                case Enumerators.EnumeratorProperty.Cube:
                // For (1 0 0) this gives {1, -1, 0, 0, 1}, so g = 1 − s. For (1 1 1) it gives {1,
                // −√3, 1, −1/(3√3), 1/√3}.
                return new[]
                {
                    1.0, -(x + y + z), x * y + y * z + z * x, -x * y * z, x
                };

                case Enumerators.EnumeratorProperty.Tetrahedron:
                    // (1 0 0) and (2 1 1) take the axis-dominant branch; (1 1 1) takes the other.
                    return axisDominant == true
                        ? new[]
                        {
                            1.0, -3 * System.Math.Sqrt(2) * x, 6 * MathMethods.IntPow(x, 2), -2 * System.Math.Sqrt(2) * MathMethods.IntPow(x, 3), System.Math.Sqrt(2) * x
                        }
                        : new[]
                        {
                            1.0, -3 * s / System.Math.Sqrt(2), 3 * MathMethods.IntPow(s, 2) / 2,
                            -MathMethods.IntPow(s, 3) / (2 * System.Math.Sqrt(2)), s / System.Math.Sqrt(2)
                        };

                // Only the octahedron reaches this branch, because other shapes were filtered out
                // above.
                default:
                    return axisDominant == true
                        ? new[]
                        {
                            1.0, -3 * x / System.Math.Sqrt(2),
                            3 * (MathMethods.IntPow(x, 2) - MathMethods.IntPow(y, 2) - MathMethods.IntPow(z, 2)) / 2,
                            (-MathMethods.IntPow(x, 3) + 3 * x * (MathMethods.IntPow(y, 2) + MathMethods.IntPow(z, 2)) +
                            2 * (MathMethods.IntPow(y, 3) + MathMethods.IntPow(z, 3))) / (2 * System.Math.Sqrt(2)),
                            s / System.Math.Sqrt(2)
                        }
                        : new[]
                        {
                            1.0, -3 * s / System.Math.Sqrt(8),
                            -3 * (MathMethods.IntPow(x, 2) + MathMethods.IntPow(y - z, 2) - 2 * x * (y + z)) / 4,
                            (MathMethods.IntPow(x, 3) + MathMethods.IntPow(y, 3) + MathMethods.IntPow(z, 3) - 3 * x * y * z) / System.Math.Sqrt(2),
                            s / System.Math.Sqrt(2)
                        };
            }
        }

        /// <summary>
        /// Sorts the absolute indices into descending order with three swaps. The last swap
        /// restores a ≥ b after the middle one. For example, (1, 2, 3) becomes (3, 2, 1).
        /// </summary>
        private static (int A, int B, int C) SortedAbs(int h, int k, int l)
        {
            int a = System.Math.Abs(h);
            int b = System.Math.Abs(k);
            int c = System.Math.Abs(l);
            if (a < b)
            {
                int t = b;
                b = a;
                a = t;
            }
            if (b < c)
            {
                int t = c;
                c = b;
                b = t;
            }
            if (a < b)
            {
                int t = b;
                b = a;
                a = t;
            }

            return (a, b, c);
        }
    }
}
