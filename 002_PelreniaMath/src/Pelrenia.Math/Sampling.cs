using System;
using System.Collections.Generic;

namespace Pelrenia.Math;

/// <summary>
/// Random-number generation in one place: Poisson variates for simulated counts.
/// </summary>
public static class Sampling
{
    /// <summary>A Poisson(lambda) variable, exact by Knuth's method below lambda 30 and by a rounded Gaussian approximation above.</summary>
    /// <remarks>
    /// A lambda that is not positive, or NaN, gives 0.
    /// </remarks>
    public static int Poisson(double lambda, System.Random rng)
    {
        ArgumentNullException.ThrowIfNull(rng);
        // The negated test also sends NaN to 0.
        if (!(lambda > 0))
        {
            return 0;
        }

        // Knuth's loop draws about lambda + 1 uniforms, so its cost grows with lambda. Above the
        // threshold a single Gaussian draw replaces it.
        if (lambda < 30)
        {
            double limit = System.Math.Exp(-lambda);
            var count = 0;
            double product = 1.0;
            // Uniforms are multiplied until the product falls to e^-lambda or below. The number of
            // draws minus one is the variate, so the first draw alone can give 0.
            do
            {
                count++;
                product *= rng.NextDouble();
            }
            while (product > limit);
            return count - 1;
        }
        else
        {
            // Mean lambda, variance lambda: rounding keeps the integer counts.
            double approximation = lambda + (System.Math.Sqrt(lambda) * NextGaussian(rng));
            // A negative approximation is clamped to 0. Math.Round rounds halves to even.
            return approximation < 0 ? 0 : (int)System.Math.Round(approximation);
        }
    }

    /// <summary>One Poisson variate per rate.</summary>
    public static double[] Poisson(IReadOnlyList<double> rates, System.Random rng)
    {
        ArgumentNullException.ThrowIfNull(rates);
        ArgumentNullException.ThrowIfNull(rng);
        var series = new double[rates.Count];
        for (int i = 0; i < rates.Count; i++)
        {
            // All rates draw in order from the one rng, so a seeded Random repeats the same
            // series.
            series[i] = Poisson(rates[i], rng);
        }

        return series;
    }

    /// <summary>A standard normal variate by the Box-Muller transform — System.Random has no normal draw.</summary>
    private static double NextGaussian(System.Random rng)
    {
        double u1 = 1 - rng.NextDouble(); // (0, 1] keeps log finite
        double u2 = 1 - rng.NextDouble();
        // Only the cosine output is used, so each variate costs two uniform draws.
        return System.Math.Sqrt(-2 * System.Math.Log(u1)) * System.Math.Cos(2 * System.Math.PI * u2);
    }
}
