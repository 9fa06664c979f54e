namespace Pelrenia.Objects.Crystallography;
using System.Collections.Generic;
using System.Linq;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using Pelrenia.Results;

    public sealed partial class CellGeometry
        {
        #region Evaluation

        /// <summary>
        /// Evaluates a bound function at the current refined values.
        /// # Arguments
        /// 1) node: The function node.
        /// 2) error: The diagnostic text.
        /// 3) code: The diagnostic code.
        /// # Returns
        /// 1) double: The value of the function, or NaN when not defined.
        /// # Examples
        /// `var distance = geometry.Evaluate(functionNode, out _, out _)`.
        /// </summary>
        public double Evaluate(CellFunctionNode node, out string? error, out int code)
            {
            error = null;
            // 1230 is what a caller sees for the early NaN returns below, which leave error null.
            code = 1230;
            lock (gate)
                {
                // An unbound node, a Cell without a lattice or a cancelled run gives NaN with no
                // text.
                if (!bindings.TryGetValue(node, out var binding) || cell.Lattice is null || pools.IsCancel)
                    return double.NaN;
                // The roots are refreshed before the cell parameters are read, so the values are
                // those of the current refined state.
                Refresh(binding);

                var p = new double[6];
                cell.Lattice.EvaluateCellParameters(p);

                // The volume and the density need only the six cell parameters, so they return
                // before any atom position is frozen.
                if (node.Kind == CellFunctionKind.Volume)
                    return Volume(p);
                if (node.Kind == CellFunctionKind.Density)
                    return Density(p);

                var metric = CrystallographyMethods.BuildMetric(p);
                var x = Coordinates();
                // The symmetry positions are frozen by the first evaluation that needs them and
                // reused afterwards, until Reset.
                frozenPositions ??= FreezePositions(x);
                // The thermal contributions are computed on the first thermal evaluation only;
                // OnCycleStart recomputes them later.
                if (node.IsThermal && thermal is null)
                    {
                    ComputeThermal(x, metric, p);
                    if (thermal is null)
                        {
                        code = 2210;
                        error = $"the differential thermal correction of {node.Name} could not be calculated: {ThermalNeedsTemperatureText}, finite and positive";
                        return double.NaN;
                        }
                    }
                // Every kind other than distance and angle, the instability index included, goes
                // to Valence.
                return node.Kind switch
                    {
                    CellFunctionKind.Distance => Distance(node, binding, x, metric, out error, ref code),
                    CellFunctionKind.Angle => Angle(node, binding, x, metric, out error),
                    _ => Valence(node, binding, x, metric, out error, ref code),
                    };
                }
            }

        /// <summary>
        /// Recomputes the thermal contributions at the start of a cycle and
        /// tells whether they, or the temperature, changed bit for bit.
        /// </summary>
        public bool OnCycleStart()
            {
            lock (gate)
                {
                // Before a first thermal evaluation there is nothing to compare, so no change is
                // reported.
                if (!HasThermal || thermal is null || cell.Lattice is null || pools.IsCancel)
                    return false;
                // The previous contributions are kept for the comparison; a result that becomes
                // null counts as a change.
                var stale = thermal;
                var staleTemperature = thermalTemperature;
                RefreshThermalRoots();
                var p = new double[6];
                cell.Lattice.EvaluateCellParameters(p);
                var metric = CrystallographyMethods.BuildMetric(p);
                var x = Coordinates();
                frozenPositions ??= FreezePositions(x);
                ComputeThermal(x, metric, p);
                // SameBits is exact, so a difference in the last bit alone reports a change.
                return thermal is null || !SameBits(stale.Delta, thermal.Delta)
                    || !SameBits(staleTemperature, thermalTemperature);
                }
            }

        /// <summary>The thermal contributions with their temperature, null when there are none.</summary>
        public (ThermalContactDeltas Delta, double Temperature)? ThermalSnapshot
            {
            get
                {
                lock (gate)
                    return thermal is null ? null : (thermal, thermalTemperature);
                }
            }

        /// <summary>
        /// The bond distances of the thermal contacts and the thermally shifted
        /// bond-valence sums (followed by the occupancy-weighted sum of each mixed
        /// group), at the current refined values; null without the contributions.
        /// </summary>
        public (IReadOnlyList<double> Distances, IReadOnlyList<double> Valences)? ThermalFinalPoint()
            {
            lock (gate)
                {
                if (thermal is null || cell.Lattice is null || pools.IsCancel)
                    return null;
                RefreshThermalRoots();
                var p = new double[6];
                cell.Lattice.EvaluateCellParameters(p);
                var metric = CrystallographyMethods.BuildMetric(p);
                var sites = ValenceSites(Coordinates());
                // WarnIfFrozenChanged rebuilds the shell with the same 3.5, so the two stay
                // comparable.
                frozenShell ??= BondValenceMethods.Freeze(cell.BondValence, sites, metric, 3.5);
                var shells = frozenShell;

                var sums = new double[sites.Count];
                BondValenceShell.EvaluateShifted(shells, sites, metric, sums, thermal.Delta);
                var distances = thermal.BondContacts.Select(b =>
                    {
                    var shell = shells.Sites[b.Item1];
                    // A contact index past the frozen shell, or a site without a shell, gives NaN
                    // for that distance instead of failing the list.
                    if (shell is null || b.Item2 >= shell.Length)
                        return double.NaN;
                    return ContactDistance(sites, b.Item1, shell[b.Item2], metric);
                    }).ToList();
                var valences = sums.ToList();
                // The group values follow the per-site sums, in the order of thermal.MixedGroups.
                foreach (var group in thermal.MixedGroups)
                    {
                    var total = group.Sum(k => sites[k].Occupation);
                    // Occupations 0.6 and 0.4 with sums 2.0 and 3.0 give (1.2 + 1.2) / 1.0 = 2.4;
                    // a zero total occupation gives NaN.
                    valences.Add(total > 0d ? group.Sum(k => sites[k].Occupation * sums[k]) / total : double.NaN);
                    }
                return (distances, valences);
                }
            }

        /// <summary>The bound function nodes that ask for the thermal correction.</summary>
        public List<CellFunctionNode> ThermalNodes()
            {
            lock (gate)
                return bindings.Keys.Where(n => n.IsThermal).ToList();
            }
        #endregion
    }
