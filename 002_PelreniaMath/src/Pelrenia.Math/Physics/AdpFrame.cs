using System;

namespace Pelrenia.Math
{
    /// <summary>Per-atom ADP transformation frame between the crystallographic and the Cartesian form.</summary>
    public sealed class AdpFrame
    {
        /// <summary>Minimum value of 1-cos²(α)-cos²(β)-cos²(γ)+2·cos(α)cos(β)cos(γ) accepted by Create.</summary>
        public const double MinVolumeRatioSquared = 1.0e-10;

        /// <summary>The Cartesian basis matrix: X = M·x where x is the fractional position and X the Cartesian one.</summary>
        public double[,] M { get; }
        /// <summary>The inverse of M.</summary>
        public double[,] MInverse { get; }
        /// <summary>Reciprocal-cell edge lengths: (a*, b*, c*).</summary>
        public double[] Reciprocal { get; }
        /// <summary>Cosines of the reciprocal cell angles: (cos α*, cos β*, cos γ*), indexed per-axis like the cell angles.</summary>
        public double[] ReciprocalCosines { get; }

        private AdpFrame(double[,] m, double[,] mInverse, double[] reciprocal, double[] reciprocalCosines)
        {
            this.M = m;
            this.MInverse = mInverse;
            this.Reciprocal = reciprocal;
            this.ReciprocalCosines = reciprocalCosines;
        }

        /// <summary>Creates a frame from cell parameters and angles in degrees. Null when the cell is degenerate.</summary>
        public static AdpFrame Create(double a, double b, double c, double alpha, double beta, double gamma)
        {
            return Create(a, b, c, alpha, beta, gamma, 0);
        }

        /// <summary>Creates a frame for the given lattice type, which selects the Cartesian basis. Null when the cell is degenerate.</summary>
        public static AdpFrame Create(double a, double b, double c, double alpha, double beta, double gamma, byte lattice)
        {
            double cA = System.Math.Cos(alpha * System.Math.PI / 180.0);
            double cB = System.Math.Cos(beta * System.Math.PI / 180.0);
            double cG = System.Math.Cos(gamma * System.Math.PI / 180.0);
            double sinG = System.Math.Sin(gamma * System.Math.PI / 180.0);
            double ratio2 = 1.0 - cA * cA - cB * cB - cG * cG + 2.0 * cA * cB * cG;
            // ratio2 is (V/abc)², which is 1 for a cell with all angles 90°. It is at most zero
            // when any angle is 0° or 180° (α = 0 gives -(cos β - cos γ)²), so passing this test
            // also keeps sin α and sin β, used below as divisors, nonzero. The negated form
            // returns null for NaN input too, since every comparison with NaN is false.
            if (!(ratio2 > MinVolumeRatioSquared && a > 0.0 && b > 0.0 && c > 0.0 && sinG != 0.0))
            {
                return null;
            }
            Matrix.iMatrix g = CrystallographyMethods.Metric(a, b, c, alpha, beta, gamma);
            double[,] m = CrystallographyMethods.CartesianBasis(g, lattice);
            double[,] mInverse = CrystallographyMethods.CartesianBasisInverse(g, lattice);
            // If the chosen lattice type gives a basis with any NaN or infinite entry in M or its
            // inverse, the result is null, so a returned frame never holds a non-finite basis.
            foreach (double[,] check in new[] { m, mInverse })
            {
                for (int i = check.GetLowerBound(0); i <= check.GetUpperBound(0); i++)
                {
                    for (int k = check.GetLowerBound(1); k <= check.GetUpperBound(1); k++)
                    {
                        if (!double.IsFinite(check[i, k])) { return null; }
                    }
                }
            }
            // This is the cell volume V. With a = b = c = 10 and all angles 90°, V = 1000 and a* =
            // 10·10·1/1000 = 0.1.
            double volumeRatio = a * b * c * System.Math.Sqrt(ratio2);
            double sinA = System.Math.Sin(alpha * System.Math.PI / 180.0);
            double sinB = System.Math.Sin(beta * System.Math.PI / 180.0);
            double[] reciprocal = { b * c * sinA / volumeRatio, a * c * sinB / volumeRatio, a * b * sinG / volumeRatio };
            // Angles: cos α* = (cos β cos γ - cos α)/(sin β sin γ), cyclic.
            double[] reciprocalCosines = { (cB * cG - cA) / (sinB * sinG), (cA * cG - cB) / (sinA * sinG), (cA * cB - cG) / (sinA * sinB) };
            return new AdpFrame(m, mInverse, reciprocal, reciprocalCosines);
        }

        /// <summary>Creates a frame from a metric tensor. Null when the cell is degenerate.</summary>
        public static AdpFrame FromMetric(Matrix.iMatrix g)
        {
            return FromMetric(g, 0);
        }

        /// <summary>Same as above for the given lattice type.</summary>
        public static AdpFrame FromMetric(Matrix.iMatrix g, byte lattice)
        {
            double a = System.Math.Sqrt(g[0, 0]);
            double b = System.Math.Sqrt(g[1, 1]);
            double c = System.Math.Sqrt(g[2, 2]);
            // The clamp keeps rounding just past ±1 from turning acos into NaN. A non-positive
            // diagonal entry gives a NaN or zero length, which Create rejects with null.
            double alpha = System.Math.Acos(System.Math.Clamp(g[1, 2] / (b * c), -1.0, 1.0)) * 180.0 / System.Math.PI;
            double beta = System.Math.Acos(System.Math.Clamp(g[0, 2] / (a * c), -1.0, 1.0)) * 180.0 / System.Math.PI;
            double gamma = System.Math.Acos(System.Math.Clamp(g[0, 1] / (a * b), -1.0, 1.0)) * 180.0 / System.Math.PI;
            return Create(a, b, c, alpha, beta, gamma, lattice);
        }

        /// <summary>Transforms fractional coordinates to Cartesian through the Cartesian basis.</summary>
        public double[] ToCartesian(ReadOnlySpan<double> x)
        {
            return
            [
                this.M[0, 0] * x[0] + this.M[0, 1] * x[1] + this.M[0, 2] * x[2],
                this.M[1, 0] * x[0] + this.M[1, 1] * x[1] + this.M[1, 2] * x[2],
                this.M[2, 0] * x[0] + this.M[2, 1] * x[1] + this.M[2, 2] * x[2],
            ];
        }

        /// <summary>Conversion to the Cartesian form without rotation.</summary>
        public double[,] UcifToCart(ReadOnlySpan<double> u6)
        {
            return this.CartAtPosition(u6, AdpFrame.Identity);
        }

        /// <summary>Conversion to the Cartesian form: Ucart = F·N·U·N·Fᵀ with F = M·R and N = diag(reciprocal).</summary>
        public double[,] CartAtPosition(ReadOnlySpan<double> u6, ReadOnlySpan<double> rotation)
        {
            double[,] usr = Symmetric(u6);
            for (int i = 0; i < 3; i++)
            {
                // usr becomes N·U·N: element (i,k) is scaled by r_i·r_k, with r the reciprocal
                // lengths.
                for (int k = 0; k < 3; k++) { usr[i, k] *= this.Reciprocal[i] * this.Reciprocal[k]; }
            }
            double[,] f = new double[3, 3];
            for (int i = 0; i < 3; i++)
            {
                for (int row = 0; row < 3; row++)
                {
                    double sum = 0.0;
                    // rotation is read as a row-major 3×3 matrix of at least nine values, so f =
                    // M·R.
                    for (int j = 0; j < 3; j++) { sum += this.M[i, j] * rotation[3 * j + row]; }
                    f[i, row] = sum;
                }
            }
            return Sandwich(f, usr);
        }

        /// <summary>Projects a Cartesian tensor back into the crystallographic form through M⁻¹ and the reciprocal lengths,
        /// returned as {U11,U22,U33,U12,U13,U23}.</summary>
        public double[] CartToUcif(double[,] cart)
        {
            // Sandwich gives M⁻¹·Ucart·M⁻ᵀ, and dividing by r_i·r_k undoes N, so this inverts
            // UcifToCart, which is CartAtPosition with R = identity.
            double[,] proj = Sandwich(this.MInverse, cart);
            double[] r = this.Reciprocal;
            return new double[] { proj[0, 0] / (r[0] * r[0]), proj[1, 1] / (r[1] * r[1]), proj[2, 2] / (r[2] * r[2]),
                proj[0, 1] / (r[0] * r[1]), proj[0, 2] / (r[0] * r[2]), proj[1, 2] / (r[1] * r[2]) };
        }

        /// <summary>Isotropic u in the six-component form: diagonal u, off-diagonal u times the reciprocal angle cosines.</summary>
        public double[] IsotropicUcif(double u)
        {
            // The output follows the {U11,U22,U33,U12,U13,U23} order, so U12 takes cos γ* (index
            // 2) and U23 takes cos α* (index 0).
            return new double[]
            {
                u,
                u,
                u,
                u * this.ReciprocalCosines[2],
                u * this.ReciprocalCosines[1],
                u * this.ReciprocalCosines[0],
            };
        }

        /// <summary>Equivalent isotropic ⟨U⟩ = tr(Ucart)/3.</summary>
        public double EquivalentIsotropic(ReadOnlySpan<double> u6)
        {
            double[,] cart = this.UcifToCart(u6);
            return (cart[0, 0] + cart[1, 1] + cart[2, 2]) / 3.0;
        }

        /// <summary>
        /// Row-major 3×3 identity in the layout read by CartAtPosition.
        /// </summary>
        public static ReadOnlySpan<double> Identity => [1.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 1.0];

        /// <summary>
        /// u6 holds {U11,U22,U33,U12,U13,U23} and needs at least six elements.
        /// </summary>
        public static double[,] Symmetric(ReadOnlySpan<double> u6)
        {
            return new double[,]
            {
                { u6[0], u6[3], u6[4] },
                { u6[3], u6[1], u6[5] },
                { u6[4], u6[5], u6[2] },
            };
        }

        private static double[,] Sandwich(double[,] a, double[,] s)
        {
            double[,] as_ = new double[3, 3];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    double sum = 0.0;
                    for (int k = 0; k < 3; k++) { sum += a[i, k] * s[k, j]; }
                    as_[i, j] = sum;
                }
            }
            double[,] result = new double[3, 3];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    double sum = 0.0;
                    // Reading a[j,k] multiplies by aᵀ without building it, so the result is
                    // a·s·aᵀ, which is symmetric when s is.
                    for (int k = 0; k < 3; k++) { sum += as_[i, k] * a[j, k]; }
                    result[i, j] = sum;
                }
            }
            return result;
        }
    }
}
