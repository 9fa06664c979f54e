/*
 * Turns one atom line of the input, or a Site line that holds several ions, into evaluated
 * crystallographic data: position, occupancy, Uiso or an anisotropic Uanis child, scattering
 * factor and Wyckoff descriptor. Parsing runs through the base-class hooks. AllwaysBeforeProcess
 * decides whether the object is a site or a void, ProcessChildren takes the Uanis, transform and
 * element lines, AssignChildrenList and VerifyCountChildren trim and check them, and AfterProcess
 * picks up the label. PreCalcule then evaluates the nodes each cycle and compares them with the
 * previous cycle's snapshots to raise PositionChanged, SpecialPosChanged and AtomChanged. The
 * weight, absorption and mole totals read the occupancy that PreCalcule stored.
 */
#region Using directives

using Pelrenia.Basic;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Results;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using BaseLibrary;
using BaseLibrary.Numbers;
using Pelrenia.Math.Nodes;
using Pelrenia.ProcessCodeBasic;
using static Pelrenia.Objects.GetterResultsObjectsMethods;
using static Pelrenia.ProcessCodeBasic.ProcessTextServices;

#endregion

namespace Pelrenia.Objects.Atoms
{
    /// <summary>
    /// Holds either a plain atom or a Site with element lines. AllwaysBeforeProcess recomputes
    /// which of the two it is from the object class.
    /// </summary>
    public class AtomBase : ObjectBase, IDebyeAtom
    {
        /// <summary>
        /// The constructor rejects null, so every method here calls the Wyckoff services without a
        /// check.
        /// </summary>
        private IWyckoffServices wyckoffServices;

        // ─── Parameter type arrays ────────────────────────────────────────────
        static readonly PropertyType[][] _parametersType = new PropertyType[][]
        {
            // x y z Oc Uiso, with the label first when written; without Uiso when a Uanis follows
            new PropertyType[] { PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal },
            new PropertyType[] { PropertyType.String, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal },
            new PropertyType[] { PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal },
            new PropertyType[] { PropertyType.String, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal }
        };

        /// <summary>
        /// Lower bounds for each parameter row, as (parameter index, bound, flag) triples matched
        /// to the rows of _parametersType. In the unlabelled row, index 3 is the occupancy and
        /// index 4 is Uiso, and both have 0 as their bound. A label in front shifts each index by
        /// one.
        /// </summary>
        static (int, object, bool)[][] _parameterMin = new (int, object, bool)[][]
        {
            new (int, object, bool)[] { (3, 0, true), (4, 0, true) },
            new (int, object, bool)[] { (4, 0, true), (5, 0, true) },
            new (int, object, bool)[] { (3, 0, true) },
            new (int, object, bool)[] { (4, 0, true) }
        };

        /// <summary>
        /// Upper bounds in the same form. Only the occupancy is capped, at 1, which is index 3
        /// without a label and index 4 with one.
        /// </summary>
        static (int, object, bool)[][] _parameterMax = new (int, object, bool)[][]
        {
            new (int, object, bool)[] { (3, 1, true) },
            new (int, object, bool)[] { (4, 1, true) },
            new (int, object, bool)[] { (3, 1, true) },
            new (int, object, bool)[] { (4, 1, true) }
        };

        /// <summary>
        /// The single property slot holds Nox as an integer. DeclaredNox reads it, and
        /// VerifyCountChildren refuses it on charged ions, on voids and on sites.
        /// </summary>
        static readonly PropertyType[] _propertiesType = new PropertyType[] { PropertyType.Integer };

        static readonly string[] _propertyNames = { "Nox" };

        /// <summary>
        /// Slack for the site total-occupancy check, so a total such as 1.0000000001 that comes
        /// from rounding still passes.
        /// </summary>
        private const double TotalOccupancyTolerance = 1e-9;

        // ─── Configuration constants ──────────────────────────────────────────
        protected override int TerminalLevel => 5;
        protected override PropertyType[][] ParametersType => _parametersType;
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;
        protected override (int, object, bool)[][] ParameterMax => _parameterMax;
        protected override PropertyType[] PropertiesType => _propertiesType;
        protected override string[] PropertyNames => _propertyNames;
        protected override int TotalChildren => 1;      // only Uanis (element slots come through ProcessChildren)
        protected override int TotalChildrenList => 1;  // site element lines

        // ─── Site / membership properties ────────────────────────────────────
        private bool _isSite;
        /// <summary>
        /// Site element objects are kept across processing cycles so that ProcessElement can update
        /// them in place. The list is null for a plain atom and for a site whose list came out
        /// empty.
        /// </summary>
        private List<SiteElement> _elements;
        /// <summary>
        /// Set from the object class in the constructor and again before each processing pass. A
        /// void adds no weight and no mass, and it may not carry Nox.
        /// </summary>
        private bool _isVoid;

        public static bool IsSiteWord(string word)
            => string.Equals(word, "Site", StringComparison.OrdinalIgnoreCase);

        public bool IsSite => _isSite;

        /// <summary>
        /// Never null for callers: a plain atom, or a site without elements, yields an empty array.
        /// </summary>
        public IReadOnlyList<SiteElement> Elements => (IReadOnlyList<SiteElement>)_elements ?? Array.Empty<SiteElement>();

        public bool IsVoid => _isVoid;

        // All symmetry-equivalent positions.
        public List<iMatrix> AsymUnitPositions { get; set; }

        // ─── Piled data ───────────────────────────────────────────────────────
        private (string, short, short, double[], double[], double) _scateringFactor;

        /// <summary>
        /// Item1 is the name reported as the result Type and compared against element ion types.
        /// Item2 minus one indexes AtomicWeight.AtomicInfos, and Item3 is the charge used as the
        /// Nox fallback. Assigning a new tuple zeroes Fn1 and Fn2, so only a later SetASF call puts
        /// them back.
        /// </summary>
        public (string, short, short, double[], double[], double) ScateringFactor
        {
            get => _scateringFactor;
            private set
            {
                _scateringFactor = value;
                _fn1 = 0;
                _fn2 = 0;
            }
        }

        // Nox declared explicitly in the input file (null when not written).
        public int? DeclaredNox => Properties?[0] is { IsNull: false } p ? p.ValueInteger : null;

        // Nox used by the bond valence analysis: the declared Nox, or the charge carried by
        // the scattering ion when none is declared.
        public int NoxForBondValence => DeclaredNox ?? ScateringFactor.Item3;

        // ─── Cached computed values ───────────────────────────────────────────
        private double _fn1;
        private double _fn2;

        /// <summary>
        /// Cached values taken from SetASF's Fns.xy, or 0 when none apply. GetResults prefers the
        /// Fns nodes whenever they exist.
        /// </summary>
        public double Fn1 => _fn1;
        public double Fn2 => _fn2;

        // ─── Evaluated node values ────────────────────────────────────────────
        private double _dOccupation;
        /// <summary>
        /// Values stored by PreCalcule at each cycle. The coordinates are stored after
        /// RoundSpecialPosition has been applied.
        /// </summary>
        private double _dUiso;
        private double _x;
        private double _y;
        private double _z;
        private string _label;
        /// <summary>
        /// Set when a TransformUisoToUanis or TransformUanisToUiso line is read. ResetCountChildren
        /// clears them each pass, so they stay set only while the line is still written. The stored
        /// line numbers follow moved lines through RelocateOwnLines.
        /// </summary>
        private bool _transformUisoToUanisRequested;
        private int _transformUisoToUanisLine;
        private bool _transformUanisToUisoRequested;
        private int _transformUanisToUisoLine;

        public double Occupation => _dOccupation;
        public double Uiso => _dUiso;
        public double X => _x;
        public double Y => _y;
        public double Z => _z;
        public string Label => _label;

        // True when the Wyckoff descriptor changed, or, without descriptors, when a
        // coordinate moved onto or off a special position since the previous cycle.
        public bool SpecialPosChanged { get; set; }

        // True when x, y or z changed this cycle.
        public bool PositionChanged { get; set; }

        // True when any atom datum changed this cycle (position, occupation, Uiso/Uanis).
        public bool AtomChanged { get; set; }

        /// <summary>
        /// Holds everything CapturePositionMarkers records and RestorePositionMarkers writes back:
        /// the previous coordinates, the previous and current Wyckoff descriptors, and the
        /// special-position flag.
        /// </summary>
        public readonly record struct PositionMarkers(double XOld, double YOld, double ZOld,
            WyckoffInfo WyckoffOld, WyckoffInfo Wyckoff, bool SpecialPosChanged);

        // Snapshot/restore of the position markers, for optimiser trial probes.
        public PositionMarkers CapturePositionMarkers()
            => new PositionMarkers(xOld, yOld, zOld, wyckoffOld, _wyckoff, SpecialPosChanged);

        /// <summary>
        /// Restoring xOld, yOld and zOld makes the next PreCalcule compare against the captured
        /// position rather than the trial one.
        /// </summary>
        public void RestorePositionMarkers(in PositionMarkers markers)
        {
            xOld = markers.XOld;
            yOld = markers.YOld;
            zOld = markers.ZOld;
            wyckoffOld = markers.WyckoffOld;
            _wyckoff = markers.Wyckoff;
            SpecialPosChanged = markers.SpecialPosChanged;
            PositionChanged = true;
            AtomChanged = true;   // conservative: next refinement evaluation
        }

        /// <summary>
        /// Zero until SetASF supplies an AtomInfo.
        /// </summary>
        public double AtomicAbsorption => AtomInfo != null ? AtomInfo.Abs : 0;

        /// <summary>
        /// Set only through SetASF. TotalWeigth, TotalWeigthEsd and GetResults read it without a
        /// null check, so they need SetASF to have run first.
        /// </summary>
        private AtomInfo AtomInfo;
        /// <summary>
        /// Candidate descriptors come from SetWyckoffInfos. _wyckoff is the candidate that matches
        /// the current position, and wyckoffOld is the one from the previous PreCalcule.
        /// </summary>
        private WyckoffInfo[] _wyckoffInfos;
        private WyckoffInfo _wyckoff;
        private WyckoffInfo wyckoffOld;

        public WyckoffInfo Wyckoff => _wyckoff;

        // Null when no Uanis child was declared (Uiso-only atom).
        private Uanis Uanis => Children?[0] as Uanis;

        public bool HasUanis => Uanis != null;

        // Rigid-body placement, set by the RigidBody node and consulted by EffectivePosition.
        public double[] RigidPlacement { get; private set; }

        /// <summary>
        /// Passing null clears the placement, and EffectivePosition, PreCalcule and GetResults then
        /// go back to the x/y/z nodes.
        /// </summary>
        public void SetRigidPlacement(double[] placement) => RigidPlacement = placement;

        // The atom's position as the structure factor sees it: the pose a RigidBody placed,
        // or the plain x/y/z nodes when no body claims the atom.
        public double[] EffectivePosition()
        {
            // The placement takes precedence over the nodes. Only its first three entries are
            // copied into a new array, so the caller never holds the stored placement itself.
            double[] p = RigidPlacement;
            if (p != null)
                return new double[] { p[0], p[1], p[2] };
            // Without a placement the three nodes are evaluated without a carrier, unlike
            // PreCalcule, which passes one.
            return new double[] { pools.EvaluateNode(nX), pools.EvaluateNode(nY), pools.EvaluateNode(nZ) };
        }

        // The x, y, z, occupation and Uiso nodes, in the order they are written after the label.
        private int P0 => Parameters[0] is PropertyString ? 1 : 0;
        /// <summary>
        /// P0 is 1 when the first parameter is the label string. So with "Fe1 0.1 0.2 0.3 1 0.01",
        /// nX is Parameters[1] and nUiso is Parameters[5]. Without a label they are Parameters[0]
        /// and Parameters[4].
        /// </summary>
        public Node nX => Parameters[P0].ValueDecimal;
        public Node nY => Parameters[P0 + 1].ValueDecimal;
        public Node nZ => Parameters[P0 + 2].ValueDecimal;
        public Node nOccupation => Parameters[P0 + 3].ValueDecimal;
        /// <summary>
        /// Null on a Uanis atom, which has no fifth decimal slot.
        /// </summary>
        public Node nUiso => HasUiso ? Parameters[P0 + 4].ValueDecimal : null;

        /// <summary>
        /// NaN when there is no Uanis child. PreCalcule reads these only when HasUanis is true.
        /// </summary>
        public double U11 => Uanis?.U11 ?? double.NaN;
        public double U22 => Uanis?.U22 ?? double.NaN;
        public double U33 => Uanis?.U33 ?? double.NaN;
        public double U12 => Uanis?.U12 ?? double.NaN;
        public double U13 => Uanis?.U13 ?? double.NaN;
        public double U23 => Uanis?.U23 ?? double.NaN;
        public bool TransformUisoToUanisRequested => _transformUisoToUanisRequested;
        public int TransformUisoToUanisLine => _transformUisoToUanisLine;
        public bool TransformUanisToUisoRequested => _transformUanisToUisoRequested;
        public int TransformUanisToUisoLine => _transformUanisToUisoLine;

        // True when the atom carries an isotropic parameter (Uiso): no Uanis child and
        // five decimal parameters.
        public bool HasUiso
        {
            get
            {
                if (HasUanis) return false;
                // Only decimals are counted, so a labelled Uiso atom with six parameters still has
                // five decimals and passes.
                return Parameters != null && Parameters.Count(p => p is PropertyDecimal) == 5;
            }
        }
        /// <summary>
        /// -1 when there is no Uanis child.
        /// </summary>
        public int UanisLine => Uanis?.Line ?? -1;

        // The six U^ij components at the current pose, in Uanis order.
        // Null when the atom has no Uanis child, e.g. a Uiso-only atom.
        public double[] EvaluateUanisComponents() => Uanis?.EvaluateComponents();

        // The six Uij expression nodes. Null when the atom has no Uanis child.
        public IReadOnlyList<Node> UanisComponentNodes => Uanis?.ComponentNodes;

        // ─── Dirty-check snapshots ────────────────────────────────────────────
        double occOld = double.MinValue, uisoOld = double.MinValue, uanisOld = double.MinValue;
        /// <summary>
        /// Seeded with double.MinValue so that the first PreCalcule finds every value changed and
        /// raises the change flags.
        /// </summary>
        double xOld = double.MinValue, yOld = double.MinValue, zOld = double.MinValue;

        // ─── All symmetry positions ───────────────────────────────────────────
        public List<iMatrix> AllPositions { get; } = new List<iMatrix>();

        /// <summary>
        /// Empty by default, so HasAdpMarkers stays false until SetAdpMarkers supplies markers.
        /// UanisMarkers starts null and is read with a null check.
        /// </summary>
        public IReadOnlyList<AdpMarkerNode> UisoMarkers { get; private set; } = Array.Empty<AdpMarkerNode>();

        public IReadOnlyList<AdpMarkerNode>[] UanisMarkers { get; private set; }

        /// <summary>
        /// True when Uiso markers exist or when any Uanis marker list is non-empty.
        /// </summary>
        public bool HasAdpMarkers => UisoMarkers.Count > 0
            || UanisMarkers?.Any(m => m.Count > 0) == true;

        /// <summary>
        /// Both arguments are stored as given and replace the previous markers.
        /// </summary>
        public void SetAdpMarkers(IReadOnlyList<AdpMarkerNode> uiso, IReadOnlyList<AdpMarkerNode>[] uanis)
        {
            UisoMarkers = uiso;
            UanisMarkers = uanis;
        }

        public UisoDebyeNode UisoDebye { get; private set; }

        public void SetUisoDebye(UisoDebyeNode node) { UisoDebye = node; }

        // ─── Constructor ──────────────────────────────────────────────────────
        public AtomBase(ObjectFields fields, IWyckoffServices wyckoffServices) : base(fields)
        {
            // _isVoid is set here as well as in AllwaysBeforeProcess, so IsVoid gives an answer
            // before the first processing pass. IsSite stays false until that pass.
            this.wyckoffServices = wyckoffServices ?? throw new ArgumentNullException(nameof(wyckoffServices));
            _isVoid = Pelrenia.Basic.Atoms.IsVoidSymbol(fields.ObjectClass);
        }

        // ─── Validation hooks ─────────────────────────────────────────────────
        protected override void AllwaysBeforeProcess()
        {
            // Recomputed on each pass from the current object class. The comparison ignores case,
            // so "SITE" counts too.
            _isSite = IsSiteWord(ObjectFields.ObjectClass);
            _isVoid = Pelrenia.Basic.Atoms.IsVoidSymbol(ObjectFields.ObjectClass);
        }

        protected override void AfterProcess()
        {
            // Every non-null string parameter is visited, so if more than one were present the
            // last one would win. The label keeps its old value when none is written.
            for (int i = 0; i < Parameters?.Count; i++)
            {
                if (!Parameters[i].IsNull && Parameters[i] is PropertyString ps)
                {
                    if (_label == null || _label != ps.Value)
                    {
                        _label = ps.Value;
                    }
                }
            }

            if (_isSite)
            {
                // A site takes its first element's scattering only while it has none yet. After
                // that, PreCalculeElements replaces it with the dominant element's scattering each
                // cycle.
                if (_elements?.Count > 0 && ScateringFactor.Item1 == null)
                {
                    SetScattering(_elements[0].ScateringFactor);
                }
            }
        }

        protected override void AssignChildrenList()
        {
            // Drop the elements that were not written this cycle.
            if (_elements?.Count > CountChildrenList[0])
            {
                // Elements beyond the count read this cycle are removed. For example, three stored
                // elements with two written leaves two.
                _elements.RemoveRange(CountChildrenList[0], _elements.Count - CountChildrenList[0]);
            }
            // An empty list is "none".
            if (_elements?.Count == 0) _elements = null;
            // Null when the site has no elements, and for a plain atom.
            ChildrensList[0] = _elements?.Cast<ObjectBase>().ToList();
        }

        protected override void VerifyCountChildren()
        {
            // Uanis is optional; absent entry in Children[] is fine.
            // Only fix up the Children[] array slot when needed.
            if (CountChildren[0] == 0 && Children[0] != null)
            {
                // A Uanis left over from an earlier cycle is swapped for the default slot value
                // when no Uanis line was read this time.
                Children[0] = ChildrenDefault[0];
            }

            // The consistency checks below are skipped after a cancel.
            if (pools.IsCancel)
                return;

            // ── Uanis / decimal-parameter consistency ──
            // Atom with a Uanis child must have exactly 4 decimal parameters;
            // without Uanis the 5th decimal parameter (Uiso) is required.
            int decimalCount = Parameters.Count(x => x is PropertyDecimal);
            string kind = _isSite ? "site" : "atom";
            // With a Uanis child four decimals are expected, and without one five. "Fe1 0.1 0.2
            // 0.3 1" alone reports 1143. "Fe1 0.1 0.2 0.3 1 0.01" plus a Uanis line reports 1144.
            if (decimalCount < 5 && !HasUanis)
            {
                pools.ErrorsWrite(Line, 1143, ObjectClass,
                    "The Uanis object must be assigned when the " + kind + " object only have 4 decimal parameter");
            }
            if (decimalCount == 5 && HasUanis)
            {
                pools.ErrorsWrite(Line, 1144, ObjectClass,
                    "The Uanis object only can be assigned when the " + kind + " object have 4 decimal parameter");
            }
            // Nox may only be declared for a neutral species: a charged ion already
            // carries its charge. Sites take charged ions in their elements.
            if (!_isSite && CountProperties?[0] > 0
                && AtomMethods.TryResolveIon(ObjectClass, out var ion) && ion.Item3 != 0)
            {
                // The message names the neutral element to write in place of the charged class.
                pools.ErrorsWrite(Properties[0].Line, 1144,
                    PropertyNames[0],
                    $"Nox can only be declared for a chemical species without charge (write {AtomMethods.GetNeutralElement(ObjectClass)}, not {ObjectClass}). Nox is used only in the bond valence analysis.");
            }
            // A void is a vacancy, not an ion: it has no charge, so Nox does not apply.
            if (_isVoid && CountProperties?[0] > 0)
            {
                pools.ErrorsWrite(Properties[0].Line, 1144,
                    PropertyNames[0],
                    "Nox does not apply to a void (Va): a void has no charge. Remove the Nox line.");
            }
            // The checks below apply only to sites.
            if (!_isSite) return;
            if (CountChildrenList[0] == 0)
            {
            // A site that had no element line read this cycle is an error.
            pools.ErrorsWrite(Line, 1150, ObjectClass,
                "The Site object must have at least one element line");
            }
            if (CountProperties?[0] > 0)
            {
                // Sites refuse Nox altogether. The code and text come from ErrorMethods, keyed by
                // the property name.
                var (eCode, eMessage) = ErrorMethods.GetObjectsError(PropertyNames[0]);
                pools.ErrorsWrite(Properties[0].Line, eCode, PropertyNames[0], eMessage);
            }
        }

        protected override void ResetCountChildren()
        {
            // The base reset runs first. The transform requests are then cleared, so each pass
            // must read their lines again to set them.
            base.ResetCountChildren();

            if (_transformUisoToUanisRequested)
            {
                _transformUisoToUanisRequested = false;
            }
            if (_transformUanisToUisoRequested)
            {
                _transformUanisToUisoRequested = false;
            }
        }

        protected override void RelocateOwnLines(IReadOnlyDictionary<int, ObjectFields> map)
        {
            // The remembered request lines are passed through the line map, so later reports still
            // point at the moved transform lines.
            _transformUisoToUanisLine = RelocatedLine(map, _transformUisoToUanisLine, "TransformUisoToUanis");
            _transformUanisToUisoLine = RelocatedLine(map, _transformUanisToUisoLine, "TransformUanisToUiso");
        }

        protected override bool ProcessChildren(ObjectFields field)
        {
            // Headers are upper-cased invariantly before matching, so any capitalisation of Uanis
            // or of the transform words is accepted.
            switch (field.ObjectClass.ToUpperInvariant())
            {
                case "UANIS":
                    // Counted before the test, so a second Uanis line raises the count to 2 and
                    // reports 1160 without touching the child. VerifyCountChildren then sees a
                    // nonzero count.
                    CountChildren[0]++;
                    if (CountChildren[0] == 1)
                    {
                        // An existing Uanis is updated in place rather than replaced, so the same
                        // object survives across cycles.
                        if (Children[0] is Uanis)
                            Children[0].Update(field);
                        else
                            Children[0] = new Uanis(field);
                    }
                    else
                        pools.ErrorsWrite(field.Line, 1160, field.ObjectClass, "");
                    return true;
                case "RIGIDMEMBER":
                    // The line is consumed with this error instead of being handed back as
                    // unhandled.
                    pools.ErrorsWrite(field.Line, 1240, field.ObjectClass,
                        RigidMemberRemovedMessage(field));
                    return true;
                case "TRANSFORMUISOTOUANIS":
                    _transformUisoToUanisRequested = true;
                    _transformUisoToUanisLine = field.Line;
                    return true;
                case "TRANSFORMUANISTOUISO":
                    _transformUanisToUisoRequested = true;
                    _transformUanisToUisoLine = field.Line;
                    return true;
            }
            // Sites carry their elements as element lines ("Fe3+ 0.5"). The reserved
            // headers above take priority; a line whose header resolves to an ion is
            // taken as an element of the site.
            if (_isSite && AtomMethods.TryResolveIon(field.ObjectClass, out var ion))
            {
                // For example, a site line "Fe3+ 0.5" resolves to an ion and becomes an element. A
                // header that resolves to nothing falls through to false.
                ProcessElement(field, ion);
                return true;
            }
            // False leaves the line unhandled by this override.
            return false;
        }

        // Replacement message for a RigidMember line. Membership moved to the body's own
        // header, and the atom is named by its label.
        private string RigidMemberRemovedMessage(ObjectFields field)
        {
            // Reads parameter x as trimmed text, with one leading and one trailing quote removed.
            // A parameter written with quotes around Ring gives Ring, and a missing parameter
            // gives an empty string.
            string Raw(int x)
            {
                List<(NodeType, string, int)> ParameterAsList = field.Parameters;
                if (ParameterAsList == null || ParameterAsList.Count <= x) return string.Empty;
                string s = ParameterAsList[x].Item2.Trim();
                if (s.Length > 0 && s[0] == '"') s = s.Substring(1);
                if (s.Length > 0 && s[s.Length - 1] == '"') s = s.Substring(0, s.Length - 1);
                return s;
            }
            // The first RigidMember parameter names the body and the second an image. Either may
            // be absent.
            string bodyLabel = Raw(0);
            string imageText = Raw(1);
            string bodyRef = bodyLabel.Length > 0 ? $"the RigidBody \"{bodyLabel}\"" : "its RigidBody";
            // The StringProperty is declared optional, so recovery may have stored
            // an empty (null-marked) value instead of never writing the slot.
            string labelText = Parameters?.OfType<PropertyString>().FirstOrDefault(p => !p.IsNull)?.Value
                ?? string.Empty;
            // Without a label, the message asks for one first, because the Members list names
            // atoms by label.
            if (string.IsNullOrWhiteSpace(labelText))
            {
                return "RigidMember is no longer part of the language. Remove this line, give this atom a label and list it in "
                    + $"{bodyRef}: write Members \"<label>\" inside the RigidBody";
            }
            // The MemberImage clause is added only when an image was written.
            string imageKeep = imageText.Length > 0
                ? $", and MemberImage \"{labelText}\" \"{imageText}\" to keep that image"
                : string.Empty;
            return $"RigidMember is no longer part of the language. Remove this line and list the atom {labelText} in {bodyRef}: "
                + $"write Members \"{labelText}\" inside the RigidBody{imageKeep}";
        }

        private void ProcessElement(ObjectFields field, (string, short, short, double[], double[], double) ion)
        {
            // Duplicates are looked for only among elements already read this cycle. Slots left
            // from earlier cycles beyond that count are not compared.
            for (int j = 0; j < CountChildrenList[0]; j++)
            {
                if (_elements[j].IonType == ion.Item1)
                {
                    pools.ErrorsWrite(field.Line, 1160, field.ObjectClass,
                        "The ion " + ion.Item1 + " is already written in this Site");
                    return;
                }
            }
            // The count is raised first, and i is this element's slot. An existing SiteElement at
            // that slot is reused, otherwise a new one is appended, so slots follow input order.
            int i = CountChildrenList[0]++;
            if (i < (_elements ??= new List<SiteElement>()).Count)
            {
                _elements[i].Update(field);
                _elements[i].SetScattering(ion);
            }
            else
            {
                var el = new SiteElement(field);
                el.SetScattering(ion);
                _elements.Add(el);
            }
        }

        public (double x, double y, double z, double uiso) EvaluatePositionAndUiso()
        {
            double[] pos = EffectivePosition();
            // Uses the same rounding as PreCalcule, but starts from EffectivePosition and neither
            // stores values nor touches the change flags.
            double x = AtomMethods.RoundSpecialPosition(pos[0]);
            double y = AtomMethods.RoundSpecialPosition(pos[1]);
            double z = AtomMethods.RoundSpecialPosition(pos[2]);
            double uiso = pools.EvaluateNode(nUiso);
            return (x, y, z, uiso);
        }

        /// <summary>
        /// Null when no descriptors were set.
        /// </summary>
        public WyckoffInfo ComputeWyckoff(double x, double y, double z)
            => _wyckoffInfos != null ? wyckoffServices.GetWyckoffInfo(_wyckoffInfos, x, y, z) : null;

        // ─── PreCalcule ───────────────────────────────────────────────────────
        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            // Cancellation of the run or of the optimisation is checked between steps. An early
            // return keeps whatever the finished steps already stored.
            if (pools.IsCancel || pools.isCancelOptimiation)
                return;

            base.PreCalcule(carrierCalc, carrierRef);
            if (pools.IsCancel || pools.isCancelOptimiation)
                return;

            // The Uanis child, if any, is precalculated before the Uanis change key below reads
            // its components.
            for (int i = 0; i < Children?.Length; i++)
            {
                if (pools.IsCancel || pools.isCancelOptimiation) return;
                Children[i]?.PreCalcule(carrierCalc, carrierRef);
            }
            if (pools.IsCancel || pools.isCancelOptimiation)
                return;

            // A placed rigid body supplies the position instead of the x/y/z nodes.
            double[] rigid = RigidPlacement;
            if (rigid != null)
            {
                // Placement coordinates bypass the nodes and the carrier entirely.
                _x = AtomMethods.RoundSpecialPosition(rigid[0]);
                _y = AtomMethods.RoundSpecialPosition(rigid[1]);
                _z = AtomMethods.RoundSpecialPosition(rigid[2]);
            }
            else
            {
                _x = AtomMethods.RoundSpecialPosition(pools.EvaluateNode(nX, carrierCalc));
                _y = AtomMethods.RoundSpecialPosition(pools.EvaluateNode(nY, carrierCalc));
                _z = AtomMethods.RoundSpecialPosition(pools.EvaluateNode(nZ, carrierCalc));
            }

            // Exact comparison against the previous cycle's rounded values. The first call passes
            // because of the MinValue seeds.
            if (_x != xOld || _y != yOld || _z != zOld)
            {
                // This method only ever sets the change flags to true and never lowers them.
                PositionChanged = true;   // conservative; set before early return
                AtomChanged = true;       // a new position is a new structure factor
                wyckoffOld = _wyckoff;
                // A new position needs a new descriptor. The previous descriptor moves to
                // wyckoffOld for the comparison further down.
                _wyckoff = _wyckoffInfos.IsNull() ? null : wyckoffServices.GetWyckoffInfo(_wyckoffInfos, X, Y, Z);
            }
            // Covers a descriptor that SetWyckoffInfos reset to null while the position did not
            // move.
            if (_wyckoff.IsNull() && _wyckoffInfos.IsNotNull())
            {
                wyckoffOld = _wyckoff;
                _wyckoff = wyckoffServices.GetWyckoffInfo(_wyckoffInfos, X, Y, Z);
            }

            // The Wyckoff descriptor, when available, decides whether a coordinate is
            // fixed; otherwise the coordinate heuristic does.
            bool specialX = _wyckoff?.IsNotNull() == true
                ? wyckoffServices.IsFixedPosition(_wyckoff.X)
                : AtomMethods.IsSpecialPosition(_x);
            bool specialY = _wyckoff?.IsNotNull() == true
                ? wyckoffServices.IsFixedPosition(_wyckoff.Y)
                : AtomMethods.IsSpecialPosition(_y);
            bool specialZ = _wyckoff?.IsNotNull() == true
                ? wyckoffServices.IsFixedPosition(_wyckoff.Z)
                : AtomMethods.IsSpecialPosition(_z);

            // A coordinate on a fixed or special value may not be refined. Each offending node is
            // reported at level 4 with code 2250, showing its value in G4 form, such as 0.25 for
            // 0.25000001.
            if (specialX && nX.IsFit)
            {
                pools.AddErrorNode(4, Line, 2250, ObjectClass,
                    string.Format(CultureInfo.InvariantCulture, "Special atom position (x = {0}) can not be refinable", _x.ToString("G4", CultureInfo.InvariantCulture)), nX);
            }
            if (specialY && nY.IsFit)
            {
                pools.AddErrorNode(4, Line, 2250, ObjectClass,
                    string.Format(CultureInfo.InvariantCulture, "Special atom position (y = {0}) can not be refinable", _y.ToString("G4", CultureInfo.InvariantCulture)), nY);
            }
            if (specialZ && nZ.IsFit)
            {
                pools.AddErrorNode(4, Line, 2250, ObjectClass,
                    string.Format(CultureInfo.InvariantCulture, "Special atom position (z = {0}) can not be refinable", _z.ToString("G4", CultureInfo.InvariantCulture)), nZ);
            }

            if (pools.IsCancel || pools.isCancelOptimiation)
                return;
            // When a descriptor exists on either side, only a change of descriptor object counts,
            // so the same instance returned again means no change.
            if (_wyckoff != null || wyckoffOld != null)
            {
            if (!ReferenceEquals(_wyckoff, wyckoffOld))
                SpecialPosChanged = true;
            }
            else
            {
            // Without descriptors, a coordinate counts only if it moved and either its new or its
            // old value is special. Moving between two general values does not count.
            if (_x != xOld && (specialX || AtomMethods.IsSpecialPosition(xOld))
                || _y != yOld && (specialY || AtomMethods.IsSpecialPosition(yOld))
                || _z != zOld && (specialZ || AtomMethods.IsSpecialPosition(zOld)))
                SpecialPosChanged = true;
            }

            // The snapshots are updated only after every comparison, so all checks above see the
            // previous cycle's values.
            if (xOld != _x) xOld = _x;
            if (yOld != _y) yOld = _y;
            if (zOld != _z) zOld = _z;
            if (!ReferenceEquals(wyckoffOld, _wyckoff)) wyckoffOld = _wyckoff;

            // With a Uanis child, _dUiso is not evaluated and keeps its last value, so the Uiso
            // comparison below finds no change.
            _dOccupation = pools.EvaluateNode(nOccupation, carrierCalc);
            // Uiso is evaluated only when no Uanis is present.
            if (!HasUanis) _dUiso = pools.EvaluateNode(nUiso, carrierCalc);

            // Site elements are precalculated before the change checks below, since
            // they can set AtomChanged themselves.
            if (_isSite)
            {
                // Element occupancies depend on _dOccupation, so they are computed after it.
                PreCalculeElements(carrierCalc);
                if (pools.IsCancel || pools.isCancelOptimiation) return;
            }

            // Checked only when nothing has raised the flag yet. Occupation and Uiso are compared
            // for exact equality.
            if (!AtomChanged)
            {
                if (_dOccupation != occOld || _dUiso != uisoOld)
                    AtomChanged = true;
            }
            if (HasUanis)
            {
                // A weighted sum of the six components serves as the change key.
                double uanisKey = U11 + 3.0 * U22 + 7.0 * U33 + 11.0 * U12 + 13.0 * U13 + 17.0 * U23;
                // For example, U11 = 0.01, U22 = 0.02, U33 = 0.03 and no cross terms give 0.01 +
                // 0.06 + 0.21 = 0.28. A key different from last cycle's raises AtomChanged.
                if (!AtomChanged && uanisKey != uanisOld)
                    AtomChanged = true;
                if (uanisOld != uanisKey) uanisOld = uanisKey;
            }
            // Occupation and Uiso snapshots are kept for the next cycle's comparison.
            if (occOld != _dOccupation) occOld = _dOccupation;
            if (uisoOld != _dUiso) uisoOld = _dUiso;
        }

        private void PreCalculeElements(CarrierToCalcule carrierCalc)
        {
            if (_elements == null) return;
            // The search starts at index 0 with negative infinity, so even a negative occupancy
            // claims the first element. A tie keeps the earlier element because the test is
            // strict.
            int dominantIndex = 0;
            double dominantOcc = double.NegativeInfinity;
            for (int i = 0; i < _elements.Count; i++)
            {
                var el = _elements[i];
                // Elements get no reflection carrier.
                el.PreCalcule(carrierCalc, null);
                if (pools.IsCancel || pools.isCancelOptimiation)
                    return;
                // Each element's occupancy is the site occupancy times its fraction, for example
                // 0.9 × 0.5 = 0.45. A change from the stored value raises AtomChanged.
                double occ = _dOccupation * el.Fraction;
                if (el.Occupation != occ)
                {
                    el.Occupation = occ;
                    AtomChanged = true;
                }
                if (el.ScatteringChanged)
                {
                    // The element's flag is consumed here, so each scattering change raises
                    // AtomChanged exactly once.
                    el.ScatteringChanged = false;
                    AtomChanged = true;
                }
                if (occ > dominantOcc)
                {
                    dominantOcc = occ;
                    dominantIndex = i;
                }
            }
            // The site scatters as its most occupied element. SetScattering raises AtomChanged
            // only if that scattering differs from the current one.
            SetScattering(_elements[dominantIndex].ScateringFactor);
            VerifyTotalOccupancy();
        }

        // The total occupancy of a site — atom occupancy times the sum of its element
        // fractions — must lie between 0 and 1; a violation is reported at the terminal level.
        private void VerifyTotalOccupancy()
        {
            // Not checked during derivative calculation or ESD probing, nor when there are no
            // elements.
            if (pools.IsDerivCalcule || Pelrenia.Math.Nodes.NodeMethods.InEsdProbe || _elements is null) return;
            double sum = 0;
            for (int k = 0; k < _elements.Count; k++) sum += _elements[k].Fraction;
            double total = _dOccupation * sum;
            // For example, occupancy 1 with fractions 0.6 and 0.5 gives 1.1 and fails, while 1
            // with 0.5 and 0.5 gives 1.0 and passes.
            if (total >= -TotalOccupancyTolerance && total <= 1 + TotalOccupancyTolerance) return;
            // The occupancy node and every fraction node are reported together, since any of them
            // feeds the total.
            List<Node> nodes = new List<Node> { nOccupation };
            nodes.AddRange(_elements.Select(e => e.nFraction));
            pools.AddErrorNode(TerminalLevel, Line, 2220, ObjectClass,
                string.Create(CultureInfo.InvariantCulture,
                    $"The total occupancy of the site (occupancy × sum of the element fractions) must be between 0 and 1. Current value: {total:G5}"),
                nodes, false);
            // Above 1 the call receives 5 and 1.0, and below 0 it receives 1 and 0.0. The site is
            // named by its label, or by its class when it has no label.
            pools.ProcessNodeProblemsWhitoutVariables(nodes, "total occupancy",
                string.IsNullOrWhiteSpace(Label) ? ObjectClass : Label,
                total > 1 ? (byte)5 : (byte)1, total > 1 ? 1.0 : 0.0);
        }

        // ─── Setters ──────────────────────────────────────────────────────────
        public void SetScattering((string, short, short, double[], double[], double) value)
        {
            var cur = ScateringFactor;
            // Item4 and Item5 are arrays, so != compares references, and a new array with equal
            // contents still counts as a change.
            bool changed = cur.Item1 != value.Item1 || cur.Item2 != value.Item2 || cur.Item3 != value.Item3
                || cur.Item4 != value.Item4 || cur.Item5 != value.Item5 || cur.Item6 != value.Item6;
            if (changed)
            {
                // Assigning through the property zeroes Fn1 and Fn2.
                ScateringFactor = value;
                AtomChanged = true;
            }
        }

        public void SetASF(AtomInfo atomInfo, bool isASF)
        {
            if (atomInfo is null)
                throw new ArgumentNullException(nameof(atomInfo));
            // The swap happens only when a different instance arrives.
            if (AtomInfo == null || !ReferenceEquals(AtomInfo, atomInfo))
            {
                // Cached AtomInfo objects are shared by their element symbol. A later
                // atom request may therefore return a clean cached instance: the record
                // the atom held is wiped and the clean instance is kept.
                if (atomInfo.IsClean && AtomInfo != null && !AtomInfo.IsClean)
                    AtomInfo.ClearAllData();
                AtomInfo = atomInfo;
            }

            // Without ASF, or without Fns.xy data, the cached values are set to zero.
            if (!isASF || AtomInfo.Fns == null || AtomInfo.Fns.xy == null)
            {
                if (Fn1 != 0) _fn1 = 0;
                if (Fn2 != 0) _fn2 = 0;
                return;
            }

            // Read from the argument, which at this point is the same object as AtomInfo.
            _fn1 = atomInfo.Fns.xy.X;
            _fn2 = atomInfo.Fns.xy.Y;
        }

        public void SetWyckoffInfos(WyckoffInfo[] wyckoffInfos)
        {
            // Null drops the candidates but keeps _wyckoff. The descriptor stays until a position
            // change recomputes it, which then gives null.
            if (wyckoffInfos == null) { _wyckoffInfos = null; return; }
            // A different array resets the descriptor so that PreCalcule looks it up again, and
            // flags a special-position change. The same array reference changes nothing.
            if (_wyckoffInfos == null || _wyckoffInfos != wyckoffInfos)
            { _wyckoffInfos = wyckoffInfos; _wyckoff = null; SpecialPosChanged = true; }
        }

        // ─── Weight / absorption ──────────────────────────────────────────────
        public double TotalWeigth()
        {
            // Voids weigh nothing.
            if (_isVoid)
                return 0;

            if (!_isSite)
            {
                if (AllPositions is null) return 0;
                // Uses AtomInfo's weight when its atomic number is not 0, otherwise the table at
                // ScateringFactor.Item2 - 1. The weight is multiplied by multiplicity and
                // occupancy, for example 55.845 × 4 × 0.5 = 111.69.
                double weight = (AtomInfo.AtomicNumber != 0
                    ? AtomInfo.Weight
                    : AtomicWeight.AtomicInfos[ScateringFactor.Item2 - 1].Weigth);
                return weight * AllPositions.Count * _dOccupation;
            }

            double total = 0;
            // A site sums over its elements, each using its own occupancy, which is already the
            // site occupancy times its fraction.
            for (int i = 0; i < _elements?.Count; i++)
                total += ElementWeigth(_elements[i]);
            return total;
        }

        private double ElementWeigth(SiteElement element)
        {
            if (AllPositions is null) return 0;
            var ai = element.AtomInfo;
            // Falls back to the table at element.AtomicNumber - 1 when the element has no AtomInfo
            // or its atomic number is 0.
            double w = ai != null && ai.AtomicNumber != 0
                ? ai.Weight
                : AtomicWeight.AtomicInfos[element.AtomicNumber - 1].Weigth;
            return w * AllPositions.Count * element.Occupation;
        }

        public double WeightedAbsorption()
        {
            // A plain atom scales its absorption by its total weight. A site does this element by
            // element, each with its own absorption.
            if (!_isSite)
                return AtomicAbsorption * TotalWeigth();
            double total = 0;
            for (int i = 0; i < _elements?.Count; i++)
                total += _elements[i].AtomicAbsorption * ElementWeigth(_elements[i]);
            return total;
        }

        // Atomic mass for the Debye factor.
        public double AtomicMass
        {
            get
            {
                if (_isVoid)
                    return 0;
                // Without a known element, the table at Item2 - 1 is used. An Item2 of 0 or below
                // gives NaN.
                if (AtomInfo == null || AtomInfo.AtomicNumber == 0)
                    return ScateringFactor.Item2 > 0
                        ? AtomicWeight.AtomicInfos[ScateringFactor.Item2 - 1].Weigth
                        : double.NaN;
                return AtomInfo.Weight;
            }
        }

        public double MeanAtomicMass()
        {
            if (!_isSite)
                return AtomicMass;
            // Occupancy-weighted mean mass. A total that is zero, negative or NaN gives NaN.
            double total = Elements.Sum(e => e.Occupation);
            if (!(total > 0)) return double.NaN;
            return Elements.Sum(e => e.Occupation * e.AtomicMass) / total;
        }

        // Debye U of the atom; a site uses the fraction-weighted mean of its element masses.
        public double DebyeU(double temperature, double debyeTemperature, CarrierToCalcule carrierCalc)
        {
            double mass;
            if (!_isSite)
                mass = AtomicMass;
            else
            {
                // num sums the fractions and den sums fraction times mass, which the fraction
                // nodes give now through carrierCalc. Fe 0.5 with Ni 0.5 gives (0.5 × 55.845 + 0.5
                // × 58.693) / 1 = 57.269.
                double num = 0, den = 0;
                for (int i = 0; i < _elements?.Count; i++)
                {
                    double f = _elements[i].nFraction.GetValue(carrierCalc);
                    num += f;
                    den += f * _elements[i].AtomicMass;
                }
                mass = num > 0 ? den / num : double.NaN;
            }

            return DebyeMethods.DebyeU(temperature, debyeTemperature, mass);
        }

        // The element-fraction nodes behind a site's mass; none for a plain atom.
        public IEnumerable<Node> MassRootNodes()
        {
            // A plain atom yields nothing. A site yields one fraction node per element, in element
            // order.
            if (_isSite)
            {
                if (_elements == null)
                    yield break;
                foreach (var el in _elements)
                    yield return el.nFraction;
            }
        }

        // ─── ESD helpers ──────────────────────────────────────────────────────
        public double TotalWeigthEsd()
        {
            if (_isVoid)
                return 0;
            if (!_isSite)
            {
                // Table ESD times multiplicity times occupancy. A NaN ESD, an atomic number of 0
                // or null positions give 0.
                if (AllPositions != null && AtomInfo.AtomicNumber > 0 && !double.IsNaN(AtomicWeight.AtomicInfos[ScateringFactor.Item2 - 1].ESD))
                    return AtomicWeight.AtomicInfos[ScateringFactor.Item2 - 1].ESD * AllPositions.Count * _dOccupation;
                return 0;
            }
            double total = 0;
            for (int i = 0; i < _elements?.Count; i++)
            {
                var el = _elements[i];
                // Element ESDs are summed in the same way, skipping elements without an AtomInfo
                // or with a NaN ESD.
                if (AllPositions != null && el.AtomInfo != null && el.AtomInfo.AtomicNumber > 0 &&
                    !double.IsNaN(AtomicWeight.AtomicInfos[el.AtomicNumber - 1].ESD))
                    total += AtomicWeight.AtomicInfos[el.AtomicNumber - 1].ESD * AllPositions.Count * el.Occupation;
            }
            return total;
        }

        public double TotalMols()
        {
            // Multiplicity times occupancy, for example 4 × 0.5 = 2. A site sums multiplicity
            // times each element's occupancy.
            if (!_isSite)
                return AllPositions != null ? AllPositions.Count * _dOccupation : 0;
            double total = 0;
            for (int i = 0; i < _elements?.Count; i++)
                total += AllPositions == null ? 0 : AllPositions.Count * _elements[i].Occupation;
            return total;
        }

        // ─── Result population ────────────────────────────────────────────────
        public void GetResults(ResultsAtom resultAtom, CarrierToCalcule carrierCalc)
        {
            resultAtom.Label = Label;
            // A void is reported as "Va" whatever scattering it holds. SiteFraction is reset
            // because this overload describes the whole atom.
            resultAtom.Type = _isVoid ? "Va" : ScateringFactor.Item1;
            resultAtom.IsSiteElement = false;
            resultAtom.SiteFraction = new NumberESD();
            double[] rp = RigidPlacement;
            if (rp != null)
            {
                // Rigid body: the placed offsets are exact node values, not optimisation
                // results, so they always print with the calculated figures.
                resultAtom.X = new NumberESD(rp[0], "G6");
                resultAtom.Y = new NumberESD(rp[1], "G6");
                resultAtom.Z = new NumberESD(rp[2], "G6");
            }
            else
            {
                resultAtom.X = GetNumberESD(nX, "G6", carrierCalc);
                resultAtom.Y = GetNumberESD(nY, "G6", carrierCalc);
                resultAtom.Z = GetNumberESD(nZ, "G6", carrierCalc);
            }
            // A Uanis atom leaves Uiso unset on the result.
            if (!HasUanis)
                resultAtom.Uiso = GetNumberESD(nUiso, "G6", carrierCalc);
            // Fn1/Fn2 come from their nodes when present (they carry an ESD),
            // otherwise from the cached values.
            resultAtom.Occupation = GetNumberESD(nOccupation, "G6", carrierCalc);
            if (AtomInfo.Fns != null && AtomInfo.Fns.X != null)
            {
                resultAtom.Fn1 = GetNumberESD(AtomInfo.Fns.X, "G6", carrierCalc);
                resultAtom.Fn2 = GetNumberESD(AtomInfo.Fns.Y, "G6", carrierCalc);
            }
            else
            {
                resultAtom.Fn1 = new NumberESD(_fn1, "G6");
                resultAtom.Fn2 = new NumberESD(_fn2, "G6");
            }
            // Without symmetry positions the multiplicity reads 1, while the result's AllPositions
            // comes out empty.
            resultAtom.Multiplicity = AllPositions != null ? AllPositions.Count : 1;
            // Use the cached Wyckoff descriptor, or look it up when none is cached yet.
            WyckoffInfo wInfo = _wyckoff;
            // Looked up from the stored coordinates but not cached, so _wyckoff stays as it was.
            if (wInfo.IsNull() && _wyckoffInfos?.IsNotNull() == true)
            {
                wInfo = wyckoffServices.GetWyckoffInfo(_wyckoffInfos, X, Y, Z);
            }
            if (wInfo.IsNotNull())
            {
                resultAtom.Wyckoff     = wInfo.Letter;
                resultAtom.Symmetry    = wInfo.Symmetry;
            }
            // Each position is a column matrix, and rows 0, 1 and 2 of column 0 give x, y and z.
            resultAtom.AllPositions = new double[AllPositions?.Count ?? 0][];
            for (int i = 0; i < resultAtom.AllPositions.Length; i++)
                resultAtom.AllPositions[i] = new double[] { AllPositions[i][0, 0], AllPositions[i][1, 0], AllPositions[i][2, 0] };
        }

        public void GetResults(ResultsAtom resultAtom, CarrierToCalcule carrierCalc, int elementIndex)
        {
            // The site's common fields are filled first, then type, flag, fraction, occupancy and
            // Fn values are overridden for one element. elementIndex must lie within Elements.
            GetResults(resultAtom, carrierCalc);
            var el = _elements[elementIndex];
            resultAtom.Type = el.IonType;
            resultAtom.IsSiteElement = true;
            resultAtom.SiteFraction = GetNumberESD(el.nFraction, "G6", carrierCalc);
            // ESD includes both the site occupancy (σO) and the element fraction (σF): On = O·F.
            Node nocc = nOccupation, nfrac = el.nFraction;
            // ESDs propagate from the leaves under both nodes through the product, and with no
            // ESD-bearing leaves the ESD is 0. For example, O = 0.9 and F = 0.5 report 0.45.
            List<Node> combinedLeaves = NodeMethods.LeafNodesWithEsd(new[] { nocc, nfrac });
            double combinedEsd = combinedLeaves.Count == 0
                ? 0.0
                : NodeMethods.CalculeESD(() => nocc.GetValue(carrierCalc) * nfrac.GetValue(carrierCalc),
                                          carrierCalc, null, null, nodeArray: combinedLeaves.ToArray());
            resultAtom.Occupation = new NumberESD(
                nocc.GetValue(carrierCalc) * nfrac.GetValue(carrierCalc), combinedEsd, "G6");
            // The element's own Fns nodes are used when present, otherwise its cached Fn1 and Fn2.
            if (el.AtomInfo?.Fns != null && el.AtomInfo.Fns.X != null)
            {
                resultAtom.Fn1 = GetNumberESD(el.AtomInfo.Fns.X, "G6", carrierCalc);
                resultAtom.Fn2 = GetNumberESD(el.AtomInfo.Fns.Y, "G6", carrierCalc);
            }
            else
            {
                resultAtom.Fn1 = new NumberESD(el.Fn1, "G6");
                resultAtom.Fn2 = new NumberESD(el.Fn2, "G6");
            }
        }
    }
}
