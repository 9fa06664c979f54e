using BaseLibrary.Math;
using Pelrenia.Enumerators;
using Pelrenia.Objects.AllCarriers;
using System.Numerics;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Pure closed-form math for the rectangle-with-tails K-type Pelrenia profile.
    /// </summary>
    public static class TubeTailsMath
    {
        /// <summary>
        /// Compute the interval for a source of width <c>Wm</c> with a tail
        /// spanning <c>[-Tl, Tr]</c>.
        /// Support is centered on the deviation origin:
        /// [kL, kR] = [-max(Wm/2, Tl), max(Wm/2, Tr)], with negative tails clamped to 0.
        /// </summary>
        public static (double kL, double kR) Support(double sourceWidth, double leftTail, double rightTail)
        {
            if (sourceWidth <= 0.0 ||
                double.IsNaN(sourceWidth) || double.IsNaN(leftTail) || double.IsNaN(rightTail))
                return (double.NaN, double.NaN);

            double halfWidth = sourceWidth / 2.0;

            // Negative tails count as 0, and the source half-width is a floor. For example, Wm
            // 0.1, Tl 0.3, Tr -0.2 give (-0.3, 0.05).
            var kL = -System.Math.Max(System.Math.Max(leftTail, 0), halfWidth);
            var kR = System.Math.Max(System.Math.Max(rightTail, 0), halfWidth);

            return (kL, kR);
        }

        /// <summary>
        /// Evaluate the unnormalized kernel K(eps): 1 inside the source plus
        /// <c>tailHeight</c> inside <c>[-Tl, Tr]</c>.
        ///</summary>
        public static double KernelValue(double eps, double sourceWidth, double leftTail, double rightTail, double tailHeight)
        {
            double v = 0.0;
            double halfWidth = sourceWidth / 2.0;

            if (eps >= -halfWidth && eps <= halfWidth) v += 1.0;

            // Tails only exist for A > 0
            if (tailHeight > 0.0 && eps >= -leftTail && eps <= rightTail) v += tailHeight;

            return v;
        }  
        /// <summary>
        /// Closed-form zeroth, first, and second deviation moments of the 
        /// unnormalized kernel <c>K(eps)</c>:
        ///   M0 = W + A (Tl + Tr)
        ///   M1 = A (Tr^2 - Tl^2) / 2
        ///   M2 = W^3 / 12 + (A/3) (Tl^3 + Tr^3)
        /// Returns <c>(M0, centroid, M2_central)</c>.
        /// </summary>
        public static (double M0, double centroid, double varianceCentral)
         Cumulants(double sourceWidth, double leftTail, double rightTail, double tailHeight)
        {
            double Wm = sourceWidth;
            double tl = leftTail;
            double tr = rightTail;
            double A = tailHeight;

            double M0 = Wm + A * (tl + tr);
            // A non-positive or NaN area returns NaN for the centroid and variance, but still
            // returns the raw M0.
            if (M0 <= 0.0 || double.IsNaN(M0))
                return (M0, double.NaN, double.NaN);

            double M1 = A * (tr * tr - tl * tl) / 2.0;
            double M2 = Wm * Wm * Wm / 12.0 + A * (tl * tl * tl + tr * tr * tr) / 3.0;
            double centroid = M1 / M0;
            // Variance about the centroid. For example, Wm 1 with A 0 gives M0 1, centroid 0 and
            // variance 1/12.
            double varianceCentral = M2 / M0 - centroid * centroid;
            return (M0, centroid, varianceCentral);
        }
        /// <summary>
        /// Fraction of the total area carried by the tail:
        /// <c>A (Tl + Tr) / (Wm + A (Tl + Tr))</c>.
        /// </summary>
        public static double TailAreaFraction(double sourceWidth, double leftTail, double rightTail, double tailHeight)
        {
            double tailArea = tailHeight * (leftTail + rightTail);
            double totalArea = sourceWidth + tailArea;
            // Written as !(x > 0) so that NaN also returns NaN. For example, Wm 1, A 0.5, Tl = Tr
            // = 1 give 1/2.
            if (!(totalArea > 0.0)) return double.NaN;
            return tailArea / totalArea;
        }

        /// <summary>
        /// Decompose the source and tail contributions into the
        /// <c>(Ks, Kl, Kr)</c> parameters:
        ///   Ks = (4/λ) cos(θ0) sin(Wm/4)
        ///   Kr = (4/λ) cos(θ0 + Tr/4) sin(Tr/4)
        ///   Kl = -(4/λ) cos(θ0 - Tl/4) sin(Tl/4)
        /// returned as <c>(Ks, Kr - Kl, (Kl + Kr)/2)</c>, with the widths converted to radians.
        /// </summary>
        public static (double Ks, double C1, double C2) SDomainParameters(double sourceWidthDeg, double leftTailDeg, double rightTailDeg, double theta0Rad, double lambda)
        {
            if (lambda <= 0.0 || double.IsNaN(lambda))
                return (double.NaN, double.NaN, double.NaN);

            // Convert the widths to radians
            double wm = sourceWidthDeg * (System.Math.PI / 180.0);
            double tLeft = leftTailDeg * (System.Math.PI / 180.0);
            double tRight = rightTailDeg * (System.Math.PI / 180.0);

            double fourOverLambda = 4.0 / lambda;
            
            double Ksource = fourOverLambda * System.Math.Cos(theta0Rad) * System.Math.Sin(wm / 4);
            double Kright = fourOverLambda * System.Math.Cos(theta0Rad + tRight/4) * System.Math.Sin(tRight / 4);
            double Kleft = -fourOverLambda * System.Math.Cos(theta0Rad - tLeft/4) * System.Math.Sin(tLeft / 4);
            // Kleft is already negative, so C1 adds the sizes of the two tails and C2 is their
            // signed mean.
            double C1 = Kright-Kleft;
            double C2 = 0.5*(Kleft + Kright);

            return (Ksource,C1,C2);
        }

        /// <summary>
        /// Closed-form Fourier transform of the TubeTails kernel, normalized by
        /// the total area <c>Wm + tailHeight·Wtail</c>, so that it equals 1 for <c>xL == 0</c>.
        ///
        /// The source contributes <c>Wm·sinc(x Wm)</c> to the real part, while
        /// the tail contributes
        /// <c>tailHeight·Wtail·sinc(x Wtail)</c> modulated by the phase
        /// <c>2π x Ctail</c> to both the real and imaginary parts.
        /// </summary>
        public static Complex FourierTransform(double xL, double Wm, double Wtail, double Ctail, double tailHeight)
        {
            // The normalised transform is 1 at the origin. A non-positive or NaN area also falls
            // back to 1 below.
            if (xL == 0.0) return Complex.One;

            double A = Wm + tailHeight * Wtail; //total area
            if (A <= 0.0 || double.IsNaN(A)) return Complex.One;

            double sincThis = TubeTailsMath.SincNorm(xL * Wm);
            double extraSinc = TubeTailsMath.SincNorm(xL * Wtail);

            // Phase of the tail shift Ctail
            double theta = 2.0 * System.Math.PI * xL * Ctail;
            double real = (Wm * sincThis + tailHeight * Wtail * extraSinc * System.Math.Cos(theta)) / A;
            // The imaginary part is the negated tail term, so a positive Ctail gives a negative
            // imaginary part for small positive xL.
            double imag = -(tailHeight * Wtail * extraSinc * System.Math.Sin(theta)) / A;
            return new(real, imag);
        }
        /// <summary>Normalized sinc: sin(πx) / (πx), with the removable singularity at x = 0.</summary>
        public static double SincNorm(double x)
        {
            if (x == 0.0) return 1.0;
            double z = System.Math.PI * x;
            return System.Math.Sin(z) / z;
        }
        /// <summary>
        /// Fill <paramref name="shape"/> with the rectangle-with-tails kernel
        /// deposited on <paramref name="grid"/> by <c>FPAShapeBuilder.DepositLeverRule</c>.
        /// </summary>
        public static bool BuildShape(double sourceWidth, double leftTail, double rightTail, double tailHeight, double[] grid, double[] shape, int oversample = 8)
        {

            // NaN support from invalid input makes DepositLeverRule return false with a cleared
            // shape.
            var (kL, kR) = TubeTailsMath.Support(sourceWidth, leftTail, rightTail);
            return FPAShapeBuilder.DepositLeverRule(grid, shape, kL, kR, oversample, t => TubeTailsMath.KernelValue(t, sourceWidth, leftTail, rightTail, tailHeight));
        }

    }
}
