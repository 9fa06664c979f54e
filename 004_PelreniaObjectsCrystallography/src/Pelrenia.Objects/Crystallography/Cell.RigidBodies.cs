/*
 * Positions the atoms of rigid bodies in a cell, where each body has an Origin atom plus member
 * atoms whose offsets from the Origin are held as Cartesian reference vectors and rebuilt from a
 * pose of rotation, shift and optional six-component distortion. CheckRigidMembers validates
 * labels and membership and pairs each listed member with an optional declared image.
 * CaptureRigidBody turns those entries into a RigidBodyReference holding the member operations,
 * vectors, site-symmetry constraints and implicit members, and references are then looked up by
 * body name through rigidReferences. EffectivePositions and ComputeRigidPlacements use the
 * references to replace node values with computed placements. CollectRigidMemberRewrites instead
 * derives the coordinates a file would hold from the written Origin and the same vectors. Failed
 * checks go through pools.ErrorsWrite and stop with null, while geometric doubts only go through
 * pools.TerminalWrite as warnings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Pelrenia.Crystallography;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.Atoms;
using Pelrenia.Objects.ObjectsBase;
using Pelrenia.Results.Microstructure;

namespace Pelrenia.Objects.Crystallography
{
    public partial class Cell
    {
        /// <summary>
        /// Returns one row per atom index of _atoms, since atomCount is _atoms.Count at the caller.
        /// A row stays null when no body places that atom, which is how callers tell a placement
        /// from a fall-back to node values. m maps fractional to Cartesian, and its inverse brings
        /// the rebuilt Cartesian vectors back to fractional coordinates.
        /// </summary>
        private double[][] ComputeRigidPlacements(int atomCount, double[,] m, CarrierToCalcule carrierCalc)
        {
            // With no bodies at all, every row is null and each atom keeps its own node value.
            double[][] placements = new double[atomCount][];
            if (_rigidBodies is null)
                return placements;

            // One inverse serves every body, because all bodies share the same cell basis.
            double[,] mInverse = RigidBodyMath.Inverse(m);
            foreach (RigidBody body in _rigidBodies)
            {
                // A body with no reference under its name is skipped, so its atoms keep their node
                // values.
                if (!rigidReferences.TryGet(body.Name, out RigidBodyReference reference))
                    continue;

                RigidBodyPose pose = EvaluatePose(body, reference, carrierCalc);
                // The loop below reads members[i] for each reference.Members[i], so the positions
                // come back index-aligned with the member references and with reference.Vectors.
                double[][] members = RigidBodyMath.MemberPositions(
                    mInverse,
                    reference.OriginFrac,
                    pose.Shift,
                    RigidBodyMath.Rotation(pose.Rotation),
                    RigidBodyMath.Distortion(pose.Distortion),
                    reference.Vectors);

                for (int i = 0; i < reference.Members.Length; i++)
                {
                    RigidBodyMemberReference member = reference.Members[i];
                    // Member indices were recorded against the atom list at capture; an index
                    // beyond the current count is skipped rather than read out of range.
                    if (member.AtomIndex >= atomCount)
                        continue;

                    // At capture, a member's vector points at an image: the operation applied to
                    // the written atom, plus the translation. With an operation, the placement
                    // goes through Representative with that operation and translation; without
                    // one, the member is its own image and the computed position is used as is.
                    placements[member.AtomIndex] = member.Operation is { } op
                        ? RigidBodySymmetry.Representative(op, member.Translation, members[i])
                        : members[i];
                }

                // The Origin is only shifted, never rotated or distorted: its written position
                // plus the constrained shift in fractional units. For example, with an orthogonal
                // basis of edge 10 and a shift of (1, 0, 0), the correction is (0.1, 0, 0), so an
                // Origin at x = 0.25 lands at 0.35.
                if (reference.OriginIndex < atomCount)
                {
                    double[] correction = RigidBodyMath.Mul(mInverse, pose.Shift);
                    placements[reference.OriginIndex] = new[]
                    {
                        reference.OriginFrac[0] + correction[0],
                        reference.OriginFrac[1] + correction[1],
                        reference.OriginFrac[2] + correction[2]
                    };
                }
            }
            return placements;
        }

        /// <summary>The fractional position of each atom: its rigid-body placement when there is one,
        /// otherwise the value of its nodes.</summary>
        internal double[][] EffectivePositions(IReadOnlyList<AtomBase> atoms, CarrierToCalcule carrierCalc)
        {
            double[][] placements = null;
            // Placements are computed only when there are bodies, the members have passed the
            // check, and the atoms and lattice exist. Otherwise placements stays null and every
            // atom below falls back to its nodes.
            if (_rigidBodies is { Count: > 0 }
                && rigidReferences.MembersChecked
                && _atoms is not null
                && Lattice is not null) {
                double[] cell = Lattice.GetLatticeParameters();
                // The basis depends on the six current lattice parameters and on the lattice type
                // of the space group, written as text.
                double[,] m = MicrostructureCrystalFrame.CartesianBasis(cell, SpaceGroup.Lattice.ToString());
                placements = ComputeRigidPlacements(_atoms.Count, m, carrierCalc);
            }

            double[][] result = new double[atoms.Count][];
            for (int k = 0; k < atoms.Count; k++) {
                AtomBase atom = atoms[k];
                // The requested atoms are located in _atoms with IndexOf. A result of -1, or a
                // null row, sends that atom to its own x, y and z nodes evaluated with the same
                // carrier.
                int index = placements is null ? -1 : _atoms.IndexOf(atom);
                // Each result row is a fresh three-element array, whichever source it comes from.
                result[k] = index >= 0 && placements[index] is { } recomputed
                    ? [recomputed[0], recomputed[1], recomputed[2]]
                    : [pools.EvaluateNode(atom.nX, carrierCalc),
                       pools.EvaluateNode(atom.nY, carrierCalc),
                       pools.EvaluateNode(atom.nZ, carrierCalc)];
            }
            return result;
        }

        /// <summary>Collects the atom-coordinate writes a file would take with these variable values.</summary>
        /// <remarks><paramref name="editedNumber"/> maps (line, index) to the number edited for that variable,
        /// or null for a variable left as it is. When it is null, the fit and implicit variables are rounded
        /// and the cell is evaluated as it stands; otherwise the cell is built from the edited numbers and the
        /// captured parameters.</remarks>
        public void CollectRigidMemberRewrites(List<RigidMemberRewrite> rewrites, Func<int, int, double?> editedNumber = null)
        {
            // Without bodies, atoms, a lattice or a passed member check there is nothing to
            // rewrite, and the list is left untouched.
            if (_rigidBodies is not { Count: > 0 } || _atoms is null || Lattice is null || !rigidReferences.MembersChecked)
                return;

            // the nodes the atoms live on: the cell parameters and the atoms of the bodies
            List<Node> roots = new List<Node>(Lattice.Parameters);
            // The x, y and z nodes of every atom that BodyOf ties to a body, whether as Origin or
            // as member, are added after the lattice parameters.
            foreach (AtomBase atom in _atoms)
                if (BodyOf(atom) is not null)
                    roots.AddRange([atom.nX, atom.nY, atom.nZ]);

            // Holds the variables whose value is temporarily replaced by a pushed slice; the
            // finally block pops them whatever path leaves the try.
            List<Variable> pushed = new List<Variable>();
            try {
                // Only the path without edits rounds the variables, so positions come from the
                // values as RoundWrittenVariables rounds them to nine significant digits.
                if (editedNumber is null)
                    RoundWrittenVariables(pushed);
                // Called after any slices are pushed and again in finally after they are popped,
                // so the roots are refreshed around the temporary values.
                PreCalculeRoots(roots);

                double[] cell = new double[6];
                if (editedNumber is null) {
                    Lattice.EvaluateCellParameters(cell);
                }
                else {
                    // Edited runs rebuild the cell from the parameters captured with the
                    // references. Without them, or with a count that differs from the lattice
                    // parameters, nothing is collected.
                    double[] captured = rigidReferences.CapturedParameters;
                    if (captured is null || captured.Length != Lattice.Parameters.Count)
                        return;

                    // For parameter i, the edited number for its (Line - 1, IndexParameter) wins;
                    // if the edit map returns null, the captured value is used. The origin nodes
                    // and the rewrites below use the same Line - 1 convention.
                    Lattice.EvaluateCellParameters(cell, i => {
                        Node node = Lattice.Parameters[i];
                        double? edited = editedNumber(node.Line - 1, node.IndexParameter);
                        return edited ?? captured[i];
                    });
                }
                // Any NaN, infinite, zero or negative parameter, such as an edited a = 0, abandons
                // the whole collection. Returning here still runs the finally block.
                for (int i = 0; i < cell.Length; i++) {
                    if (!double.IsFinite(cell[i]) || cell[i] <= 0)
                        return;
                }
                double[,] mInverse = RigidBodyMath.Inverse(
                    MicrostructureCrystalFrame.CartesianBasis(cell, SpaceGroup.Lattice.ToString()));

                foreach (RigidBody body in _rigidBodies) {
                    // Bodies with a ReferenceCell produce no rewrites here.
                    if (body.ReferenceCell is not null)
                        continue;
                    if (!rigidReferences.TryGet(body.Name, out RigidBodyReference reference)
                        || reference.OriginIndex >= _atoms.Count)
                        continue;

                    AtomBase origin = _atoms[reference.OriginIndex];
                    // The Origin starts from its current node values, evaluated without a carrier.
                    // Each coordinate with an edited number is then replaced by that number.
                    double[] originFrac = WrittenPosition(origin);

                    if (editedNumber is not null) {
                        Node[] originNodes = new[] { origin.nX, origin.nY, origin.nZ };
                        for (int c = 0; c < 3; c++) {
                            double? edited = editedNumber(originNodes[c].Line - 1, originNodes[c].IndexParameter);
                            if (edited is not null)
                                originFrac[c] = edited.Value;
                        }
                    }

                    for (int i = 0; i < reference.Members.Length; i++) {
                        RigidBodyMemberReference member = reference.Members[i];
                        // The same out-of-range guard as in ComputeRigidPlacements.
                        if (member.AtomIndex >= _atoms.Count)
                            continue;

                        AtomBase atom = _atoms[member.AtomIndex];
                        // The current coordinates are kept beside the new ones, so each rewrite
                        // carries both the value to write and the value now written.
                        double[] written = WrittenPosition(atom);
                        // The new coordinates come from the Origin, the member's reference vector
                        // through mInverse, and the member's operation and translation. The pose
                        // is not used, only the captured geometry.
                        double[] value = RigidBodySymmetry.WrittenPosition(
                            mInverse, originFrac, reference.Vectors[i], member.Operation, member.Translation);

                        Node[] nodes = new[] { atom.nX, atom.nY, atom.nZ };
                        for (int c = 0; c < 3; c++) {
                            // Three rewrites are added per member, one per coordinate, even when
                            // the new value equals the written one.
                            rewrites.Add(new RigidMemberRewrite(
                                body.Name, nodes[c].Line - 1, nodes[c].IndexParameter, value[c], written[c]));
                        }
                    }
                }
            }
            finally {
                // All slices are popped before any dependents are recomputed, so no recomputation
                // sees a mix of rounded and original values.
                if (pushed.Count > 0) {
                    foreach (Variable variable in pushed)
                        variable.PopSliceValue();
                    foreach (Variable variable in pushed)
                        pools.CalculeAllVariablesThatDependOf(variable.IndexPoolVar);
                }
                PreCalculeRoots(roots);
            }
        }

        /// <summary>Rounds each fit or implicit variable to nine significant digits in a pushed slice and
        /// recomputes the variables that depend on it.</summary>
        private void RoundWrittenVariables(List<Variable> pushed)
        {
            // Only double variables that are not already in a slice and not fixed by void are
            // candidates; the slice test also keeps a variable from being pushed twice.
            foreach (Variable variable in ((IVariablePool)pools).VariablesRead().Values) {
                if (variable is not { IsDoubleValue: true, IsInSlice: false, FixedByVoid: false })
                    continue;
                // Of those, only implicit variables or fit nodes are rounded.
                if (!variable.IsImplicit && !((Node)variable).IsFit)
                    continue;

                double original = ((Node)variable).GetValue(null, null, null);
                if (!double.IsFinite(original))
                    continue;

                // The value makes a round trip through G9 text in the invariant culture. For
                // example, 0.123456789012 becomes "0.123456789" and parses to 0.123456789.
                double rounded = double.Parse(
                    original.ToString("G9", System.Globalization.CultureInfo.InvariantCulture),
                    System.Globalization.CultureInfo.InvariantCulture);
                // A value that already has nine or fewer significant digits parses back equal and
                // is not pushed, so pushed holds only the variables whose value changed.
                if (rounded.Equals(original))
                    continue;

                variable.PushSliceValue(rounded);
                pushed.Add(variable);
            }
            // Dependents are recomputed only after every push, so each recomputation sees all
            // rounded values together.
            foreach (Variable variable in pushed)
                pools.CalculeAllVariablesThatDependOf(variable.IndexPoolVar);
        }

        /// <summary>The nodes of one atom's position: its own ones and those of the rigid body that holds it.</summary>
        internal IEnumerable<Node> PositionRoots(AtomBase atom)
        {
            RigidBody body;
            // This is an iterator, so nothing below runs until the sequence is enumerated. The
            // atom's own three nodes always come first.
            yield return atom.nX;
            yield return atom.nY;
            yield return atom.nZ;
            if ((body = BodyOf(atom)) is null)
                yield break;
            // For an atom in a body, the nodes of that body's Rotation, Shift and Distortion
            // follow, in that order; missing vectors are skipped.
            foreach (RigidBodyVector vector in new RigidBodyVector[] { body.Rotation, body.Shift, body.Distortion }) {
                if (vector is null)
                    continue;
                foreach (Node node in vector.Nodes)
                    yield return node;
            }
        }

        /// <summary>The body this atom belongs to: its Origin, or one of its Members.</summary>
        private RigidBody BodyOf(AtomBase atom)
        {
            if (_rigidBodies is not { Count: > 0 })
                return null;
            foreach (RigidBody body in _rigidBodies) {
                // An atom matches as the Origin by case-insensitive label. As a member, it matches
                // only when the body has Members, the atom's label is not blank, and the label is
                // listed. The first matching body in list order is returned.
                if (!string.Equals(body.Origin, atom.Label, StringComparison.OrdinalIgnoreCase)
                    && (body.Members is not { } members
                        || string.IsNullOrWhiteSpace(atom.Label)
                        || !members.Labels.Any(label => string.Equals(label, atom.Label, StringComparison.OrdinalIgnoreCase))))
                    continue;
                return body;
            }
            return null;
        }

        /// <summary>The pose of this body: its rotation, shift and distortion, each constrained by the reference.</summary>
        private static RigidBodyPose EvaluatePose(RigidBody body, RigidBodyReference reference, CarrierToCalcule carrierCalc)
        {
            // A missing rotation or shift is read as a zero vector. A missing distortion stays
            // null, and ComputeRigidPlacements passes it on to RigidBodyMath.Distortion as null.
            double[] rotation = body.Rotation?.Evaluate(carrierCalc) ?? new double[3];
            double[] shift = body.Shift?.Evaluate(carrierCalc) ?? new double[3];
            double[] distortion = body.Distortion?.Evaluate(carrierCalc);

            // Each vector is passed through the constraint captured for the Origin's site
            // symmetry. These are the components WarnForbiddenComponents reports as ignored.
            rotation = RigidBodyMath.Apply(reference.Constraints.Rotation, rotation);
            shift = RigidBodyMath.Apply(reference.Constraints.Shift, shift);
            // The strain constraint has six components, so only a distortion of exactly six values
            // is constrained; any other length is returned as evaluated.
            if (distortion is { Length: 6 })
                distortion = RigidBodyMath.Apply(reference.Constraints.Strain, distortion);

            return new RigidBodyPose(rotation, shift, distortion);
        }

        /// <summary>The rule: every group member is named by one declared label; an atom belongs to one group only.</summary>
        /// <returns>The entries (atom, image) of every body, sorted by atom; null once an error has been written.</returns>
        private Dictionary<RigidBody, List<GroupMemberEntry>> CheckRigidMembers([NotNull] List<AtomBase> atoms)
        {
            // Maps atom index to body name. An unknown Origin label is error 1240, and one atom
            // serving as Origin of two bodies is error 1160. The first error ends the check with
            // null.
            Dictionary<int, string> originOf = new Dictionary<int, string>();
            foreach (RigidBody body in _rigidBodies) {
                int atom = FindAtomByLabel(atoms, body.Origin);
                if (atom < 0) {
                    pools.ErrorsWrite(body.OriginLine, 1240, body.ObjectClass, $@"The Origin ""{body.Origin}"" of the RigidBody {body.Name} is not the label of an atom of this Cell");
                    return null;
                }
                if (originOf.TryGetValue(atom, out string owner)) {
                    pools.ErrorsWrite(body.OriginLine, 1160, body.ObjectClass, $"The atom {atoms[atom].Label} is the Origin of the RigidBody {owner} and of the RigidBody {body.Name}; an atom belongs to one group only");
                    return null;
                }
                originOf[atom] = body.Name;
            }

            // Each label is checked in this order: it names an atom, it names only one atom, it is
            // not listed twice in this body, it is not an Origin, and it is not a member of
            // another body. Only the first failure is reported.
            Dictionary<int, string> memberOf = new Dictionary<int, string>();
            // members in the order written, each one with its image
            Dictionary<RigidBody, List<GroupMemberEntry>> entriesByBody = new Dictionary<RigidBody, List<GroupMemberEntry>>();
            foreach (RigidBody body in _rigidBodies) {
                List<GroupMemberEntry> entries = new List<GroupMemberEntry>();
                // the label of each member, for its image
                Dictionary<string, int> entryByLabel = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                GroupMembers members = body.Members;
                if (members is not null) {
                    foreach (string label in members.Labels) {
                        int atom = FindAtomByLabel(atoms, label);
                        if (atom < 0) {
                            pools.ErrorsWrite(members.LabelLine, 1240, members.ObjectClass, $@"The label ""{label}"" in the Members of the RigidBody {body.Name} is not the label of an atom of this Cell");
                            return null;
                        }
                        if (CountAtomsByLabel(atoms, label) > 1) {
                            pools.ErrorsWrite(members.LabelLine, 1160, members.ObjectClass, $@"The label ""{label}"" in the Members of the RigidBody {body.Name} names more than one atom of this Cell; give each member a label of its own");
                            return null;
                        }
                        if (entryByLabel.ContainsKey(label)) {
                            pools.ErrorsWrite(members.LabelLine, 1160, members.ObjectClass, $"The atom {atoms[atom].Label} is listed twice in the Members of the RigidBody {body.Name}");
                            return null;
                        }
                        if (originOf.TryGetValue(atom, out string originBody)) {
                            // The message differs when the Origin is the body's own, which must
                            // not be listed, and when it belongs to another body.
                            string why = string.Equals(originBody, body.Name, StringComparison.OrdinalIgnoreCase)
                                ? $"The atom {atoms[atom].Label} is the Origin of the RigidBody {body.Name}; the Origin is not listed in its Members"
                                : $"The atom {atoms[atom].Label} is the Origin of the RigidBody {originBody} and a member of the RigidBody {body.Name}; an atom belongs to one group only";
                            pools.ErrorsWrite(members.LabelLine, 1160, members.ObjectClass, why);
                            return null;
                        }
                        if (memberOf.TryGetValue(atom, out string owner)) {
                            pools.ErrorsWrite(members.LabelLine, 1160, members.ObjectClass, $"The atom {atoms[atom].Label} is listed in the Members of the RigidBody {owner} and of the RigidBody {body.Name}; an atom belongs to one group only");
                            return null;
                        }
                        memberOf[atom] = body.Name;
                        entryByLabel[label] = entries.Count;
                        // Entries are created without an image, and entryByLabel records each
                        // entry's position so the MemberImage lines below can find it.
                        entries.Add(new GroupMemberEntry(atom, null));
                    }
                }

                // A MemberImage must not name the body's Origin, must name a listed member, and
                // may appear only once per member.
                foreach (GroupMemberImage image in body.MemberImages) {
                    if (string.Equals(image.Label, body.Origin, StringComparison.OrdinalIgnoreCase)) {
                        pools.ErrorsWrite(image.Line, 1230, image.ObjectClass, $"The atom {image.Label} is the Origin of the RigidBody {body.Name}, the written atom itself; remove the symmetry code {image.Symmetry}: delete its MemberImage line");
                        return null;
                    }
                    if (!entryByLabel.TryGetValue(image.Label, out int index)) {
                        pools.ErrorsWrite(image.Line, 1240, image.ObjectClass, $@"The MemberImage ""{image.Label}"" of the RigidBody {body.Name} names an atom that is not in its Members; list it in Members first");
                        return null;
                    }
                    if (entries[index].Image is not null) {
                        pools.ErrorsWrite(image.Line, 1160, image.ObjectClass, $"The atom {image.Label} has a second MemberImage in the RigidBody {body.Name}; write one MemberImage per member");
                        return null;
                    }
                    // The entry is read out, given its image and stored back at the same index.
                    GroupMemberEntry updated = entries[index];
                    updated.Image = image;
                    entries[index] = updated;
                }

                // Sorting happens only after all images are attached, because entryByLabel holds
                // indices into the unsorted list. The result is in atom-index order, not written
                // order.
                entries.Sort((a, b) => a.AtomIndex.CompareTo(b.AtomIndex));
                entriesByBody[body] = entries;
            }

            return entriesByBody;
        }

        /// <summary>Captures one body's references (all the member diagnostics were produced by CheckRigidMembers;
        /// returns null when this body is not usable).</summary>
        private RigidBodyReference CaptureRigidBody(
            RigidBody body, List<GroupMemberEntry> listed,
            [NotNull] List<AtomBase> atoms,
            double[,] m, double[,] mReference,
            double[] referenceCell, bool fromReferenceCell)
        {
            // The index is used without a -1 test; this relies on CheckRigidMembers having already
            // found the Origin label.
            int originIndex = FindAtomByLabel(atoms, body.Origin);
            AtomBase origin = atoms[originIndex];

            // refinable atom coordinates come from the Shift and the Rotation; @/! on an atom are not allowed
            if (HasRefinableCoordinate(origin)) {
                pools.ErrorsWrite(origin.Line, 2250, origin.ObjectClass, $"The coordinates of the atom {origin.Label}, the Origin of the RigidBody {body.Name}, come from its Shift; remove @ or ! from x y z");
                return null;
            }
            double[] originFrac = WrittenPosition(origin);

            // The stabilizer of the Origin position is used for nearest-image ties, for the pose
            // constraints and for the implicit members.
            IReadOnlyList<SymmetryOperation> stabilizer = RigidBodySymmetry.Stabilizer(Lattice.SpaceGroupOperations, originFrac);

            // Distances for the nearest image are measured with the metric of referenceCell, not
            // the current cell.
            iMatrix spaceMetric = CrystallographyMethods.BuildMetric(referenceCell);

            List<RigidBodyMemberReference> members = new List<RigidBodyMemberReference>();
            List<double[]> memberFrac = new List<double[]>();
            foreach (GroupMemberEntry entry in listed) {
                int atomIndex = entry.AtomIndex;
                AtomBase atom = atoms[atomIndex];
                if (HasRefinableCoordinate(atom)) {
                    pools.ErrorsWrite(atom.Line, 2250, atom.ObjectClass, $"The coordinates of the atom {atom.Label}, a member of the RigidBody {body.Name}, come from that RigidBody; remove @ or ! from x y z");
                    return null;
                }
                double[] written = WrittenPosition(atom);

                SymmetryOperation operation = null;
                // These defaults describe the identity: no operation, zero translation, and the
                // written position.
                int[] translation = new int[3];
                double[] position = written;
                string code;

                if (entry.Image is GroupMemberImage image) {
                    // the code written in the file
                    code = image.Symmetry;
                    // A code that fails to parse, or a blank code, is error 1230. The message says
                    // "empty" for a blank code and otherwise gives the parser's reason.
                    if (!CellGeometry.TryParseCode(code, out CellGeometry.OperationCode? parsed, out string parseError)
                        || string.IsNullOrWhiteSpace(code)) {
                        pools.ErrorsWrite(image.Line, 1230, image.ObjectClass, $"In the MemberImage of the atom {atom.Label}, {(string.IsNullOrWhiteSpace(code) ? "the symmetry code is empty" : parseError)}");
                        return null;
                    }

                    CellGeometry.OperationCode operationCode = parsed.Value;
                    // Operation is zero-based, and the message adds one. For example, an Operation
                    // of 4 with 4 available operations is rejected and reported as operation 5.
                    if (operationCode.Operation >= ItaOperations.Count) {
                        string space = SpaceGroup.ITCNumber == 0 || string.IsNullOrEmpty(SpaceGroup.HermannMauguin)
                                ? "the cell without a space group"
                                : "the space group " + SpaceGroup.HermannMauguin;
                        pools.ErrorsWrite(image.Line, 1230, image.ObjectClass, $"In the MemberImage of the atom {atom.Label}, the symmetry code {code} names the symmetry operation {operationCode.Operation + 1}, and {space} has {ItaOperations.Count} operations (listed in the results of the phase, Symmetry operations)");
                        return null;
                    }

                    operation = ItaOperations[operationCode.Operation];
                    translation = operationCode.Shift;

                    (double x, double y, double z) = operation.ApplyToPointRaw(written[0], written[1], written[2]);
                    // The member's image is the operation applied to its written coordinates, plus
                    // the integer cell translation.
                    position = [x + translation[0], y + translation[1], z + translation[2]];
                }
                else {
                    // no declaration: the image nearest to the Origin, measured with the metric of the
                    // reference cell; images tied at that distance are an error
                    NearestImageResult resolution = RigidBodySymmetry.ResolveNearestImage(
                        Lattice.SpaceGroupOperations, ItaOperations, stabilizer, originFrac, written, spaceMetric);
                    // Images tied at the nearest distance are error 1143, which asks for an
                    // explicit MemberImage.
                    if (resolution.Status == NearestImageStatus.Ambiguous) {
                        GroupMembers labelledMembers = body.Members;
                        pools.ErrorsWrite(labelledMembers.LabelLine, 1143, labelledMembers.ObjectClass,
                            $@"The atom {atom.Label} has images at the same distance from the Origin {origin.Label} of the RigidBody {body.Name} ({string.Join(", ", resolution.TiedCodes)}); write MemberImage ""{atom.Label}"" ""<code>"" to choose one");
                        return null;
                    }

                    code = resolution.Code;
                    // When the nearest image is the written atom, the identity code is stored and
                    // operation, translation and position keep their identity defaults.
                    if (IsWrittenAtom(resolution, written)) {
                        // the written atom itself is nearest: the identity code
                        code = "1_555";
                    }
                    else if (resolution.Operation < 0) {
                        // A negative operation means the nearest image has no code with
                        // translations within -4 to 4, and the body is rejected.
                        GroupMembers labelledMembers = body.Members;
                        pools.ErrorsWrite(labelledMembers.LabelLine, 1230, labelledMembers.ObjectClass,
                            $@"The image of the atom {atom.Label} nearest to the Origin {origin.Label} of the RigidBody {body.Name} has no symmetry code n_pqr with translations from -4 to 4; move the atom written in the Cell nearer to the Origin");
                        return null;
                    }
                    else {
                        operation = ItaOperations[resolution.Operation];
                        translation = resolution.Translation;
                        (double x, double y, double z) = operation.ApplyToPointRaw(written[0], written[1], written[2]);
                        position = [x + translation[0], y + translation[1], z + translation[2]];
                    }
                }

                // The last argument records whether the image was declared in the file or found as
                // the nearest one.
                members.Add(new RigidBodyMemberReference(atomIndex, operation, translation, code, entry.Image is not null));
                memberFrac.Add(position);
            }

            // Constraints use the current basis m, while the vectors below use mReference, the
            // basis of the reference cell.
            RigidBodyConstraints constraints = RigidBodySymmetry.Constraints(m, stabilizer);
            WarnForbiddenComponents(body, origin, constraints);
            WarnMembersOffTheOriginElements(body, origin, originFrac, atoms, members, memberFrac);

            // Each vector is the member's image offset from the Origin, taken to Cartesian with
            // the reference basis, in the order of members.
            double[][] vectors = RigidBodyMath.ReferenceVectors(mReference, originFrac, memberFrac);

            // an implicit member: an image of a written member through the stabilizer of the Origin
            RigidBodyImplicitMember[] implicitMembers = ImplicitMembers(
                atoms, members, memberFrac, vectors, originFrac, stabilizer, mReference);

            // The reference cell is copied into the reference, so later changes to referenceCell
            // do not reach it.
            return new RigidBodyReference(originIndex, originFrac, members.ToArray(), vectors, constraints, implicitMembers, mReference, referenceCell.ToArray(), fromReferenceCell);
        }

        /// <summary>The implicit members: images of the written members through the operations of the stabilizer of the Origin.</summary>
        /// <remarks>An image is kept once per distinct vector; the zero vector among the kept ones keeps an atom
        ///          written at the Origin itself from becoming implicit.</remarks>
        private RigidBodyImplicitMember[] ImplicitMembers(
            List<AtomBase> atoms, List<RigidBodyMemberReference> members, List<double[]> memberFrac, double[][] vectors,
            double[] originFrac,
            IReadOnlyList<SymmetryOperation> stabilizer, double[,] m)
        {
            // the degrees of freedom of the written members: the Origin itself carries none
            const double Tolerance = 1e-2;
            // The kept list starts with the zero vector plus every written member's vector. An
            // image that lands within 1e-2, in the Cartesian units of m, of the Origin or of any
            // kept vector is dropped. For example, a member lying on a mirror through the Origin
            // maps onto its own vector and adds nothing.
            List<double[]> vectorsKept = new List<double[]>([new double[3]]);
            vectorsKept.AddRange(vectors);
            List<RigidBodyImplicitMember> images = new List<RigidBodyImplicitMember>();
            foreach (SymmetryOperation operation in stabilizer) {
                // Operations whose rotation part is the identity are skipped, since they would
                // only reproduce the written vectors.
                if (operation.IsRotationIdentity)
                    continue;
                double[,] rotation = RigidBodySymmetry.Rotation(operation);
                for (int i = 0; i < members.Count; i++) {
                    double[] relative = memberFrac[i];
                    // Only the rotation part acts on the offset from the Origin; the operation's
                    // translation is not used here.
                    double[] image = RigidBodyMath.Mul(rotation,
                        [relative[0] - originFrac[0], relative[1] - originFrac[1], relative[2] - originFrac[2]]);
                    double[] vector = RigidBodyMath.Mul(m, image);

                    if (vectorsKept.Any(v =>
                            System.Math.Sqrt((v[0] - vector[0]) * (v[0] - vector[0]) + (v[1] - vector[1]) * (v[1] - vector[1]) + (v[2] - vector[2]) * (v[2] - vector[2])) < Tolerance))
                        continue;

                    vectorsKept.Add(vector);
                    double[] position = [originFrac[0] + image[0], originFrac[1] + image[1], originFrac[2] + image[2]];
                    // Each implicit member records the index of its written member, the rotation,
                    // and the code that takes the written atom to the image position.
                    images.Add(new RigidBodyImplicitMember(i, rotation, RigidBodySymmetry.ImageCode(ItaOperations, WrittenPosition(atoms[members[i].AtomIndex]), position)));
                }
            }
            return images.ToArray();
        }

        /// <summary>Warns about the orientation and strain directions the symmetry forbids — they are ignored the same.</summary>
        private void WarnForbiddenComponents(RigidBody body, AtomBase origin, RigidBodyConstraints constraints)
        {
            // Constant nodes never warn; only non-constant nodes in directions the constraint does
            // not mark free do, with one warning per node.
            void Check(RigidBodyVector vector, RigidBodyConstraint constraint, string[] names)
            {
                if (vector is null)
                    return;
                Node[] nodes = vector.Nodes.ToArray();
                for (int i = 0; i < nodes.Length; i++) {
                    if (nodes[i].IsConstant || constraint.Free[i])
                        continue;
                    pools.TerminalWrite(1,
                        $"WARNING: the {names[i]} of the RigidBody {body.Name} is ignored: the Origin {origin.Label} is on a symmetry element that forbids that direction");
                }
            }

            Check(body.Rotation, constraints.Rotation, ["w1", "w2", "w3"]);
            Check(body.Shift, constraints.Shift, ["t1", "t2", "t3"]);
            // Distortion is checked only with six nodes, matching the six-component strain
            // constraint.
            if (body.Distortion is { Nodes: { Count: 6 } distortion })
                Check(body.Distortion, constraints.Strain, ["e11", "e22", "e33", "e12", "e13", "e23"]);
        }

        /// <summary>Warns about members that sit on a symmetry element that does not pass through the Origin
        /// of their body: such a member leaves its special position when the cell or the pose changes.</summary>
        private void WarnMembersOffTheOriginElements(
            RigidBody body,
            AtomBase origin, double[] originFrac, [NotNull] List<AtomBase> atoms,
            List<RigidBodyMemberReference> members, List<double[]> memberFrac)
        {
            // Without space-group operations, no warnings are written.
            SpaceGroupOperations operations = Lattice.SpaceGroupOperations;
            if (operations is null)
                return;

            for (int i = 0; i < members.Count; i++) {
                double[] member = memberFrac[i];
                // For each non-identity operation of the member's site symmetry, the Origin is
                // mapped by the same operation. If it lands on itself up to a whole lattice
                // translation, the element passes through the Origin.
                foreach (SymmetryOperation operation in operations.GetSiteSymmetry(member[0], member[1], member[2]).Operations) {
                    if (operation.IsRotationIdentity)
                        continue;
                    (double ox, double oy, double oz) = operation.ApplyToPointRaw(originFrac[0], originFrac[1], originFrac[2]);
                    // For example, with the Origin at (0, 0, 0) and the operation (x, y, 1 - z),
                    // the Origin goes to z = 1 and the difference of 1 is integral, so nothing is
                    // written. With (x, y, 1/2 - z), the difference is 0.5 and the warning is
                    // written.
                    double differenceX = ox - originFrac[0];
                    double differenceY = oy - originFrac[1];
                    double differenceZ = oz - originFrac[2];
                    // the Origin is on a translated axis or plane through the member: nothing to do
                    if (System.Math.Abs(differenceX - System.Math.Round(differenceX)) < 1e-6
                        && System.Math.Abs(differenceY - System.Math.Round(differenceY)) < 1e-6
                        && System.Math.Abs(differenceZ - System.Math.Round(differenceZ)) < 1e-6)
                        continue;
                    pools.TerminalWrite(1,
                        $"WARNING: the atom {atoms[members[i].AtomIndex].Label}, a member of the RigidBody {body.Name}, is on a symmetry element that does not pass through its Origin {origin.Label}; it leaves its special position when the cell or the pose changes; put the Origin on the symmetry element");
                    // At most one warning is written per member, even when several elements miss
                    // the Origin.
                    break;
                }
            }
        }

        /// <summary>
        /// True when any coordinate node of the atom is a fit node. Origins and members are
        /// rejected with such coordinates because their positions come from the body.
        /// </summary>
        private static bool HasRefinableCoordinate(AtomBase atom)
        {
            return atom.nX.IsFit || atom.nY.IsFit || atom.nZ.IsFit;
        }

        /// <summary>
        /// Evaluates the three coordinate nodes without a carrier, unlike EffectivePositions, which
        /// passes carrierCalc.
        /// </summary>
        private double[] WrittenPosition(AtomBase atom)
        {
            return [
                pools.EvaluateNode(atom.nX),
                pools.EvaluateNode(atom.nY),
                pools.EvaluateNode(atom.nZ)];
        }

        /// <summary>Index (0-based) of the declared atom labelled <paramref name="label"/>, -1 if none.</summary>
        private static int FindAtomByLabel(List<AtomBase> atoms, string label)
        {
            // A blank label never matches. Otherwise the first atom whose label matches
            // case-insensitively wins, even when several share it.
            if (string.IsNullOrWhiteSpace(label))
                return -1;
            for (int i = 0; i < atoms.Count; i++) {
                if (string.Equals(atoms[i].Label, label, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>Number of declared atoms carrying <paramref name="label"/>.</summary>
        private static int CountAtomsByLabel(List<AtomBase> atoms, string label)
        {
            return atoms.Count(a => string.Equals(a.Label, label, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>True when the nearest image is the atom written itself.</summary>
        private static bool IsWrittenAtom(NearestImageResult nearest, double[] written)
        {
            // Since && binds tighter than ||, this is true for the identity code, or when all
            // three image coordinates are within 1e-9 of the written ones.
            return nearest.Code == "1_555"
                || System.Math.Abs(nearest.Image[0] - written[0]) < 1e-9
                && System.Math.Abs(nearest.Image[1] - written[1]) < 1e-9
                && System.Math.Abs(nearest.Image[2] - written[2]) < 1e-9;
        }
    }
}
