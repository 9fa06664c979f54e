/*
 * Builds the after-run report for the cell's rigid bodies and its thermal analysis. For rigid
 * bodies, WarnIfRigidImagesChanged warns when a stated member image is no longer the nearest one
 * to the origin. FillRigidBodyResults lays every body's outputs out in one flat column vector and
 * gets their values from EvaluateRigidBodyOutputs. It probes their derivatives against every leaf
 * node that has an ESD, propagates the parameter covariance into ESDs, and then unpacks the
 * columns into result objects in the same order. Both rigid-body methods do nothing until
 * rigidReferences.MembersChecked is set. FillThermalAnalysis assembles the thermal input and runs
 * the analyzer on it, and FillThermalRestraint reads that stored input when it builds its
 * restraint report.
 */
using BaseLibrary.Numbers;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.Atoms;
using Pelrenia.Objects.ObjectsBase;
using Pelrenia.Results;
using Pelrenia.Results.Microstructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BaseLibrary.Collections;
using BaseLibrary.Text;
using Pelrenia.Crystallography;

namespace Pelrenia.Objects.Crystallography
{
    public partial class Cell: ObjectBase
    {
        /// <summary>
        /// Warns at most once per reference state. For each stated member it compares the metric
        /// length from origin to the image written in the group with the length to the nearest
        /// symmetry image of that atom, and it warns when the written one is longer.
        /// </summary>
        private void WarnIfRigidImagesChanged(CarrierToCalcule carrierCalc)
        {
            // The warning needs bound rigid bodies, atoms, a lattice and checked references, and
            // the ImagesChangeWarned flag stops it from repeating.
            if (_rigidBodies is not { Count: > 0 } || _atoms is null || Lattice is null || !rigidReferences.MembersChecked
                || rigidReferences.ImagesChangeWarned)
                return;

            // The flag is set before the scan, so a later call does no scan even when this one
            // found nothing to report.
            rigidReferences.ImagesChangeWarned = true;
            double[][] final = EffectivePositions(_atoms, carrierCalc);
            // The metric turns a fractional difference d into a length, sqrt(d' G d), through
            // QuadraticForm below.
            iMatrix metric = CrystallographyMethods.BuildMetric(Lattice.GetLatticeParameters());

            foreach (RigidBody rigid in _rigidBodies)
            {
                if (rigid.Name == null || !rigidReferences.TryGet(rigid.Name, out RigidBodyReference reference))
                    continue;
                double[] origin = final[reference.OriginIndex];
                // Operations that leave the origin site fixed; they let the nearest-image search
                // treat images that are equivalent about the origin as one.
                IReadOnlyList<SymmetryOperation> stabilizer = RigidBodySymmetry.Stabilizer(Lattice.SpaceGroupOperations, origin);
                foreach (RigidBodyMemberReference member in reference.Members)
                {
                    // A member fixed by MemberImage was chosen explicitly, so it is not checked
                    // against the nearest image.
                    if (member.FromMemberImage)
                        continue;
                    double[] here = final[member.AtomIndex];
                    double[] current = here;
                    // When the member was built with an operation, the written image is that
                    // operation applied to the final position plus its lattice translation;
                    // otherwise it is the atom as it stands.
                    if (member.Operation is { } op)
                    {
                        (double x, double y, double z) = op.ApplyToPointRaw(here[0], here[1], here[2]);
                        current = [x + member.Translation[0], y + member.Translation[1], z + member.Translation[2]];
                    }
                    NearestImageResult nearest = RigidBodySymmetry.ResolveNearestImage(
                        Lattice.SpaceGroupOperations, ItaOperations, stabilizer, origin, here, metric);
                    double written = System.Math.Sqrt(CrystallographyMethods.QuadraticForm(
                        [current[0] - origin[0], current[1] - origin[1], current[2] - origin[2]], metric));
                    double distance = System.Math.Sqrt(CrystallographyMethods.QuadraticForm(
                        [nearest.Image[0] - origin[0], nearest.Image[1] - origin[1], nearest.Image[2] - origin[2]], metric));
                    // The 0.01 tolerance is in the metric's length unit: a written length of 2.005
                    // against a nearest length of 2.000 passes, while 2.5 against 2.0 warns.
                    if (written <= distance + 0.01)
                        continue;
                    // An empty Code means several images are equally near, so all their codes are
                    // listed.
                    string now = nearest.Code.Length > 0 ? nearest.Code : string.Join(" or ", nearest.TiedCodes);
                    int pri = 1;
                    string s = $"WARNING: after the run the image of the atom {_atoms[member.AtomIndex].Label} nearest " 
                        + $"to the Origin {_atoms[reference.OriginIndex].Label} of the RigidBody {rigid.Name} is {now}, " 
                        + $"not {member.Code}, the one the group was built with; write MemberImage " 
                        + $"\"{_atoms[member.AtomIndex].Label}\" \"{member.Code}\" to keep the group";
                    pools.TerminalWrite(ref pri, ref s);
                }
            }
        }

        /// <summary>
        /// Clears the list first, so results from an earlier run never survive when the guard
        /// returns.
        /// </summary>
        void FillRigidBodyResults(ResultsCell resultsCell, CarrierToCalcule carrierCalc)
        {
            resultsCell.RigidBodies.Clear();
            if (_rigidBodies is not { Count: > 0 } || _atoms is null || Lattice is null || !rigidReferences.MembersChecked) // only fresh and complete data
                return;

            // Each body keeps its first column in the shared output vector and its distortion
            // count, so evaluation and unpacking agree on where its values lie.
            List<(RigidBody Rigid, RigidBodyReference Reference, int Column, int Distortions)> layouts = [];
            int outputs = 0;
            foreach (RigidBody rigid in _rigidBodies)
            {
                if (!rigidReferences.TryGet(rigid.Name, out RigidBodyReference reference))
                    continue;
                int members = reference.Members.Length + reference.Implicit.Length;
                int distortions = rigid.Distortion?.Nodes.Count ?? 0;
                layouts.Add((rigid, reference, outputs, distortions));
                // With m members, including implicit ones: 6 rotation and shift values, the
                // distortions, 3 coordinates for the origin and each member, m origin distances,
                // and m(m-1) values for the m(m-1)/2 pairs, each pair giving a distance and an
                // angle. For m = 3 and no distortion that is 6 + 12 + 3 + 6 = 27.
                outputs += 6 + distortions + 3 * (members + 1) + members + members * (members - 1); // components, positions, origin distances, internals
            }
            // No body had a resolved reference, so there is nothing to report.
            if (outputs == 0)
                return;

            // The outputs depend on each body's rotation, shift and distortion nodes and on the
            // lattice parameters; the leaves below them that carry an ESD are the quantities that
            // get differentiated.
            List<Node> roots = [];
            foreach ((RigidBody rigid, RigidBodyReference _, int _, int _) in layouts)
                foreach (RigidBodyVector vector in new RigidBodyVector[] { rigid.Rotation, rigid.Shift, rigid.Distortion })
                    if (vector is not null)
                        roots.AddRange(vector.Nodes);
            roots.AddRange(Lattice.Parameters);
            List<Node> leaves = NodeMethods.LeafNodesWithEsd(roots);

            // Output values at the unperturbed state; the probe re-evaluates the same function
            // around it.
            double[] values = EvaluateRigidBodyOutputs(layouts, outputs, carrierCalc);
            double[][] derivatives;
            // The result is indexed derivatives[leaf][output]; when it is null, every ESD stays
            // NaN.
            try { derivatives = LeafGradientProbe.Derivatives(pools, leaves, carrierCalc, outputs,  // restores the results by itself
                                () => Lattice.CalculeLatticeParameters(),
                                () => EvaluateRigidBodyOutputs(layouts, outputs, carrierCalc)); }
            finally { Lattice.CalculeLatticeParameters(); } // the probe may leave the last perturbed parameters in place
            double[] esd = new double[outputs];
            // NaN marks an output with no ESD.
            Array.Fill(esd, double.NaN);
            if (derivatives is not null)
            {
                ParameterCovariance cov = pools.ParameterCovarianceRead();
                // The keys map each leaf, in leaf order, to its row in the covariance matrix.
                int[] keys = LeafGradientProbe.LeafKeys(pools, leaves, cov); // leaf order, not registration order
                List<EsdTerm> terms = new(leaves.Count);
                for (int o = 0; o < outputs; o++)
                {
                    terms.Clear();
                    bool any = false;
                    for (int i = 0; i < leaves.Count; i++)
                    {
                        double sigma = leaves[i].ESD;
                        double derivative = derivatives[i][o];
                        // A leaf without a usable sigma adds nothing to the variance.
                        if (double.IsNaN(sigma) || sigma == 0) continue;
                        any |= derivative != 0; // sigma_theta = sqrt(g' V g): exactly the variance the optimizer saw
                        terms.Add(new EsdTerm(keys[i], derivative, sigma, sigma));
                    }
                    // When every derivative is zero, the ESD stays NaN instead of becoming 0.
                    if (any)
                        esd[o] = System.Math.Sqrt(EsdPropagation.Variance(CollectionsMarshal.AsSpan(terms), cov));
                }
            }

            // Unpacks the columns in exactly the order EvaluateRigidBodyOutputs wrote them.
            foreach ((RigidBody rigid, RigidBodyReference reference, int column, int distortions) in layouts)
            {
                int first = column;
                var output = new ResultsRigidBody { Name = rigid.Name, Origin = _atoms[reference.OriginIndex].Label };
                // Each call takes the next column's value and ESD and advances the cursor, so the
                // order of the P calls below has to follow the output order.
                NumberESD P(string format) => new(values[first++], esd[first - 1], format);
                output.Rotation = [P("G6"), P("G6"), P("G6")];
                output.Shift = [P("G6"), P("G6"), P("G6")];
                output.Distortion = Enumerable.Range(0, distortions).Select(_ => P("G6")).ToArray();
                output.RotationRefinable = reference.Constraints.Rotation.Free.ToArray();
                output.ShiftRefinable = reference.Constraints.Shift.Free.ToArray();
                // With six distortion components the strain constraints say which of them are
                // free; any other count is reported as all refinable.
                output.DistortionRefinable = distortions == 6
                    ? reference.Constraints.Strain.Free.ToArray()
                    : Enumerable.Repeat(true, distortions).ToArray();

                // Origin first, then members and implicit ones in their axiom order.
                int geometric = reference.Members.Length + reference.Implicit.Length;
                // Slot 0 holds the origin, and slots 1 to geometric hold the members.
                int[] memberAtom = new int[geometric + 1];
                string[] memberSymmetry = new string[geometric + 1];
                memberAtom[0] = reference.OriginIndex; memberSymmetry[0] = string.Empty;
                for (int m = 0; m < reference.Members.Length; m++)
                {
                    memberAtom[m + 1] = reference.Members[m].AtomIndex;
                    RigidBodyMemberReference stated = reference.Members[m];
                    // A symmetry code is shown only for a MemberImage member or one built with an
                    // operation; a member that is the atom itself has none.
                    memberSymmetry[m + 1] = stated.FromMemberImage || stated.Operation is not null ? stated.Code : string.Empty;
                }
                for (int i = 0; i < reference.Implicit.Length; i++)
                {
                    RigidBodyImplicitMember member = reference.Implicit[i];
                    // An implicit member is an image of its source member, so it reports that
                    // member's atom.
                    memberAtom[reference.Members.Length + i + 1] = reference.Members[member.Source].AtomIndex;
                    memberSymmetry[reference.Members.Length + i + 1] = member.Code;
                }
                string[] memberLabel = new string[geometric + 1];
                for (int m = 0; m <= geometric; m++)
                {
                    AtomBase atom = _atoms[memberAtom[m]];
                    // Slots beyond the stated members are implicit images.
                    bool image = m > reference.Members.Length;
                    var entry = new ResultsRigidBodyMember
                    {
                        Label = atom.Label, IsOrigin = m == 0, IsImage = image, Symmetry = memberSymmetry[m],
                        ImageSource = m == 0 || image ? string.Empty : reference.Members[m - 1].FromMemberImage ? "MemberImage" : "Nearest",
                        X = P("G6"), Y = P("G6"), Z = P("G6"), DistanceToOrigin = new NumberESD(double.NaN, double.NaN)  
                    };
                    // X, Y and Z in the entry use the coordinate columns: the origin's first, then
                    // each member's. DistanceToOrigin stays NaN here because its columns come only
                    // after every coordinate column.
                    output.Members.Add(entry);
                    // Implicit images get their symmetry code in brackets, which keeps their pair
                    // labels apart from the source atom's.
                    memberLabel[m] = image && memberSymmetry[m].Length > 0 ? atom.Label + " [" + memberSymmetry[m] + "]" : atom.Label;
                    if (!image) foreach (ResultsAtom atomOutput in resultsCell.Atoms)   // the reported site follows the group
                        if (atomOutput.SiteIndex == memberAtom[m])
                        {
                            // The atom's reported coordinates share the group's values and ESDs.
                            atomOutput.X = entry.X;
                            atomOutput.Y = entry.Y;
                            atomOutput.Z = entry.Z;
                        }
                }
                // The origin-distance columns follow all the coordinate columns, one for each
                // non-origin member.
                for (int m = 0; m < geometric; m++) output.Members[m + 1].DistanceToOrigin = P("G6");

                // Reference distances and angles for every member and every image, taken from the
                // reference vectors.
                RigidBodyGeometry geometry = RigidBodyMath.InternalGeometry(ReferenceVectorsWithImages(reference));
                output.ReferenceCellSource = reference.FromReferenceCell
                    ? "reference cell" : "phase cell as written";
                output.ReferenceCell = reference.ReferenceCell.ToArray();
                for (int m = 0; m < geometric; m++)
                    output.Members[m + 1].ReferenceDistanceToOrigin = new NumberESD(geometry.OriginDistances[m], double.NaN, "G6");

                // Each pair i < j takes a distance column and then an angle column, the same
                // interleaving EvaluateRigidBodyOutputs uses.
                for (int i = 0; i < geometric; i++)
                    for (int j = i + 1; j < geometric; j++)
                    {
                        string left = memberLabel[i + 1];
                        string right = memberLabel[j + 1];
                        output.Distances.Add(new ResultsRigidBodyDistance { Label1 = left, Label2 = right, Distance = P("G6") });
                        output.Angles.Add(new ResultsRigidBodyAngle { Label1 = left, Label2 = right, Angle = P("G6") });
                        output.ReferenceDistances.Add(new ResultsRigidBodyDistance
                        { Label1 = left, Label2 = right, Distance = new NumberESD(geometry.Distances[i, j], double.NaN, "G6") });
                        output.ReferenceAngles.Add(new ResultsRigidBodyAngle
                        { Label1 = left, Label2 = right, Angle = new NumberESD(geometry.Angles[i, j], double.NaN, "G6") });
                    }
                resultsCell.RigidBodies.Add(output);
            }
        }

        // Members in member order, then implicit ones in axiom order: the order of every coordinate
        // the distance functions reference, and of the components they are differentiated with.
        private static double[][] ReferenceVectorsWithImages(RigidBodyReference reference)
        {
            int members = reference.Vectors.Length;
            double[][] all = new double[members + reference.Implicit.Length][];
            for (int i = 0; i < members; i++)
                all[i] = reference.Vectors[i];
            // An implicit vector is taken into reduced coordinates of the reference basis, rotated
            // by the implicit member's rotation, and mapped back to Cartesian coordinates.
            double[,] inverse = RigidBodyMath.Inverse(reference.ReferenceBasis);
            for (int i = 0; i < reference.Implicit.Length; i++)
            {
                RigidBodyImplicitMember implicitMember = reference.Implicit[i];
                double[] reduced = RigidBodyMath.Mul(inverse, reference.Vectors[implicitMember.Source]);
                all[members + i] = RigidBodyMath.Mul(reference.ReferenceBasis, RigidBodyMath.Mul(implicitMember.Rotation, reduced));
            }
            return all;
        }

        // Rotations, shifts, distortions, origin coordinates, member positions, distances and angles:
        // every output, in output order.
        private double[] EvaluateRigidBodyOutputs(List<(RigidBody Rigid, RigidBodyReference Reference, int Column, int Distortions)> layouts, int outputs, CarrierToCalcule carrierCalc)
        {
            // Recomputed first so that the basis reflects the lattice nodes as they stand now,
            // including the perturbed values the gradient probe sets.
            Lattice.CalculeLatticeParameters();
            double[] latticeValues = Lattice.GetLatticeParameters();
            SpaceGroupInfo group = SpaceGroup;
            // Cartesian basis built from the current lattice parameters and the lattice type.
            double[,] basis = MicrostructureCrystalFrame.CartesianBasis(latticeValues, group.Lattice.ToString());
            double[,] inverse = RigidBodyMath.Inverse(basis);
            double[] output = new double[outputs];
            foreach ((RigidBody rigid, RigidBodyReference reference, int first, int distortions) in layouts)
            {
                int k = first;
                RigidBodyPose pose = EvaluatePose(rigid, reference, carrierCalc);
                // Pose outputs: rotation, shift, distortion.
                for (int i = 0; i < 3; i++) output[k++] = pose.Rotation[i];
                for (int i = 0; i < 3; i++) output[k++] = pose.Shift[i];
                for (int i = 0; i < distortions; i++)
                    output[k++] = pose.Distortion is not null && i < pose.Distortion.Length ? pose.Distortion[i] : double.NaN;

                // Origin from its fractional description through the lattice as it is evaluated now.
                var rotation = RigidBodyMath.Rotation(pose.Rotation);
                var strain = RigidBodyMath.Distortion(pose.Distortion);
                // Fractional positions of the stated members after the pose's shift, rotation and
                // strain act on the reference vectors.
                double[][] moved = RigidBodyMath.MemberPositions(inverse, reference.OriginFrac, pose.Shift, rotation, strain, reference.Vectors);
                double[] displacement = RigidBodyMath.Mul(inverse, pose.Shift);
                // The origin moves by the shift converted into fractional coordinates.
                double[] origin = [reference.OriginFrac[0] + displacement[0], reference.OriginFrac[1] + displacement[1], reference.OriginFrac[2] + displacement[2]];
                for (int i = 0; i < 3; i++) output[k++] = origin[i];

                int explicitMembers = reference.Members.Length;
                int all = explicitMembers + reference.Implicit.Length;
                double[][] positions = new double[all][];
                double[][] members = new double[explicitMembers][];
                for (int i = 0; i < explicitMembers; i++)  // members first: projected/reduced representative, then Cartesian difference
                {
                    RigidBodyMemberReference stated = reference.Members[i];
                    // A member built with an operation is reported as the representative for that
                    // operation and translation, the image its symmetry code names.
                    double[] representative = stated.Operation is not null ? RigidBodySymmetry.Representative(stated.Operation, stated.Translation, moved[i]) : moved[i];
                    members[i] = representative; // the image that defines the symmetry code
                    for (int j = 0; j < 3; j++) output[k++] = representative[j];
                    // Internal geometry uses the moved position itself, as a Cartesian offset from
                    // the origin, not the representative.
                    positions[i] = RigidBodyMath.Mul(basis, new[] { moved[i][0] - origin[0], moved[i][1] - origin[1], moved[i][2] - origin[2] });
                }
                for (int i = 0; i < reference.Implicit.Length; i++)  // implicit members after the stated ones
                {
                    RigidBodyImplicitMember implicitMember = reference.Implicit[i];
                    double[] generated = moved[implicitMember.Source];
                    // An implicit member is its source's fractional offset from the origin, turned
                    // by the implicit rotation.
                    double[] rotated = RigidBodyMath.Mul(implicitMember.Rotation, new[] { generated[0] - origin[0], generated[1] - origin[1], generated[2] - origin[2] });
                    // The coordinates reported for an implicit member are those of its source
                    // member's representative.
                    for (int j = 0; j < 3; j++) output[k++] = members[implicitMember.Source][j];
                    positions[explicitMembers + i] = RigidBodyMath.Mul(basis, rotated);
                }

                // Distances and angles cover both stated and implicit members, in the same order
                // ReferenceVectorsWithImages uses.
                RigidBodyGeometry geometry = RigidBodyMath.InternalGeometry(positions);
                for (int i = 0; i < all; i++) output[k++] = geometry.OriginDistances[i];
                for (int i = 0; i < all; i++)
                    for (int j = i + 1; j < all; j++)
                    {
                        output[k++] = geometry.Distances[i, j];
                        output[k++] = geometry.Angles[i, j];
                    }
            }
            return output;
        }

    /// <summary>
    /// Runs only when the geometry has a thermal part and a snapshot. It evaluates every thermal
    /// function node that sits on a named variable line and sorts the results by line. It then
    /// builds the report from the snapshot and the stored ThermalInput, and prints each of the
    /// report's warnings.
    /// </summary>
    private void FillThermalRestraint(ResultsCell resultsCell)
    {
        if (geometry is not { HasThermal: true } || geometry.ThermalSnapshot is not { } snapshot)
            return;
        Dictionary<int, string> names = VariableNamesByLine();  // line -> the ';' variable on it
        List<ResultsThermalFunction> functions = [];
        foreach (CellFunctionNode node in geometry.ThermalNodes())  // the model's whole formulas, unchanged
            if (names.TryGetValue(node.Line, out string name))
                functions.Add(new ResultsThermalFunction(name, node.Line, pools.EvaluateNode(node)));
        // Sorting by line gives the functions the order they have in the written model.
        functions.Sort((a, b) => a.Line.CompareTo(b.Line));
        ResultsThermalRestraint report = ThermalRestraintReport.Build(
            snapshot.Item1, snapshot.Item2, resultsCell.ThermalInput, this.BondValenceRestraintThermal is not null, functions, 0.0005, 0.075,
            geometry.ThermalFinalPoint());
        resultsCell.ThermalRestraint = report;
        // Every warning is printed at priority 1 with a WARNING prefix.
        foreach (string warning in report.Warnings)
        {
            int pri = 1;
            string message = "WARNING: " + warning;
            pools.TerminalWrite(ref pri, ref message);
        }
    }

    /// <summary>
    /// Collects the line-to-name map by walking the object's field children; OrientationVector only
    /// carries the dictionary through CollectVariableNames.
    /// </summary>
    Dictionary<int, string> VariableNamesByLine()
    {
        var names = new OrientationVector { names = new Dictionary<int, string>() };
        CollectVariableNames(this.ObjectFields.Children, ref names);
        return names.names;
    }

        /// <summary>
        /// Needs valence sites, a lattice metric and at least one nonzero oxidation state. It puts
        /// together positions, ADPs, the cell, the symmetry operators for each position and the
        /// frozen valence shells, then adds the covariance and any declared decomposition before
        /// running the analyzer. On cancellation it returns before the input or the results are
        /// stored.
        /// </summary>
        private void FillThermalAnalysis(ResultsCell resultsCell, List<BondSite> sites, List<AtomBase> siteAtoms,
            List<BondValenceSite> valenceSites, List<int> valenceAtoms, CarrierToCalcule carrierCalc)
        {
            if (valenceSites.Count == 0 || Lattice?.G is null || !resultsCell.SiteValences.Any(s => s.Nox != 0.0))
                return; // bare atoms and zero oxidation states: nothing can be localized
            // the valence shell, frozen once for the whole analysis
            FrozenValenceShell shell = BondValenceMethods.Freeze(BondValence, valenceSites, Lattice.G, 3.5);
            (iMatrix[][] sitePositionOperators, double[][][] sitePositions, bool[][] sitePositionGenerated) = FindPositionOperators(sites, siteAtoms);
            // Symmetry codes keyed by central site, neighbor site, position index and lattice
            // shift; TryAdd keeps the first code when a key repeats.
            Dictionary<(int, int, int, int, int, int), string> symmetry = new();
            foreach (ResultsBondDistance distance in resultsCell.BondDistances)
                symmetry.TryAdd((distance.CentralSiteIndex, distance.NeighborSiteIndex, distance.NeighborPositionIndex,
                    distance.LatticeShift[0], distance.LatticeShift[1], distance.LatticeShift[2]), distance.Symmetry);
            // The state vector holds three coordinates per atom from the start, the U values at
            // UIndexOf, and the six cell values at the end.
            double[] state = EvaluateThermalVector(siteAtoms, carrierCalc);
            var input = new ResultsThermalInput
            {
                LatticeCode = JarvinenLatticeCode(state[^6..])
            };
            for (int s = 0; s < siteAtoms.Count; s++)
            {
                AtomBase atom = siteAtoms[s];
                double[] x = [state[3 * s], state[3 * s + 1], state[3 * s + 2]];
                List<ThermalPosition> positions = new(sites[s].Positions.Length);
                for (int r = 0; r < sites[s].Positions.Length; r++)
                {
                    iMatrix q = sitePositionOperators[s][r]; // null = the central position itself
                    // The operator's 3x3 rotation is flattened row by row, and the shift is its
                    // translation plus the stored site position.
                    double[] rotation = q is null ? IdentityRotation
                        : [q[0, 0], q[0, 1], q[0, 2], q[1, 0], q[1, 1], q[1, 2], q[2, 0], q[2, 1], q[2, 2]];
                    double[] shift = q is null ? sitePositions[s][r].ToArray()
                        : [q[0, 3] + sitePositions[s][r][0], q[1, 3] + sitePositions[s][r][1], q[2, 3] + sitePositions[s][r][2]];
                    positions.Add(new ThermalPosition(rotation, shift, sitePositionGenerated[s][r],
                        sites[s].Positions[r].ToArray())); // written fractional: the position's identity
                }
                input.Atoms.Add(new ThermalAtom
                {
                    Label = sites[s].Label, X = x,
                    Uiso = atom.HasUanis ? double.NaN : state[UIndexOf(siteAtoms, s)],
                    Uanis = atom.HasUanis ? state[UIndexOf(siteAtoms, s)..(UIndexOf(siteAtoms, s) + 6)] : null,
                    AdpFreeComponents = AdpFreeComponents(atom), Mass = AtomMass(atom), Positions = positions
                });
            }
            // The last six state entries are the cell values.
            Array.Copy(state, state.Length - 6, input.Cell, 0, 6);
            for (int v = 0; v < valenceSites.Count; v++)
            {
                BondValenceSite site = valenceSites[v];
                // Index of this valence site's atom within siteAtoms.
                int atom = valenceAtoms[v];
                FrozenContact[] frozen = shell.Sites[v];
                input.Sites.Add(new ThermalValenceSite
                {
                    Atom = atom, Label = site.Site.Label, Element = site.Element, Ion = site.Site.Type, Nox = site.Nox,
                    Occupation = site.Occupation, Mass = ElementMass(siteAtoms[atom], site.Site.AtomicNumber),
                    Shell = frozen?.Select(f => new ThermalContact(f.NeighborSite, f.PositionIndex, f.A, f.B, f.C,
                        f.HasParameters, f.R0, f.BParameter, f.Pair, f.Label,
                        symmetry.TryGetValue((atom, valenceAtoms[f.NeighborSite], f.PositionIndex, f.A, f.B, f.C), out string key) ? key : null)).ToArray() // null = no symmetry code
                });
            }
            FillThermalCovariance(input, siteAtoms, carrierCalc);
            // A cancelled run leaves ThermalInput and Thermal unset.
            if (pools.IsCancel) return;
            input.Decomposition = DeclaredDecomposition(input, siteAtoms, carrierCalc);
            resultsCell.ThermalInput = input;
            // Default options are used unless a decomposition was declared.
            resultsCell.Thermal = thermalAnalyzer.Analyze(input, input.Decomposition is null
                ? ThermalAnalysisOptions.Default : new ThermalAnalysisOptions(null, string.Empty, input.Decomposition), null);
        }
    }
}
