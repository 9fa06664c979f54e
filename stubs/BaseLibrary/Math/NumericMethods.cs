// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
using MathNet.Numerics.LinearAlgebra;

namespace BaseLibrary.Math;

/// <summary>Numeric utilities on arrays: index search, interpolation, grids, median, linear solve, smoothing.</summary>
public static class NumericMethods
{
    /// <summary>Read once to run the static initialisation of the class ahead of time.</summary>
    public static readonly object ToInitialize = new();

    /// <summary>Copies count values of source, from index start on, to destination[0..count).</summary>
    public static void CopyArray(double[] source, double[] destination, int start, int count) => Array.Copy(source, start, destination, 0, count);

    /// <summary>
    /// Index i of the ascending grid x with x[i] &lt;= value &lt; x[i + 1]: 0 below the grid, x.Length - 1 at or above its end.
    /// index is the first guess and takes the result.
    /// </summary>
    public static void GetIndexX(ref double[] x, ref double value, ref int index) => index = IndexOf(x, value, double.NaN);

    /// <summary>The index of <paramref name="value"/> in the segment <paramref name="segment"/> of a segmented grid.</summary>
    public static int GetIndexX(double[][] x, double value, int segment) => IndexOf(x[segment], value, double.NaN);

    /// <summary>As <see cref="GetIndexX(double[][], double, int)"/>; a segment of constant step (not NaN) is indexed directly.</summary>
    public static int GetIndexX(double[][] x, double value, int segment, double[] steps) => IndexOf(x[segment], value, steps?[segment] ?? double.NaN);

    /// <summary>[segment, index] of <paramref name="value"/>: the first segment whose end is not below the value (the last one otherwise).</summary>
    public static int[] GetIndexX(ref double[][] x, ref double value, double[] steps)
    {
        int segment = 0;
        while (segment < x.Length - 1 && x[segment][^1] < value)
            segment++;
        return [segment, IndexOf(x[segment], value, steps?[segment] ?? double.NaN)];
    }

    private static int IndexOf(double[] x, double value, double step)
    {
        int last = x.Length - 1;
        if (last <= 0 || value <= x[0])
            return 0;
        if (value >= x[last])
            return last;
        int low = 0, high = last;
        if (double.IsFinite(step) && step > 0)
        {
            int guess = System.Math.Clamp((int)((value - x[0]) / step), 0, last - 1);
            if (x[guess] <= value && value < x[guess + 1])
                return guess;
        }
        while (high - low > 1)
        {
            int mid = (low + high) >> 1;
            if (x[mid] <= value)
                low = mid;
            else
                high = mid;
        }
        return low;
    }

    /// <summary>y at x on the line through (x1, y1) and (x2, y2).</summary>
    public static double Interpolation(double x1, double y1, double x2, double y2, double x) => y1 + (y2 - y1) * (x - x1) / (x2 - x1);

    public static double Interpolation(ref double x1, ref double y1, ref double x2, ref double y2, ref double x) => Interpolation(x1, y1, x2, y2, x);

    /// <summary>y at x on the straight line through the two points in log-log scale (a power law).</summary>
    public static double InterpolationLogLog(double x1, double y1, double x2, double y2, double x) =>
        System.Math.Exp(Interpolation(System.Math.Log(x1), System.Math.Log(y1), System.Math.Log(x2), System.Math.Log(y2), System.Math.Log(x)));

    /// <summary>y of the ascending grid x interpolated linearly at each xNew; ends are held outside the grid.</summary>
    public static double[] LinearInterpolate(double[] x, double[] y, double[] xNew)
    {
        var result = new double[xNew.Length];
        for (int k = 0; k < xNew.Length; k++)
        {
            int i = IndexOf(x, xNew[k], double.NaN);
            result[k] = i >= x.Length - 1 ? y[^1] : xNew[k] <= x[0] ? y[0] : Interpolation(x[i], y[i], x[i + 1], y[i + 1], xNew[k]);
        }
        return result;
    }

    /// <summary>count evenly spaced values from start to end, both included.</summary>
    public static double[] Linspace(double start, double end, int count)
    {
        var result = new double[count];
        for (int i = 0; i < count; i++)
            result[i] = count == 1 ? start : start + (end - start) * i / (count - 1);
        return result;
    }

    /// <summary>Median of the values (the array is sorted in place).</summary>
    public static double Median(double[] values)
    {
        if (values.Length == 0)
            return double.NaN;
        Array.Sort(values);
        int mid = values.Length / 2;
        return values.Length % 2 == 1 ? values[mid] : (values[mid - 1] + values[mid]) / 2;
    }

    /// <summary>Solution of a x = b by LU decomposition with partial pivoting (MathNet.Numerics; a and b are left unchanged).</summary>
    public static double[] SolveDenseLinearSystem(double[,] a, double[] b) =>
        Matrix<double>.Build.DenseOfArray(a).Solve(Vector<double>.Build.DenseOfArray(b)).ToArray();

    /// <summary>
    /// Whittaker smoother: z minimising sum w (y - z)^2 + lambda sum (Delta^order z)^2, i.e. the solution of
    /// (W + lambda D'D) z = W y, solved by a banded Cholesky factorisation (half-bandwidth = order).
    /// </summary>
    public static double[] WhittakerSmooth(double[] y, double[] w, double lambda, int order)
    {
        int n = y.Length, d = order;
        // Difference coefficients: (-1)^(d-j) C(d, j).
        var coef = new double[d + 1];
        for (int j = 0; j <= d; j++)
        {
            double binomial = 1;
            for (int t = 0; t < j; t++)
                binomial = binomial * (d - t) / (t + 1);
            coef[j] = ((d - j) % 2 == 0 ? 1 : -1) * binomial;
        }
        // band[i][k] = A[i, i + k], k = 0..d.
        var band = new double[n][];
        for (int i = 0; i < n; i++)
        {
            band[i] = new double[d + 1];
            band[i][0] = w[i];
        }
        for (int r = 0; r + d < n; r++)
            for (int p = 0; p <= d; p++)
                for (int q = p; q <= d; q++)
                    band[r + p][q - p] += lambda * coef[p] * coef[q];
        // Cholesky A = L L', with L[i, i - k] kept in band[i - k][k] (overwrites the upper band).
        for (int i = 0; i < n; i++)
        {
            for (int k = System.Math.Min(d, i); k >= 1; k--)
            {
                int j = i - k;
                double s = band[j][k];
                for (int t = 1; t <= d - k && j - t >= 0; t++)
                    s -= band[j - t][t] * band[j - t][k + t];
                band[j][k] = s / band[j][0];
            }
            double diag = band[i][0];
            for (int k = 1; k <= System.Math.Min(d, i); k++)
                diag -= band[i - k][k] * band[i - k][k];
            band[i][0] = System.Math.Sqrt(diag);
        }
        var z = new double[n];
        for (int i = 0; i < n; i++)
        {
            double s = w[i] * y[i];
            for (int k = 1; k <= System.Math.Min(d, i); k++)
                s -= band[i - k][k] * z[i - k];
            z[i] = s / band[i][0];
        }
        for (int i = n - 1; i >= 0; i--)
        {
            double s = z[i];
            for (int k = 1; k <= d && i + k < n; k++)
                s -= band[i][k] * z[i + k];
            z[i] = s / band[i][0];
        }
        return z;
    }
}
