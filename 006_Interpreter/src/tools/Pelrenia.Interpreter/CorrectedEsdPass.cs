using System;
using System.Collections.Generic;
using System.Linq;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects;

namespace Pelrenia
{
    /// <summary>
    /// The corrected-esd recomputation: the fitted leaves carry their corrected (or robust) esd
    /// for the duration of a pass, either by swapping the esd and the parameter covariance or by
    /// seeding the dual component, and everything is restored afterwards.
    /// </summary>
    internal sealed class CorrectedEsdPass
    {
        /// <summary>
        /// Esd is the value put back after the pass; Corrected is the value the leaf carries during
        /// it.
        /// </summary>
        internal readonly record struct Leaf(int Key, Variable Variable, double Esd, double Corrected);

        private readonly IPools pools;

        public CorrectedEsdPass(IPools pools)
        {
            this.pools = pools;
        }

        internal bool HasCorrection(RobustCovarianceResult robust) => robust is not null || pools.InscriptionHasCorrectedEsd;

        /// <summary>
        /// The leaves of the pass. When a fitted variable with an esd has no valid corrected (or
        /// robust) esd, the pass is refused: null is returned and notReported says why. Variables
        /// that are not fitted and have no equation keep a valid corrected esd as a leaf.
        /// </summary>
        internal IReadOnlyList<Leaf> Leaves(RobustCovarianceResult robust, out string notReported)
        {
            notReported = null;
            List<Leaf> list = new();
            foreach (KeyValuePair<int, Variable> pair in pools.VariablesRead())
            {
                int key = pair.Key;
                Variable variable = pair.Value;
                if (variable == null) continue;
                // A variable with a non-finite or non-positive esd is skipped, whether fitted or
                // not; it never refuses the pass.
                if (!double.IsFinite(variable.ESD) || variable.ESD <= 0.0) continue;
                if (variable.IsFit)
                {
                    // With a robust result, its esd replaces ESDCorrected for every fitted
                    // variable, and a key missing from it refuses the whole pass.
                    if (robust is not null)
                    {
                        if (!robust.EsdByKey.TryGetValue(key, out double esd) || !CorrectedEsdFactor.IsValid(esd))
                        {
                            notReported = variable.IdentifierToTerminal() + " has an esd but no robust esd";
                            return null;
                        }
                        list.Add(new Leaf(key, variable, variable.ESD, esd));
                    }
                    else if (CorrectedEsdFactor.IsValid(variable.ESDCorrected))
                    {
                        list.Add(new Leaf(key, variable, variable.ESD, variable.ESDCorrected));
                    }
                    else
                    {
                        notReported = variable.IdentifierToTerminal() + " has an esd but no corrected esd";
                        return null;
                    }
                }
                else if (string.IsNullOrWhiteSpace(variable.Fields.Equation) && CorrectedEsdFactor.IsValid(variable.ESDCorrected))
                {
                    list.Add(new Leaf(key, variable, variable.ESD, variable.ESDCorrected));
                }
            }
            return list;
        }

        /// <summary>
        /// The corrected covariance: the robust one when available, otherwise the normal
        /// covariance scaled by the ratio corrected/esd of each leaf (1 for the other keys).
        /// </summary>
        internal static ParameterCovariance CorrectedCovariance(RobustCovarianceResult robust, ParameterCovariance normal, IReadOnlyList<Leaf> leaves)
        {
            if (robust is not null) return robust.Covariance;
            if (normal is null) return null;
            // One factor per covariance key. Example: esd 0.02 and corrected 0.03 give 1.5, so
            // that variance grows by 2.25 and its covariance with an unscaled key grows by 1.5.
            double[] scale = new double[normal.Keys.Count];
            for (int i = 0; i < scale.Length; i++)
            {
                scale[i] = 1.0;
                // The first leaf with a matching key wins.
                foreach (Leaf leaf in leaves)
                {
                    if (leaf.Key == normal.Keys[i])
                    {
                        scale[i] = leaf.Corrected / leaf.Esd;
                        break;
                    }
                }
            }
            double[][] matrix = new double[scale.Length][];
            for (int i = 0; i < scale.Length; i++)
            {
                matrix[i] = new double[normal.Covariance[i].Length];
                // Columns past the key count are left at zero.
                for (int j = 0; j < matrix[i].Length && j < scale.Length; j++)
                {
                    matrix[i][j] = normal.Covariance[i][j] * scale[i] * scale[j];
                }
            }
            return new ParameterCovariance(normal.Keys, normal.Active, matrix, normal.HighCorrelationLimit)
            {
                FullFinalPoint = normal.FullFinalPoint
            };
        }

        /// <summary>
        /// One recomputation pass with the leaf esds and the covariance swapped for the corrected
        /// ones; the esds, the covariance and the diagnostics are restored in the finally and the
        /// esds are recalculated. Returns null on success, otherwise why the pass was not completed.
        /// </summary>
        internal string Run(PoolObjects objects, IReadOnlyList<Leaf> leaves, ParameterCovariance corrected, ParameterCovariance normal, string name, Func<bool> body)
        {
            // Taken before anything changes, so RestoreDiagnostics can undo the alerts, errors and
            // cancel flag produced by the pass.
            List<Error> snapshot = pools.AlertsRead().ToList();
            int errorsBefore = pools.ErrorsCount();
            bool cancelOptimizationBefore = pools.isCancelOptimiation;
            string outcome = null;
            try
            {
                foreach (Leaf leaf in leaves)
                {
                    leaf.Variable.SetESD(leaf.Corrected);
                }
                pools.ParameterCovarianceWrite(corrected);
                // Set only after the esds and covariance are swapped, and cleared first in the
                // finally, before they are put back.
                pools.SetCorrectedEsdPass(true);
                // Derived esds are recomputed from the corrected leaves before the body reads
                // them.
                objects.Calculation.CalculeESD();
                bool improved = body();
                // Invoked inside the try, so an exception it throws is reported as a failed pass.
                pools.RobustEsdShadowFault?.Invoke();
                // A new error marks the pass interrupted even when the body reports improvement.
                if (!improved || pools.IsCancel || pools.ErrorsCount() > errorsBefore) outcome = "the " + name + " pass was interrupted";
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // An internal fault of the recomputation is reported instead of escaping.
                outcome = $"the {name} pass failed ({exception.GetType().Name}: {exception.Message})";
            }
            finally
            {
                pools.SetCorrectedEsdPass(false);
                foreach (Leaf leaf in leaves)
                {
                    leaf.Variable.SetESD(leaf.Esd);
                }
                pools.ParameterCovarianceWrite(normal);
                RestoreDiagnostics(snapshot, errorsBefore, cancelOptimizationBefore);
                // Recomputed again so the derived esds match the restored values.
                objects.Calculation.CalculeESD();
            }
            return outcome;
        }

        /// <summary>
        /// The dual recomputation pass: the leaves' dual component carries the corrected esd
        /// during the pass; the component is reset after and the diagnostics are restored.
        /// </summary>
        internal string RunDual(PoolObjects objects, IReadOnlyList<Leaf> leaves, string name, Func<bool> body)
        {
            List<Error> snapshot = pools.AlertsRead().ToList();
            int errorsBefore = pools.ErrorsCount();
            bool cancelOptimizationBefore = pools.isCancelOptimiation;
            string outcome = null;
            try
            {
                // Unlike Run, neither the esd nor the covariance nor the pass flag is touched;
                // only the dual component changes.
                foreach (Leaf leaf in leaves)
                {
                    leaf.Variable.SeedDualCorrectedEsd(leaf.Corrected);
                }
                objects.Calculation.CalculeESD();
                bool improved = body();
                pools.RobustEsdShadowFault?.Invoke();
                if (!improved || pools.IsCancel || pools.ErrorsCount() > errorsBefore) outcome = "the " + name + " pass was interrupted";
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                outcome = $"the {name} pass failed ({exception.GetType().Name}: {exception.Message})";
            }
            finally
            {
                foreach (Leaf leaf in leaves)
                {
                    // NaN is the value used to reset the seed.
                    leaf.Variable.SeedDualCorrectedEsd(double.NaN);
                }
                // Unlike Run, the esds are not recalculated after the reset.
                RestoreDiagnostics(snapshot, errorsBefore, cancelOptimizationBefore);
            }
            return outcome;
        }

        private void RestoreDiagnostics(List<Error> alerts, int errorsBefore, bool cancelOptimizationBefore)
        {
            // Errors are cleared only when there were none before; if some existed, those added by
            // the pass stay.
            if (errorsBefore == 0 && pools.ErrorsCount() > 0)
            {
                pools.ErrorsClear();
            }
            // The cancel flag is cleared only when the pass raised it.
            if (!cancelOptimizationBefore && pools.isCancelOptimiation)
            {
                pools.CancelOptimizationWrite(false);
            }
            // Only the count is compared; when it differs, the list is replaced by the snapshot.
            if (pools.AlertsCount() != alerts.Count)
            {
                pools.AlertsClear();
                foreach (Error error in alerts)
                {
                    pools.AlertsWrite(error);
                }
            }
        }
    }
}
