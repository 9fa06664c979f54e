/*
 * Handles several crystal-cell jobs: it reports the space group's symmetry operations, gives bond
 * distances and angles a standard uncertainty by numerical differentiation and covariance
 * propagation, computes density, mass attenuation and F² uncertainties, checks atom labels, writes
 * the cell as text, and captures and places rigid bodies. The bond uncertainty path runs
 * FindPositionOperators once, then perturbs each uncertainty-bearing leaf through
 * EvaluateBondGeometry, then weighs the derivatives with LeafCovariance. The perturbations share
 * the global NodeMethods.InEsdProbe flag and the lattice's computed state, so both are restored
 * afterwards. Rigid-body work shares rigidReferences: CaptureWrittenLatticeForRigidBodies may fill
 * its written lattice before PlaceRigidBodies builds the captures from it.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using BaseLibrary.Math;
using Pelrenia.Crystallography;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.Atoms;
using Pelrenia.Objects.Crystallography;
using Pelrenia.Objects.ObjectsBase;
using Pelrenia.Results;

namespace Pelrenia.Objects.Crystallography
{
    public partial class Cell : ObjectBase
    {
        #region Symmetry operations

        /// <summary>
        /// Writes the cell's symmetry operations into the result record: the complete list, or nothing
        /// at all when none is known.
        /// </summary>
        internal void FillSymmetryOperations(ResultsCell resultsCell)
        {
            // Clearing both fields first means each early return below leaves an empty list and no
            // warning, not values from an earlier call.
            resultsCell.SymmetryOperations.Clear();
            resultsCell.SymmetryOperationsWarning = null;

            // A space group number of zero or a missing reconciliation leaves the list empty; the
            // pattern also binds r for the rest of the method.
            if (SpaceGroup.ITCNumber == 0 || SymmetryReconciliation is not { } r)
                return;

            // The loop treats the first Ordered.Count − HallOnly.Count operations as shared with
            // the tables and marks the rest: with 8 ordered and 2 Hall-only, entries 0–5 stay
            // plain and entries 6 and 7 get HallOnlyMark.
            int tableOnlyCount = r.Ordered.Count - r.HallOnly.Count;

            for (int i = 0; i < r.Ordered.Count; i++)
            {
                // Adds a space after each comma, so "x,y,z" becomes "x, y, z".
                string operation = r.Ordered[i].ToXyzString().Replace(",", ", ");
                resultsCell.SymmetryOperations.Add(i < tableOnlyCount ? operation : operation + HallOnlyMark);
            }

            // When the two sets agree, no warning is needed and SymmetryOperationsWarning stays
            // null.
            if (r.IsConsistent)
                return;

            // The two sets differ: say which is which in the diagnostics.
            string warning =
                $"Symmetry operations of {SpaceGroup.HermannMauguin} (setting {SpaceGroup.Index}, Hall \"{SpaceGroup.Hall}\"): " +
                $"the {r.Ordered.Count} operations generated from the Hall symbol " +
                $"do not match the {tableOnlyCount + r.TableOnly.Count} of the International Tables list. " +
                $"Only from the Hall symbol (listed at the end, marked \"{HallOnlyMark.Trim()}\"): {FormatOperations(r.HallOnly)}. " +
                $"Only in the International Tables list: {FormatOperations(r.TableOnly)}.";
            resultsCell.SymmetryOperationsWarning = warning;
            // The message goes one level deeper than the cell's own terminal level; TerminalWrite
            // takes both arguments by ref, hence the locals.
            int level = TerminalLevel + 1;
            pools.TerminalWrite(ref level, ref warning);
        }

        /// <summary>
        /// Standard uncertainty of each bond distance and valence angle: by the delta method,
        /// propagating the covariance of the refinable parameters through the first derivatives
        /// of each geometry, each taken as a central difference over one parameter.
        /// </summary>
        private void FillBondEsd(ResultsCell resultsCell, List<BondSite> sites, List<AtomBase> siteAtoms,
            CarrierToCalcule carrierCalc)
        {
            // These lists already hold the measured geometries; only their esd fields are written
            // here, in place.
            List<ResultsBondDistance> distances = resultsCell.BondDistances;
            List<ResultsBondAngle> angles = resultsCell.BondAngles;

            // One derivative row per geometry: indices below distances.Count are distances, the
            // rest are angles, an order kept by EvaluateBondGeometry and by the write-back loop.
            int total = distances.Count + angles.Count;
            // Without a lattice there is no metric tensor or cell parameter to differentiate
            // through.
            if (total == 0 || Lattice == null)
                return;

            // The placement operator and the cell offset of every site position, found once
            // at the present placement.
            (iMatrix[][] ops, double[][][] offsets, bool[][] found) = FindPositionOperators(sites, siteAtoms);

            // Every value the two geometries depend on: the position roots of the participating
            // atoms and the cell parameters.
            List<Node> params_ = new(3 * sites.Count + Lattice.Parameters.Count);
            // Position roots of each site atom come first, then the cell parameters, so a
            // perturbed leaf reaches both positions and metric.
            foreach (AtomBase atom in siteAtoms)
                params_.AddRange(PositionRoots(atom));

            params_.AddRange(Lattice.Parameters);

            // The leaf values that carry an uncertainty.
            List<Node> leaves = NodeMethods.LeafNodesWithEsd(params_);

            // Central differences over each uncertainty-bearing parameter.
            double[][] derivs = new double[total][];
            // derivs[t][l] is the derivative of geometry t with respect to leaf l; columns follow
            // the leaves order that LeafCovariance also uses.
            for (int i = 0; i < total; i++)
                derivs[i] = new double[leaves.Count];

            // The flag is saved and set for the whole probe and restored in the finally block, so
            // a cancel return or an exception still puts it back.
            bool saved = NodeMethods.InEsdProbe;
            NodeMethods.InEsdProbe = true;
            try
            {
                for (int l = 0; l < leaves.Count; l++)
                {
                    // On cancel the method returns before any esd is written, leaving the results
                    // fields unchanged.
                    if (pools.IsCancel) return;

                    Node leaf = leaves[l];
                    // The call with false shifts the leaf and DeltaDeriv reads the shifted value,
                    // kept as plus; the call with true gives minus.
                    leaf.BeforeCalculeDerivative(carrierCalc, null, null, false);
                    double plus = leaf.DeltaDeriv;
                    // Every root is re-evaluated so derived positions and lattice parameters
                    // follow the shifted leaf before geometry is measured.
                    PreCalculeRoots(params_);
                    double[] wPlus = EvaluateBondGeometry(distances, angles, siteAtoms, ops, offsets, carrierCalc);

                    leaf.BeforeCalculeDerivative(carrierCalc, null, null, true);
                    double minus = leaf.DeltaDeriv;
                    PreCalculeRoots(params_);
                    double[] wMinus = EvaluateBondGeometry(distances, angles, siteAtoms, ops, offsets, carrierCalc);

                    // After both probes the leaf is restored and the roots recomputed, so the next
                    // leaf starts from the unperturbed state.
                    leaf.AfterCalculeDerivative(carrierCalc, null, null);
                    PreCalculeRoots(params_);

                    // Central difference: with plus 0.5012, minus 0.4988 and a distance of 2.0004
                    // against 1.9996, the derivative is 0.0008 / 0.0024 ≈ 0.333. A zero step
                    // yields NaN instead of dividing by zero.
                    double hDelta = plus - minus;
                    for (int t = 0; t < total; t++)
                        derivs[t][l] = hDelta != 0 ? (wPlus[t] - wMinus[t]) / hDelta : double.NaN;
                }
            }
            finally
            {
                NodeMethods.InEsdProbe = saved;
                Lattice.CalculeLatticeParameters();     // the parameters' own nodes were last left at an extreme value
            }

            // Rows and columns follow the leaves order, matching the derivative columns.
            double[][] covariance = LeafCovariance(leaves, out bool anyInCovariance, out bool fullFinalPoint);
            // One source label, depending on whether any leaf was found in the parameter
            // covariance and on FullFinalPoint, is shared by every propagated esd.
            string source = BondGeometryEsd.CovarianceSource(anyInCovariance, fullFinalPoint);

            for (int t = 0; t < total; t++)
            {
                // A geometry counts as located only when the central site's first position and
                // each neighbour's chosen position had an operator found.
                bool located;
                if (t < distances.Count)
                {
                    ResultsBondDistance distance = distances[t];
                    located = found[distance.CentralSiteIndex][0]
                        && found[distance.NeighborSiteIndex][distance.NeighborPositionIndex];
                }
                else
                {
                    ResultsBondAngle angle = angles[t - distances.Count];
                    located = found[angle.CentralSiteIndex][0]
                        && found[angle.Neighbor1SiteIndex][angle.Neighbor1PositionIndex]
                        && found[angle.Neighbor2SiteIndex][angle.Neighbor2PositionIndex];
                }

                double esd;
                string esdSource;
                // Cases are tried in order: no operator, then all-zero derivatives (no refined
                // value moves the geometry), then propagation. A NaN derivative is not zero, so it
                // reaches propagation.
                if (!located)
                {
                    esd = double.NaN;
                    esdSource = "symmetry operator not found";
                }
                else if (derivs[t].All(v => v == 0))
                {
                    esd = double.NaN;
                    esdSource = "not refined";
                }
                else
                {
                    double variance = BondGeometryEsd.PropagatedVariance(derivs[t], covariance);
                    // A negative propagated variance is reported as NaN rather than taking a
                    // square root of it.
                    esd = variance >= 0 ? double.Sqrt(variance) : double.NaN;
                    esdSource = source;
                }

                // The same index split as in derivs sends the value back to the distance or the
                // angle it was computed for.
                if (t < distances.Count)
                {
                    distances[t].DistanceEsd = esd;
                    distances[t].EsdSource = esdSource;
                }
                else
                {
                    angles[t - distances.Count].AngleEsd = esd;
                    angles[t - distances.Count].EsdSource = esdSource;
                }
            }
        }

        /// <summary>
        /// For each site, the symmetry operation and the cell offset that place the one position the bonds
        /// were measured from: one operation and one offset for each of its position roots.
        /// </summary>
        private (iMatrix[][] ops, double[][][] offsets, bool[][] found) FindPositionOperators(
            List<BondSite> sites, List<AtomBase> siteAtoms)
        {
            // All three arrays are jagged by site, with one slot per recorded position of that
            // site.
            int n = sites.Count;
            iMatrix[][] ops = new iMatrix[n][];
            double[][][] offsets = new double[n][][];
            bool[][] found = new bool[n][];
            for (int i = 0; i < n; i++)
            {
                // The search starts from the atom's current fractional coordinates.
                var pos = new double[] { siteAtoms[i].X, siteAtoms[i].Y, siteAtoms[i].Z };
                int count = sites[i].Positions.Length;
                ops[i] = new iMatrix[count];
                offsets[i] = new double[count][];
                found[i] = new bool[count];
                for (int k = 0; k < count; k++)
                {
                    // Each recorded position is matched against the generator list; when the index
                    // is −1 the stored operator is null, which FillPositionRotations treats as the
                    // position itself when found.
                    found[i][k] = BondGeometryEsd.TryFindOperator(AllAtomPositionGenerator, pos, sites[i].Positions[k],
                        out int index, out var offset);
                    ops[i][k] = index >= 0 ? AllAtomPositionGenerator[index] : null;
                    // The offset is stored whether or not a match was found; found alone tells
                    // whether it may be used.
                    offsets[i][k] = offset;
                }
            }
            return (ops, offsets, found);
        }

        /// <summary>
        /// The rotation of each site position about its atom, out of the symmetry operation that places it:
        /// the rotation part alone, with no cell offset. A position for which no operation is found is left
        /// without one.
        /// </summary>
        private void FillPositionRotations(ResultsAtom resultAtom, AtomBase atom)
        {
            // Reset first, so a return for missing positions leaves an empty array rather than
            // rotations from an earlier call.
            resultAtom.PositionRotations = Array.Empty<double[]>();
            double[][] positions = resultAtom.AllPositions;
            if (positions == null || positions.Length == 0) return;

            var pos = new double[] { atom.X, atom.Y, atom.Z };
            var rotations = new double[positions.Length][];
            // A position with no matching operator keeps a null entry in rotations.
            for (int k = 0; k < positions.Length; k++)
            {
                if (BondGeometryEsd.TryFindOperator(AllAtomPositionGenerator, pos, positions[k], out int index, out _))
                {
                    // Index −1 means the position is the atom itself, so the rotation is the
                    // identity, stored row-major.
                    if (index < 0) // the central position itself
                        rotations[k] = new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
                    else
                    {
                        // Only the 3×3 part of the operation is copied, row by row, into a
                        // nine-element array; the offset is discarded.
                        iMatrix rotation = AllAtomPositionGenerator[index];
                        rotations[k] = new double[]
                        {
                            rotation[0,0], rotation[0,1], rotation[0,2],
                            rotation[1,0], rotation[1,1], rotation[1,2],
                            rotation[2,0], rotation[2,1], rotation[2,2]
                        };
                    }
                }
            }
            resultAtom.PositionRotations = rotations;
        }

        /// <summary>
        /// The covariance of the leaf values: taken from the parameter covariance matrix where both values
        /// are refined variables in it, and otherwise each value's own variance on the diagonal.
        /// </summary>
        private double[][] LeafCovariance(List<Node> leaves, out bool anyInCovariance, out bool fullFinalPoint)
        {
            // Without a stored covariance every leaf falls back to its own ESD squared on the
            // diagonal.
            ParameterCovariance covariance = pools.ParameterCovarianceRead();
            fullFinalPoint = covariance?.FullFinalPoint ?? false;
            IReadOnlyDictionary<int, Variable> variables = covariance != null ? pools.VariablesRead() : null;

            int[] index = new int[leaves.Count];       // position of each value in the matrix, or -1
            anyInCovariance = false;
            // Each leaf is searched linearly among the active keys and must be the same Variable
            // object as the pool entry, not just equal in value.
            for (int l = 0; l < leaves.Count; l++)
            {
                index[l] = -1;
                // Only Variable leaves can be matched; other leaf kinds always get index −1.
                if (covariance != null && variables != null && leaves[l] is Variable variable)
                    for (int k = 0; k < covariance.Keys.Count; k++)
                        if (covariance.Active[k] && variables.TryGetValue(covariance.Keys[k], out Variable candidate) && ReferenceEquals(candidate, variable))
                        {
                            index[l] = k;
                            anyInCovariance = true;
                            break;
                        }
            }

            // Pairs with a leaf outside the matrix stay 0 off the diagonal: for leaves A at 3, B
            // at 5 and C at −1, result[A][B] = Covariance[3][5], result[C][C] = C.ESD², and
            // result[A][C] = 0.
            double[][] result = new double[leaves.Count][];
            for (int l = 0; l < leaves.Count; l++)
            {
                result[l] = new double[leaves.Count];
                for (int k = 0; k < leaves.Count; k++)
                    if (index[l] >= 0 && index[k] >= 0)
                        result[l][k] = covariance.Covariance[index[l]][index[k]];
                    else if (l == k)
                        result[l][k] = leaves[l].ESD * leaves[l].ESD;
            }
            return result;
        }

        /// <summary>
        /// Null roots are skipped, so a missing position root does not stop the refresh.
        /// </summary>
        private static void PreCalculeRoots(List<Node> roots)
        {
            foreach (Node root in roots)
                root?.PreCalculeNode();
        }

        /// <summary>
        /// Every bond distance and valence angle of the cell as currently evaluated, in the order of the
        /// results: the distances, then the angles.
        /// </summary>
        private double[] EvaluateBondGeometry(
            List<ResultsBondDistance> distances, List<ResultsBondAngle> angles,
            List<AtomBase> siteAtoms, iMatrix[][] ops, double[][][] offsets,
            CarrierToCalcule carrierCalc)
        {
            // The lattice is recomputed first so G and the parameters reflect any cell-parameter
            // perturbation.
            Lattice.CalculeLatticeParameters();

            // Positions are evaluated under the current carrier, so they follow the leaf being
            // probed.
            double[][] effective = EffectivePositions(siteAtoms, carrierCalc);
            iMatrix g = Lattice.G;
            double[] result = new double[distances.Count + angles.Count];
            // The central atom is placed with a zero lattice shift; only neighbours carry their
            // recorded shifts.
            int[] unitCell = new int[3];

            for (int i = 0; i < distances.Count; i++)
            {
                ResultsBondDistance distance = distances[i];
                // The central atom always uses its first position, the one the bonds were measured
                // from.
                double[] p1 = BondGeometryEsd.Position(ops[distance.CentralSiteIndex][0],
                    effective[distance.CentralSiteIndex], offsets[distance.CentralSiteIndex][0], unitCell);
                double[] p2 = BondGeometryEsd.Position(
                    ops[distance.NeighborSiteIndex][distance.NeighborPositionIndex],
                    effective[distance.NeighborSiteIndex],
                    offsets[distance.NeighborSiteIndex][distance.NeighborPositionIndex], distance.LatticeShift);
                // The distance is taken through the metric tensor G, so both positions stay
                // fractional.
                result[i] = BondGeometryEsd.Distance(p1, p2, g);
            }
            for (int i = 0; i < angles.Count; i++)
            {
                ResultsBondAngle angle = angles[i];
                double[] p1 = BondGeometryEsd.Position(ops[angle.CentralSiteIndex][0],
                    effective[angle.CentralSiteIndex], offsets[angle.CentralSiteIndex][0], unitCell);
                double[] p2 = BondGeometryEsd.Position(
                    ops[angle.Neighbor1SiteIndex][angle.Neighbor1PositionIndex],
                    effective[angle.Neighbor1SiteIndex],
                    offsets[angle.Neighbor1SiteIndex][angle.Neighbor1PositionIndex], angle.Neighbor1Shift);
                double[] p3 = BondGeometryEsd.Position(
                    ops[angle.Neighbor2SiteIndex][angle.Neighbor2PositionIndex],
                    effective[angle.Neighbor2SiteIndex],
                    offsets[angle.Neighbor2SiteIndex][angle.Neighbor2PositionIndex], angle.Neighbor2Shift);
                // Angles are stored after every distance, matching the derivative rows.
                result[distances.Count + i] = BondGeometryEsd.Angle(p1, p2, p3, g);
            }
            return result;
        }
        #endregion

        /// <summary>
        /// Density calculation
        /// </summary>
        public double CalculeDensity()
        {
            double Density;

            if (Lattice != null)
            {
                // Without a lattice the density is reported as 0.
                Density = CalculeDensity(null, Lattice.Volume);
            }
            else { Density = 0; }

            return Density;
        }
        /// <summary>
        /// Mass attenuation calculation
        /// </summary>
        public double CalculeMassAttenuation()
        {
            double sum = 0;
            double total = 0;

            // An empty or missing atom list returns 0 before the division.
            if (Atoms == null || Atoms.Count == 0) return 0;

            for (int i = 0; i < Atoms.Count; i++)
            {
                if (Atoms[i] != null)
                {
                    // Null atoms are skipped in both sums, so the result is the weight-averaged
                    // absorption of the atoms present.
                    total += Atoms[i].TotalWeigth();
                    sum += Atoms[i]!.WeightedAbsorption();
                }
            }
            return sum / total;
        }
        /// <summary>
        /// Density uncertainty calculation
        /// </summary>
        public double CalculeDensityEsd(CarrierToCalcule carrierCalc)
        {
            double Density;
            if (Lattice != null)
            {
                // All node uncertainties are computed before the volume esd is read from the
                // lattice.
                CalculeAllESDNode(carrierCalc, null, null);
                Density = CalculeDensityEsd(carrierCalc, Lattice.Volume, Lattice.CalculeVolumeEsd(carrierCalc));
            }
            else { Density = 0; }
            return Density;
        }
        /// <summary>
        /// Density uncertainty from the atomic weights alone
        /// </summary>
        public double CalculeDensityAtomicWeightEsd()
        {
            if (Lattice != null)
            {
                // A zero volume esd keeps only the atomic-weight term of the propagation.
                return CalculeDensityEsd(null, Lattice.Volume, 0);
            }
            else return 0;
        }
        /// <summary>
        /// Return Lattice.Volume
        /// </summary>
        public double GetVolume()
        {
             
            // Without a lattice the volume is reported as 0.
            if(Lattice != null) 
            { return Lattice.Volume; }
            else return 0;
        }

        /// <summary>
        /// Density calculation
        /// </summary>
        private double CalculeDensity(CarrierToCalcule carrierCalc, double Volume)
        {
            double Density;

            // No atoms gives a density of 0.
            if (_atoms == null || _atoms.Count == 0)
                return 0;

            Density = 0;
            for (int i = 0; i < _atoms.Count; i++)
            {
                Density += _atoms[i].TotalWeigth(); 
            }
            // The summed weights are scaled by 10 / (NAvog23 · Volume).
            Density *= 10 / (Pelrenia.Math.Constants.NAvog23 * Volume);

            return Density;
        }

        private double CalculeDensityEsd(CarrierToCalcule carrierCalc, double Volume, double VolumeEsd)
        {
            double sumAtomicWeight, sumAtomicWeightesd, result;

            if (_atoms == null || _atoms.Count == 0)
                return 0;

            sumAtomicWeightesd = 0;
            sumAtomicWeight = 0;

            for (int i = 0; i < _atoms.Count; i++)
            {
                // The per-atom weight uncertainties are summed linearly before being squared, not
                // added in quadrature.
                sumAtomicWeightesd += _atoms[i].TotalWeigthEsd();
            }
            // First term: (σW / V)².
            result = MathMethods.IntPow(sumAtomicWeightesd / Volume, 2);

            sumAtomicWeight = 0;
            for (int i = 0; i < _atoms.Count; i++)
            {
                sumAtomicWeight += _atoms[i].TotalWeigth();
            }
            // Second term: (σV · W / V²)². With W = 100, σW = 0.1, V = 50, σV = 0.5 the terms are
            // 4e-6 and 4e-4, so the root is about 0.0201 before scaling.
            result += MathMethods.IntPow(VolumeEsd * sumAtomicWeight / MathMethods.IntPow(Volume, 2), 2);
            // The combined root gets the same 10 / NAvog23 factor as the density.
            result = double.Sqrt(result);
            result *= 10 / Pelrenia.Math.Constants.NAvog23;

            return result;
        }

        /// <summary>
        /// Uncertainty of F2
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public double CalculeF2Esd(CarrierToCalcule carrierCalc, int[] hkl, double d, double dEsd, double f2)
            => CalculeF2Esd(carrierCalc, hkl, d, dEsd, f2, null);

        public double CalculeF2Esd(CarrierToCalcule carrierCalc, int[] hkl, double d, double dEsd, double f2, List<double[]> shareTerms)
        {
            // The count before the call marks where the terms added by calculeF2Esd begin; only
            // those are rescaled below.
            int reciprocalLength = shareTerms?.Count ?? 0;
            double result = CellMethods.calculeF2Esd(carrierCalc, hkl, d, dEsd, _atoms, f2,
                Lattice.AS, Lattice.BS, Lattice.CS, SpaceGroup.isCentroSymmetric, isASF, shareTerms);
            // With no systematic U node, or an F² of NaN or zero, the esd is returned unscaled.
            if (uSystematicNode is null || double.IsNaN(f2) || f2 == 0)
                return result;

            // The same factor scales the esd and the last element of each term this call added.
            double sigma = CellMethods.USystematicF2Factor(d, uSystematic);
            result *= sigma;
            if (shareTerms != null)
                for (int i = reciprocalLength; i < shareTerms.Count; i++)
                {
                    double[] u = shareTerms[i];
                    u[^1] *= sigma;
                }

            // The uncertainty of the systematic U adds in quadrature as one further term:
            // ∂(F²)/∂u = -16 π² (sinθ/λ)² F², times the parameter's own uncertainty.
            double u_Esd = uSystematicNode.ESD;
            if (double.IsFinite(u_Esd) && u_Esd > 0)
            {
                // By Bragg's law, 1 / (2d) is sinθ/λ. For d = 2 it is 0.25, so −16 (π·0.25)² ≈
                // −9.87; with F² = 100 and an esd of 0.01 the extra term is −9.87, added in
                // quadrature.
                double sin = 1 / (d * 2);
                double variance = -16 * MathMethods.IntPow(System.Math.PI * sin, 2) * f2 * u_Esd;
                result = System.Math.Sqrt(result * result + variance * variance);
                if (shareTerms != null)
                {
                    // The extra term is sized one past the result lines, with only its last entry
                    // set, so it lines up with the terms from calculeF2Esd.
                    double[] u = new double[CellMethods.CountResultLines(_atoms) + 1];
                    u[^1] = variance;
                    shareTerms.Add(u);
                }
            }
            return result;
        }

        public double CalculeSiteContributions(int[] hkl, double d, ResultsSiteContribution[] contributions, out double cancellationIndex)
        {
            // A uSystematic of zero, or a NaN cancellation index, returns the contributions
            // unscaled.
            double result = CellMethods.CalculeStructureFactorSiteContributions(hkl, d, _atoms,
                Lattice.AS, Lattice.BS, Lattice.CS, SpaceGroup.isCentroSymmetric, isASF, contributions, out cancellationIndex);
            if (uSystematic == 0 || double.IsNaN(cancellationIndex))
                return result;

            double sigma = CellMethods.USystematicF2Factor(d, uSystematic);
            // F² and each site's C scale by the factor, while the amplitude FSite scales by its
            // square root.
            double amplitude = System.Math.Sqrt(sigma);
            // Only the first CountResultLines entries are rescaled.
            for (int i = 0, count = CellMethods.CountResultLines(_atoms); i < count; i++)
            {
                contributions[i].C *= sigma;
                contributions[i].FSite *= amplitude;
            }
            return result * sigma;
        }
        #region Manage nodes

        protected override void VerifyProcess()
        {
            // The lattice is checked first, then the atom labels.
            Lattice.VerifyProcess();
            WarnRepeatedAtomLabels();
        }

        /// <summary>
        /// Warns about labels repeated within this cell: a repeated label cannot be referenced by name.
        /// Each repeated label is reported once.
        /// </summary>
        private void WarnRepeatedAtomLabels()
        {
            if (pools.IsCancel || _atoms == null) return;

            // Empty labels are skipped, and ordinal comparison means labels differing only in case
            // count as distinct; grouping reports each repeated label once with all its lines.
            foreach (IGrouping<string, AtomBase> repeated in _atoms
                .Where(a => !string.IsNullOrEmpty(a.Label))
                .GroupBy(a => a.Label, StringComparer.Ordinal)
                .Where(g => g.Count() > 1))
            {
                // A fresh level of 1 for each message, since TerminalWrite takes it by ref.
                int r = 1;
                string message = $"WARNING: the atom label \"{repeated.Key}\" is repeated in this Cell " +
                    $"(lines {string.Join(", ", repeated.Select(a => a.Line))}); a repeated label " +
                    $"cannot be referenced by name";
                pools.TerminalWrite(ref r, ref message);
            }
        }

        /// <summary>
        /// Asks the lattice for its precomputation.
        /// </summary>
        protected override void VerifyPreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef,
            CarrierAlias carrierAlias)
        {
            Lattice.VerifyPreCalcule(carrierCalc, carrierRef, carrierAlias);
        }

        #endregion //Manage nodes
        #region Save object like MS

        public string ToPelrenia()
        {
            // Returns null on cancel or when there is no lattice.
            if (pools.IsCancel) return null;

            string result = string.Empty;
            string temp = string.Empty;
            if (Lattice == null) return null;

            for (int i = 0; i < Lattice.Parameters.Count; i++)
            {
                // Each lattice parameter is evaluated and written in G7 invariant format, followed
                // by a space.
                temp += pools.EvaluateNode(Lattice.Parameters[i], null, null, null).ToString("G7", CultureInfo.InvariantCulture) + " ";
            }
            // The header line carries the Hermann–Mauguin symbol in quotes, then the parameter
            // values.
            result += string.Format(CultureInfo.InvariantCulture, "Cell \"{0}\" {1}", SpaceGroup.HermannMauguin, temp) + "\r\n";
             
            // A Z line is written only when Z is nonzero.
            if (Z != 0)
            {
                result += new string(' ', 4) + "Z " + Z.ToString(CultureInfo.InvariantCulture) + "\r\n";
            }

            for (int i = 0; i < _atoms.Count; i++)
            {
                // A blank label is left out; a present label is quoted with a trailing space so
                // the format has no double space.
                if (string.IsNullOrWhiteSpace(Atoms[i].Label))
                {
                    temp = "";
                }
                else
                {
                    temp = string.Format(CultureInfo.InvariantCulture, "\"{0}\" ", Atoms[i].Label);
                }

                // A site writes "Site", any other atom its scattering-factor name, then the
                // coordinates as close fractions, the occupation and Uiso.
                result += new string(' ', 4) + String.Format(CultureInfo.InvariantCulture, "{0} {1}{2} {3} {4} {5} {6}",
                    Atoms[i].IsSite ? "Site" : Atoms[i].ScateringFactor.Item1,
                    temp,
                    AtomMethods.DoubleCloseToStringFraction(Atoms[i].X, false),
                    AtomMethods.DoubleCloseToStringFraction(Atoms[i].Y, false),
                    AtomMethods.DoubleCloseToStringFraction(Atoms[i].Z, false),
                    Atoms[i].Occupation.ToString("G4", CultureInfo.InvariantCulture),
                    Atoms[i].Uiso.ToString("G4", CultureInfo.InvariantCulture)
                    ) + "\r\n";

                // Each element of the atom goes on its own line, indented eight spaces.
                foreach(SiteElement se in Atoms[i].Elements)
                {
                    result += new string(' ', 8) + String.Format(CultureInfo.InvariantCulture, "{0} {1}",
                    se.IonType,
                    se.Fraction.ToString("G4", CultureInfo.InvariantCulture)
                    ) + "\r\n";
                }
            }

            return result;
        }

        #endregion

        /// <summary>
        /// The rigid body references of this cell, shared across definitions and evaluations after it.
        /// </summary>
        public void ShareRigidBodyReferences(RigidBodyReferenceSet set) => rigidReferences = set;

        /// <summary>
        /// Captures the lattice as it has been WRITTEN in the record, the first time atoms are refined
        /// with rigid bodies in it. Skipped when there is no rigid body, the references are already
        /// checked or captured, or the lattice is missing or not yet computable.
        /// </summary>
        public void CaptureWrittenLatticeForRigidBodies()
        {
            // Captures only once, only with rigid bodies present and only before the members are
            // checked.
            if (_rigidBodies is not { Count: > 0 } || rigidReferences.MembersChecked || rigidReferences.WrittenLattice != null || Lattice == null)
                return;

            // Any non-finite or nonpositive cell parameter abandons the capture without storing
            // anything, so a later call can try again.
            double[] cell = new double[6];
            Lattice.EvaluateCellParameters(cell);
            for (int i = 0; i < cell.Length; i++)
                if (!double.IsFinite(cell[i]) || cell[i] <= 0)
                    return;

            // The written basis, the six parameters and the parameter snapshot are stored
            // together.
            rigidReferences.WrittenLattice = Results.Microstructure.MicrostructureCrystalFrame.CartesianBasis(cell, SpaceGroup.Lattice.ToString());
            rigidReferences.WrittenCell = cell;
            rigidReferences.CapturedParameters = LatticeParameterValues();
        }

        /// <summary>
        /// Every lattice parameter as currently evaluated, snapshotted when a capture is taken.
        /// </summary>
        private double[] LatticeParameterValues()
        {
            // One value per lattice parameter, in the lattice's own order.
            double[] result = new double[Lattice.Parameters.Count];
            for (int i = 0; i < result.Length; i++)
                result[i] = pools.EvaluateNode(Lattice.Parameters[i], null, null, null);
            return result;
        }

        /// <summary>
        /// This cell no longer places any rigid body: the next write will capture again.
        /// </summary>
        private void ResetRigidBodyReferences() => rigidReferences = new();

        /// <summary>
        /// Places each member atom over its RIGID body, before the cell's atoms are read.
        /// </summary>
        private bool PlaceRigidBodies(CarrierToCalcule carrierCalc)
        {
            // With no rigid bodies, earlier placements are undone and the method reports success.
            List<AtomBase> atoms = _atoms;
            if (_rigidBodies is not { Count: > 0 })
            {
                if (rigidPlacementsSet)
                {
                    // No rigid body left: undo the placements.
                    for (int i = 0; i < atoms?.Count; i++)
                        atoms[i].SetRigidPlacement(null);
                    rigidPlacementsSet = false;
                }
                // Members count as checked only when there is an atom list to check.
                if (!rigidReferences.MembersChecked && atoms != null)
                    rigidReferences.MembersChecked = true;

                return true;
            }
            // With bodies but no atoms there is nothing to place.
            if (atoms == null) return true;

            // The Cartesian basis of the current lattice.
            double[,] referenceBasis = Results.Microstructure.MicrostructureCrystalFrame.CartesianBasis(Lattice.GetLatticeParameters(), SpaceGroup.Lattice.ToString());

            // Captures are built once; later calls reuse them and only recompute placements.
            if (!rigidReferences.MembersChecked)
            {
                var members = CheckRigidMembers(atoms);
                // A null member map fails the placement and leaves MembersChecked false.
                if (members == null) return false;

                // A REFERENCE Cell gives its body the lattice the members are captured against: each
                // body without one shares the WRITTEN capture above.
                double[,] written = rigidReferences.WrittenLattice ?? referenceBasis;
                // Without a written capture, the current lattice stands in for both basis and
                // cell.
                double[] writtenCell = rigidReferences.WrittenCell ?? Lattice.GetLatticeParameters();
                // The parameter snapshot is taken only if CaptureWrittenLatticeForRigidBodies has
                // not already taken one.
                rigidReferences.CapturedParameters ??= LatticeParameterValues();

                foreach (RigidBody rigidBody in _rigidBodies)
                {
                    double[,] basis = written;
                    double[] cell = writtenCell;
                    // A body with its own reference cell is captured against that cell instead of
                    // the written one.
                    if (rigidBody.ReferenceCell is { } referenceCell)
                    {
                        double[] reference = referenceCell.Evaluate(carrierCalc);
                        if (reference == null) return false;          // not computable: the placement fails
                        basis = Results.Microstructure.MicrostructureCrystalFrame.CartesianBasis(reference, SpaceGroup.Lattice.ToString());
                        cell = reference;
                    }

                    RigidBodyReference capture = CaptureRigidBody(rigidBody, members[rigidBody], atoms,
                        referenceBasis, basis, cell, rigidBody.ReferenceCell is not null);
                    // A failed capture returns false before MembersChecked is set, so the next
                    // call runs the capture again.
                    if (capture is null) return false;
                    rigidReferences.Add(rigidBody.Name, capture);
                }
                rigidReferences.MembersChecked = true;
            }

            // One placement per atom is computed on every call, against the current lattice basis,
            // and applied to each atom.
            var rotations = ComputeRigidPlacements(atoms.Count, referenceBasis, carrierCalc);
            for (int i = 0; i < atoms.Count; i++)
                atoms[i].SetRigidPlacement(rotations[i]);
            rigidPlacementsSet = true;
            return true;
        }
    }
}
