namespace Pelrenia.Objects.Crystallography;
using System;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;

    public sealed partial class CellGeometry
        {
        #region Distance and angle math

        /// <summary>
        /// The distance between the two atoms of the function: the second one
        /// placed by its symmetry code when there is one, otherwise on its
        /// nearest image, chosen once. With the thermal correction, the
        /// correction of the contact of the frozen shell is added.
        /// </summary>
        private double Distance(CellFunctionNode node, Binding binding, double[][] x, iMatrix g,
            out string? error, ref int code)
            {
            // error starts null and code is left as the caller passed it unless the thermal
            // correction fails below.
            error = null;
            var i = binding.Atoms[0];
            var j = binding.Atoms[1];

            double[] s1, s2;
            if (binding.Codes[0] is { } declared)
                {
                // An operation index past the list of the Cell's space group gives NaN with the
                // text from TryOperation.
                if (!TryOperation(node, declared, out var operation, out error))
                    return double.NaN;
                // With a declared code the first atom is read as stored; only the second is moved
                // by the operation and its shift.
                s1 = x[i];
                s2 = BondGeometryEsd.Position(operation, x[j], declared.Shift);
                }
            else
                {
                s1 = PositionOf(i, 0, x, [0, 0, 0]);
                // The whole conditional is what is assigned, so an empty array is cached as well:
                // a pair without an image stays NaN for this binding until it is bound again.
                var state = binding.Nearest ??= NearestImage(s1, j, x, g) is { } image ? new[] { image } : Array.Empty<Image>();
                if (state.Length == 0)
                    return double.NaN;
                var partner = state[0];
                s2 = PositionOf(j, partner.Position, x, partner.Shift);
                }

            var r0 = BondGeometryEsd.Distance(s1, s2, g);
            if (!node.IsThermal)
                return r0;
            // The contact of the frozen shell this bond is, found once.
            var first = FirstLineOf(i);
            // The contact index is looked up once and kept, minus one included; the bond vector is
            // fractional, second atom minus first.
            binding.ThermalContact ??= ThermalContactOf(first, j, [s2[0] - s1[0], s2[1] - s1[1], s2[2] - s1[2]], x);
            var t = binding.ThermalContact is >= 0 ? ThermalDelta(first, binding.ThermalContact.Value) : double.NaN;
            // Both a missing contact and an undefined correction end here with code 2210; the
            // message tells the two apart.
            if (double.IsNaN(t))
                {
                code = 2210;
                error = binding.ThermalContact is >= 0 ? $"the differential thermal correction of the bond \"{node.Arguments[0]}\"-\"{node.Arguments[1]}\" in {node.Name} is unknown (the U or the mass of one of the atoms is not defined)" : $"the pair \"{node.Arguments[0]}\"-\"{node.Arguments[1]}\" of {node.Name} is not a bond of the frozen bond-valence coordination shell of \"{node.Arguments[0]}\", and only a bond has a thermal correction";
                return double.NaN;
                }
            return r0 + t;
            }

        /// <summary>
        /// The index, in the frozen shell of a line, of the contact with the given
        /// neighbour atom along the given fractional vector, or minus one when the
        /// pair is not a contact of the shell.
        /// </summary>
        private int ThermalContactOf(int line, int neighbor, double[] vector, double[][] x)
            {
            var sites = ValenceSites(x);
            if (frozenShell is null || line >= frozenShell.Sites.Length || frozenShell.Sites[line] is not { } shell)
                return -1;
            var atomOfLine = AtomOfLine();
            var center = sites[line].Site.Positions[0];
            for (var k = 0; k < shell.Length; k++)
                {
                var contact = shell[k];
                // atomOfLine maps a site index of the shell to the atom index of the Cell, which
                // is what neighbor holds.
                if (atomOfLine[contact.NeighborSite] != neighbor)
                    continue;
                var q = sites[contact.NeighborSite].Site.Positions[contact.PositionIndex];
                // A contact matches when its neighbour position plus its lattice translation,
                // minus the centre, equals the vector within ThermalContactTolerance on each axis;
                // centre (0.1, 0.2, 0.3) and neighbour (0.9, 0.2, 0.3) with A = -1 give (-0.2, 0,
                // 0).
                if (System.Math.Abs(q[0] + contact.A - center[0] - vector[0]) < ThermalContactTolerance && System.Math.Abs(q[1] + contact.B - center[1] - vector[1]) < ThermalContactTolerance && System.Math.Abs(q[2] + contact.C - center[2] - vector[2]) < ThermalContactTolerance)
                    return k;
                }
            return -1;
            }

        /// <summary>
        /// The angle, in degrees, at the middle atom between the two outer ones,
        /// each placed by its symmetry code when both are given, otherwise on its
        /// nearest image, chosen once.
        /// </summary>
        private double Angle(CellFunctionNode node, Binding binding, double[][] x, iMatrix g, out string? error)
            {
            error = null;
            var i = binding.Atoms[0];
            var j = binding.Atoms[1];
            var k1 = binding.Atoms[2];

            // TryBind stores both codes or neither, so an angle never has only one declared code.
            if (binding.Codes[0] is { } declared && binding.Codes[1] is { } declared2)
                {
                if (!TryOperation(node, declared, out var operation1, out error) || !TryOperation(node, declared2, out var operation2, out error))
                    return double.NaN;
                // The middle atom is read as stored; only the outer atoms are moved by their
                // operations.
                return BondGeometryEsd.Angle(x[j], BondGeometryEsd.Position(operation1, x[i], declared.Shift), BondGeometryEsd.Position(operation2, x[k1], declared2.Shift), g);
                }

            var middle = PositionOf(j, 0, x, [0, 0, 0]);
            var state = binding.Nearest;
            if (state is null)
                {
                var first = NearestImage(middle, i, x, g);
                var second = NearestImage(middle, k1, x, g);
                // Both images or none are cached; if either search fails, the empty array keeps
                // this angle NaN for the binding.
                state = binding.Nearest = first is { } a && second is { } b1 ? new[] { a, b1 } : Array.Empty<Image>();
                }
            if (state.Length == 0)
                return double.NaN;
            // A non-empty state holds exactly two images here, the first for the first atom and
            // the second for the third.
            var initial = PositionOf(i, state[0].Position, x, state[0].Shift);
            var final = PositionOf(k1, state[1].Position, x, state[1].Shift);
            return BondGeometryEsd.Angle(middle, initial, final, g);
        }
        #endregion
        }
