// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace BaseLibrary.Math;

/// <summary>General math functions.</summary>
public static class MathMethods
{
    /// <summary>Angle limits in degrees: a full turn, and the largest scattering angle 2θ.</summary>
    public static class DegreeExtension
    {
        public const double DegreeMin = 0.0;
        public const double DegreeMax = 360.0;
        public const double STLMax = 180.0;
    }

    public static double Radians(double degrees) => degrees * (System.Math.PI / 180.0);

    public static double Degrees(double radians) => radians * (180.0 / System.Math.PI);

    /// <summary>x to an integer power by repeated squaring.</summary>
    public static double IntPow(double x, int n)
    {
        if (n < 0)
            return 1.0 / IntPow(x, -n);
        double result = 1.0;
        while (n > 0)
        {
            if ((n & 1) != 0)
                result *= x;
            x *= x;
            n >>= 1;
        }
        return result;
    }

    /// <summary>Volume of a sphere of diameter d.</summary>
    public static double SphereVolumeFromDiameter(double d) => System.Math.PI * d * d * d / 6.0;

    /// <summary>Cartesian x of the point (r, theta from the z axis, phi from the x axis).</summary>
    public static double XFromPointSpherical(double r, double theta, double phi) => r * System.Math.Sin(theta) * System.Math.Cos(phi);

    public static double YFromPointSpherical(double r, double theta, double phi) => r * System.Math.Sin(theta) * System.Math.Sin(phi);

    public static double ZFromPointSpherical(double r, double theta) => r * System.Math.Cos(theta);

    /// <summary>Cosine of the angle between the directions (x1, y1, z1) and (x2, y2, z2).</summary>
    public static double CosPhi2Directions(double x1, double y1, double z1, double x2, double y2, double z2) =>
        (x1 * x2 + y1 * y2 + z1 * z2) / System.Math.Sqrt((x1 * x1 + y1 * y1 + z1 * z1) * (x2 * x2 + y2 * y2 + z2 * z2));

    /// <summary>
    /// Clausen function Cl2(x) = -integral from 0 to x of ln|2 sin(t / 2)| dt (odd, period 2 pi): the singular part
    /// -ln t is integrated exactly, the smooth rest by composite Simpson on 256 intervals.
    /// </summary>
    public static double ClausenIntegral(double x)
    {
        x = System.Math.IEEERemainder(x, 2 * System.Math.PI);
        double sign = System.Math.Sign(x), theta = System.Math.Abs(x);
        if (theta == 0)
            return 0;
        const int n = 256;
        double h = theta / n, sum = 0;
        for (int i = 1; i <= n; i++)
        {
            double t = i * h;
            sum += (i == n ? 1 : i % 2 == 1 ? 4 : 2) * -System.Math.Log(2 * System.Math.Sin(t / 2) / t);
        }
        return sign * (theta - theta * System.Math.Log(theta) + sum * h / 3);
    }

    /// <summary>
    /// In-place fast Fourier transform (MathNet.Numerics). Forward: X[k] = sum x[n] e^(-2 pi i k n / N);
    /// inverse: x[n] = (1 / N) sum X[k] e^(2 pi i k n / N).
    /// </summary>
    public static void FFTCalcule(ref Complex[] data, bool inverse = false)
    {
        if (inverse)
            Fourier.Inverse(data, FourierOptions.Matlab);
        else
            Fourier.Forward(data, FourierOptions.Matlab);
    }
}
