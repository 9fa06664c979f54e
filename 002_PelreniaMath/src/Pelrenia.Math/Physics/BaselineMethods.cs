using BaseLibrary.Math;

namespace Pelrenia.Math
{
    /// <summary>Baseline correction methods for powder patterns.</summary>
    public static class BaselineMethods
    {
        /// <summary>
        /// ARPLS (Baek et al., Analyst 2015): asymmetrically reweighted penalized least squares.
        /// Typical lambda ~1e4..1e6, ratio ~1e-3.
        /// </summary>
        /// <param name="y">Observed pattern.</param>
        /// <param name="lambda">Smoothness.</param>
        /// <param name="ratio">Convergence ratio.</param>
        /// <param name="maxIterations">Maximum reweighting iterations.</param>
        /// <param name="order">Penalty difference order.</param>
        /// <returns>The estimated baseline.</returns>
        public static double[] Arpls(double[] y, double lambda, double ratio = 0.001, int maxIterations = 50, int order = 2)
        {
            System.ArgumentNullException.ThrowIfNull(y, nameof(y));
            int n = y.Length;
            // All weights start at 1, so the first pass is a plain Whittaker smooth.
            double[] w = new double[n];
            System.Array.Fill(w, 1.0);
            // With maxIterations of zero or less the loop never runs and a copy of y is returned.
            double[] z = (double[])y.Clone();
            for (int it = 0; it < maxIterations; it++)
            {
                z = NumericMethods.WhittakerSmooth(y, w, lambda, order);
                // Statistics of the negative residuals r = y - z.
                double sum = 0.0; int nneg = 0;
                for (int i = 0; i < n; i++)
                {
                    double r = y[i] - z[i];
                    if (r < 0.0) { sum += r; nneg++; }
                }
                // No point lies below the current smooth, so the weights cannot be refit.
                if (nneg == 0)
                {
                    break;
                }
                double m = sum / nneg;
                double s2 = 0.0;
                for (int i = 0; i < n; i++)
                {
                    double r = y[i] - z[i];
                    if (r < 0.0)
                    {
                        double d = r - m;
                        s2 += d * d;
                    }
                }
                // Sample standard deviation, where a single negative residual divides by 1 instead
                // of 0. A zero spread stops the loop, since e divides by s.
                double s = System.Math.Sqrt(s2 / (nneg > 1 ? nneg - 1 : 1));
                if (s <= 0.0)
                {
                    break;
                }
                double mean = 2.0 * s - m;
                double dif = 0.0, den = 0.0;
                for (int i = 0; i < n; i++)
                {
                    double r = y[i] - z[i];
                    // Logistic weight 1/(1+exp(2(r-mean)/s)) with mean = 2s - m, where m is the
                    // negative mean of the negative residuals. A residual equal to mean gets 0.5,
                    // points well below the smooth approach 1, and peaks approach 0.
                    double e = 2.0 * (r - mean) / s;
                    // Above e = 50 the weight would be under about 2e-22, so it is taken as
                    // exactly zero.
                    double wt = e > 50.0 ? 0.0 : 1.0 / (1.0 + System.Math.Exp(e));
                    // The change is measured against the previous weight, so it must be taken
                    // before w[i] is overwritten.
                    double d = w[i] - wt;
                    dif += d * d;
                    den += w[i] * w[i];
                    w[i] = wt;
                }
                // den is zero only if every previous weight was zero. On this exit z is still the
                // smooth computed from the weights before this update.
                if (den > 0.0 && System.Math.Sqrt(dif / den) < ratio)
                {
                    break;
                }
            }
            return z;
        }

        /// <summary>
        /// SNIP: statistics-sensitive nonlinear iterative peak clipping (Ryan et al., NIM B 34, 411).
        /// </summary>
        /// <param name="y">Observed pattern.</param>
        /// <param name="maxHalfWindow">Maximum half-window in points.</param>
        /// <param name="decreasingWindow">Whether to shrink the window across passes.</param>
        /// <returns>The estimated baseline.</returns>
        public static double[] Snip(double[] y, int maxHalfWindow, bool decreasingWindow = true)
        {
            System.ArgumentNullException.ThrowIfNull(y, nameof(y));
            int n = y.Length;
            if (maxHalfWindow < 1)
            {
                maxHalfWindow = 1;
            }
            // Work in the LLS (log-log-sqrt) domain.
            double[] w = new double[n];
            for (int i = 0; i < n; i++)
            {
                // Negative counts are clipped to zero before the transform, whose square root
                // needs v + 1 ≥ 0.
                w[i] = LlsForward(y[i] > 0.0 ? y[i] : 0.0);
            }
            double[] tmp = new double[n];
            if (decreasingWindow)
            {
                for (int m = maxHalfWindow; m >= 1; m--)
                {
                    SnipPass(w, tmp, m, n);
                }
            }
            else
            {
                for (int m = 1; m <= maxHalfWindow; m++)
                {
                    SnipPass(w, tmp, m, n);
                }
            }
            double[] baseline = new double[n];
            for (int i = 0; i < n; i++)
            {
                baseline[i] = LlsInverse(w[i]);
            }
            return baseline;
        }

        private static void SnipPass(double[] cur, double[] next, int m, int n)
        {
            for (int i = 0; i < n; i++)
            {
                int i1 = i - m;
                if (i1 < 0)
                {
                    i1 = 0;
                }
                int i2 = i + m;
                if (i2 > n - 1)
                {
                    i2 = n - 1;
                }
                // Near the ends the indices are clamped, so the average uses the first or last
                // point instead of a symmetric neighbour.
                double avg = 0.5 * (cur[i1] + cur[i2]);
                // A point can only go down, since it takes the lesser of itself and the neighbour
                // mean.
                next[i] = avg < cur[i] ? avg : cur[i];
            }
            // Results go to next and are copied back afterwards, so every point in a pass sees the
            // previous pass's values, not ones already clipped in this pass.
            System.Array.Copy(next, cur, n);
        }

        /// <summary>
        /// Example: 0 maps to ln(ln 2 + 1) ≈ 0.527, and LlsInverse maps that back to 0.
        /// </summary>
        private static double LlsForward(double v)
        {
            return System.Math.Log(System.Math.Log(System.Math.Sqrt(v + 1.0) + 1.0) + 1.0);
        }

        private static double LlsInverse(double v)
        {
            // The two exponentials recover sqrt(v + 1), and squaring minus 1 recovers v.
            double u = System.Math.Exp(System.Math.Exp(v) - 1.0) - 1.0;
            return u * u - 1.0;
        }

        /// <summary>Iterative polynomial baseline: at each iteration the data are replaced by the pointwise
        /// minimum of the data and the current polynomial, until a relative tolerance is reached.</summary>
        /// <param name="x">Abscissa values.</param>
        /// <param name="y">Observed pattern.</param>
        /// <param name="degree">Polynomial degree.</param>
        /// <param name="maxIterations">Maximum iterations.</param>
        /// <param name="tolerance">Convergence tolerance.</param>
        /// <returns>The estimated baseline.</returns>
        public static double[] PolynomialIterative(double[] x, double[] y, int degree, int maxIterations = 50, double tolerance = 0.001)
        {
            System.ArgumentNullException.ThrowIfNull(x, nameof(x));
            System.ArgumentNullException.ThrowIfNull(y, nameof(y));
            if (degree < 1)
            {
                degree = 1;
            }
            int n = y.Length;
            // x[0] and x[n-1] are read unchecked, so n must be positive and x at least as long as
            // y.
            double x0 = x[0];
            // Example: x from 10 to 90 gives span 80 and maps 50 to 0. Only a positive span
            // rescales; otherwise every xs is 0.
            double span = x[n - 1] - x0;
            double[] xs = new double[n];
            for (int i = 0; i < n; i++)
            {
                xs[i] = span > 0.0 ? 2.0 * (x[i] - x0) / span - 1.0 : 0.0; // rescaled to [-1,1] for conditioning
            }
            // z is a copy, so y is never modified, and z only decreases as the fit clips it.
            double[] z = (double[])y.Clone();
            double[] poly = z;
            double[] prev = null;
            for (int it = 0; it < maxIterations; it++)
            {
                poly = PolynomialFit(xs, z, degree);
                // Pointwise minimum.
                bool changed = false;
                for (int i = 0; i < n; i++)
                {
                    if (poly[i] < z[i])
                    {
                        z[i] = poly[i];
                        changed = true;
                    }
                }
                if (prev != null)
                {
                    double dif = 0.0, den = 0.0;
                    for (int i = 0; i < n; i++)
                    {
                        double d = poly[i] - prev[i];
                        dif += d * d;
                        den += prev[i] * prev[i];
                    }
                    // Convergence compares consecutive fits, not the clipped data, so the first
                    // iteration is never tested.
                    if (den > 0.0 && System.Math.Sqrt(dif / den) < tolerance)
                    {
                        break;
                    }
                }
                // If the fit lay nowhere below the data, the next fit would be the same.
                if (!changed)
                {
                    break;
                }
                prev = (double[])poly.Clone();
            }
            return poly;
        }

        private static double[] PolynomialFit(double[] xs, double[] y, int degree)
        {
            int n = xs.Length;
            int m = degree + 1;
            // Normal equations of a least-squares fit: s[d] = Σx^d up to 2·degree, A[r,c] = s[r+c]
            // and b[d] = Σy·x^d. For degree 1, A = [[n, Σx], [Σx, Σx²]].
            double[] s = new double[2 * degree + 1];
            double[] b = new double[m];
            for (int i = 0; i < n; i++)
            {
                double p = 1.0;
                double x = xs[i];
                for (int d = 0; d <= 2 * degree; d++)
                {
                    s[d] += p;
                    if (d < m)
                    {
                        b[d] += y[i] * p;
                    }
                    p *= x;
                }
            }
            double[,] A = new double[m, m];
            for (int r = 0; r < m; r++)
            {
                for (int c = 0; c < m; c++)
                {
                    A[r, c] = s[r + c];
                }
            }
            double[] a = NumericMethods.SolveDenseLinearSystem(A, b);
            double[] c2 = new double[n];
            for (int i = 0; i < n; i++)
            {
                double p = 1.0, v = 0.0, x = xs[i];
                for (int d = 0; d < m; d++)
                {
                    v += a[d] * p;
                    p *= x;
                }
                c2[i] = v;
            }
            return c2;
        }

        /// <summary>
        /// Convergence-pattern baseline: the pattern is moved to a uniform Q grid, low-pass filtered through a sine
        /// transform truncated at rCut and clipped iteratively.
        /// </summary>
        /// <param name="x">Abscissa (two-theta) values.</param>
        /// <param name="y">Observed pattern.</param>
        /// <param name="wavelength">Radiation wavelength in Angstroms.</param>
        /// <param name="rCut">Real-space cutoff in Angstroms.</param>
        /// <param name="rPoints">Number of r points.</param>
        /// <param name="uniformQPoints">Uniform q grid size (0 or less = same as the source).</param>
        /// <param name="useLorchWindow">Whether to apply the Lorch window.</param>
        /// <param name="iterations">Number of passes.</param>
        /// <returns>The corrected pattern on the source grid.</returns>
        public static double[] Pdf(double[] x, double[] y, double wavelength, double rCut, int rPoints, int uniformQPoints, bool useLorchWindow, int iterations)
        {
            System.ArgumentNullException.ThrowIfNull(x, nameof(x));
            System.ArgumentNullException.ThrowIfNull(y, nameof(y));
            int n = x.Length;
            if (iterations < 1)
            {
                // At least one pass runs, so cur always holds a filtered pattern.
                iterations = 1;
            }
            // Convert to Q and build a uniform Q grid by linear interpolation.
            double[] q = new double[n];
            for (int i = 0; i < n; i++)
            {
                q[i] = DiffractionMethods.TwoThetaToQ(x[i], wavelength);
            }
            double qMin = q[0], qMax = q[q.Length - 1];
            int qn = uniformQPoints > 0 ? uniformQPoints : n;
            double[] qu = NumericMethods.Linspace(qMin, qMax, qn);
            double[] yu = NumericMethods.LinearInterpolate(q, y, qu);
            double[] r = NumericMethods.Linspace(0.0, rCut, rPoints);
            // The window is built once, since the grid and qMax stay fixed across passes.
            double[] lorch = useLorchWindow ? PairDistributionFunction.LorchWindow(qu, qMax) : null;
            double[] cur = yu;
            for (int it = 0; it < iterations; it++)
            {
                cur = PdfLowPass(qu, yu, r, lorch);
                // The data are clipped only between passes, so the last pass is filtered but not
                // clipped, and its output is returned.
                if (it < iterations - 1)
                {
                    for (int i = 0; i < qn; i++)
                    {
                        if (cur[i] < yu[i])
                        {
                            yu[i] = cur[i];
                        }
                    }
                }
            }
            // Interpolate back to the source grid.
            return NumericMethods.LinearInterpolate(qu, cur, q);
        }

        private static double[] PdfLowPass(double[] qu, double[] yu, double[] r, double[] lorch)
        {
            int n = qu.Length;
            // Remove the linear part connecting the extreme pattern points.
            double slope = (yu[yu.Length - 1] - yu[0]) / (qu[qu.Length - 1] - qu[0]);
            double offset = yu[0] - slope * qu[0];
            double[] lin = new double[n];
            for (int i = 0; i < n; i++)
            {
                lin[i] = yu[i] - (slope * qu[i] + offset);
                if (lorch != null)
                {
                    // Only the detrended part is windowed; the line is added back unwindowed.
                    lin[i] *= lorch[i];
                }
            }
            double[] g = PairDistributionFunction.ForwardSineTransform(qu, lin, r);
            double[] filtered = PairDistributionFunction.InverseSineTransform(r, g, qu);
            double[] result = new double[n];
            for (int i = 0; i < n; i++)
            {
                result[i] = filtered[i] + (slope * qu[i] + offset);
            }
            return result;
        }
    }
}
