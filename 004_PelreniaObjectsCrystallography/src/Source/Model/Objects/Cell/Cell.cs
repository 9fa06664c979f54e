/*
 * Builds a crystal cell object from parsed text fields. ProcessChildren sends each child field to
 * one of several places: the single bond-valence restraint slot, the atom list, the user HKL
 * reflections, the rigid bodies, or the cell-wide Uiso/Uaniso transform flags. AssignChildrenList
 * then trims those lists to what the current pass counted. BeforeProcess restores atoms from the
 * parsed snapshot, and PosProcess moves void atoms aside, rebuilds the lattice and registers the
 * cell for an inscription-level rewrite when any transform was requested. The Collect methods turn
 * those requests, and out-of-range Uaniso values, into (line, text) edits and lines to delete,
 * naming atoms through an optional identifier registry.
 */
using BaseLibrary.Collections;
using BaseLibrary.DependencyInjection;
using Pelrenia.Crystallography;
using Pelrenia.Crystallography.Symbols;
using Pelrenia.Enumerators;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.Atoms;
using Pelrenia.Objects.ObjectsBase;
using Pelrenia.Objects.Profiles;
using Pelrenia.Results;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Pelrenia.Objects.Crystallography
{
    public partial class Cell : ObjectBase
    {
        private static readonly PropertyType[][] _parametersType;
        private static (int, object, bool)[][] _parameterMin;
        private static (int, object, bool)[][] _parameterMax;

        private static readonly PropertyType[] _propertiesType;
        private static string[] _propertyNames;
        private static (int, object)[] _propertyDefault;
        private static (int, object, bool)[] _propertyMin;

        // "Cell" space group, then the 1 to 6 lattice parameters its crystal system needs; the property Z.
        static Cell()
        {
            // Six parameter layouts, where index n-1 is a String followed by n Decimals; for
            // example index 2 is [String, Decimal, Decimal, Decimal], a space group plus three
            // lattice values.
            _parametersType = [.. Enumerable.Range(1, 6).Select(n => (PropertyType[])[PropertyType.String, .. Enumerable.Repeat(PropertyType.Decimal, n)])];
            _propertiesType = [PropertyType.Integer];
            _propertyNames = ["Z"];
        }

        protected override int TerminalLevel => 4;

        protected override PropertyType[][] ParametersType => _parametersType;
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;
        protected override (int, object, bool)[][] ParameterMax => _parameterMax;

        protected override PropertyType[] PropertiesType => _propertiesType;
        protected override string[] PropertyNames => _propertyNames;
        protected override (int, object)[] PropertyDefault => _propertyDefault;
        protected override (int, object, bool)[] PropertyMin => _propertyMin;

        /// <summary>
        /// One child slot, Children[0], is shared by BondValenceRestraint and
        /// BondValenceRestraintThermal, so at most one of the two kinds can be held.
        /// </summary>
        protected override int TotalChildren => 1;
        /// <summary>
        /// Three child lists, indexed by position: 0 holds atoms, 1 holds user HKL reflections and
        /// 2 holds rigid bodies. CountChildrenList uses the same indices.
        /// </summary>
        protected override int TotalChildrenList => 3;

        private List<RigidBody> _rigidBodies;
        /// <summary>
        /// Returns an empty array rather than null when no rigid body was written, or when
        /// AssignChildrenList dropped them all.
        /// </summary>
        public IReadOnlyList<RigidBody> RigidBodies => (IReadOnlyList<RigidBody>)_rigidBodies ?? System.Array.Empty<RigidBody>();
        private RigidBodyReferenceSet rigidReferences = new RigidBodyReferenceSet();
        private bool rigidPlacementsSet;

        // ATOM label,... / ... end
        public List<AtomBase> Atoms { get => _atoms; private set => _atoms = value; }
        private List<AtomBase> _atoms;
        /// <summary>
        /// Snapshot of the atoms as parsed from text, voids included; BeforeProcess copies it back
        /// into _atoms so each pass starts from the text atoms.
        /// </summary>
        private List<AtomBase> _parsedAtoms;
        /// <summary>
        /// Void atoms split off by SplitVoids; null when the parsed atoms contain no void.
        /// </summary>
        private List<AtomBase> _voids;
        public IReadOnlyList<AtomBase> Voids { get => _voids; }
        /// <summary>
        /// Set by BeforeProcess and cleared by SplitVoids, so the split runs at most once per text
        /// rebuild.
        /// </summary>
        private bool _atomsFromText;

        // _Atom ...
        private int countAtom { get => CountChildrenList[0]; set => CountChildrenList[0] = value; }
        private int countAtomToVerify;
        private int countRealAtomToVerify;

        // REFLECTION_HKL ...
        private int countReflectionUser { get => CountChildrenList[1]; set => CountChildrenList[1] = value; }
        /// <summary>
        /// User reflections are reused by position across passes and updated in place; entries
        /// beyond the current count are removed in AssignChildrenList.
        /// </summary>
        private ListSlim<ReflectionHKLUser> _reflectionsUser;

        // CELL_reflection_HKL
        public bool ReflectionsChanged { get; set; }
        /// <summary>
        /// Cleared whenever the cell ends up with no atoms, either after trimming or when every
        /// atom is a void.
        /// </summary>
        private OrderedRefMap<ReflectionHKL> _reflections;
        public OrderedRefMap<ReflectionHKL> Reflections { get => _reflections; private set => _reflections = value; }

        // Z
        public int Z => Properties[0].ValueInteger;

        // IT_number
        private System.TimeSpan tti, ti;
        private SpaceGroupInfo _spaceGroup;
        public SpaceGroupInfo SpaceGroup { get => _spaceGroup; private set => _spaceGroup = value; }
        public SymmetryOperationsReconciliation SymmetryReconciliation { get; private set; }

        public const string HallOnlyMark = " [Hall only]";

        private static readonly double[] IdentityRotation;

        /// <summary>
        /// Starts as the default table; replacing it through ItaTable triggers a new
        /// reconciliation.
        /// </summary>
        private IItaSymmetryOperations itaTable = ItaSymmetryOperations.Default;
        internal IItaSymmetryOperations ItaTable
        {
            get => itaTable;
            set
            {
                // A null table is rejected before anything is stored. The reconciliation is
                // skipped while ITCNumber is 0, which is the case before a space group has been
                // identified.
                itaTable = value ?? throw new System.ArgumentNullException(nameof(value));
                if (SpaceGroup.ITCNumber != 0) ReconcileSymmetryOperations();
            }
        }

        /// <summary>
        /// Compares the operations declared by the current space group with the ITA table's entry
        /// for its Index. The reconciler's ordered list becomes ItaOperations, and the full
        /// reconciliation stays readable through SymmetryReconciliation.
        /// </summary>
        private void ReconcileSymmetryOperations()
        {
            var decl = SpaceGroupOperations.FromSpaceGroup(SpaceGroup);
            SymmetryReconciliation = SymmetryOperationsReconciler.Reconcile(decl.Operations, itaTable.For(SpaceGroup.Index));
            ItaOperations = SymmetryReconciliation.Ordered;
        }

        /// <summary>
        /// Before any reconciliation this holds the default table's entry for index -1.
        /// </summary>
        public IReadOnlyList<SymmetryOperation> ItaOperations { get; private set; } = ItaSymmetryOperations.Default.For(-1);

        private IWyckoffServices wyckoffServices;

        // The latest text write a degenerate lattice
        public bool IsDegenerate { get; private set; }
        private bool reflectionUserChanged, parametersChanged, spaceGroupChanged;

        // Node utils
        private readonly ConcurrentQueue<int> removeRef = new ConcurrentQueue<int>();

        public LatticeBase Lattice;
        public Laue? Laue;

        public HallOperation HallOperations;
        public iMatrix[] AllAtomPositionGenerator;

        private bool _transformAllUisoToUanisRequested;
        private int _transformAllUisoToUanisLine;
        private bool _transformAllUanisToUisoRequested;
        private int _transformAllUanisToUisoLine;

        private CellGeometry geometry;
        private ExperimentalAtomData atomData;

        public const string BondValenceFormsTogetherText =
            "BondValenceRestraint and BondValenceRestraintThermal cannot be written in the same Cell";

        /// <summary>
        /// Takes the table from atomData when present. Otherwise each read builds a new table, from
        /// the file path in pools if one is set, else the user table.
        /// </summary>
        public IBondValenceTable BondValence => atomData?.BondValence
            ?? (pools.BondValenceTablePath is { } path
                ? BondValenceTable.FromFile(path)
                : BondValenceTable.ForUser());

        /// <summary>
        /// Created on first access and then cached for the life of the cell.
        /// </summary>
        public CellGeometry Geometry => geometry ??= new CellGeometry(this, pools, null);

        public BondValenceRestraint BondValenceRestraint
            => Children?[0] as BondValenceRestraint;

        // Every pairwise site of the declared restraint, thermal or
        // chemical, as (siteA, siteB, sigma, siteLabel, line).
        public IReadOnlyList<(Node, Node, Node, string, int)> BondValenceTerms()
        {
            // The thermal restraint is checked first. Since both kinds share Children[0], at most
            // one of these branches applies.
            if (BondValenceRestraintThermal is { } thermal)
            {
                var allThermal = new List<(Node, Node, Node, string, int)>();
                // Each site pair from Geometry becomes one term, carrying the restraint's own
                // Sigma node and declaring line alongside the pair and its label.
                allThermal.AddRange(Geometry.BondValenceSites(thermal.Line, thermal: true)
                    .Select(s => ((Node)s.Item1, (Node)s.Item2, thermal.Sigma,
                        s.Item3, thermal.Line)));
                return allThermal.AsReadOnly();
            }

            if (BondValenceRestraint is not { } restraint)
            {
                // With no restraint declared, the result is an empty list rather than null.
                return System.Array.Empty<(Node, Node, Node, string, int)>();
            }

            var all = new List<(Node, Node, Node, string, int)>();
            all.AddRange(Geometry.BondValenceSites(restraint.Line)
                .Select(s => ((Node)s.Item1, (Node)s.Item2, restraint.Sigma,
                    s.Item3, restraint.Line)));
            return all.AsReadOnly();
        }

        public BondValenceRestraintThermal BondValenceRestraintThermal
            => Children?[0] as BondValenceRestraintThermal;

        private readonly IThermalBondAnalyzer thermalAnalyzer = new ThermalBondAnalyzer(null);

        // The restraint written in this cell, whether the chemical or the
        // thermal kind.
        public ObjectBase DeclaredBondValenceRestraint
            => (ObjectBase)BondValenceRestraint ?? BondValenceRestraintThermal;

        /// <summary>
        /// Walks the whole field tree depth first and returns the line of every field that has a
        /// non-empty ArrayVariableIndex; duplicate lines collapse in the set.
        /// </summary>
        public HashSet<int> VariableLines()
        {
            var lines = new HashSet<int>();
            Collect(ObjectFields.Children);
            return lines;

            void Collect(IEnumerable<ObjectFields> children)
            {
                foreach (var child in children)
                {
                    if (child.ArrayVariableIndex is { Length: > 0 })
                        lines.Add(child.Line);
                    // Recurses into every child, whether or not that child's own line was added.
                    Collect(child.Children);
                }
            }
        }

        /// <summary>
        /// The Wyckoff services may be left null here; BeforeProcessAnything resolves them from the
        /// container before any processing runs.
        /// </summary>
        public Cell(ObjectFields fields, IWyckoffServices wyckoffServices = null) : base(fields)
        {
            this.wyckoffServices = wyckoffServices;
        }

        protected override void BeforeProcessAnything()
        {
            // Throws when neither the constructor nor the container supplies a service.
            wyckoffServices ??= Locator.ConstantContainer.Resolve<IWyckoffServices>()
                                ?? throw new System.ArgumentNullException(nameof(wyckoffServices));
        }

        /// <summary>
        /// The checks run in a fixed order: the restraint kinds, RigidBody, the atom constructor,
        /// then the switch. A field claimed by an earlier check never reaches a later one.
        /// Returning false leaves the field unhandled by this cell.
        /// </summary>
        protected override bool ProcessChildren(ObjectFields field)
        {
            if (string.Equals(field.ObjectClass, "BondValenceRestraint", System.StringComparison.OrdinalIgnoreCase))
            {
                // Both restraint kinds increment the same counter, so the second restraint of
                // either kind is an error. For example, BondValenceRestraint followed by
                // BondValenceRestraintThermal brings the count to 2, and the message depends on
                // which kind already sits in the slot.
                CountChildren[0]++;
                if (CountChildren[0] == 1)
                {
                    // An object of the same kind is updated in place; an object of the other kind,
                    // left from an earlier pass, is replaced.
                    if (Children[0] is BondValenceRestraint existing)
                    {
                        existing.Update(field);
                    }
                    else
                    {
                        Children[0] = new BondValenceRestraint(field);
                    }
                }
                else
                {
                    // When the slot holds the other kind, the error says the two cannot be written
                    // together; otherwise it says the restraint was written twice. The field is
                    // still reported as handled.
                    var clash = Children[0] is BondValenceRestraintThermal
                        ? BondValenceFormsTogetherText
                        : "BondValenceRestraint can be written only once in a Cell";
                    pools.ErrorsWrite(field.Line, 1160, field.ObjectClass, clash);
                }
                return true;
            }

            if (string.Equals(field.ObjectClass, "BondValenceRestraintThermal", System.StringComparison.OrdinalIgnoreCase))
            {
                CountChildren[0]++;
                if (CountChildren[0] == 1)
                {
                    if (Children[0] is BondValenceRestraintThermal existing)
                    {
                        existing.Update(field);
                    }
                    else
                    {
                        Children[0] = new BondValenceRestraintThermal(field);
                    }
                }
                else
                {
                    var clash = Children[0] is BondValenceRestraint
                        ? BondValenceFormsTogetherText
                        : "BondValenceRestraintThermal can be written only once in a Cell";
                    pools.ErrorsWrite(field.Line, 1160, field.ObjectClass, clash);
                }
                return true;
            }

            if (string.Equals(field.ObjectClass, "RigidBody", System.StringComparison.OrdinalIgnoreCase))
            {
                ProcessRigidBody(field);
                return true;
            }

            // Passes the atom count by reference, so the atom constructor advances
            // CountChildrenList[0] itself when it accepts the field.
            if (AtomMethods.AtomConstructor(field, ref _atoms, ref CountChildrenList[0], SpaceGroup.WyckoffInfos, wyckoffServices))
            {
                return true;
            }

            // Matching is case-insensitive through ToUpperInvariant. Only REFLECTIONHKL falls
            // through to the reflection code below; the transform cases return early.
            switch (field.ObjectClass.ToUpperInvariant())
            {
                case "REFLECTIONHKL":
                    break;
                case "TRANSFORMUISOTOUANIS":
                    // Applies to every atom in the cell that has an evaluable Uiso.
                    // The rewrite stays deferred until PosProcess registers it.
                    _transformAllUisoToUanisRequested = true;
                    _transformAllUisoToUanisLine = field.Line;
                    return true;
                case "TRANSFORMUANISTOUISO":
                    // Converse of RequestTransformAllUisoToUanis: applies to every
                    // atom in the cell with a non-zero evaluable Uaniso.
                    _transformAllUanisToUisoRequested = true;
                    _transformAllUanisToUisoLine = field.Line;
                    return true;
                default:
                    return false;
            }

            // The position in the reflection list comes from the running count, so the nth
            // REFLECTIONHKL in the text always maps to entry n-1.
            countReflectionUser++;
            reflectionUserChanged = true;

            if ((_reflectionsUser ??= new()).Count < countReflectionUser)
            {
                // New entries start with Index int.MinValue; existing entries keep their object
                // and are only updated.
                _reflectionsUser.Add(new ReflectionHKLUser(field) { Index = int.MinValue });
            }
            else
                _reflectionsUser[countReflectionUser - 1].Update(field);

            return true;
        }

        protected override void ResetCountChildren()
        {
            base.ResetCountChildren();
            // Rigid-body references and both cell-level transform requests are cleared so a new
            // pass only sees directives it finds again.
            ResetRigidBodyReferences();
            if (_transformAllUisoToUanisRequested) _transformAllUisoToUanisRequested = false;
            if (_transformAllUanisToUisoRequested) _transformAllUanisToUisoRequested = false;
        }

        protected override void AssignChildrenList()
        {
            // Trims each list to the number of children counted in this pass. For example, five
            // stored atoms with a count of 3 lose the last two entries.
            if (_atoms?.Count > CountChildrenList[0])
            {
                _atoms.RemoveRange(CountChildrenList[0], _atoms.Count - CountChildrenList[0]);
                // A cell left with no atoms stores null and clears the computed reflections.
                if (_atoms.Count == 0)
                {
                    _atoms = null;
                    _reflections?.Clear();
                }
            }

            if (_reflectionsUser?.Count > CountChildrenList[1])
            {
                _reflectionsUser.RemoveRange(CountChildrenList[1], _reflectionsUser.Count - CountChildrenList[1]);

                // Records that user reflections were removed in this pass; AllwaysBeforeProcess
                // resets the flag.
                hadRefUser = true;
            }

            if (_rigidBodies?.Count > CountChildrenList[2])
            {
                _rigidBodies.RemoveRange(CountChildrenList[2], _rigidBodies.Count - CountChildrenList[2]);
                if (_rigidBodies.Count == 0) _rigidBodies = null;
            }

            // The published child lists are new lists built from the trimmed collections, or null
            // where a collection is null.
            ChildrensList[0] = _atoms?.Cast<ObjectBase>().ToList();
            ChildrensList[1] = _reflectionsUser?.Cast<ObjectBase>().ToList();
            ChildrensList[2] = _rigidBodies?.Cast<ObjectBase>().ToList();
        }

        private void ProcessRigidBody(ObjectFields field)
        {
            // The post-increment gives this body's zero-based slot and counts it at the same time.
            var i = CountChildrenList[2]++;
            RigidBody rigid;

            // Rigid bodies are reused by position, like reflections: an existing slot is updated,
            // and a new one is appended.
            if (i < (_rigidBodies ??= new List<RigidBody>()).Count)
            {
                rigid = _rigidBodies[i];
                rigid.Update(field);
            }
            else
            {
                rigid = new RigidBody(field);
                _rigidBodies.Add(rigid);
            }

            // Duplicate RIGIDBODY names in one cell.
            for (var j = 0; j < i; j++)
            {
                // Names are compared case-insensitively, and only against bodies earlier in this
                // pass.
                if (string.Equals(_rigidBodies[j].Name, rigid.Name, System.StringComparison.OrdinalIgnoreCase))
                {
                    pools.ErrorsWrite(field.Line, 1160,
                        field.ObjectClass, $"The RigidBody {rigid.Name} is already written in this Cell");
                    // The duplicate stays in the list and stays counted; only an error is written.
                    return;
                }
            }
        }

        internal int StructureFactorPasses { get; private set; } = 0;
        private bool hadRefUser;
        private bool lastComputerASF;
        private double lastDMin, lastDMax;
        private double[] lastLatticePar;

        private double[] initialLatticePar;
        private const double LatticeDivergenceRatioDefault = 0.5;

        private bool collectionRestoreRegistered;

        // Controls the ASF / F2
        private bool isASF = false;

        private double uSystematic;
        private double uSystematicInF2;
        private Node uSystematicNode;

        protected override void AllwaysBeforeProcess()
        {
            hadRefUser = false;
        }

        /// <summary>
        /// Maps both stored directive lines through the relocation map so later edits point at the
        /// current positions of those lines.
        /// </summary>
        protected override void RelocateOwnLines(System.Collections.Generic.IReadOnlyDictionary<int, ObjectFields> map)
        {
            _transformAllUisoToUanisLine = RelocatedLine(map, _transformAllUisoToUanisLine, "TransformUisoToUanis");
            _transformAllUanisToUisoLine = RelocatedLine(map, _transformAllUanisToUisoLine, "TransformUanisToUiso");
        }

        protected override void BeforeProcess()
        {
            // Text atoms rebuild from the parsed snapshot.
            _atoms = _parsedAtoms;
            _atomsFromText = true;
        }

        /// <summary>
        /// Moves void atoms out of _atoms into _voids and records the parsed list as the snapshot
        /// for the next BeforeProcess.
        /// </summary>
        private void SplitVoids()
        {
            // Only the text-parsed atoms carry voids.
            if (!_atomsFromText) return;

            _parsedAtoms = _atoms;
            _atomsFromText = false;

            // With no void present, _atoms keeps the whole parsed list and _voids is reset to
            // null.
            if (_parsedAtoms is null || !_parsedAtoms.Exists(atom => atom.IsVoid))
            {
                _atoms = _parsedAtoms;
                _voids = null;
                return;
            }

            var kept = new List<AtomBase>(_parsedAtoms.Count);
            var voids = new List<AtomBase>();

            foreach (var atom in _parsedAtoms)
            {
                (atom.IsVoid ? voids : kept).Add(atom);
            }

            _voids = voids;

            // The split preserves order: void and non-void atoms keep their relative positions in
            // their own lists.
            if (kept.Count > 0)
            {
                _atoms = kept;
            }
            else
            {
                // All atoms were voids: same empty state as a cell with no atoms.
                _atoms = null;
                _reflections?.Clear();
            }
        }

        protected override void PosProcess()
        {
            // SplitVoids runs before the cancel check, so the atom and void lists are consistent
            // even when the rest of the pass is skipped.
            SplitVoids();

            // A cancelled pass skips the lattice rebuild and any rewrite.
            if (pools.IsCancel) return;

            // The lattice is rebuilt before rewrites are registered; the Collect methods later
            // read geometry from Lattice.
            ProcessLattice();

            RegisterRewriteIfRequested();
        }

        private void RegisterRewriteIfRequested()
        {
            if (pools.IsCancel) return;

            bool anyAtomRequest = false;
            // Stops at the first atom that carries either per-atom transform request; one is
            // enough to register the cell.
            for (var i = 0; Atoms != null && i < Atoms.Count; i++)
            {
                if (Atoms[i].TransformUisoToUanisRequested
                    || Atoms[i].TransformUanisToUisoRequested)
                {
                    anyAtomRequest = true;
                    break;
                }
            }

            if (_transformAllUisoToUanisRequested
                || _transformAllUanisToUisoRequested
                || anyAtomRequest)
            {
                // Registration covers both directions and both levels. The Collect methods later
                // decide which atoms actually change.
                pools.RegisterInscriptionRewriteCell(this);
            }
        }

        /// <summary>
        /// Requests conversion of every atom in the cell whose Uiso
        /// evaluates cleanly; queues the set for the next Inscription-
        /// level splice.
        /// </summary>
        public void RequestTransformAllUisoToUanis(int directiveLine)
        {
            // Unlike the text directive, this request registers the cell at once instead of
            // waiting for PosProcess.
            _transformAllUisoToUanisRequested = true;
            _transformAllUisoToUanisLine = directiveLine;
            pools.RegisterInscriptionRewriteCell(this);
        }

        /// <summary>
        /// Converse of <see cref="RequestTransformAllUisoToUanis"/>:
        /// requests reduction of every atom's non-zero Uaniso block to
        /// a single equivalent-isotropic Uiso.
        /// </summary>
        public void RequestTransformAllUanisToUiso(int directiveLine)
        {
            _transformAllUanisToUisoRequested = true;
            _transformAllUanisToUisoLine = directiveLine;
            pools.RegisterInscriptionRewriteCell(this);
        }

        /// <summary>
        /// Collects the Uiso-to-Uaniso rewrites requested for this cell.
        /// </summary>
        public void CollectUisoToUanisRewrites(System.Collections.Generic.List<(int Line, string Text)> edits,
            System.Collections.Generic.List<int> directiveLines,
            Pelrenia.Crystallography.UanisIdentifierRegistry identifierRegistry = null)
        {
            // Without atoms, nothing is collected, not even the cell-level directive line.
            if (Atoms is null || Atoms.Count == 0) return;

            // Refresh the cached symbolic block so the on-demand transforms below see current lattice geometry.
            Lattice?.CalculeLatticeParameters();

            // A cell-level request contributes its directive line once and covers every atom.
            // Per-atom directive lines are added only when no cell-level request exists.
            bool cellLevel = _transformAllUisoToUanisRequested;
            if (cellLevel) directiveLines.Add(_transformAllUisoToUanisLine);

            // A missing lattice gives reciprocal cosines of 0, the values of a cell with
            // right-angled reciprocal axes.
            double cosAlphaS = Lattice?.CosAlphaS ?? 0.0;
            double cosBetaS  = Lattice?.CosBetaS  ?? 0.0;
            double cosGammaS = Lattice?.CosGammaS ?? 0.0;

            for (var i = 0; i < Atoms.Count; i++)
            {
                var atom = Atoms[i];
                // An identifier is reserved for every atom, requested or not, so the registry
                // numbering follows atom positions (i + 1).
                string identifier = IdentifierBase(atom, i + 1, identifierRegistry);

                if (cellLevel || atom.TransformUisoToUanisRequested)
                {
                    if (!cellLevel) directiveLines.Add(atom.TransformUisoToUanisLine);

                    if (atom.HasUanis) continue; // existing Uaniso wins; directive is a no-op
                    if (!atom.HasUiso) continue; // nothing to transform

                    var (x, y, z, uiso) = atom.EvaluatePositionAndUiso();
                    // Without a known space group (ITCNumber 0), no Wyckoff site is computed and
                    // the ADP constraints come from an empty set of site-symmetry rotations.
                    var wyckoff = SpaceGroup.ITCNumber != 0 ? atom.ComputeWyckoff(x, y, z) : null;
                    var adpConstraints = wyckoff is not null
                        ? wyckoff.GetAdpConstraints(SpaceGroup)
                        : AdpConstraints.FromSiteSymmetryRotations(System.Array.Empty<int[,]>());
                    string newText = Pelrenia.Crystallography.UanisServices.BuildUanisParametersText(
                        uiso, cosAlphaS, cosBetaS, cosGammaS, adpConstraints, identifier);
                    // The generated Uaniso parameter text is keyed by the atom's own line.
                    edits.Add((atom.Line, newText));
                }
            }
        }

        /// <summary>
        /// Collects the in-sphere physical-bounds clamp rewrites
        /// for this cell.
        /// </summary>
        public void CollectUanisPhysicalClampRewrites(
            System.Collections.Generic.List<(int Line, string Text)> edits,
            Pelrenia.Crystallography.UanisIdentifierRegistry identifierRegistry = null,
            double lowerBound = 0.0005, double upperBound = 0.075)
        {
            if (Atoms is null || Atoms.Count == 0) return;

            for (var i = 0; i < Atoms.Count; i++)
            {
                var atom = Atoms[i];
                string identifier = IdentifierBase(atom, i + 1, identifierRegistry);

                // Skip any marker-carrying Uaniso to respect user intent.
                if (!atom.HasUanis || atom.UanisLine < 0) continue;
                // Atoms with any non-empty Uaniso marker are left untouched.
                if (atom.UanisMarkers?.Any(m => m.Count > 0) == true) continue;

                // Only a full set of six evaluated components can be clamped; any other result
                // skips the atom.
                var components = atom.EvaluateUanisComponents();
                if (components is not { Length: 6 }) continue;

                // Components are clamped into the range from lowerBound to upperBound, by default
                // 0.0005 to 0.075. Only atoms where some component actually changed produce an
                // edit.
                var clamped = Pelrenia.Crystallography.UanisServices.ClampToPhysical(
                    components, lowerBound, upperBound, out var changed);
                if (!changed) continue;

                // The Wyckoff site here uses the atom's current X, Y and Z values rather than a
                // fresh evaluation.
                var wyckoff = SpaceGroup.ITCNumber != 0 ? atom.ComputeWyckoff(atom.X, atom.Y, atom.Z) : null;
                var adpConstraints = wyckoff is not null
                    ? wyckoff.GetAdpConstraints(SpaceGroup)
                    : AdpConstraints.FromSiteSymmetryRotations(System.Array.Empty<int[,]>());
                string newText = Pelrenia.Crystallography.UanisServices.BuildUanisParametersText(
                    clamped, adpConstraints, identifier);
                // Unlike the Uiso-to-Uaniso edit, this one is keyed by the Uaniso line.
                edits.Add((atom.UanisLine, newText));
            }
        }

        /// <summary>
        /// Counts atoms whose six evaluated Uaniso components fail the positive-definite test.
        /// Atoms without Uaniso, without a Uaniso line, or with fewer than six components are not
        /// counted.
        /// </summary>
        public int CountNonPositiveDefiniteUanis()
        {
            if (Atoms is null || Atoms.Count == 0) return 0;
            var count = 0;
            for (var i = 0; i < Atoms.Count; i++)
            {
                var atom = Atoms[i];
                if (!atom.HasUanis || atom.UanisLine < 0) continue;
                var components = atom.EvaluateUanisComponents();
                if (components is { Length: 6 }
                    && !Pelrenia.Crystallography.UanisServices.IsPositiveDefinite(components))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Collects the Uaniso-to-Uiso rewrites requested for this cell.
        /// </summary>
        public void CollectUanisToUisoRewrites(System.Collections.Generic.List<(int Line, string Text)> edits,
            System.Collections.Generic.List<int> linesToDelete)
        {
            if (Atoms is null || Atoms.Count == 0) return;

            // Refresh the cached symbolic block so the reduction reads current lattice geometry.
            Lattice?.CalculeLatticeParameters();

            // Directive lines go into linesToDelete here: the directives are removed from the
            // text, not rewritten.
            bool cellLevel = _transformAllUanisToUisoRequested;
            if (cellLevel) linesToDelete.Add(_transformAllUanisToUisoLine);

            // Both direct and reciprocal lattice values are read once for all atoms. A missing
            // lattice gives zeros.
            double newA     = Lattice?.A     ?? 0.0;
            double newB     = Lattice?.B     ?? 0.0;
            double newC     = Lattice?.C     ?? 0.0;
            double newAS    = Lattice?.AS    ?? 0.0;
            double newBS    = Lattice?.BS    ?? 0.0;
            double newCS    = Lattice?.CS    ?? 0.0;
            double newCosAl = Lattice?.CosAlpha ?? 0.0;
            double newCosBe = Lattice?.CosBeta  ?? 0.0;
            double newCosGa = Lattice?.CosGamma ?? 0.0;

            for (var i = 0; i < Atoms.Count; i++)
            {
                var atom = Atoms[i];
                // An atom with a per-atom request still adds its directive line for deletion even
                // when it has no Uaniso to reduce.
                if (!cellLevel && !atom.TransformUanisToUisoRequested) continue;
                if (!cellLevel) linesToDelete.Add(atom.TransformUanisToUisoLine);

                if (!atom.HasUanis) continue;

                // Node values are pre-calculated before the components are evaluated.
                atom.PreCalculateNode();
                var components = atom.EvaluateUanisComponents();
                if (components is not { Length: 6 }) continue;

                double ueq = Pelrenia.Crystallography.UanisServices.ComputeEquivalentUiso(
                    components, newA, newB, newC, newAS, newBS, newCS, newCosAl, newCosBe, newCosGa);

                // The atom line receives the equivalent isotropic value, and the separate Uaniso
                // line is queued for deletion.
                edits.Add((atom.Line, FormatUiso(ueq)));
                linesToDelete.Add(atom.UanisLine);
            }
        }

        /// <summary>
        /// Values below 1e-12 in magnitude print as "0". Others use six significant digits with
        /// invariant culture; for example, 0.0123456789 prints as "0.0123457".
        /// </summary>
        private static string FormatUiso(double value)
            => System.Math.Abs(value) < 1e-12
                ? "0"
: value.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Reserves the base name of every atom in order, so identifiers given out later by the
        /// registry avoid these names.
        /// </summary>
        public void ReserveUanisIdentifierBases(Pelrenia.Crystallography.UanisIdentifierRegistry identifierRegistry)
        {
            if (Atoms is null) return;
            for (var i = 0; i < Atoms.Count; i++)
                identifierRegistry.Reserve(BuildIdentifierBase(Atoms[i], i + 1));
        }

        private static string IdentifierBase(Pelrenia.Objects.Atoms.AtomBase atom, int oneBasedIndex,
            Pelrenia.Crystallography.UanisIdentifierRegistry identifierRegistry)
        {
            string baseName = BuildIdentifierBase(atom, oneBasedIndex);
            // The registry may return a different name than the base. When the registry is null or
            // returns null, the base name is used as is.
            return identifierRegistry?.Reserve(baseName) ?? baseName;
        }

        private static string BuildIdentifierBase(Pelrenia.Objects.Atoms.AtomBase atom, int oneBasedIndex)
        {
            // The label is used when it is not blank; otherwise "Site" for sites, else the
            // scattering factor's first item or "a". The one-based position is then appended, so
            // label "Fe" at position 1 gives "Fe1".
            string element = !string.IsNullOrWhiteSpace(atom.Label)
                ? atom.Label
                : (atom.IsSite ? "Site" : (atom.ScateringFactor.Item1 ?? "a"));
            return $"{element}{oneBasedIndex}";
        }
    }
}
