/*
 * Builds the report of the parameter covariance for display and diagnostics. Build pairs each
 * covariance key with its variable at the final point to fill the parameter rows, counts
 * undetermined variances and lists esds that exceed their values, then derives the matrices and
 * the high-correlation pairs. ApplyCorrected can be called afterwards on the same result to add
 * the corrected matrices; it reads the EsdCorrected of the rows Build created, so it needs Build's
 * output. Both go through Matrices, which fills frozen rows from the row esds, makes the matrix
 * symmetric and turns it into correlations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrenia.Math.Nodes;
using Pelrenia.Results;

namespace Pelrenia
{
    /// <summary>
    /// Builds the parameter covariance section of <see cref="ResultsCorrelation"/> from the
    /// accumulated matrix and the variables at the final point. A second section (the corrected
    /// matrix) is added with <see cref="ApplyCorrected"/>.
    /// </summary>
    internal static class CorrelationResultsBuilder
    {
        internal const string JointSource =
            "Last joint least-squares pass: C = chi2 * inverse(J'WJ) of the active parameters (marginal correlation). " +
            "Parameters frozen in that pass (one by one, high correlation) carry only their own variance.";
        internal const string FullSource =
            "Final point: C = chi2 * inverse(J'WJ) of all refined parameters, those refined one by one included.";

        /// <summary>
        /// Returns null when either input is null. Otherwise there is one parameter row per
        /// covariance key, in key order; that order is what ApplyCorrected later checks.
        /// </summary>
        internal static ResultsCorrelation Build(ParameterCovariance covariance, IReadOnlyDictionary<int, Variable> variables)
        {
            if (covariance is null || variables is null) return null;
            int count = covariance.Keys.Count;
            ResultsCorrelation result = new()
            {
                HighCorrelationLimit = covariance.HighCorrelationLimit,
                Source = covariance.FullFinalPoint ? FullSource : JointSource,
                FullFinalPoint = covariance.FullFinalPoint
            };
            for (int index = 0; index < count; index++)
            {
                variables.TryGetValue(covariance.Keys[index], out Variable variable);
                // The values are those of the variables at the final point; the esd is
                // reported as-is per parameter.
                double value = variable is null ? double.NaN : variable.GetValue();
                double esd = variable is null ? double.NaN : variable.ESD;
                result.Parameters.Add(new ResultsCorrelationParameter(
                    variable?.IdentifierToDisplay() ?? "unknown parameter",
                    variable?.Line ?? 0,
                    value,
                    esd,
                    covariance.Active[index]));
                // Only active parameters are counted. The negated test also counts a NaN diagonal,
                // since NaN > 0 is false; a diagonal of 0 or -1e-9 counts as well.
                if (covariance.Active[index] && !(covariance.Covariance[index][index] > 0.0 && double.IsFinite(covariance.Covariance[index][index])))
                {
                    result.UndeterminedVarianceCount++;
                }
                // Flags for example a value of -0.5 with an esd of 0.8, since 0.8 > 0.5; a zero or
                // non-finite value is never flagged.
                if (double.IsFinite(value) && value != 0.0 && double.IsFinite(esd) && esd > System.Math.Abs(value))
                {
                    result.EsdLargerThanValue.Add(index);
                }
            }
            (result.Covariance, result.Correlation) = Matrices(covariance, index => result.Parameters[index].Esd);
            // The full-final-point case blames the data; the other case blames the joint pass and
            // points to a Step for a full recomputation.
            if (result.UndeterminedVarianceCount > 0 && covariance.FullFinalPoint)
            {
                result.Source += $" {result.UndeterminedVarianceCount} of the refined parameters are not determined by the data (a " +
                    "combination of them leaves the pattern unchanged), so their esd is undetermined.";
            }
            else if (result.UndeterminedVarianceCount > 0)
            {
                result.Source += $" {result.UndeterminedVarianceCount} of the active variances are not positive, so that pass did not " +
                    "give a valid covariance (their esd is undetermined); a Step recomputes the full Jacobian and gives one.";
            }
            // The high-correlation pair list, read from the same matrix and threshold.
            if (double.IsFinite(covariance.HighCorrelationLimit))
            {
                // PairsAtOrAbove also returns pairs exactly at the limit; the strict test keeps
                // only those above it, so a |rho| equal to the limit is left out of
                // PairsAboveLimit.
                foreach (ResultsCorrelationPair pair in result.PairsAtOrAbove(covariance.HighCorrelationLimit))
                {
                    if (System.Math.Abs(pair.Rho) > covariance.HighCorrelationLimit) result.PairsAboveLimit.Add(pair);
                }
            }
            return result;
        }

        /// <summary>
        /// Nothing is written unless the corrected keys match the normal keys in count and order
        /// and there is one key per parameter row; on a mismatch the corrected fields stay as they
        /// were.
        /// </summary>
        internal static void ApplyCorrected(ResultsCorrelation correlation, ParameterCovariance normal, ParameterCovariance corrected)
        {
            if (normal is null || corrected is null || corrected.Keys.Count != correlation.Parameters.Count ||
                !corrected.Keys.SequenceEqual(normal.Keys)) return;
            (correlation.CovarianceCorrected, correlation.CorrelationCorrected) = Matrices(corrected, index => correlation.Parameters[index].EsdCorrected);
        }

        /// <summary>
        /// The symmetrized covariance matrix (frozen rows carry only their own variance) and the
        /// pairwise correlation ([-1..1], NaN where undefined).
        /// </summary>
        private static (double[][] covariance, double[][] correlation) Matrices(ParameterCovariance covariance, Func<int, double> frozenEsd)
        {
            int count = covariance.Keys.Count;
            double[][] matrix = new double[count][];
            for (int index = 0; index < count; index++)
            {
                matrix[index] = new double[count];
                // Active rows copy the whole row of the source; a frozen row keeps zeros off the
                // diagonal and takes the square of the esd given by frozenEsd on it, so a NaN esd
                // gives a NaN variance.
                if (covariance.Active[index])
                {
                    for (int other = 0; other < count; other++)
                    {
                        matrix[index][other] = covariance.Covariance[index][other];
                    }
                }
                else
                {
                    double esd = frozenEsd(index);
                    matrix[index][index] = esd * esd;
                }
            }
            // Each pair above the diagonal is replaced by the mean of the two entries, e.g. 0.2
            // and 0.4 both become 0.3, so the matrix returned is symmetric.
            for (int row = 0; row < count; row++)
            {
                for (int other = row + 1; other < count; other++)
                {
                    double mean = 0.5 * (matrix[row][other] + matrix[other][row]);
                    matrix[row][other] = mean;
                    matrix[other][row] = mean;
                }
            }
            double[][] correlation = new double[count][];
            for (int row = 0; row < count; row++)
            {
                correlation[row] = new double[count];
                for (int other = 0; other < count; other++)
                {
                    // For variances 4 and 9 and covariance 3 this gives 3 / 6 = 0.5. A zero or NaN
                    // variance, or a product below zero, gives NaN instead.
                    double denominator = System.Math.Sqrt(matrix[row][row] * matrix[other][other]);
                    correlation[row][other] = double.IsFinite(denominator) && denominator > 0.0
                        ? matrix[row][other] / denominator
                        : double.NaN;
                }
            }
            return (matrix, correlation);
        }
    }
}
