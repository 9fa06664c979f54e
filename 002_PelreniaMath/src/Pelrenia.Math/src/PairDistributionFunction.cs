/*
 * Evaluates sine integrals between reciprocal and real space with the trapezoidal rule on sampled,
 * possibly unevenly spaced grids, and builds the Lorch window that damps a truncated Q range. Each
 * output point is a separate pass over all sample pairs, so the cost is the product of the two
 * array lengths. The inverse transform differs from the forward one only by its 2/π factor.
 */
namespace Pelrenia.Math;

/// <summary>
/// Sine transforms used for pair distribution functions.
/// </summary>
public static class PairDistributionFunction
{
    public static double[] ForwardSineTransform(double[] q, double[] f, double[] r)
    {
        ArgumentNullException.ThrowIfNull(q);
        ArgumentNullException.ThrowIfNull(f);
        ArgumentNullException.ThrowIfNull(r);
        if (q.Length != f.Length) throw new ArgumentException("q e f devem ter o mesmo tamanho.");

        var value = new double[r.Length];
        for (var i = 0; i < r.Length; i++)
        {
            var radius = r[i];
            var integral = 0.0;
            // Seeds the trapezoid with the first sample, so f needs at least one entry whenever r
            // is non-empty; with a single sample the integral stays 0.
            var previous = f[0] * System.Math.Sin(q[0] * radius);
            for (var j = 1; j < q.Length; j++)
            {
                var current = f[j] * System.Math.Sin(q[j] * radius);
                // Each panel uses its own width, e.g. q = [0, 0.5, 1.5] gives panel widths 0.5 and
                // 1.0.
                integral += 0.5 * (previous + current) * (q[j] - q[j - 1]);
                previous = current;
            }
            value[i] = integral;
        }
        return value;
    }

    public static double[] InverseSineTransform(double[] r, double[] a, double[] q)
    {
        ArgumentNullException.ThrowIfNull(r);
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(q);
        if (r.Length != a.Length) throw new ArgumentException("r e a devem ter o mesmo tamanho.");
        const double normalization = 2 / System.Math.PI;
        var value = new double[q.Length];
        for (var i = 0; i < q.Length; i++)
        {
            var reciprocal = q[i];
            var integral = 0.0;
            var previous = a[0] * System.Math.Sin(reciprocal * r[0]);
            for (var j = 1; j < r.Length; j++)
            {
                var current = a[j] * System.Math.Sin(reciprocal * r[j]);
                integral += 0.5 * (previous + current) * (r[j] - r[j - 1]);
                previous = current;
            }
            value[i] = normalization * integral;
        }
        return value;
    }

    /// <summary>
    /// Lorch modification function.
    /// </summary>
    public static double[] LorchWindow(double[] q, double qMax)
    {
        ArgumentNullException.ThrowIfNull(q);
        if (qMax <= 0) throw new ArgumentOutOfRangeException(nameof(qMax), "Qmax deve ser positivo.");
        var value = new double[q.Length];
        for (var i = 0; i < q.Length; i++)
        {
            var x = System.Math.PI * q[i] / qMax;
            // At q = 0 the limit of sin x / x, which is 1, is used; q = qMax/2 gives x = π/2 and a
            // weight of 2/π ≈ 0.64, and q = qMax gives 0.
            value[i] = x == 0 ? 1 : System.Math.Sin(x) / x;
        }
        return value;
    }
}
