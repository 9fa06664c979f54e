/*
 * Builds a thermal-analysis input record from the crystal structure. It collects the cell
 * parameters and each atom's label, fractional position, symmetry images, ADP with any systematic
 * U added, and mass. It also adds the bond-valence sites with their frozen contact shells and a
 * decomposition of the declared ADP markers. A separate flat vector holds three coordinates per
 * atom, then six or one ADP values per atom, then six cell values. EvaluateThermalVector fills it,
 * AddUSystematic shifts its ADP blocks and UIndexOf locates those blocks. FillThermalCovariance
 * perturbs every leaf parameter that has an esd, re-evaluates that vector on both sides, and
 * propagates the leaf covariance through the resulting Jacobian.
 */
using Pelrenia.Crystallography;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.Atoms;
using Pelrenia.Results;
using Pelrenia.Results.Microstructure;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrenia.Objects.Crystallography
{
    public partial class Cell: ObjectBase
    {
        /// <summary>
        /// Writes the structure-level thermal input: the cell, and for each atom its label,
        /// fractional position, isotropic or anisotropic ADP (plus the systematic U), mass and
        /// its positions under each rotation R (flat row-major 3x3) and translation t, with the
        /// fractional position R·x + t; then the valence sites with their frozen shells and
        /// the declared ADP decomposition.
        /// </summary>
        internal ResultsThermalInput GeometryThermalInput(double[][] x,
            (iMatrix R, double[] t)[][] positions, double[] cellParameters, IReadOnlyList<BondValenceSite> valenceSites, int[] atomOfLine, FrozenValenceShell frozen,
            Node uSystematicNow)
        {
            // A null atom list is treated as empty. x[i] and positions[i] must describe
            // siteAtoms[i], because all three are indexed by the same atom index below.
            List<AtomBase> siteAtoms = Atoms ?? new List<AtomBase>();
            // With no systematic node the shift is 0, so isotropic atoms keep their own Uiso.
            double systematic = uSystematicNow == null ? 0 : pools.EvaluateNode(uSystematicNow);
            byte latticeCode = JarvinenLatticeCode(cellParameters);
            // The systematic U expressed as six cif components in the cell's frame. If no frame
            // can be built, all six are NaN, and those reach anisotropic atoms only when a
            // systematic node exists.
            double[] uCif = AdpFrame.Create(cellParameters[0], cellParameters[1], cellParameters[2], cellParameters[3], cellParameters[4], cellParameters[5], latticeCode)
                ?.IsotropicUcif(systematic) ?? new double[] { double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN };
            ResultsThermalInput input = new ResultsThermalInput
            {
                LatticeCode = latticeCode
            };
            for (int iAtom = 0; iAtom < siteAtoms.Count; iAtom++)
            {
                AtomBase atom = siteAtoms[iAtom];
                List<ThermalPosition> atomPositions = new List<ThermalPosition>(positions[iAtom].Length);
                foreach ((iMatrix xyzMat, double[] xyzVec) in positions[iAtom])
                {
                    // The rotation is flattened row by row into nine values; a null matrix means
                    // the identity, with the vector alone as translation.
                    double[] r = xyzMat == null ? IdentityRotation
                        : new[] { xyzMat[0, 0], xyzMat[0, 1], xyzMat[0, 2], xyzMat[1, 0], xyzMat[1, 1], xyzMat[1, 2], xyzMat[2, 0], xyzMat[2, 1], xyzMat[2, 2] };
                    // The matrix's fourth column is added to the vector: a column of (0.5, 0, 0)
                    // plus a vector of (1, 0, 0) gives t = (1.5, 0, 0).
                    double[] t = xyzMat == null ? xyzVec.ToArray()
                        : new[] { xyzMat[0, 3] + xyzVec[0], xyzMat[1, 3] + xyzVec[1], xyzMat[2, 3] + xyzVec[2] };
                    // The image position R·x + t: the identity R with x = (0.1, 0.2, 0.3) and t =
                    // (0.5, 0, 0) gives (0.6, 0.2, 0.3).
                    double[] xi = new[]
                    {
                        r[0] * x[iAtom][0] + r[1] * x[iAtom][1] + r[2] * x[iAtom][2] + t[0],
                        r[3] * x[iAtom][0] + r[4] * x[iAtom][1] + r[5] * x[iAtom][2] + t[1],
                        r[6] * x[iAtom][0] + r[7] * x[iAtom][1] + r[8] * x[iAtom][2] + t[2]
                    };
                    atomPositions.Add(new ThermalPosition(r, t, true, xi));
                }

                // Exactly one of ucif and uiso is set for an atom: anisotropic when component
                // nodes exist, isotropic otherwise.
                double[] ucif = null;
                double uiso = double.NaN;
                IReadOnlyList<Node> adpNodes = atom.UanisComponentNodes;
                if (adpNodes != null)
                {
                    ucif = new double[6];
                    for (int i = 0; i < 6; i++)
                    {
                        // Components past the end of the node list become NaN; the systematic
                        // tensor is added only when a systematic node is present.
                        ucif[i] = (i < adpNodes.Count ? pools.EvaluateNode(adpNodes[i]) : double.NaN)
                            + (uSystematicNow == null ? 0 : uCif[i]);
                    }
                }
                else
                {
                    // An evaluated Uiso node takes precedence over the stored Uiso value; the
                    // systematic U is then added.
                    uiso = (atom.HasUiso ? pools.EvaluateNode(atom.nUiso) : atom.Uiso) + systematic;
                }

                // A blank label falls back to the first item of the scattering factor, and the
                // position is copied so later changes to x do not reach the record.
                input.Atoms.Add(new ThermalAtom
                {
                    Label = string.IsNullOrWhiteSpace(atom.Label) ? atom.ScateringFactor.Item1 : atom.Label,
                    X = x[iAtom].ToArray(),
                    Uiso = uiso,
                    Uanis = ucif,
                    AdpFreeComponents = AdpFreeComponents(atom),
                    Mass = AtomMass(atom),
                    Positions = atomPositions
                });
            }
            // The cell has to be copied before the decomposition runs, because
            // DeclaredDecomposition builds its frame from input.Cell.
            for (int i = 0; i < 6; i++)
            {
                input.Cell[i] = cellParameters[i];
            }
            // valenceSites, atomOfLine and frozen.Sites are read in parallel by i, and
            // atomOfLine[i] must be a valid index into siteAtoms.
            for (int i = 0; i < valenceSites.Count; i++)
            {
                BondValenceSite site = valenceSites[i];
                int atomLine = atomOfLine[i];
                // Shell stays null when the frozen shell for the site is null; each contact copies
                // its parameters, with a null symmetry code.
                input.Sites.Add(new ThermalValenceSite
                {
                    Atom = atomLine,
                    Label = site.Site.Label,
                    Element = site.Element,
                    Ion = site.Site.Type,
                    Nox = site.Nox,
                    Occupation = site.Occupation,
                    Mass = ElementMass(siteAtoms[atomLine], site.Site.AtomicNumber),
                    Shell = frozen.Sites[i]?.Select(c => new ThermalContact(c.NeighborSite, c.PositionIndex, c.A, c.B, c.C,
                        c.HasParameters, c.R0, c.BParameter, c.Pair, c.Label, null)).ToArray() // null = no symmetry code
                });
            }
            // Runs last because it reads input.Atoms labels by atom index and input.Cell. The null
            // carrier selects the standalone evaluation path.
            input.Decomposition = DeclaredDecomposition(input, siteAtoms, null, uSystematicNow, systematic);
            return input;
        }

        /// <summary>
        /// Decomposes every declared ADP marker at its atom's label into the static-random and
        /// the static-correlated tensor, as cartesian components. Returns null when there is
        /// no systematic U and nothing is declared.
        /// </summary>
        private AdpDecomposition DeclaredDecomposition(ResultsThermalInput input, List<AtomBase> siteAtoms,
            CarrierToCalcule carrierCalc)
        {
            // This overload uses the instance's own systematic node and value.
            return DeclaredDecomposition(input, siteAtoms, carrierCalc, uSystematicNode, uSystematic);
        }

        /// <param name="carrierCalc">
        /// The calculation layer the markers are evaluated in; <c>null</c> for the standalone path.
        /// </param>
        private AdpDecomposition DeclaredDecomposition(ResultsThermalInput input, List<AtomBase> siteAtoms,
            CarrierToCalcule carrierCalc, Node uSystematicNode, double uSystematic)
        {
            // Null is returned only when there is neither a systematic node nor any atom carrying
            // ADP markers.
            if (uSystematicNode == null && !siteAtoms.Any(a => a.HasAdpMarkers))
            {
                return null;
            }

            // Both maps are keyed by label, so a later atom with the same label overwrites an
            // earlier entry.
            Dictionary<string, double[]> staticRandom = new Dictionary<string, double[]>();
            Dictionary<string, double[]> staticCorrelated = new Dictionary<string, double[]>();
            // A missing lattice code is passed as 0.
            AdpFrame frame = AdpFrame.Create(input.Cell[0], input.Cell[1], input.Cell[2],
                input.Cell[3], input.Cell[4], input.Cell[5], input.LatticeCode.GetValueOrDefault());
            for (int i = 0; i < siteAtoms.Count; i++)
            {
                AtomBase atom = siteAtoms[i];
                if (!atom.HasAdpMarkers)
                {
                    continue;
                }
                // The label is taken from input.Atoms[i], so input.Atoms must follow the order of
                // siteAtoms.
                string label = input.Atoms[i].Label;
                // Every marked atom is visited twice, once for random and once for correlated
                // markers.
                foreach ((AdpMarkerKind kind, Dictionary<string, double[]> target) in new[]
                {
                    (AdpMarkerKind.Random, staticRandom), (AdpMarkerKind.Correlated, staticCorrelated)
                })
                {
                    // Anisotropic markers take precedence; an atom that has them never has its
                    // isotropic markers read.
                    if (atom.UanisMarkers != null)
                    {
                        // Without a frame, or with no marker of this kind, the atom gets no entry
                        // for this kind.
                        if (frame != null && atom.UanisMarkers.Any(m => m.Any(x => x.Kind == kind)))
                        {
                            double[] ucif = new double[6];
                            // Markers of the current kind are summed per component, for at most
                            // six components; components with no such marker stay 0.
                            for (int j = 0; j < atom.UanisMarkers.Length && j < 6; j++)
                            {
                                foreach (AdpMarkerNode node in atom.UanisMarkers[j])
                                {
                                    if (node.Kind == kind)
                                    {
                                        ucif[j] += pools.EvaluateNode(node, carrierCalc);
                                    }
                                }
                            }
                            // The cif tensor is converted to cartesian and stored in the order 11,
                            // 22, 33, 12, 13, 23.
                            double[,] cart = frame.UcifToCart(ucif);
                            target[label] = new[] { cart[0, 0], cart[1, 1], cart[2, 2], cart[0, 1], cart[0, 2], cart[1, 2] };
                        }
                    }
                    else if (atom.UisoMarkers.Any(x => x.Kind == kind))
                    {
                        // All isotropic markers of this kind are summed into one scalar.
                        double u = 0;
                        foreach (AdpMarkerNode node in atom.UisoMarkers)
                        {
                            if (node.Kind == kind)
                            {
                                u += pools.EvaluateNode(node, carrierCalc);
                            }
                        }
                        // The scalar sum is expanded into the six-component isotropic form.
                        target[label] = AdpDecomposition.Isotropic(u);
                    }
                }
            }
            // USystematic is 0 when no systematic node exists, whatever value was passed.
            return new AdpDecomposition
            {
                StaticRandom = staticRandom,
                StaticCorrelated = staticCorrelated,
                USystematic = uSystematicNode == null ? 0 : uSystematic
            };
        }

        internal byte JarvinenLatticeCode(double[] cellParameters)
        {
            // The lattice name of the current space group is passed as a string together with the
            // cell parameters.
            SpaceGroupInfo spaceGroup = SpaceGroup;
            return MicrostructureCrystalFrame.JarvinenCode(cellParameters, spaceGroup.Lattice.ToString());
        }

        /// <summary>
        /// Offset of atom s's ADP block in the thermal vector. With four atoms where atoms 0 and 1
        /// are anisotropic, s = 2 gives 12 + 6 + 6 = 24.
        /// </summary>
        private static int UIndexOf(List<AtomBase> siteAtoms, int s)
        {
            int u = 3 * siteAtoms.Count;
            for (int k = 0; k < s; k++)
            {
                u += siteAtoms[k].HasUanis ? 6 : 1;
            }
            return u;
        }

        private double[] EvaluateThermalVector(List<AtomBase> siteAtoms, CarrierToCalcule carrierCalc)
        {
            int atomCount = siteAtoms.Count;
            // Length is 3n coordinates + ADP slots + 6 cell values; two atoms, one anisotropic and
            // one isotropic, give 6 + 7 + 6 = 19.
            double[] values = new double[3 * atomCount + siteAtoms.Sum(a => a.HasUanis ? 6 : 1) + 6];
            int j = 0;
            // The lattice is refreshed first so that positions and cell values reflect any
            // perturbed node.
            Lattice.CalculeLatticeParameters();
            // One triple is expected per atom, in siteAtoms order, to match the vector's sizing.
            foreach (double[] xyz in EffectivePositions(siteAtoms, carrierCalc))
            {
                values[j++] = xyz[0];
                values[j++] = xyz[1];
                values[j++] = xyz[2];
            }
            // The start of the ADP region, kept for AddUSystematic.
            int uStart = j;
            foreach (AtomBase atom in siteAtoms)
            {
                IReadOnlyList<Node> adpNodes = atom.UanisComponentNodes;
                if (adpNodes != null)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        values[j++] = i < adpNodes.Count ? pools.EvaluateNode(adpNodes[i], carrierCalc) : double.NaN;
                    }
                }
                else
                {
                    values[j++] = atom.HasUiso ? pools.EvaluateNode(atom.nUiso, carrierCalc) : atom.Uiso;
                }
            }
            // The systematic U is added after all raw ADPs are written, so it shifts every ADP
            // block.
            if (uSystematicNode != null)
            {
                AddUSystematic(values, uStart, siteAtoms, pools.EvaluateNode(uSystematicNode, carrierCalc));
            }
            values[j++] = Lattice.A;
            values[j++] = Lattice.B;
            values[j++] = Lattice.C;
            values[j++] = Lattice.Alpha;
            values[j++] = Lattice.Beta;
            // The last slot takes no increment, because j already points at the final index.
            values[j] = Lattice.Gamma;
            return values;
        }

        /// <summary>
        /// Adds the systematic isotropic U to each atom's ADP block in the vector: isotropic
        /// atoms take the scalar, anisotropic atoms the isotropic tensor defined by the
        /// crystal frame.
        /// </summary>
        private void AddUSystematic(double[] vector, int uStart, List<AtomBase> siteAtoms, double uSystematic)
        {
            // Uses the same frame and NaN fallback as GeometryThermalInput, but built from the
            // current lattice.
            double[] uiso = AdpFrame.Create(Lattice.A, Lattice.B, Lattice.C,
                    Lattice.Alpha, Lattice.Beta, Lattice.Gamma,
                    JarvinenLatticeCode(Lattice.GetLatticeParameters()))
                ?.IsotropicUcif(uSystematic) ?? new double[] { double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN };
            // Steps six or one slot per atom by HasUanis, the same rule used to size the vector.
            int j = uStart;
            foreach (AtomBase atom in siteAtoms)
            {
                if (atom.HasUanis)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        vector[j++] += uiso[i];
                    }
                }
                else
                {
                    vector[j++] += uSystematic;
                }
            }
        }

        private void FillThermalCovariance(ResultsThermalInput input, List<AtomBase> siteAtoms, CarrierToCalcule carrierCalc)
        {
            // Leaf roots of the refined parameters: atom coordinates, ADPs, the cell
            // parameters and the systematic U.
            List<Node> roots = new List<Node>(4 * siteAtoms.Count + Lattice.Parameters.Count);
            // Each atom contributes its position roots and either its anisotropic component nodes
            // or its Uiso node.
            foreach (AtomBase atom in siteAtoms)
            {
                roots.AddRange(PositionRoots(atom));
                IReadOnlyList<Node> anis = atom.UanisComponentNodes;
                if (anis != null)
                {
                    roots.AddRange(anis);
                }
                else if (atom.HasUiso)
                {
                    roots.Add(atom.nUiso);
                }
            }
            roots.AddRange(Lattice.Parameters);
            if (uSystematicNode != null)
            {
                roots.Add(uSystematicNode);
            }
            // When no root reaches a leaf with an esd, only the source text is set and Covariance
            // is left untouched.
            List<Node> leaves = NodeMethods.LeafNodesWithEsd(roots);
            if (leaves.Count == 0)
            {
                input.EsdSource = "not refined";
                return;
            }
            // The Jacobian has one row per output value and one column per leaf.
            int output = input.VectorLength;
            double[][] jacobian = new double[output][];
            for (int k = 0; k < output; k++)
            {
                jacobian[k] = new double[leaves.Count];
            }
            // The probe flag is saved and restored in finally, so an early cancel return or an
            // exception leaves it as it was.
            bool wasProbe = NodeMethods.InEsdProbe;
            NodeMethods.InEsdProbe = true;
            try
            {
                for (int i = 0; i < leaves.Count; i++)
                {
                    // Cancelling returns without setting Covariance; the finally block still
                    // restores the flag and the lattice.
                    if (((INodeContext)pools).IsCancel)
                    {
                        return;
                    }
                    Node leaf = leaves[i];
                    // Central difference.
                    leaf.BeforeCalculeDerivative(carrierCalc, null, null, false);
                    double hMinus = leaf.DeltaDeriv;
                    // Roots are recomputed so that derived nodes see the shifted leaf before the
                    // vector is evaluated.
                    PreCalculeRoots(roots);
                    double[] vMinus = EvaluateThermalVector(siteAtoms, carrierCalc);
                    leaf.BeforeCalculeDerivative(carrierCalc, null, null, true);
                    double hPlus = leaf.DeltaDeriv;
                    PreCalculeRoots(roots);
                    double[] vPlus = EvaluateThermalVector(siteAtoms, carrierCalc);
                    // Restores the leaf; the roots are then recomputed to undo the shift.
                    leaf.AfterCalculeDerivative(carrierCalc, null, null);
                    PreCalculeRoots(roots);
                    // Slope = (vMinus − vPlus)/(hMinus − hPlus). With steps −0.001 and 0.001 and
                    // values 1.000 and 1.004, it is −0.004/−0.002 = 2. A zero step gives NaN for
                    // the whole column.
                    double h = hMinus - hPlus;
                    for (int k = 0; k < output; k++)
                    {
                        jacobian[k][i] = h == 0 ? double.NaN : (vMinus[k] - vPlus[k]) / h;
                    }
                }
            }
            finally
            {
                NodeMethods.InEsdProbe = wasProbe;
                // The lattice is recomputed after all perturbations have been undone.
                Lattice.CalculeLatticeParameters();
            }

            // Covariance of the leaves, with flags recording whether it came from the minimizer
            // and whether any correlation is present.
            double[][] leafCov = LeafCovariance(leaves, out bool fromMinimizer, out bool anyCorrelation);
            double[][] jc = new double[output][];
            for (int k = 0; k < output; k++)
            {
                jc[k] = new double[leaves.Count];
                // An output that no leaf moves keeps a zero row, and the multiplication is
                // skipped.
                if (jacobian[k].All(v => v == 0))
                {
                    continue;
                }
                for (int j = 0; j < leaves.Count; j++)
                {
                    double sum = 0;
                    for (int m = 0; m < leaves.Count; m++)
                    {
                        // Zero covariance entries are skipped, so a NaN slope times zero does not
                        // make the sum NaN.
                        if (leafCov[m][j] != 0)
                        {
                            sum += jacobian[k][m] * leafCov[m][j];
                        }
                    }
                    jc[k][j] = sum;
                }
            }
            // Completes J·C·Jᵀ: an output × output matrix of the propagated variances and
            // covariances.
            double[][] covariance = new double[output][];
            for (int a = 0; a < output; a++)
            {
                covariance[a] = new double[output];
                if (jc[a].All(v => v == 0))
                {
                    continue;
                }
                for (int b = 0; b < output; b++)
                {
                    double sum = 0;
                    for (int j = 0; j < leaves.Count; j++)
                    {
                        sum += jc[a][j] * jacobian[b][j];
                    }
                    covariance[a][b] = sum;
                }
            }
            input.Covariance = covariance;
            // The source text is chosen from the two flags returned by LeafCovariance.
            input.EsdSource = BondGeometryEsd.CovarianceSource(fromMinimizer, anyCorrelation);
        }

        /// <summary>
        /// Isotropic atoms have one free ADP component. Anisotropic atoms have six when the space
        /// group number is 0 or there is no Wyckoff info, and otherwise the count of free
        /// components allowed by the site's ADP constraints.
        /// </summary>
        private int AdpFreeComponents(AtomBase atom)
        {
            if (!atom.HasUanis)
            {
                return 1;
            }
            WyckoffInfo wyckoff = SpaceGroup.ITCNumber == 0 ? null : atom.Wyckoff;
            return wyckoff == null ? 6 : wyckoff.GetAdpConstraints(SpaceGroup).FreeComponents.Count;
        }

        private static double AtomMass(AtomBase atom)
        {
            return atom.MeanAtomicMass();
        }

        /// <summary>
        /// Mass of a contact's element: for a site, the mass of its element with atomic
        /// number <paramref name="z"/> (NaN when absent); otherwise the atom's own mass.
        /// </summary>
        private static double ElementMass(AtomBase atom, short z)
        {
            // A non-site atom returns its own mass whatever z is given.
            if (!atom.IsSite)
            {
                return atom.AtomicMass;
            }
            // NaN when the site has no element with atomic number z.
            return atom.Elements.FirstOrDefault(e => e.AtomicNumber == z)?.AtomicMass ?? double.NaN;
        }

        /// <summary>
        /// Groups lattice parameters, d-spacing limits, reflection keys and values, user reflection
        /// indexes, atom position markers, atom counts and change flags into one mutable record.
        /// </summary>
        private sealed class CollectionMemento
        {
            public double[]? LastLatticePar = null;
            public double[] InitialLatticePar = null;
            public double LastDMin = 0.0;
            public double LastDMax = 0.0;
            /// <summary>
            /// Key and value arrays start empty rather than null.
            /// </summary>
            public int[] ReflectionKeys = Array.Empty<int>();
            public ReflectionHKL[] ReflectionValues = Array.Empty<ReflectionHKL>();
            public int[] UserReflectionIndexes = null;
            public AtomBase.PositionMarkers[] AtomMarkers = null;
            public bool IsDegenerate;
            public bool ReflectionsChanged = false;
            public bool SpaceGroupChanged = false;
            public bool ParametersChanged = false;
            public bool ReflectionUserChanged = false;
            public bool LastComputerASF = false;
            public bool IsASF = false;
            public int CountAtomToVerify;
            public int CountRealAtomToVerify;
        }

        /// <summary>
        /// Adds the line of each child whose class is a word variable and recurses only into
        /// children that are not. Children with a null class are skipped along with their subtrees.
        /// </summary>
        private void CollectVariableLines(List<ObjectFields>? children, ref BondNetworks a)
        {
            if (children == null)
            {
                return;
            }
            foreach (ObjectFields child in children)
            {
                if (child.ObjectClass != null)
                {
                    if (Variable.IsWordVariable(child.ObjectClass, pools))
                    {
                        a.lines.Add(child.Line);
                    }
                    else
                    {
                        CollectVariableLines(child.Children, ref a);
                    }
                }
            }
        }

        /// <summary>
        /// The symmetry operations as xyz strings joined with '; ', or "none" when there are none.
        /// </summary>
        internal static string FormatOperations(IReadOnlyList<SymmetryOperation> ops)
        {
            // Two operations yield their two xyz strings joined by a semicolon and a space.
            return ops.Count == 0
                ? "none"
                : string.Join("; ", ops.Select(o => o.ToXyzString()));
        }

        /// <summary>
        /// Warns about each fitted component of a rigid body vector that the site symmetry of
        /// its Origin atom fixes.
        /// </summary>
        private void WarnFixedRigidBodyComponents(RigidBodyVector? vector, RigidBodyConstraint constraint, string[] names,
            ref ConstraintContext a)
        {
            // A null vector means there is nothing to check.
            if (vector == null)
            {
                return;
            }
            IReadOnlyList<Node> nodes = vector.Nodes;
            // Bounded by both the node count and the constraint's length; names must have at least
            // that many entries.
            for (int i = 0; i < nodes.Count && i < constraint.Free.Length; i++)
            {
                // Only components that are fitted yet fixed by symmetry raise the warning, sent at
                // level 1.
                if (!constraint.Free[i] && nodes[i] is Node node && node.IsFit)
                {
                    int level = 1;
                    string message = $"WARNING: the {names[i]} of the {vector.ObjectClass} of the RigidBody "
                        + $"{a.body.Name} (line {vector.Line}) is fixed by the site symmetry of its Origin "
                        + $"{a.origin.Label}; it follows the free components and is not refined";
                    ((IDiagnosticsSink)pools).TerminalWrite(ref level, ref message);
                }
            }
        }

        /// <summary>
        /// The same walk as CollectVariableLines, but it maps each variable's line to its class
        /// name; a repeated line keeps the last name.
        /// </summary>
        private void CollectVariableNames(List<ObjectFields>? children, ref OrientationVector a)
        {
            if (children == null)
            {
                return;
            }
            foreach (ObjectFields child in children)
            {
                if (child.ObjectClass != null)
                {
                    if (Variable.IsWordVariable(child.ObjectClass, pools))
                    {
                        a.names[child.Line] = child.ObjectClass;
                    }
                    else
                    {
                        CollectVariableNames(child.Children, ref a);
                    }
                }
            }
        }

        /// <summary>
        /// Pairs an atom index with one of its group member images.
        /// </summary>
        private record struct GroupMemberEntry(int AtomIndex, GroupMemberImage Image);

        /// <summary>The body's pose: rotation, shift and optional distortion.</summary>
        private readonly record struct RigidBodyPose(double[] Rotation, double[] Shift, double[]? Distortion);

        // State carried by reference through the recursive walks above.
        private struct BondNetworks { public List<int> lines; }
        /// <summary>
        /// Supplies the body name and the origin label for the rigid-body warning text.
        /// </summary>
        private struct ConstraintContext { public RigidBody body; public AtomBase origin; }
        /// <summary>
        /// Maps source lines to variable names filled in by CollectVariableNames.
        /// </summary>
        private struct OrientationVector { public Dictionary<int, string> names; }
    }
}
