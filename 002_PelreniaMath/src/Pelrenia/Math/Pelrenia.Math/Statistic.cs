namespace Pelrenia.Math
{
	using Pelrenia.Math.Matrix;
	using System;
	using System.Collections.Generic;
	using System.Numerics;

	public static class Statistic
	{
		/// <summary>
		/// A measure of the randomness of the residual
		/// </summary>
		/// <param name="residual">Residual of the fit</param>
		/// <returns>Random</returns>
		public static double Whiteness(double[] residual)
		{
			ArgumentNullException.ThrowIfNull(residual, nameof(residual));

			int n = residual.Length;
			if (n < 2)
			{
				return 0;
			}

			double mean = 0;
			for (int i = 0; i < n; i++) mean += residual[i];
			mean /= n;

			double total = 0;
			for (int i = 0; i < n; i++)
			{
				double delta = residual[i] - mean;
				total += delta * delta;
			}

			// It could be zero if all values are the same
			if (total <= 1E-9)
			{
				return 0;
			}

			const double zCri = 1.96;
			// Lags 1..n/4, at least 1 and at most 50. Examples: n = 100 gives 25 lags, n = 1000
			// gives 50.
			int maxLag = System.Math.Min(50, System.Math.Max(1, n / 4));
			// The 95% band for the autocorrelation of white noise. Example: n = 100 gives ±0.196.
			double band = zCri / System.Math.Sqrt(n);
			int insideCount = 0;
			for (int k = 1; k <= maxLag; k++)
			{
				double acov = 0;
				for (int i = k; i < n; i++)
				{
					acov += (residual[i] - mean) * (residual[i - k] - mean);
				}

				// Every lag is divided by the lag-0 sum.
				double rho = (acov / total);
				if (System.Math.Abs(rho) <= band)
				{
					insideCount++;
				}
			}

			return insideCount / (double)maxLag;
			// Interpretation of returned value
			//	~1.0	Residual looks like white noise. Model captures structure.
			//	~0.5 Some red noise or periodic structure.
			//	~0.0	Strongly correlated residual, systematic mismatch.
		}

		public static double NoPeakStructure(double[] residual, double[] model)
		{
			ArgumentNullException.ThrowIfNull(residual, nameof(residual));
			ArgumentNullException.ThrowIfNull(model, nameof(model));

			// Only the common length is used.
			int n = System.Math.Min(residual.Length, model.Length);
			if (n < 3)
			{
				return 1;
			}

			var dy2 = new double[n];
			// dy2[0] stays 0.
			for (int i = 1; i < n; i++)
			{
				dy2[i] = System.Math.Abs(model[i] - model[i - 1]);
			}
			// Correlation of the residual with either the model level or its slope counts as
			// structure. The stronger of the two sets the score.
			double byDifference = System.Math.Abs(Pearson(residual, dy2, n));
			double byModel = System.Math.Abs(Pearson(residual, model, n));
			double worst = System.Math.Max(byDifference, byModel);
			// Pearson returns 0 for constant input, so NaN here comes only from NaN data. It is
			// scored as no correlation.
			if (double.IsNaN(worst))
			{
				worst = 0;
			}
			return System.Math.Clamp(1.0 - worst, 0, 1);
		}

		/// <summary>
		/// Poisson-weighted version of <see cref="NoPeakStructure"/>: each squared residual bin
		/// (observed_i - calculated_i)^2 is divided by max(calculated_i, 1) so genuine peaks
		/// no longer dominate.
		/// </summary>
		/// <param name="observed">Observed counts (length N).</param>
		/// <param name="calculated">Calculated counts (length N).</param>
		/// <returns>1 - max |<c>Pearson</c>(residualPoisson, [calculated, dy])|, range 0..1.</returns>
		public static double NoPeakStructurePoisson(double[] observed, double[] calculated)
		{
			ArgumentNullException.ThrowIfNull(observed, nameof(observed));
			ArgumentNullException.ThrowIfNull(calculated, nameof(calculated));

			int n = System.Math.Min(observed.Length, calculated.Length);
			if (n < 3)
			{
				return 1;
			}

			var residualPoisson = new double[n];
			for (int i = 0; i < n; i++)
			{
				// The weight is calculated floored at 1, so zero or negative counts never divide.
				// The -1 does not change the Pearson values, which remove the mean.
				double sqrtCalc = calculated[i] > 1 ? calculated[i] : 1;
				double delta = observed[i] - calculated[i];
				residualPoisson[i] = delta * delta / sqrtCalc - 1.0;
			}

			var dy = new double[n];
			for (int i = 1; i < n; i++)
			{
				dy[i] = System.Math.Abs(calculated[i] - calculated[i - 1]);
			}

			double byCalc = System.Math.Abs(Pearson(residualPoisson, calculated, n));
			double byDy = System.Math.Abs(Pearson(residualPoisson, dy, n));
			double worst = System.Math.Max(byCalc, byDy);
			if (double.IsNaN(worst))
			{
				worst = 0;
			}
			return System.Math.Clamp(1.0 - worst, 0, 1);
		}

		/// <summary>
		/// Reduced chi-square assuming Poisson statistics: <c>sum((obs-calc)^2/max(calc,1)) / N</c>.
		/// Returns NaN when N &lt; 1.
		/// </summary>
		/// <param name="observed">Observed counts (length N).</param>
		/// <param name="calculated">Calculated counts (length N).</param>
		public static double ReducedChiSquarePoisson(double[] observed, double[] calculated)
		{
			ArgumentNullException.ThrowIfNull(observed, nameof(observed));
			ArgumentNullException.ThrowIfNull(calculated, nameof(calculated));

			int n = System.Math.Min(observed.Length, calculated.Length);
			if (n < 1)
			{
				return double.NaN;
			}

			double q = 0;
			for (int i = 0; i < n; i++)
			{
				// Example: obs 12, calc 10 adds 0.4. Obs 2, calc 0.5 adds 2.25, since the weight
				// floors at 1.
				double sqrtCalc = calculated[i] > 1 ? calculated[i] : 1;
				double delta = observed[i] - calculated[i];
				q += delta * delta / sqrtCalc;
			}
			return q / n;
		}

		public static double NoiseToSignalPercent(IReadOnlyList<double> y)
		{
			if (y is null || y.Count < 5)
			{
				return 0;
			}

			int n = y.Count;
			var second = new double[n - 2];
			for (int i = 1; i < n - 1; i++)
			{
				// The second difference removes a linear trend. For white noise of sigma its
				// variance is 6 sigma^2, hence sqrt(6). 0.6745 turns a Gaussian median absolute
				// value into sigma.
				second[i - 1] = y[i - 1] - (2.0 * y[i]) + y[i + 1];
			}

			double sigma = MedianOfAbsolute(second) / 0.6745 / System.Math.Sqrt(6.0);
			double signal = Mean(y);
			// Negated so that a NaN or non-positive mean returns 0.
			if (!(signal > 0) || double.IsNaN(sigma) || double.IsInfinity(sigma))
			{
				return 0;
			}

			return 100.0 * sigma / signal;
		}

		public static double EstimateSigma(IReadOnlyList<double> y)
		{
			ArgumentNullException.ThrowIfNull(y, nameof(y));

			int n = y.Count;
			if (n < 3)
			{
				return 0.0;
			}

			// Robust sigma from first differences via median absolute deviation.
			var d = new double[n - 1];
			// The difference of two independent noises has variance 2 sigma^2, and 1/sqrt(2)
			// restores sigma. 1.4826 turns a Gaussian MAD into sigma.
			double diffScale = 1.0 / System.Math.Sqrt(2.0);
			for (int i = 0; i < n - 1; i++)
			{
				d[i] = (y[i + 1] - y[i]) * diffScale;
			}

			// Copies are passed, so d and abs are never handed to Median.
			double med = BaseLibrary.Math.NumericMethods.Median((double[])d.Clone());
			var abs = new double[d.Length];
			for (int i = 0; i < d.Length; i++) abs[i] = System.Math.Abs(d[i] - med);
			double mad = BaseLibrary.Math.NumericMethods.Median((double[])abs.Clone());
			const double madToSigma = 1.4826;
			return mad * madToSigma;
		}

		/// <summary>
		/// Uncertainty from variance (sigma^2) on the calculated value, expressed in the same units
		/// as the observed data when the covariance was derived with 1/sigma^2 weighting.
		/// </summary>
		/// <param name="variance">variance value</param>
		/// <returns>the standard deviation sigma</returns>
		public static double StandardDeviationFromVariance(double variance)
		{
			if (!double.IsFinite(variance) || variance < 0)
			{
				return 0;
			}
			return System.Math.Sqrt(variance);
		}

		/// <summary>
		/// Variance by parameter (on diagonal)
		/// </summary>
		/// <param name="normalUpper"></param>
		/// <param name="frozen"></param>
		/// <returns>a square matrix</returns>
		public static iMatrix ActiveParameterCovariance(iMatrix normalUpper, bool[] frozen = null)
		{
			ArgumentNullException.ThrowIfNull(normalUpper, nameof(normalUpper));

			int m = normalUpper.RowCount;
			var mat = new MatrixArrays(m, m);
			for (int i = 0; i < m; i++)
			{
				// A frozen parameter becomes an isolated identity row and column. The matrix stays
				// invertible and its variance reads 1.
				if (frozen is not null && i < frozen.Length && frozen[i])
				{
					mat[i, i] = 1;
					continue;
				}
				// Only the upper triangle of normalUpper is read, then mirrored.
				for (int j = i; j < m; j++)
				{
					if (frozen is not null && j < frozen.Length && frozen[j])
					{
						continue;
					}
					mat[i, j] = normalUpper[i, j];
					if (j != i)
					{
						mat[j, i] = normalUpper[i, j];
					}
				}
			}
			if (MatrixMethods.TryInverseLU(mat, out var cov))
			{
				return cov;
			}
			// On failure a matrix of the same size filled with NaN is returned.
			var nan = new MatrixArrays(m, m);
			var data = nan.GetData();
			for (int i = 0; i < m; i++)
			{
				for (int j = 0; j < m; j++)
				{
					data[i][j] = double.NaN;
				}
			}
			return nan;
		}

		/// <summary>
		/// Pearson Product Moment Coefficient for two arrays of size N.
		/// </summary>
		/// <param name="a">Array i from 0 to N-1</param>
		/// <param name="b">Array i from 0 to N-1</param>
		/// <param name="n">Lenth of both array a and b</param>
		/// <returns></returns>
		private static double Pearson(double[] a, double[] b, int n)
		{
			double meanA = 0;
			double meanB = 0;
			for (int i = 0; i < n; i++)
			{
				meanA += a[i];
				meanB += b[i];
			}
			meanA /= n;
			meanB /= n;

			double dot = 0;
			double sumA = 0;
			double sumB = 0;
			for (int i = 0; i < n; i++)
			{
				var da = a[i] - meanA;
				var db = b[i] - meanB;
				dot += da * db;
				sumA += da * da;
				sumB += db * db;
			}

			// Zero when one of the values doesn't vary, no correlation can be calculated
			// Avoid NaN
			if (sumA <= 1E-12 || sumB <= 1E-12)
			{
				return 0;
			}

			return dot / System.Math.Sqrt(sumA * sumB);
		}

		private static double MedianOfAbsolute(double[] values)
		{
			var values2 = new double[values.Length];
			for (int i = 0; i < values.Length; i++)
			{
				values2[i] = System.Math.Abs(values[i]);
			}
			return BaseLibrary.Math.NumericMethods.Median(values2);
		}

		private static double Mean(IReadOnlyList<double> y)
		{
			double sum = 0;
			for (int i = 0; i < y.Count; i++) sum += y[i];
			return sum / y.Count;
		}

		/// <summary>
		/// Calculate the estimated standard deviation (esd) of a function given any of its parameter.
		/// <para>
		/// Compute the numerical derivative of the function then apply the law pf propagation of uncertainties.
		/// </para>
		/// <para>
		/// Add to the squared value the global esd.
		/// </para>
		/// </summary>
		/// <param name="func">A function accepting only one value.</param>
		/// <param name="value">The value for its derivative.</param>
		/// <param name="esdValue">Its associated esd</param>
		/// <param name="esdGlobal">A global esd to add (like an absorption uncertainty)</param>
		/// <returns>The calculated value.</returns>
		public static double CalculeESD(Func<double, double> func, double value, double esdValue, double esdGlobal)
		{
			// Central difference with a step of 1e-4 relative to value, or absolute at 0. Example:
			// value 2 gives h = 0.0002. A negative h still gives the right slope.
			double h = value != 0 ? value * 0.0001 : 0.0001;
			double b = func(value + h);
			double a = func(value - h);
			return System.Math.Sqrt(
				System.Math.Pow((b - a) / (2.0 * h) * esdValue, 2) +
				System.Math.Pow(esdGlobal, 2)
				);
		}
	}
}
