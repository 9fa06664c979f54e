using System;
using System.Numerics;
using BaseLibrary.Math;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Shared math for the double-Voigt strain and size profiles.
    /// </summary>
    public static class DoubleVoigtMath
    {
        /// <summary>Scherrer factor in degrees: FWHM = ScherrerDeg*λ/(cosθ·D).</summary>
        public const double ScherrerDeg = 18.2378130556208;
        public const double RadToDeg = 180.0 / System.Math.PI;
        /// <summary>Lorentzian FWHM per unit integral breadth, 2/π.</summary>
        public const double LorFwhmPerBeta = 2.0 / System.Math.PI;
        /// <summary>Gaussian integral breadth per unit FWHM, √(π/(4ln2)).</summary>
        public static readonly double GaussBetaOverFwhm = System.Math.Sqrt(System.Math.PI / (4.0 * System.Math.Log(2.0)));
        /// <summary>2*sqrt(2*pi).</summary>
        public static readonly double TwoSqrtTwoPi = 2.0 * System.Math.Sqrt(2.0 * System.Math.PI);
        /// <summary>Coefficients of the Voigt breadth relation used by <see cref="GaussianBreadth"/> and <see cref="CauchyBreadth"/>.</summary>
        internal const double OliveroB = 4.27679864;
        internal const double OliveroC = 0.27679864;
        /// <summary>sqrt(2/π); the r.m.s. strain may not exceed this times the maximum strain.</summary>
        public static readonly double SqrtTwoOverPi = System.Math.Sqrt(2.0 / System.Math.PI);

        /// <summary>
        /// Gaussian integral breadth of a Voigt with integral breadth <paramref name="betaVoigt"/> and Cauchy
        /// breadth <paramref name="betaCauchy"/>; 0 when the Voigt is not wider than its Cauchy part.
        /// </summary>
        public static double GaussianBreadth(double betaVoigt, double betaCauchy)
        {
            // A Voigt no wider than its Cauchy part has no Gaussian part, so the result is 0. At
            // equality the discriminant below is also 0, because 4 − OliveroB + OliveroC = 0, so
            // the result is continuous at this boundary.
            if (betaVoigt <= betaCauchy) return 0.0;
            double disc = 4.0 * betaVoigt * betaVoigt
                        - OliveroB * betaVoigt * betaCauchy + OliveroC * betaCauchy * betaCauchy;
            // Clamps a discriminant made slightly negative by rounding, so Sqrt never returns NaN.
            // With betaCauchy = 0 this gives sqrt(4·v²)/2 = v: a pure Gaussian returns its own
            // breadth.
            return disc <= 0.0 ? 0.0 : System.Math.Sqrt(disc)/2.0;
        }

        /// <summary>
        /// Cauchy integral breadth of a Voigt with integral breadth <paramref name="betaVoigt"/> and Gaussian
        /// breadth <paramref name="betaGauss"/>; 0 when the Voigt is not wider than its Gaussian part.
        /// </summary>
        public static double CauchyBreadth(double betaVoigt, double betaGauss)
        {
            // A Voigt no wider than its Gaussian part has no Cauchy part, so the result is 0.
            if (betaVoigt <= betaGauss) return 0.0;
            double composite = 13.862228367105848 * betaVoigt * betaVoigt
                               + 4.42877824 * betaGauss * betaGauss;
            if (composite < 0.0) return 0.0;
            // With betaGauss = 0, sqrt(composite) ≈ 3.72320136·v, so rho = (4.27679864 −
            // 3.72320136)·v / 0.55359728 = v: a pure Lorentzian returns its own breadth.
            double rho = (OliveroB * betaVoigt - System.Math.Sqrt(composite))/0.55359728;
            // Negative results are clamped to 0 rather than returned.
            return rho > 0.0 ? rho : 0.0;
        }

        /// <summary>
        /// Size component FWHMs in degrees: xg from the Gaussian breadth of 1/volumeSize against 1/(2·surfaceSize),
        /// xp the Scherrer FWHM of surfaceSize. Non-positive or NaN input gives NaN.
        /// </summary>
        public static (double xg, double xp) SizeComponentFwhms(double volumeSize, double surfaceSize, double lambda, double cosThetaBragg)
        {
            if (volumeSize <= 0 || surfaceSize <= 0 || cosThetaBragg <= 0 || lambda <= 0
                || double.IsNaN(volumeSize) || double.IsNaN(surfaceSize))
                return (double.NaN, double.NaN);
            double totalFwhmG = ScherrerDeg * lambda / (cosThetaBragg * surfaceSize);
            // Both breadths are in reciprocal length units. If volumeSize ≥ 2·surfaceSize, then
            // betaG ≤ betaL and xg is 0. For example, volumeSize 100 and surfaceSize 60 give betaG
            // 0.01 and betaL ≈ 0.00833, so xg is positive.
            double betaG = 1.0 / volumeSize;
            double betaL = 1.0 / (2.0 * surfaceSize);
            double betaGv = GaussianBreadth(betaG, betaL);
            // Turns the Gaussian integral breadth into an FWHM, then into degrees through λ/cosθ.
            double xg = betaGv > 0 ? RadToDeg * lambda * (betaGv / GaussBetaOverFwhm) / cosThetaBragg : 0.0;
            return (xg, totalFwhmG);
        }

        /// <summary>
        /// Strain component FWHMs in degrees: xg Gaussian, xp Lorentzian. Negative or NaN input gives NaN.
        /// </summary>
        public static (double xg, double xp) StrainComponentFwhms(double maxStrain, double rmsStrain, double tanThetaBragg)
        {
            // A negative tanThetaBragg is accepted; only NaN is rejected for it.
            if (maxStrain < 0 || rmsStrain < 0 || double.IsNaN(maxStrain) || double.IsNaN(rmsStrain)
                || double.IsNaN(tanThetaBragg))
                return (double.NaN, double.NaN);
            double h2 = 4.0 * maxStrain * tanThetaBragg * RadToDeg;             // Voigt breadth from the maximum strain
            double h3 = TwoSqrtTwoPi * rmsStrain * tanThetaBragg * RadToDeg;    // Gaussian breadth from the r.m.s. strain
            // h3 ≤ h2 exactly when rmsStrain ≤ 4/(2√(2π))·maxStrain = √(2/π)·maxStrain. At or
            // above that cap, CauchyBreadth returns 0.
            double xp = CauchyBreadth(h2, h3);                                  // Cauchy breadth
            double xg = h3 / GaussBetaOverFwhm;                                 // Gaussian FWHM
            // Turns the Cauchy integral breadth into a Lorentzian FWHM.
            double xpResult = LorFwhmPerBeta * xp;
            return (xg, xpResult);
        }
    }
}
