// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary.Math;

/// <summary>The log-normal distribution.</summary>
public static class Functions
{
    /// <summary>Density at x of the log-normal distribution whose log has mean mu and standard deviation sigma.</summary>
    public static double LogDistribution(double mu, double sigma, double x)
    {
        double u = (System.Math.Log(x) - mu) / sigma;
        return System.Math.Exp(-u * u / 2) / (x * sigma * System.Math.Sqrt(2 * System.Math.PI));
    }

    /// <summary>mu and sigma of the log-normal distribution with the given mean and standard deviation.</summary>
    public static (double mu, double sigma) LogDistributionMuSigma(double mean, double sd)
    {
        double sigma2 = System.Math.Log(1 + sd * sd / (mean * mean));
        return (System.Math.Log(mean) - sigma2 / 2, System.Math.Sqrt(sigma2));
    }

    /// <summary>Mean of the log-normal distribution with parameters mu and sigma.</summary>
    public static double LogDistributionMean(double mu, double sigma) => System.Math.Exp(mu + sigma * sigma / 2);

    /// <summary>
    /// Distance from the centre to the surface of a cylinder of height h and diameter d along the direction
    /// (theta, phi), the cylinder axis lying along (thetaDirection, phiDirection); radians, theta from the z axis.
    /// </summary>
    public static double CylinderRadius(double h, double diameter, double theta, double phi, double thetaDirection, double phiDirection)
    {
        double cos = System.Math.Abs(System.Math.Cos(theta) * System.Math.Cos(thetaDirection)
            + System.Math.Sin(theta) * System.Math.Sin(thetaDirection) * System.Math.Cos(phi - phiDirection));
        double sin = System.Math.Sqrt(System.Math.Max(0, 1 - cos * cos));
        return System.Math.Min(cos > 0 ? h / 2 / cos : double.PositiveInfinity, sin > 0 ? diameter / 2 / sin : double.PositiveInfinity);
    }
}
