using System;
using System.Collections.Generic;
using Pelrenia.Math.Nodes;

namespace Pelrenia;

/// <summary>
/// Forward-only gradient probe over external roots (multivariate - all requested output cells are
/// recovered from the same leaf perturbation; no adjoint pass)
/// </summary>
public static class LeafGradientProbe
{
    /// <summary>
    /// Probes d(cells)/dleaf for every pool leaf: BeforeCalculeDerivative (step) -> refresh -> read cells;
    /// BeforeCalculeDerivative (undo) -> refresh -> read cells; AfterCalculeDerivative -> refresh.
    /// A NaN cell propagates through the difference (not-applicable)
    /// </summary>
    /// <param name="context">pool context (cancel polling)</param>
    /// <param name="leaves">pool unknowns whose derivatives are wanted (one probe each)</param>
    /// <param name="carrierCalc">derivative carrier</param>
    /// <param name="outputs">cell count per derivative column</param>
    /// <param name="refresh">refreshes the calculator after each perturbation</param>
    /// <param name="evaluate">reads the {outputs} cells after a refresh</param>
    /// <returns>
    /// {leaves.Count} rows (null if cancelled): the row's {outputs} derivatives in leaf order,
    /// entry [leaf][cell] is d(output)/d(leaf)
    /// </returns>
    public static double[][] Derivatives(IPools context, IReadOnlyList<Node> leaves, CarrierToCalcule carrierCalc, int outputs,
                                         Action refresh, Func<double[]> evaluate)
    {
        double[][] derivatives = new double[leaves.Count][];

        // Keep the caller's probe flag so that nested probes get it back; the finally block
        // restores it on cancel and on exceptions too.
        bool previousProbe = NodeMethods.InEsdProbe;
        NodeMethods.InEsdProbe = true;

        try
        {
            for (int leaf = 0; leaf < leaves.Count; leaf++)
            {
                if (context.IsCancel)
                {
                    // Cancelling drops the rows already computed, and the caller gets null rather
                    // than a partial matrix.
                    return null;
                }

                Node pivot = leaves[leaf];

                pivot.BeforeCalculeDerivative(carrierCalc, null, null, false);

                // Read the delta right away, because the undo call below overwrites DeltaDeriv.
                double stepDelta = pivot.DeltaDeriv;

                refresh.Invoke();

                double[] forward = evaluate.Invoke();

                pivot.BeforeCalculeDerivative(carrierCalc, null, null, true);

                double undoDelta = pivot.DeltaDeriv;

                refresh.Invoke();

                double[] backward = evaluate.Invoke();

                // Restore the leaf and refresh before the next leaf, so that every probe starts
                // from the unperturbed state.
                pivot.AfterCalculeDerivative(carrierCalc, null, null);

                refresh.Invoke();

                // a zero delta difference yields a NaN derivative (not-applicable)

                double denom = stepDelta - undoDelta;

                derivatives[leaf] = new double[outputs];

                for (int output = 0; output < outputs; output++)
                {
                    // Each evaluate result must hold at least {outputs} cells. For example, cells
                    // 3.0 and 2.0 with deltas 0.1 and 0.0 give 10.0.
                    derivatives[leaf][output] = (denom != 0.0) ? (forward[output] - backward[output]) / denom : double.NaN;
                }
            }
        }
        finally
        {
            NodeMethods.InEsdProbe = previousProbe;
        }

        return derivatives;
    }

    /// <summary>
    /// Resolves the pool-variable key behind each leaf (reference identity match against VariablesRead);
    /// int.MinValue when the leaf is no pool variable, when no covariance is given (null - resolution
    /// skipped, no reader invoked) or when the pool returns no variables
    /// </summary>
    public static int[] LeafKeys(IVariablePool pool, IReadOnlyList<Node> leaves, ParameterCovariance covariance)
    {
        int[] keys = new int[leaves.Count];
        // int.MinValue stays on every leaf that gets no match.
        Array.Fill(keys, int.MinValue);

        if ((covariance == null) || (pool.VariablesRead() is not { } variables))
        {
            return keys;
        }

        // Reference identity keeps distinct nodes apart even when they compare equal. TryAdd keeps
        // the first key when one variable appears under several keys.
        Dictionary<Node, int> index = new Dictionary<Node, int>(ReferenceEqualityComparer.Instance);

        foreach ((int key, Variable variable) in variables)
        {
            if (variable != null)
            {
                index.TryAdd(variable, key);
            }
        }

        for (int leaf = 0; leaf < leaves.Count; leaf++)
        {
            if (index.TryGetValue(leaves[leaf], out int key))
            {
                keys[leaf] = key;
            }
        }

        return keys;
    }
}
