using System;

namespace Pelrenia.Math.Polyhedra
{
	/// <summary>
	/// Horn's optimal rotation by the quaternion method.
	/// </summary>
	public static class HornRotation
	{
		public const int MaxNewtonIterations = 50;
		public const double SeparationFloor = 1.0e-4;

		/// <summary>
		/// The largest eigenvalue of <i>M</i>, by Newton on the quartic of Horn's
		/// characteristic polynomial.
		/// <para>
		/// Newton starts from the upper bound and stops when it leaves the convex branch;
		/// the reference eigen solver is used whenever the result cannot be trusted.
		/// </para>
		/// </summary>
		/// <param name="m">The nine elements of <i>M</i>.</param>
		/// <param name="upperBound"><i>sqrt(G q G p)</i>, from which the separation guard is cut.</param>
		/// <returns>lam_max.</returns>
		public static double MaxEigenvalue(double[] m, double upperBound)
		{
			double sxx = m[0], sxy = m[1], sxz = m[2];
			double syx = m[3], syy = m[4], syz = m[5];
			double szx = m[6], szy = m[7], szz = m[8];

			// p = -2 Sum of squares, r = -8 det M, s = det K.
			double p = -2.0 * (sxx * sxx + sxy * sxy + sxz * sxz + syx * syx + syy * syy + syz * syz + szx * szx + szy * szy + szz * szz);
			double r = -8.0 * (sxx * (syy * szz - syz * szy) - sxy * (syx * szz - syz * szx) + sxz * (syx * szy - syy * szx));
			double s = Det4(Horn(m));

			// Starts from the bound, which is at or above lam_max, so Newton walks down toward the
			// largest root.
			double x = upperBound;
			// The tolerance is relative to the bound. The Max keeps it positive when the bound is
			// zero.
			double step = 1.0E-14 * System.Math.Max(upperBound, double.Epsilon);
			for (int it = 0; it < MaxNewtonIterations; it++)
			{
				double x2 = x * x;
				double f = (x2 + p) * x2 + r * x + s;
				double fPrime = 4.0 * x2 * x + 2.0 * p * x + r;
				// Negated so that a NaN derivative also falls through to the reference solver.
				if (!(fPrime > 0.0))
				{
					break; // left the convex branch
				}
				double delta = f / fPrime;
				x -= delta;
				if (System.Math.Abs(delta) <= step)
				{
					// Trust it only where the derivative is still well above zero;
					// otherwise the reference decides.
					double x3 = x;
					// A small derivative means lam_max is nearly degenerate with another
					// eigenvalue and the root is poorly conditioned. The floor scales as bound^3,
					// like f'.
					if (!(4.0 * x3 * x3 * x3 + 2.0 * p * x3 + r > SeparationFloor * upperBound * upperBound * upperBound))
					{
						break;
					}
					return x;
				}
			}
			return MaxEigenvalueReference(m);
		}

		/// <summary>
		/// The largest eigenvalue of Horn's matrix by the symmetric eigen solver. The fallback
		/// of the Newton pass.
		/// </summary>
		public static double MaxEigenvalueReference(double[] m)
		{
			Matrix.MatrixMethods.SymmetricEigen(new Matrix.MatrixArrays(Horn(m)), out double[] values, out _, MaxNewtonIterations);
			return values[^1];
		}

		/// <summary>
		/// Horn's matrix <i>K</i>(<i>M</i>), ordered <i>xx yy zz</i> for <i>x y z</i>.
		/// </summary>
		public static double[][] Horn(double[] m)
		{
			double sxx = m[0], sxy = m[1], sxz = m[2];
			double syx = m[3], syy = m[4], syz = m[5];
			double szx = m[6], szy = m[7], szz = m[8];
			// Symmetric, and its diagonal sums to zero.
			return
			[
				[sxx + syy + szz, syz - szy, szx - sxz, sxy - syx],
				[syz - szy, sxx - syy - szz, sxy + syx, szx + sxz],
				[szx - sxz, sxy + syx, -sxx + syy - szz, syz + szy],
				[sxy - syx, szx + sxz, syz + szy, -sxx - syy + szz]
			];
		}

		/// <summary>
		/// The determinant by Laplace expansion over the 2x2 minors of the first two rows.
		/// </summary>
		private static double Det4(double[][] k)
		{
			// m0..m5 are the 2x2 minors of rows 0-1. f0..f5 are the complementary minors of rows
			// 2-3, and each product pairs a minor with its complement under the Laplace sign.
			double m0 = k[0][0] * k[1][1] - k[1][0] * k[0][1];
			double m1 = k[0][0] * k[1][2] - k[1][0] * k[0][2];
			double m2 = k[0][0] * k[1][3] - k[1][0] * k[0][3];
			double m3 = k[0][1] * k[1][2] - k[1][1] * k[0][2];
			double m4 = k[0][1] * k[1][3] - k[1][1] * k[0][3];
			double m5 = k[0][2] * k[1][3] - k[1][2] * k[0][3];
			double f0 = k[2][2] * k[3][3] - k[3][2] * k[2][3];
			double f1 = k[2][1] * k[3][3] - k[3][1] * k[2][3];
			double f2 = k[2][1] * k[3][2] - k[3][1] * k[2][2];
			double f3 = k[2][0] * k[3][3] - k[3][0] * k[2][3];
			double f4 = k[2][0] * k[3][2] - k[3][0] * k[2][2];
			double f5 = k[2][0] * k[3][1] - k[3][0] * k[2][1];
			return m0 * f0 - m1 * f1 + m2 * f2 + m3 * f3 - m4 * f4 + m5 * f5;
		}
	}
}
