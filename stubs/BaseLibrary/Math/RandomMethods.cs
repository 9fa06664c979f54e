// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary.Math;

/// <summary>Random numbers.</summary>
public static class RandomMethods
{
    /// <summary>Uniform in [min, max).</summary>
    public static double Randon(double min, double max) => min + (max - min) * Random.Shared.NextDouble();

    /// <summary>Normal with the given mean and standard deviation (Box-Muller).</summary>
    public static double RandonGaussian(double mean, double sigma) =>
        mean + sigma * System.Math.Sqrt(-2 * System.Math.Log(1 - Random.Shared.NextDouble())) * System.Math.Cos(2 * System.Math.PI * Random.Shared.NextDouble());
}
