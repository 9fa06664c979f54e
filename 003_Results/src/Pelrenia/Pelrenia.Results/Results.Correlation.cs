using System;
using System.Collections.Generic;
using System.Linq;


namespace Pelrenia.Results
{
    /// <summary>
    /// The correlation of the refined parameters: the covariance, the correlation, and
    /// the pairs from the <c>correlations</c> keyword. The covariance and the correlation are
    /// the raw matrices of the samples.
    /// </summary>
    public sealed class ResultsCorrelation
    {
        /// <summary>
        /// Empty by default, so an unset source is an empty string, not null.
        /// </summary>
        public string Source { get; set; } = string.Empty;
        /// <summary>
        /// The parameters; the indices of the matrices refer to this list. NaN where an
        /// esd is not defined.
        /// </summary>
        public List<ResultsCorrelationParameter> Parameters { get; } = new List<ResultsCorrelationParameter>();
        /// <summary>
        /// The covariance, with the row and column y<i>x</i> of each parameter.
        /// </summary>
        public double[][] Covariance { get; set; } = Array.Empty<double[]>();
        /// <summary>
        /// The correlation, with the row and column y<i>x</i> of each parameter.
        /// </summary>
        public double[][] Correlation { get; set; } = Array.Empty<double[]>();
        /// <summary>
        /// The esds and the covariance scaled with the robust factor: null if no robust esds
        /// have been computed.
        /// </summary>
        public double[][]? CovarianceCorrected { get; set; }

        /// <summary>
        /// The correlation of the robust covariance, with the row and column y<i>x</i> of
        /// each parameter; null if no robust esds have been computed.
        /// </summary>
        public double[][]? CorrelationCorrected { get; set; }

        /// <summary>
        /// Number of eigenvalues of the effective variance that are not greater than zero
        /// — parameters whose robust variance is undetermined by the scan window (or not at all).
        /// </summary>
        public int UndeterminedVarianceCount { get; set; }

        /// <summary>
        /// True when the parameter point that defines the robust correlation is the completed
        /// one — its current value along every projection direction not covered by a scan.
        /// </summary>
        public bool FullFinalPoint { get; set; }

        /// <summary>
        /// The threshold: pairs with the absolute value of the correlation not smaller than it.
        /// NaN if the pairs have not been collected.
        /// </summary>
        public double HighCorrelationLimit { get; set; } = double.NaN;

        /// <summary>
        /// The pairs of the correlations in the output with the absolute value of the correlation
        /// not smaller than the threshold, sorted with the absolute value of the correlation
        /// descending.
        /// </summary>
        public List<ResultsCorrelationPair> PairsAboveLimit { get; } = new List<ResultsCorrelationPair>();

        /// <summary>
        /// The numbers of the correlations of the parameters whose esd is not smaller than the
        /// value of the test.
        /// </summary>
        public List<int> EsdLargerThanValue { get; } = new List<int>();

        /// <summary>
        /// The pairs of the correlation matrix whose correlation is finite and whose absolute value is not
        /// smaller than the given limit, ordered with the correlation module descendent (ties by the pair itself).
        /// </summary>
        public List<ResultsCorrelationPair> PairsAtOrAbove(double limit)
        {
            // Builds and returns a new list; it neither fills PairsAboveLimit nor sets
            // HighCorrelationLimit. On a new object Correlation is empty, so the result is empty.
            List<ResultsCorrelationPair> result = new List<ResultsCorrelationPair>();

            for (int i = 0; i < Correlation.Length; i++)
            {
                // Only the upper triangle is read (j > i), so each pair appears once and the
                // diagonal is never included. Each row is scanned to its own length.
                for (int j = i + 1; j < Correlation[i].Length; j++)
                {
                    double rho = Correlation[i][j];

                    // NaN and infinite entries are skipped. NaN would fail the test below anyway,
                    // but an infinite value would pass any limit.
                    if (!double.IsFinite(rho))
                    {
                        continue;
                    }

                    // A limit of 0 or less takes every finite pair, and a NaN limit takes none,
                    // since any comparison with NaN is false.
                    if (System.Math.Abs(rho) >= limit)
                    {
                        result.Add(new ResultsCorrelationPair(i, j, rho));
                    }
                }
            }

            // Ordered by absolute correlation descending, ties by (I, J) ascending, so the order
            // is repeatable. Example: -0.95 at (0,3), 0.95 at (1,2) and 0.90 at (0,1) sort as
            // (0,3), (1,2), (0,1).
            result.Sort((a, b) =>
            {
                // Comparing b with a, not a with b, makes the order descending.
                int c = System.Math.Abs(b.Rho).CompareTo(System.Math.Abs(a.Rho));

                return c != 0 ? c : (a.I, a.J).CompareTo((b.I, b.J));
            });

            return result;
        }
    }

    /// <summary>
    /// A refined parameter of the correlation matrix.
    /// </summary>
    /// <param name="Label">
    /// The label given by the user in the ".par" file, e.g. y125; for the scale factor
    /// the label of the phase.
    /// </param>
    /// <param name="Line">
    /// The number of the line of the ".par" file.
    /// </param>
    /// <param name="Value">
    /// The value of the parameter after the refinement.
    /// </param>
    /// <param name="Esd">
    /// The standard deviation: NaN if it is not defined.
    /// </param>
    /// <param name="InJointCovariance">
    /// True if the parameter is shared by more than one histogram.
    /// </param>
    public sealed record ResultsCorrelationParameter(
        string Label,
        int Line,
        double Value,
        double Esd,
        bool InJointCovariance)
    {
        /// <summary>
        /// The standard deviation from the robust covariance: NaN if the robust correlation
        /// has not been computed or the parameter is not in the matrix.
        /// </summary>
        public double EsdCorrected { get; init; } = double.NaN;
    }

    /// <summary>
    /// A pair of parameters whose correlation is reported.
    /// </summary>
    /// <param name="I">
    /// The index (0-based) of the parameter in the list of parameters; the correlation
    /// matrix is stored (i, j) = (I, J).
    /// </param>
    /// <param name="J">
    /// The index (0-based) of the parameter in the list of parameters.
    /// </param>
    /// <param name="Rho">
    /// The correlation coefficient.
    /// </param>
    public sealed record ResultsCorrelationPair(
        int I,
        int J,
        double Rho);
}
