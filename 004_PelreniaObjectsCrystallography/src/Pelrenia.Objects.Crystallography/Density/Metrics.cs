using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Pelrenia.Crystallography;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.Atoms;
using Pelrenia.Results;

namespace Pelrenia.Objects.Crystallography;

/// <summary>
/// The geometric functions of a Cell — distances, angles, bond valences, the
/// global instability index, the volume and the density — evaluated for the
/// function nodes of the refinement graph, with an optional differential
/// thermal correction of the distances.
/// </summary>
public sealed partial class CellGeometry : ICellGeometry, IRefinementCycleHook
    {
        #region Declarations

        /// <summary>
        /// Also used by Evaluate, whose message adds "finite and positive" after this text.
        /// </summary>
        public const string ThermalNeedsTemperatureText = "needs the Temperature of the Experimental (kelvin), from which the differential thermal correction of the distances is calculated";

        /// <summary>An image closer than this is not taken as a neighbour.</summary>
        private const double MinContactDistance = 0.4;

        /// <summary>The lattice translations searched per axis for a nearest image.</summary>
        private const int NearestShift = 2;

        /// <summary>The tolerance with which a bond vector is matched to a contact of the frozen shell.</summary>
        private const double ThermalContactTolerance = 1e-06;

        private readonly Cell cell;
        private readonly IPools pools;

        /// <summary>
        /// One bound function: its atoms, its dependency roots, its optional codes, and the images
        /// and contact chosen once and cached until it is bound again or reset.
        /// </summary>
        private sealed class Binding
            {
            /// <summary>The indices, in the Cell, of the atoms the function names.</summary>
            public required int[] Atoms { get; init; }

            /// <summary>The nodes the function depends on, refreshed before it is evaluated.</summary>
            public required Node[] Roots { get; init; }

            /// <summary>The optional symmetry codes of the function's atoms (`3_456` is the symmetry operation 3 with the lattice translation `[-2 -1 1]`... read as digit minus 5).</summary>
            public required OperationCode?[] Codes { get; init; }

            /// <summary>The nearest images chosen on the first evaluation.</summary>
            public Image[]? Nearest { get; set; }

            /// <summary>The index of the bond in the frozen shell, minus one when it is not a contact of it.</summary>
            public int? ThermalContact { get; set; }
            }

        /// <summary>
        /// Operation is zero-based, TryParseCode subtracting one; A, B and C are the written digits
        /// minus five, so each lies between -5 and 4.
        /// </summary>
        internal readonly record struct OperationCode(int Operation, int A, int B, int C)
            {
            /// <summary>The lattice translation as three integers.</summary>
            public int[] Shift => [A, B, C];
            }

        /// <summary>One image of an atom: its frozen position and the lattice translation.</summary>
        private readonly record struct Image(int Position, int A, int B, int C)
            {
            /// <summary>The lattice translation of the image.</summary>
            public int[] Shift => [A, B, C];
            }

        /// <summary>The bindings, keyed by the node reference.</summary>
        private readonly Dictionary<CellFunctionNode, Binding> bindings =
            new(ReferenceEqualityComparer.Instance);

        /// <summary>Guards the bindings and the frozen state.</summary>
        private readonly object gate = new();

        /// <summary>The symmetry-generated positions of every atom, frozen on first use.</summary>
        private (iMatrix, double[])[][]? frozenPositions;

        /// <summary>The bond-valence coordination shell, frozen on first use.</summary>
        private FrozenValenceShell? frozenShell;

        /// <summary>The first contact per site of the frozen shell.</summary>
        private int[][]? frozenFirstPerSite;

        /// <summary>The groups of sites that share one position (mixed occupancy).</summary>
        private int[][]? mixedGroups;

    #region Thermal contribution

        /// <summary>The nodes of the `{temperature}` and of the `{u^system}`; the temperature one is null without them.</summary>
        private Node? temperatureNode, uSystematicNode;

        /// <summary>The thermal contributions of the frozen shell; null without a temperature.</summary>
        private ThermalContactDeltas? thermal;

        /// <summary>The temperature the contributions were evaluated at, NaN without them.</summary>
        private double thermalTemperature = double.NaN;
        #endregion

        #endregion

        #region Constructors

        /// <summary>
        /// Binds the geometry to its Cell.
        /// # Arguments
        /// 1) cell: The Cell whose cell and atoms the functions are made of.
        /// 2) pools: Where its nodes are evaluated.
        /// 3) thermalAnalyzer: The analyzer of the thermal contributions.
        /// # Examples
        /// `new CellGeometry(phaseCell, pools)`.
        /// </summary>
        public CellGeometry(Cell cell, IPools pools, IThermalBondAnalyzer? thermalAnalyzer = null)
            {
            this.cell = cell;
            this.pools = pools;
            // Without an analyzer given, a default one is built here and kept for the life of the
            // geometry.
            thermalAnalyzer ??= new ThermalBondAnalyzer(null);
            this.thermalAnalyzer = thermalAnalyzer;
            }

        /// <summary>The analyzer of the thermal contributions, built without an esd propagator by default.</summary>
        private readonly IThermalBondAnalyzer thermalAnalyzer;
        #endregion

        #region Public interface

        /// <summary>Resets the bindings, the frozen geometry and the thermal contributions.</summary>
        public void Reset()
            {
            lock (gate)
                {
                // Everything frozen is cleared together, so the next evaluation cannot mix a new
                // shell with old images or contributions.
                bindings.Clear();
                frozenPositions = null;
                frozenShell = null;
                frozenFirstPerSite = null;
                mixedGroups = null;
                temperatureNode = null;
                uSystematicNode = null;
                thermal = null;
                thermalTemperature = double.NaN;
                // HasThermal turns back on only when a thermal node is bound again.
                HasThermal = false;
                }
            }

        /// <summary>True when the Cell has any bound function.</summary>
        public bool HasBindings => bindings.Count > 0;

        /// <summary>True when a bound function asks for the thermal correction.</summary>
        public bool HasThermal { get; private set; }

        /// <summary>True when the Cell has a `{temperature}` for the thermal correction.</summary>
        public bool HasTemperature => temperatureNode is not null;

        /// <summary>
        /// Stores the Node of the `{temperature}` and the one of the `{u^system}`.
        /// # Arguments
        /// 1) temperature: The Node of the `{temperature}`.
        /// 2) uSystematic: The Node of the `{u^system}`.
        /// # Examples
        /// `cellGeometry.SetExperimental(temperatureNode, uSystematicNode)`.
        /// </summary>
        public void SetExperimental(Node temperature, Node? uSystematic)
            {
            lock (gate)
                {
                // This must come before TryBind of a thermal node, which fails with 1150 while no
                // temperature node is stored.
                temperatureNode = temperature;
                uSystematicNode = uSystematic;
                }
            }

        /// <summary>
        /// Binds a function node to the atoms it names and to its optional
        /// symmetry codes.
        /// # Arguments
        /// 1) node: The function node.
        /// 2) code: The diagnostic code.
        /// 3) message: The diagnostic text.
        /// # Returns
        /// 1) bool: True when bound.
        /// # Examples
        /// `geometry.TryBind(functionNode, out var code, out var message)`.
        /// </summary>
        public bool TryBind(CellFunctionNode node, out int code, out string message)
            {
            code = 0;
            message = string.Empty;
            // A Cell without atoms is read as empty, so any label then fails with 1240.
            var atoms = cell.Atoms ?? [];

            var needed = node.Kind switch
                {
                CellFunctionKind.Distance => 2,
                CellFunctionKind.Angle => 3,
                CellFunctionKind.InstabilityIndex or CellFunctionKind.Volume or CellFunctionKind.Density => 0,
                _ => 1, // the bond-valence functions read one site
                };
            // Extra arguments are allowed here; for a distance or an angle they are read as
            // symmetry codes below.
            if (node.Arguments.Count < needed)
                return Fail(out code, out message, 2430,
                    $"{node.Name} needs {needed} atom label(s)");
            if (node.IsThermal && temperatureNode is null)
                return Fail(out code, out message, 1150,
                    node.Name + " needs the Temperature of the Experimental (kelvin), from which " +
                    "the differential thermal correction of the distances is calculated");

            var indices = new int[needed];
            for (var i = 0; i < needed; i++)
                {
                var label = node.Arguments[i];
                var found = new List<int>();
                for (var j = 0; j < atoms.Count; j++)
                    {
                    // Labels match case-insensitively, so "O1" and "o1" in one Cell count as
                    // repeated and neither can be referenced.
                    if (!string.Equals(atoms[j].Label, label, StringComparison.OrdinalIgnoreCase))
                        continue;
                    found.Add(j);
                    }

                if (found.Count == 0)
                    return Fail(out code, out message, 1240,
                        $"atom label \"{label}\" is not written in this Cell");
                if (found.Count > 1)
                    return Fail(out code, out message, 1160,
                        $"the atom label \"{label}\" is repeated in this Cell " +
                        $"(lines {string.Join(", ", found.Select(k => atoms[k].Line))}) and cannot be referenced");

                // found holds exactly one index here.
                indices[i] = found[0];
                }

            // The optional symmetry codes: one for a distance, two for an angle.
            var codes = Array.Empty<OperationCode?>();
            if (node.Kind == CellFunctionKind.Distance)
                {
                codes = new OperationCode?[1];
                // The third argument is the code of the second atom; without it the code stays
                // null and the nearest image is used.
                if (node.Arguments.Count > 2 && !TryParseCode(node.Arguments[2], out codes[0], out message))
                    return Fail(out code, out message, 1230, message);
                }
            else if (node.Kind == CellFunctionKind.Angle)
                {
                codes = new OperationCode?[2];
                // The fourth and fifth arguments are the codes of the first and third atoms; both
                // are parsed before the binding is stored, so both or neither are kept.
                if (node.Arguments.Count > 3)
                    {
                    if (!TryParseCode(node.Arguments[3], out codes[0], out message) || !TryParseCode(node.Arguments[4], out codes[1], out message))
                        return Fail(out code, out message, 1230, message);
                    }
                // With the same atom at both ends, the nearest images cannot tell the angles apart.
                else if (indices[0] == indices[2])
                    return Fail(out code, out message, 2430,
                        $"AngleFromCell needs the symmetry codes of the first and third atoms when they are the same atom (\"{node.Arguments[0]}\"), to choose between the angles");
                }

            lock (gate)
                {
                // Binding a node again replaces its earlier binding, dropping any cached images or
                // contact.
                bindings[node] = new Binding
                    {
                    Atoms = indices,
                    Codes = codes,
                    Roots = RootsFor(node.Kind, indices)
                    };
                HasThermal |= node.IsThermal;
                }
            // Bind runs outside the lock and only after the binding is stored.
            node.Bind(this);
            return true;
            }

        /// <summary>
        /// Binds a bond-valence sum and an expected-valence function for every
        /// site (or group of mixed sites) of the Cell with a nonzero oxidation state.
        /// # Arguments
        /// 1) line: The line the function nodes are created at.
        /// # Returns
        /// 1) The two nodes and the `bvs_` label of each site.
        /// # Examples
        /// `geometry.BondValenceSites(line: 300)`.
        /// </summary>
        public List<(CellFunctionNode BondValence, CellFunctionNode ExpectedValence, string ShellLabel)> BondValenceSites(int line)
            => BondValenceSites(line, thermal: false);

        /// <summary>The same, with the thermal correction of the bond-valence sums when asked for.</summary>
        public List<(CellFunctionNode BondValence, CellFunctionNode ExpectedValence, string ShellLabel)> BondValenceSites(int line, bool thermal)
            {
            var result = new List<(CellFunctionNode BondValence, CellFunctionNode ExpectedValence, string ShellLabel)>();
            lock (gate)
                {
                // Thermal sums asked for without a temperature give an empty list, not an error.
                if ((cell.Atoms ?? []).Count == 0 || cell.Lattice is null || thermal && temperatureNode is null)
                    return result;

                var x = Coordinates();
                frozenPositions ??= FreezePositions(x);
                var sites = ValenceSites(x);
                // The mixed groups are found from the sites of the first call and kept until
                // Reset.
                mixedGroups ??= MixedGroups(sites);
                var atomOfLine = AtomOfLine();
                var done = new bool[sites.Count];
                for (var h = 0; h < sites.Count; h++)
                    {
                    if (done[h])
                        continue;
                    // A site in no group is handled as a group of one.
                    var group = MixedGroupOf(h) ?? [h];
                    foreach (var k in group)
                        done[k] = true;
                    // One site with a zero oxidation state skips its whole group, so no sum is
                    // bound for any of its sites.
                    if (group.Any(k => sites[k].Nox == 0))
                        continue;

                    // Sites of the same atom appear once in the label; two atoms sharing a
                    // position give, for example, "bvs_A1/B1".
                    var label = string.Join("/", group.DistinctBy(k => atomOfLine[k]).Select(k => sites[k].Site.Label));
                    // The nodes are bound to the atom of the first site of the group, under that
                    // site's label.
                    var atom = atomOfLine[h];
                    // The expected valence is absolute and never thermal, whatever is asked for
                    // the sum.
                    result.Add((BindSite(CellFunctionKind.BondValence, atom, sites[h].Site.Label, line, false, thermal),
                        BindSite(CellFunctionKind.ExpectedValence, atom, sites[h].Site.Label, line, true, false),
                        "bvs_" + label));
                    }
                }
            return result;
            }

        /// <summary>Creates and binds the function node of one site.</summary>
        private CellFunctionNode BindSite(CellFunctionKind kind, int atom, string label, int line, bool absolute, bool thermal = false)
            {
            // BindSite takes no lock of its own; BondValenceSites calls it inside the lock.
            var node = new CellFunctionNode(kind, [label], ref line, (INodeRuntime)pools, thermal) { IsAbsolute = absolute };
            int[] atoms = [atom];
            bindings[node] = new Binding
                {
                Atoms = atoms,
                Codes = [],
                Roots = RootsFor(kind, atoms)
                };
            HasThermal |= thermal;
            node.Bind(this);
            // Dependencies are processed only after Bind, once the binding exists.
            node.ProcessDependence();
            return node;
            }

        /// <summary>
        /// The symmetry operation a symmetry code names, by its index in the
        /// International Tables list of the Cell's space group.
        /// </summary>
        private bool TryOperation(CellFunctionNode node, OperationCode operationCode,
            out SymmetryOperation operation, out string? error)
            {
            error = null;

            var operations = cell.ItaOperations;
            // The index is zero-based and never negative, since TryParseCode accepts only n of 1
            // or more.
            if (operationCode.Operation < operations.Count)
                {
                operation = operations[operationCode.Operation];
                return true;
                }

            operation = null!;
            var space = cell.SpaceGroup.ITCNumber == 0 || string.IsNullOrEmpty(cell.SpaceGroup.HermannMauguin)
                ? "the cell without a space group" : $"the space group {cell.SpaceGroup.HermannMauguin}";
            // The code is written back as given: Operation 0 with A = -1, B = 0, C = 0 reads
            // "1_455".
            error = $"the symmetry code {operationCode.Operation + 1}_{5 + operationCode.A}{5 + operationCode.B}{5 + operationCode.C} of {node.Name} names the symmetry operation {operationCode.Operation + 1}, and {space} has {operations.Count} operations (listed in the results of the phase, Symmetry operations)";
            return false;
            }

        #endregion

        #region Binding helpers

        /// <summary>
        /// Parses an `n_pqr` symmetry code: n is the symmetry operation, from 1,
        /// and p, q, r are the lattice translation with 5 for 0.
        /// # Arguments
        /// 1) text: The code, as written.
        /// 2) operationCode: The operation and the shift, when the text is well written.
        /// 3) message: The diagnostic text.
        /// # Returns
        /// 1) bool: True when the text is an accepted code.
        /// # Examples
        /// `CellGeometry.TryParseCode("1_455", out var code, out var text)`.
        /// </summary>
        internal static bool TryParseCode(string text, out OperationCode? operationCode, out string message)
            {
            operationCode = null;
            message = string.Empty;
            // Surrounding blanks are dropped; NumberStyles.None then refuses a sign or inner space
            // in n.
            var match = SymmetryCodeRegex.Match(text.Trim());
            if (!match.Success || !int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var operationNumber) || operationNumber < 1)
                {
                message = $"the symmetry code \"{text}\" is not in the form n_pqr (symmetry operation n of the space group, from 1, in the International Tables order, and the lattice translation pqr, with 5 for 0)";
                return false;
                }

            // Each translation is its digit minus '5': "1_455" gives Operation 0 and the shift
            // (-1, 0, 0).
            operationCode = new OperationCode(operationNumber - 1, match.Groups[2].Value[0] - '5',
                match.Groups[3].Value[0] - '5', match.Groups[4].Value[0] - '5');
            return true;
            }

        private static readonly Regex SymmetryCodeRegex = new(@"^(\d+)_(\d)(\d)(\d)$", RegexOptions.CultureInvariant);

        /// <summary>Fails the binding with a diagnostic, nothing is kept.</summary>
        private static bool Fail(out int code, out string message, int c, string m)
            {
            code = c;
            message = m;
            return false;
            }

        /// <summary>
        /// The nodes a function depends on: the position roots of its atoms
        /// (all of them except for a distance, an angle, the volume and the
        /// density), the occupations and fractions of every atom (except for a
        /// distance, an angle and the volume), and the lattice parameters.
        /// </summary>
        private Node[] RootsFor(CellFunctionKind kind, int[] indices)
            {
            var roots = new List<Node>();
            var atoms = cell.Atoms ?? [];
            // A distance or an angle depends on the positions of its own atoms, a repeated atom
            // once; the other kinds, the instability index included, on every atom of the Cell.
            IEnumerable<int> atomRoots = kind switch
                {
                CellFunctionKind.Distance or CellFunctionKind.Angle => indices.Distinct(),
                CellFunctionKind.Volume or CellFunctionKind.Density => Array.Empty<int>(),
                _ => Enumerable.Range(0, atoms.Count),
                };
            foreach (var atom in atomRoots)
                roots.AddRange(cell.PositionRoots(atoms[atom]));

            // Occupations and element fractions are roots of the density and the bond-valence
            // kinds only.
            if (kind is not (CellFunctionKind.Distance or CellFunctionKind.Angle or CellFunctionKind.Volume))
                {
                foreach (var atom in atoms)
                    {
                    roots.Add(atom.nOccupation);
                    if (atom.IsSite)
                        foreach (var element in atom.Elements)
                            roots.Add(element.nFraction);
                    }
                }

            // Lattice parameters that are null are left out.
            if (cell.Lattice is not null)
                roots.AddRange(cell.Lattice.Parameters.Where(p => p is not null));
            return [.. roots];
            }

        /// <summary>The nodes the bound function depends on, empty when it is not bound.</summary>
        public IReadOnlyList<Node> RootNodes(CellFunctionNode node)
            {
            lock (gate)
                return bindings.TryGetValue(node, out var binding) ? binding.Roots : [];
            }

        /// <summary>Refreshes the nodes the bound function depends on.</summary>
        public void RefreshRoots(CellFunctionNode node)
            {
            lock (gate)
                {
                if (bindings.TryGetValue(node, out var binding))
                    Refresh(binding);
                }
            }

        /// <summary>One PreCalcule per root of the binding.</summary>
        private static void Refresh(Binding binding)
            {
            // Refresh takes no lock; its callers hold gate.
            foreach (var leaf in binding.Roots)
                leaf.PreCalculeNode();
            }

        #endregion
    }
