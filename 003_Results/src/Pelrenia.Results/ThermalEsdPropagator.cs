namespace Pelrenia.Results;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Propagates thermal corrections through the experimental input's covariance
/// by central finite differences: only parameters with covariance entries are
/// perturbed, and the whole evaluation re-runs per perturbation.
/// </summary>
public sealed class ThermalEsdPropagator : IThermalEsdPropagator
{
    /// <summary>Relative finite-difference step.</summary>
    public const double RelativeStep = 1e-5;

    /// <summary>Parameter magnitude floor for the relative step.</summary>
    public const double StepFloor = 0.01;

    /// <inheritdoc />
    public void Propagate ( ResultsThermalInput input, double[] vector, ResultsThermalAnalysis analysis,
        Func<double[], ResultsThermalAnalysis> evaluate )
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(vector);
        ArgumentNullException.ThrowIfNull(analysis);
        ArgumentNullException.ThrowIfNull(evaluate);
        var covariance = input.Covariance;
        var corrected = input.CovarianceCorrected;
        if (covariance == null && corrected == null)
            return;

        // Quantities are matched by position, so evaluate must return them in the same order as
        // analysis.
        var targets = analysis.AllQuantities().ToList();
        // Each non-null covariance needs at least vector.Length rows, indexed like vector.
        var active = Enumerable.Range(0, vector.Length)
            .Where(k => HasCovariance(covariance, k) || HasCovariance(corrected, k)).ToList();
        if (active.Count == 0)
            return;

        var gradient = new double[targets.Count][];
        for (int t = 0; t < targets.Count; t++)
            gradient[t] = new double[active.Count];

        // Perturbations go to a copy, and each entry is restored before the next one, so vector
        // stays unchanged and only one parameter moves at a time.
        var p = (double[])vector.Clone();
        for (int j = 0; j < active.Count; j++)
        {
            int k = active[j];
            // For vector[k] = 2.5 the step is 2.5e-5. For 0.001 the floor applies and the step is
            // 1e-7, so a zero parameter still gets a nonzero step.
            double step = RelativeStep * Math.Max(Math.Abs(vector[k]), StepFloor);
            p[k] = vector[k] + step;
            var plus = evaluate(p).AllQuantities().ToList();
            p[k] = vector[k] - step;
            var minus = evaluate(p).AllQuantities().ToList();
            p[k] = vector[k];

            // If a perturbed evaluation changes the number of quantities, every gradient entry for
            // this parameter becomes NaN.
            bool defined = plus.Count == targets.Count && minus.Count == targets.Count;
            for (int t = 0; t < targets.Count; t++)
                gradient[t][j] = defined ? (plus[t].Value - minus[t].Value) / (2.0 * step) : double.NaN;
        }

        for (int t = 0; t < targets.Count; t++)
        {
            // Non-finite quantities keep whatever Esd values they already had.
            if (!double.IsFinite(targets[t].Value))
                continue;
            if (covariance != null)
                targets[t].Esd = Esd(gradient[t], active, covariance);
            if (corrected != null)
                targets[t].EsdCorrected = Esd(gradient[t], active, corrected);
        }
    }

    /// <summary>True when the covariance has any nonzero entry in row k; a null matrix has none.</summary>
    private static bool HasCovariance ( double[][]? covariance, int k )
    {
        if (covariance == null)
            return false;
        return covariance[k].Any(c => c != 0.0);
    }

    /// <summary>
    /// √(g·C·gᵗ) over the active parameters. NaN when a gradient entry paired
    /// with a nonzero covariance is non-finite, or when the quadratic form is
    /// negative.
    /// </summary>
    private static double Esd ( double[] g, List<int> active, double[][] covariance )
    {
        double q = 0;
        for (int j = 0; j < active.Count; j++)
        {
            var row = covariance[active[j]];
            for (int m = 0; m < active.Count; m++)
            {
                double c = row[active[m]];
                // Skipping zero covariances lets a NaN gradient for an uncorrelated pair leave the
                // result intact.
                if (c == 0.0)
                    continue;
                if (!double.IsFinite(g[j]) || !double.IsFinite(g[m]))
                    return double.NaN;
                q += g[j] * c * g[m];
            }
        }

        // A covariance that is not positive semi-definite can make q negative.
        return q >= 0 ? Math.Sqrt(q) : double.NaN;
    }
}
