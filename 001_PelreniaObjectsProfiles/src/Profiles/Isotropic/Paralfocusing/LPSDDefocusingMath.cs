using System;
using BaseLibrary.Math;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Finite-resolution (LPSD) Bragg-Brentano defocusing aberration.
    /// </summary>
    /// <remarks>
    /// Effective constituent distribution of the LPSD profile added to the
    /// instrument function in place of the pure defocusing contribution.
    /// The distribution is obtained by depositing it on a fine grid.
    /// </remarks>
	public static class LPSDDefocusingMath
	{
		/// <summary>
		/// Support bounds in epsilon: Min = alpha*pInner*cot(theta),
		/// Max = alpha*pOuter*cot(theta).
		/// </summary>
		public static (double Min, double Max) Support(double thetaRad, double alpha, double pInner, double pOuter)
		{
			// Also rejects theta at or beyond 90°, where tan is not positive. NaN checks come
			// first because every comparison with NaN is false. pInner may be zero, which makes
			// Min zero, but it must stay below pOuter.
			double tan = System.Math.Tan(thetaRad);
			if (tan <= 0 || alpha <= 0 || pOuter <= 0 || pOuter <= pInner || pInner < 0 || double.IsNaN(tan))
				return (double.NaN, double.NaN);
			double ctg = 1.0 / tan;
			return (alpha * pInner * ctg, alpha * pOuter * ctg);
		}

		/// <summary>
		/// Pointwise effective distribution value at |epsilon| in epsilon-space.
		/// Zero outside the support; at +-Max it is 0, between the support ends it is finite and maximal at +-Min.
		/// </summary>
		public static double AberrationValue(double eps, double thetaRad, double alpha, double pInner, double pOuter)
		{
			var (MinEta, MaxEta) = Support(thetaRad, alpha, pInner, pOuter);
			if (double.IsNaN(MaxEta))
				return 0.0;

			double absEps = System.Math.Abs(eps);
			// The gap |eps| <= Min is always zero, so the shape has a hole at the centre whenever
			// pInner > 0.
			if (absEps <= MinEta || absEps >= MaxEta)
				return 0.0;

			// This clamp can only act when Min is zero. It caps the logarithm near 34.5 (ln 1e15)
			// instead of letting it grow without bound at eps = 0.
			if (absEps < MaxEta * 1e-15)
				absEps = MaxEta * 1e-15;
			// The value falls as -ln(|eps|/Max). For example, |eps| = Max/e gives 1, and the value
			// reaches 0 at Max.
			double value = -System.Math.Log(absEps / MaxEta);
			return value > 0 ? value : 0.0;
		}

		/// <summary>
		/// Variance Var_ab = mu11/mu00 of the shape-normalized distribution in epsilon-space.
		/// Returns NaN if the support is empty or mu00 is not positive.
		/// </summary>
		public static double Variance(double thetaRad, double alpha, double pInner, double pOuter)
		{
			// A zero inner opening gives a zero lower bound and drops the logarithmic terms.
			var (MinEta, MaxEta) = Support(thetaRad, alpha, pInner, pOuter);
			if (double.IsNaN(MaxEta))
				return double.NaN;

			// With Min = 0, this gives mu00 = 2*Max and mu11 = 2*Max^3/9, so Var = Max^2/9. For
			// example, Max = 0.003 gives Var = 1e-6.
			double lnRatio = MinEta > 0 ? System.Math.Log(MaxEta / MinEta) : 0.0;
			double mu00 = 2.0 * (MaxEta - MinEta - (MinEta > 0 ? MinEta * lnRatio : 0));
			double mu11 = 2.0 * ((MaxEta * MaxEta * MaxEta - MinEta * MinEta * MinEta) / 9.0 -
						(MinEta > 0 ? MinEta * MinEta * MinEta / 3.0 * lnRatio : 0));
			return mu00 > 0 ? mu11 / mu00 : double.NaN;
		}

		/// <summary>
		/// Builds the shape-normalized effective distribution on an ascending grid.
		/// False if the shape cannot be built, so the caller can fall back.
		/// </summary>
		public static bool BuildShape(
			double thetaRad, double alpha, double pInner, double pOuter,
			double[] grid, double[] shape, int oversample = 8)
		{
			// Only Max is used here. The deposit covers the symmetric range ±Max, and the hole
			// inside ±Min comes from AberrationValue returning zero there.
			var (_, MaxEta) = Support(thetaRad, alpha, pInner, pOuter);
			return FPAShapeBuilder.DepositLeverRule(grid, shape, -MaxEta, MaxEta, oversample,
				t => AberrationValue(t, thetaRad, alpha, pInner, pOuter));
		}
	}
}
