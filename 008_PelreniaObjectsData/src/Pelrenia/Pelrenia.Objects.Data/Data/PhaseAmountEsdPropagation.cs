using System;
using System.Collections.Generic;
using Pelrenia;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.Crystallography;
using Pelrenia.Objects.Diffraction;

namespace Pelrenia.Objects.Data {

    /// <summary>
    /// Propagation of the parameter ESDs into the phase amounts. For a single
    /// phase the amount is a function of the scale node, the density and the
    /// cell volume; for a composition phase it comes from its own amount roots.
    /// The leaf derivatives and the density columns (weighted by the density
    /// atomic-weight variance) feed <see cref="EsdPropagation.Variance"/>.
    /// </summary>
    internal static class PhaseAmountEsdPropagation {

        /// <summary>
        /// The ESD vector of the outputs derived from <paramref name="amount"/>;
        /// null when the phase count does not match, when a phase lacks its
        /// scale, cell or lattice, or when the derivatives cannot be computed.
        /// </summary>
        public static double[] Esd(
            IPools pools,
            IReadOnlyList<Phase> phases,
            double[] amount,
            CarrierToCalcule carrierCalc,
            Func<double, double, double, double> amountOf,
            Func<double[], double[]> outputs) {
            // The amount vector drives the phase count; any mismatch with the phase list returns
            // null before any probing.
            int nPhases = amount.Length;
            if(phases.Count != nPhases) return null;
            var scales = new Node[nPhases];
            var cells = new Cell[nPhases];
            var composite = new Phase[nPhases];
            var roots = new List<Node>();
            for(int i = 0; i < nPhases; i++) {
                // A NaN amount leaves this phase's slots null, so it adds no roots, gets no
                // density column and comes out NaN from Amounts.
                if(double.IsNaN(amount[i])) continue;
                if(phases[i].IsCompositionPhase) {
                    // A composition phase without a scale or heaviest cell makes the whole result
                    // null, not just this phase.
                    if(phases[i].ScaleNode is null || phases[i].CompositionHeaviestCell is null) return null;
                    composite[i] = phases[i];
                    roots.AddRange(phases[i].CompositionAmountRoots());
                    continue;
                }
                Node scale = phases[i].ScaleNode;
                Cell cell = phases[i].Cell;
                if(scale is null || cell is null || cell.Lattice is null) return null;
                scales[i] = scale;
                cells[i] = cell;
                roots.Add(scale);
                roots.AddRange(cell.Lattice.Parameters);
            }
            var leaves = NodeMethods.LeafNodesWithEsd(roots);
            // This baseline is taken from the caller's amounts before any perturbation; the
            // density differences below subtract from it.
            double[] base0 = outputs(amount);
            int nOut = base0.Length;
            double[][] columns;
            try {
                columns = LeafGradientProbe.Derivatives(
                    pools, leaves, carrierCalc, nOut,
                    () => PreCalculeRoots(roots),
                    () => outputs(Amounts(pools, scales, cells, composite, carrierCalc, amountOf)));
            } finally {
                // Restore the lattices after the probe's perturbations.
                for(int i = 0; i < nPhases; i++) {
                    // Composition phases restore their own lattices; NaN-skipped phases have a
                    // null cell and are passed over.
                    if(composite[i] is { } compPhase)
                        compPhase.RestoreCompositionLattices();
                    else
                        cells[i]?.Lattice.CalculeLatticeParameters();
                }
            }
            if(columns is null) return null;
            // Density columns: the output response to a relative 1e-4 density
            // perturbation divided by the absolute step; composition amounts
            // are scaled by the same relative step. Each entry: (column, density variance).
            var densityColumns = new List<double[]>();
            var densityVars = new List<double>();
            for(int i = 0; i < nPhases; i++) {
                // For a composition phase the density and its variance come from the heaviest
                // cell.
                Cell aCell = composite[i]?.CompositionHeaviestCell ?? cells[i];
                if(aCell is null) continue;
                double rhoVar = aCell.CalculeDensityAtomicWeightEsd();
                // A zero or non-finite density variance adds no column, so such a phase
                // contributes only through its leaves.
                if(!double.IsFinite(rhoVar) || rhoVar == 0) continue;
                double rho = aCell.CalculeDensity();
                // The amounts are cloned so each density column perturbs one phase and the
                // caller's array is left untouched.
                var amountRho = (double[])amount.Clone();
                if(composite[i] is not null) {
                    // The composition amount takes the relative step directly, e.g. 0.3 becomes
                    // 0.30003.
                    amountRho[i] = amount[i] * (1 + 1e-4);
                } else {
                    double scale = pools.EvaluateNode(scales[i], carrierCalc);
                    double volume = aCell.Lattice.Volume;
                    amountRho[i] = amountOf(scale, rho * (1 + 1e-4), volume);
                }
                double[] plus = outputs(amountRho);
                var column = new double[nOut];
                for(int o = 0; o < nOut; o++)
                    column[o] = (plus[o] - base0[o]) / (rho * 1e-4);
                densityColumns.Add(column);
                densityVars.Add(rhoVar);
            }
            var cov = ((IExecutionContext)pools).ParameterCovarianceRead();
            var keys = LeafGradientProbe.LeafKeys(pools, leaves, cov);
            var sigma2 = new double[nOut];
            var terms = new List<EsdTerm>(leaves.Count + densityVars.Count);
            for(int o = 0; o < nOut; o++) {
                // The term list is reused across outputs; clearing it keeps each variance to that
                // output's own terms.
                terms.Clear();
                for(int l = 0; l < leaves.Count; l++) {
                    double esd = leaves[l].ESD;
                    // Leaves with NaN or zero ESD add nothing.
                    if(double.IsNaN(esd) || esd == 0) continue;
                    terms.Add(new EsdTerm(keys[l], columns[l][o], esd, esd));
                }
                // Density terms carry int.MinValue instead of a covariance key.
                for(int d = 0; d < densityVars.Count; d++)
                    terms.Add(new EsdTerm(int.MinValue, densityColumns[d][o], densityVars[d], densityVars[d]));
                sigma2[o] = EsdPropagation.Propagate(
                    System.Runtime.InteropServices.CollectionsMarshal.AsSpan(terms),
                    cov, cov).Esd;
            }
            return sigma2;
        }

        /// <summary>
        /// Each phase's amount at the current leaf state:
        /// composition amounts come from their own CompositionAmount,
        /// single phases from amountOf(scale, rho, V);
        /// NaN where the scale or the cell is absent.
        /// </summary>
        private static double[] Amounts(
            IPools pools,
            Node[] scales,
            Cell[] cells,
            Phase[] composite,
            CarrierToCalcule carrierCalc,
            Func<double, double, double, double> amountOf) {
            var result = new double[scales.Length];
            for(int i = 0; i < scales.Length; i++) {
                if(composite[i] is { } phase) {
                    result[i] = phase.CompositionAmount(carrierCalc, amountOf);
                    continue;
                }
                if(scales[i] is not { } scale || cells[i] is not { } cell) {
                    result[i] = double.NaN;
                    continue;
                }
                double scaleValue = pools.EvaluateNode(scale, carrierCalc);
                // Lattice parameters are recomputed because the probe may have moved the leaves
                // since the last call.
                cell.Lattice.CalculeLatticeParameters();
                result[i] = amountOf(scaleValue, cell.CalculeDensity(), cell.Lattice.Volume);
            }
            return result;
        }

        /// <summary>
        /// Null roots are skipped.
        /// </summary>
        private static void PreCalculeRoots(List<Node> roots) {
            foreach(var root in roots)
                root?.PreCalculeNode();
        }
    }

}
