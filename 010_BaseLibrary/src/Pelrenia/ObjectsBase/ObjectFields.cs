/*
 * Holds one parsed line of object text as a tree and supplies a property that parses, checks and
 * evaluates an array of decimals taken from such a line. ObjectFields nodes carry an object class,
 * typed parameters, an optional comment and child nodes; entries with no object class are trivia
 * (blank or comment lines). These entries are compared for equality, searched for identifiers,
 * paired to track moved lines, and written back to text with tab indentation by depth.
 * PropertyArrayDecimal reads the first parameter of its ObjectFields into an ArrayDecimal,
 * registers it with the pools, then checks allowed dependencies, evaluated values against min/max
 * bounds and the array length against allowed lengths, writing errors through the pools.
 */
using Pelrenia.Results;
using static Pelrenia.ProcessCodeBasic.ProcessTextServices;

namespace Pelrenia.Objects
{
    /// <summary>
    /// A parsed line of object text: object class, parameters, comment and nested children.
    /// </summary>
    public struct ObjectFields : IEquatable<ObjectFields>
    {
        /// <summary>
        /// The <c>//</c> comment of an entry without object class, or a trailing comment written after the parameters.
        /// <para>
        /// <see langword="null"/> means “no comment”.
        /// </para>
        /// </summary>
        public string Comment;

        /// <summary>
        /// Backing store for the pools property; the constructors set it through that property's
        /// private setter.
        /// </summary>
        private IPools bo;

        /// <summary>
        /// Builds an object entry; Comment starts null and can be set later for a trailing comment.
        /// </summary>
        public ObjectFields(IPools pools, string type, List<(NodeType Type, string Text, int Column)> parameters, List<ObjectFields> children, int line, int index)
        {
            Comment = null;
            ObjectClass = type;
            Parameters = parameters;
            Children = children;
            Line = line;
            StartIndex = index;
            this.pools = pools;
        }
        /// <summary>
        /// Builds an empty entry with only the pools set, so the result is trivia (blank line)
        /// until ObjectClass is assigned.
        /// </summary>
        public ObjectFields(IPools pools)
        {
            Comment = null;
            ObjectClass = null;
            Parameters = null;
            Children = null;
            Line = 0;
            StartIndex = 0;
            this.pools = pools;
        }

        /// <summary>
        /// Null marks trivia; a non-null value makes this an object line whose parameters and
        /// children are written and compared.
        /// </summary>
        public string ObjectClass;
        public int StartIndex;
        public int Line;
        public IPools pools { readonly get { return bo; } private set { bo = value; } }

        /// <summary>
        /// Each parameter keeps its node type, source text and column; Column is not used by
        /// equality.
        /// </summary>
        public List<(NodeType Type, string Text, int Column)> Parameters;

        /// <summary>
        /// Nested entries, which may include trivia; comparison and line pairing skip trivia
        /// children.
        /// </summary>
        public List<ObjectFields> Children;

        public readonly bool IsTrivia => ObjectClass == null;
        public readonly bool IsCommentLine => ObjectClass == null && Comment != null;
        public readonly bool IsBlankLine => ObjectClass == null && Comment == null;

        /// <summary>Indexes in the pool of the variables declared on this line.</summary>
        public readonly int[] ArrayVariableIndex
        {
            get
            {
                // A lambda inside a struct cannot use this, so Line is copied to a local before
                // the query; the result is null when pools is null.
                int line = Line;
                return pools?.VariablesRead().Where(v => v.Value != null && v.Value.Line == line).Select(v => v.Key).ToArray();
            }
        }

        /// <summary>
        /// Equality looks only at ObjectClass (case-insensitive), parameter types and texts, and
        /// the non-trivia children; Comment, Line and StartIndex are ignored, so the same object
        /// moved to another line still compares equal.
        /// </summary>
        public readonly bool Equals(ObjectFields other)
        {
            // One side trivia and the other an object means not equal; two trivia entries go on to
            // compare parameters and children.
            if ((ObjectClass == null && other.ObjectClass != null) || (ObjectClass != null && other.ObjectClass == null))
                return false;
            if (ObjectClass != null && ObjectClass.ToUpperInvariant() != other.ObjectClass.ToUpperInvariant())
                return false;

            if (!EqualsParameters(Parameters, other.Parameters))
                return false;

            if (!EqualsChildren(Children, other.Children))
                return false;

            return true;
        }

        /// <summary>
        /// Returns true as soon as any parameter text contains any of the given identifiers,
        /// according to the pools text services, searching children recursively, trivia children
        /// included; with no parameters and no children the result is false.
        /// </summary>
        public readonly bool ContainIdentifier(string[] check)
        {
            for (int i = 0; i < Parameters?.Count; i++)
            {
                for (int j = 0; j < check.Length; j++)
                {
                    if (pools.PelreniaTextServices.ContainIdentifier(Parameters[i].Text, check[j]))
                        return true;
                }
            }

            for (int i = 0; i < Children?.Count; i++)
            {
                if (Children[i].ContainIdentifier(check))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Both null counts as equal, one null as different; otherwise counts must match and each
        /// position must share Type and Text, so ("a", col 3) equals ("a", col 9).
        /// </summary>
        public static bool EqualsParameters(List<(NodeType Type, string Text, int Column)> a, List<(NodeType Type, string Text, int Column)> b)
        {
            if ((a == null && b != null) || (a != null && b == null))
                return false;
            if (a != null && b != null && a.Count != b.Count)
                return false;
            if (a != null)
            {
                for (int i = 0; i < a.Count; i++)
                {
                    if (a[i].Type != b[i].Type || a[i].Text != b[i].Text)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares only the object entries of two child lists, in order. For example [comment, X]
        /// and [X] are equal because the comment is skipped, while [X] and [X, Y] differ because
        /// one list ends first.
        /// </summary>
        public static bool EqualsChildren(List<ObjectFields> a, List<ObjectFields> b)
        {
            if ((a == null && b != null) || (a != null && b == null))
                return false;

            if (a == null)
                return true;

            int ia = 0;
            int ib = 0;
            while (true)
            {
                // Advance both cursors past trivia so that only object entries are paired.
                while (ia < a.Count && a[ia].ObjectClass == null)
                    ia++;
                while (ib < b.Count && b[ib].ObjectClass == null)
                    ib++;

                bool aEnd = ia >= a.Count;
                bool bEnd = ib >= b.Count;
                // Both lists exhausted together means every object pair matched.
                if (aEnd && bEnd)
                    return true;
                if (aEnd != bEnd)
                    return false;

                if (!a[ia].Equals(b[ib]))
                    return false;
                ia++;
                ib++;
            }
        }

        /// <summary>
        /// True when at least one child has an object class; a null list or a list of only trivia
        /// gives false.
        /// </summary>
        public static bool HasObjectChild(List<ObjectFields> children)
        {
            if (children == null)
                return false;
            for (int i = 0; i < children.Count; i++)
            {
                if (children[i].ObjectClass != null)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps each old line number to the new entry paired with it, descending through matching
        /// object children; returns null when every pair keeps its line, so a non-null map signals
        /// that something moved.
        /// </summary>
        public static Dictionary<int, ObjectFields> MapMovedLines(ObjectFields oldFields, ObjectFields newFields)
        {
            var map = new Dictionary<int, ObjectFields>();
            bool hasMoved = false;
            PairEntries(oldFields, newFields, map, ref hasMoved);
            return hasMoved ? map : null;
        }

        /// <summary>
        /// Pairs a with b and recurses into their object children in order. Pairing stops at the
        /// end of the shorter list, so extra children on either side stay out of the map. TryAdd
        /// keeps the first pairing if an old line number is met twice.
        /// </summary>
        private static void PairEntries(ObjectFields a, ObjectFields b, Dictionary<int, ObjectFields> map, ref bool moved)
        {
            if (a.Line != b.Line)
                moved = true;
            map.TryAdd(a.Line, b);

            // Without children on both sides there is nothing deeper to pair.
            if (a.Children == null || b.Children == null)
                return;

            int ia = 0;
            int ib = 0;
            while (true)
            {
                while (ia < a.Children.Count && a.Children[ia].ObjectClass == null)
                    ia++;
                while (ib < b.Children.Count && b.Children[ib].ObjectClass == null)
                    ib++;

                if (ia >= a.Children.Count || ib >= b.Children.Count)
                    break;

                PairEntries(a.Children[ia], b.Children[ib], map, ref moved);
                ia++;
                ib++;
            }
        }

        /// <summary>
        /// Builds an entry without object class (blank line or <c>//</c> comment).
        /// </summary>
        public static ObjectFields CreateTrivia(IPools pools, string comment, int line, int startIndex)
        {
            // Object initializer runs after the pools-only constructor, so ObjectClass stays null
            // and the entry is trivia.
            return new ObjectFields(pools)
            {
                Comment = comment,
                Line = line,
                StartIndex = startIndex,
            };
        }

        /// <summary>
        /// Writes a top-level list with no indentation.
        /// </summary>
        public static string ToPelreniaText(List<ObjectFields> objects)
        {
            return ToPelreniaText(objects, 0);
        }

        public static string ToPelreniaText(List<ObjectFields> objects, int level)
        {
            // A negative depth would have no meaning as a tab count, so it is rejected before any
            // output is built.
            ArgumentOutOfRangeException.ThrowIfNegative(level);
            var lines = new List<string>();
            CollectPelreniaLines(objects, level, lines);
            // Lines are joined with the platform newline and no trailing newline.
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Depth-first: each entry's line is followed by its children one level deeper; children of
        /// trivia are never written.
        /// </summary>
        private static void CollectPelreniaLines(List<ObjectFields> objects, int level, List<string> lines)
        {
            if (objects == null)
                return;

            for (int i = 0; i < objects.Count; i++)
            {
                lines.Add(objects[i].GetPelreniaLine(level));
                if (objects[i].ObjectClass != null)
                    CollectPelreniaLines(objects[i].Children, level + 1, lines);
            }
        }

        /// <summary>
        /// One output line (including nested object lines). Tabs: one per depth before <c>ObjectClass</c>/parameters;
        /// trivia uses one per full <paramref name="level"/>. Parameters join with spaces; <see cref="Comment"/> trailing.
        /// </summary>
        public readonly string GetPelreniaLine(int level)
        {
            if (ObjectClass == null)
            {
                // A blank line gives an empty string with no tabs, so indentation is never left on
                // empty lines.
                return Comment == null ? "" : new string('\t', level) + Comment;
            }

            // For example level 2, class Peak, parameters 1 and 2, and a trailing comment give two
            // tabs, then "Peak 1 2" followed by a space and the comment.
            var sb = new System.Text.StringBuilder();
            if (level > 0)
                sb.Append('\t', level);
            sb.Append(ObjectClass);
            if (Parameters != null)
            {
                for (int i = 0; i < Parameters.Count; i++)
                {
                    sb.Append(' ');
                    sb.Append(Parameters[i].Text);
                }
            }

            if (Comment != null)
            {
                sb.Append(' ');
                sb.Append(Comment);
            }

            return sb.ToString();
        }

    }

    /// <summary>
    /// Source location and role of a parameter within a declaration.
    /// </summary>
    public readonly record struct ParameterSpan(int Line, int Order, int Offset, int Length, NodeType Type);


    /// <summary>
    /// Property whose value is an ArrayDecimal built from the first parameter of its ObjectFields,
    /// with optional min/max bounds, a deny list and a set of allowed array lengths.
    /// </summary>
    public class PropertyArrayDecimal : PropertyBase, IPropertyImplement
    {
        /// <summary>
        /// Current value; it may be the same instance as _valueDefault until the property is
        /// assigned.
        /// </summary>
        protected Pelrenia.Math.ArrayDecimal _value;
        protected Pelrenia.Math.ArrayDecimal _valueDefault;

        /// <summary>
        /// Infinite bounds mean no limit on that side.
        /// </summary>
        private double floatMin = double.NegativeInfinity;
        private double floatMax = double.PositiveInfinity;
        /// <summary>
        /// Stored by SetDeny; no other member of this class reads it.
        /// </summary>
        private double[] floatDeny = null;
        /// <summary>
        /// Allowed array lengths; null turns off the length check.
        /// </summary>
        private int[] arrayLength = null;

        /// <summary>
        /// When false, a value equal to the bound is treated as outside the range.
        /// </summary>
        private bool minInclusive = true;
        private bool maxInclusive = true;

        public PropertyArrayDecimal(ObjectFields fields, int terminalLevel, int _indexParameter, bool[] verifyDependence) : base(fields, terminalLevel, verifyDependence) { }

        public Pelrenia.Math.ArrayDecimal Value { get { return _value; } }
        public override bool IsNull { get { return _value == null ? true : false; } }
        /// <summary>
        /// Compares the current value with the default using ==.
        /// </summary>
        public override bool IsDefault { get { return _value == _valueDefault; } }

        /// <summary>
        /// Parses the first parameter into the value, then registers it with the pools and tags it
        /// with parameter index and owner class; nothing happens when the base error check sets
        /// isError.
        /// </summary>
        protected override void ProcessProperty()
        {
            IsErrorProperty();
            if (isError)
                return;

            if (this.ObjectFields.Parameters[0].Type == NodeType.VECTOR_NATURAL)
            {
                // A new instance is made while the value is still the default, so Update never
                // changes the shared default object; after that the existing instance is updated
                // in place.
                if (_value == null || ReferenceEquals(_value, _valueDefault))
                    _value = new Pelrenia.Math.ArrayDecimal(this.ObjectFields.Parameters[0].Text, Line, pools);
                else _value.Update(this.ObjectFields.Parameters[0].Text, Line);
            }
            else if (this.ObjectFields.Parameters[0].Type == NodeType.IDENTIFIER)
            {
                string idLower = this.ObjectFields.Parameters[0].Text;
                // Identifier parameters only produce a value when the text is exactly one of these
                // four names; other identifiers leave the value as it was.
                if (idLower == "xmin" || idLower == "xmax" || idLower == "ymin" || idLower == "ymax")
                {
                    if (_value == null || ReferenceEquals(_value, _valueDefault))
                        _value = new Pelrenia.Math.ArrayDecimal(this.ObjectFields.Parameters[0].Text, Line, pools);
                    else _value.Update(this.ObjectFields.Parameters[0].Text, Line);
                }
            }
            // Registration and tagging also run when the value is still the default instance.
            if (_value != null)
                pools.BuildArray(_value);

            _value?.SetIndexParameter(IndexParameter);

            _value?.SetOwnerObjectClass(ObjectClass);
        }

        protected override void RelocateValueLines(int oldLine, int newLine)
        {
            // The default is skipped so that relocating lines never moves the shared default
            // value.
            if (_value != null && !IsDefault)
                _value.RelocateLine(oldLine, newLine);
        }

        public override void ProcessDependence()
        {
            if (_value != null)
                _value.ProcessDependence();
        }

        public override void Reset()
        {
            // Returns to the default value and drops the parsed line, keeping the same pools for
            // the empty fields.
            _value = _valueDefault;
            this.ObjectFields = new ObjectFields(pools);
        }

        /// <summary>
        /// Accepts null to clear the default, or a boxed ObjectFields whose first parameter and
        /// line build the default; any other type throws InvalidCastException.
        /// </summary>
        public override void SetDefault(object value)
        {
            if (value == null)
            {
                if (_valueDefault != null)
                    _valueDefault = null;
            }
            else
            {
                ObjectFields? p;

                p = value as ObjectFields?;

                if (!p.HasValue)
                    throw new System.InvalidCastException("Value not a ArrayDecimal");
                if (_valueDefault == null)
                    _valueDefault = new Pelrenia.Math.ArrayDecimal(p.Value.Parameters[0].Text, p.Value.Line, pools);
                else _valueDefault.Update(p.Value.Parameters[0].Text, p.Value.Line);
            }
            // An unassigned property follows the new default at once.
            if (!IsAssigned)
                _value = _valueDefault;
        }
        /// <summary>
        /// Accepts an int or a double; other boxed types fail on the cast. The inclusive flag is
        /// stored only when the bound value changes, and clearing to null leaves the flag as it
        /// was.
        /// </summary>
        public override void SetMin(object value, bool incl)
        {
            if (value == null)
            {
                if (floatMin != double.NegativeInfinity)
                    floatMin = double.NegativeInfinity;
            }
            else
            {
                double f;
                if (value.GetType() == typeof(int))
                    f = (int)value;
                else
                    f = (double)value;
                if (floatMin != f)
                {
                    floatMin = f;
                    minInclusive = incl;
                }
            }
        }
        /// <summary>
        /// Same rules as SetMin for the upper bound.
        /// </summary>
        public override void SetMax(object value, bool incl)
        {
            if (value == null)
            {
                if (floatMax != double.PositiveInfinity)
                    floatMax = double.PositiveInfinity;
            }
            else
            {
                double f;
                if (value is int i)
                    f = i;
                else f = (double)value;
                if (floatMax != f)
                {
                    floatMax = f;
                    maxInclusive = incl;
                }
            }
        }
        public override void SetDeny(object value)
        {
            // Anything that is not a double[] becomes null.
            double[] cpd = value as double[];
            if (floatDeny != cpd)
                floatDeny = cpd;
        }
        /// <summary>
        /// Anything that is not an int[] becomes null, which turns off the length check; otherwise
        /// the current value is checked at once.
        /// </summary>
        public override void SetPossibilities(object value)
        {
            int[] cpp = value as int[];

            arrayLength = cpp;
            VerifyArrayLength();
        }
        /// <summary>
        /// Reports an error unless the value's Count matches one of the allowed lengths. For
        /// example with {2, 3, 4} the message ends "must be array of length 2, 3 or 4": the first
        /// item has no separator, middle items get a comma and the last gets "or".
        /// </summary>
        private void VerifyArrayLength()
        {
            if (arrayLength == null || _value == null)
                return;
            bool ok = false;
            for (int i = 0; i < arrayLength?.Length; i++)
            {
                if (arrayLength?[i] == _value.Count)
                {
                    ok = true;
                    break;
                }
            }
            if (!ok)
            {
                string text = string.Empty;
                for (int i = 0; i < this.arrayLength.Length; i++)
                {
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        if (i == this.arrayLength.Length - 1)
                            text += " or ";
                        else text += ", ";
                    }
                    text += arrayLength[i];
                }

                pools.ErrorsWrite(Line, (int)ErrorCode.E2310_ValueNotArrayLength, ObjectClass, $"{(this.IndexParameter < 0 ? $"Property {ObjectClass}" : $"Parameter number {this.IndexParameter}")} must be array of length {text}");
            }
        }

        public override void PreCalculeNode()
        {
            if (_value != null)
                _value.PreCalculeNode();
        }
        /// <summary>
        /// Evaluates only when the context needed is present: a peak-dependent value needs a
        /// reflection carrier, and an x- or fwhm-dependent value needs an alias carrier. For
        /// example an x-dependent value with a null carrierAlias is neither evaluated nor checked.
        /// </summary>
        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            if (_value != null)
            {
                if (!_value.IsPeakDependent || (carrierRef != null && _value.IsPeakDependent))
                {
                    if (!_value.IsFwhmDependent && !_value.IsXDependent || (carrierAlias != null && (_value.IsFwhmDependent || _value.IsXDependent)))
                    {
                        _value.GetValue(carrierCalc, carrierRef, carrierAlias);
                        VerifyPreCalcule(carrierCalc, carrierRef, carrierAlias);
                    }
                }
            }
        }

        /// <summary>
        /// Reports once if the value uses any dependency this property forbids; nothing is checked
        /// when the value is null, or when the property is null and the line is 0.
        /// </summary>
        public override void VerifyProcess()
        {
            if (IsNull == true && this.ObjectFields.Line == 0 || _value == null)
                return;

            if (!CanXDependent && _value.IsXDependent ||
                !CanXPeakDependent && _value.IsXPeakDependent ||
                !CanDReflectionDependent && _value.IsDReflectionDependent ||
                !CanIPeakDependent && Value.IsIPeakDependent ||
                !CanFwhmDependent && _value.IsFwhmDependent ||
                !CanVariableDependent && _value.VariablesDependet.Count > 0 ||
                !CanExpDependent && _value.IsExpDependent ||
                !CanFit && _value.IsFit
                )
            {
                // The message lists every category this property forbids, not only the ones the
                // value actually uses, separated by semicolons.
                string str = string.Empty;

                if (!CanXDependent)
                    str += (string.IsNullOrWhiteSpace(str) ? "" : "; ") + "x";
                if (!CanXPeakDependent)
                    str += (string.IsNullOrWhiteSpace(str) ? "" : "; ") + "xpeak";
                if (!CanDReflectionDependent)
                    str += (string.IsNullOrWhiteSpace(str) ? "" : "; ") + "dreflection";
                if (!CanIPeakDependent)
                    str += (string.IsNullOrWhiteSpace(str) ? "" : "; ") + "ipeak";
                if (!CanFwhmDependent)
                    str += (string.IsNullOrWhiteSpace(str) ? "" : "; ") + "fwhm";
                if (!CanVariableDependent)
                    str += (string.IsNullOrWhiteSpace(str) ? "" : "; ") + "Variables";
                if (!CanExpDependent)
                    str += (string.IsNullOrWhiteSpace(str) ? "" : "; ") + "xmin; xmax; ymin; ymax";
                if (!CanFit)
                    str += (string.IsNullOrWhiteSpace(str) ? "" : "; ") + "Refinable Variable";


                pools.ErrorsWrite(Line, (int)ErrorCode.E2100_PropertyForbiddenDependencies, ObjectClass, $"{(IndexParameter < 0 ? $"Property {ObjectClass}" : $"Parameter number {IndexParameter}")} can't be dependent on: {str}", IndexParameter < 0 ? null : IndexParameter);
            }
        }
        /// <summary>
        /// Walks the elements in order and stops after the first reported problem, so at most one
        /// error is added per call; the error points at the node of the failing element.
        /// </summary>
        protected override void VerifyPreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            if (this.IsNull == true && this.ObjectFields.Line == 0)
                return;
            for (int i = 0; i < _value.Count; i++)
            {
                double dec = _value.GetValue(carrierCalc, carrierRef, carrierAlias)[i];
                // NaN is only reported under the same carrier conditions as PreCalcule; otherwise
                // it falls through, and since comparisons with NaN are false, no range error
                // follows either.
                if (double.IsNaN(dec))
                {
                    if (!_value.IsPeakDependent || (carrierRef != null && _value.IsPeakDependent))
                    {
                        if (!_value.IsFwhmDependent && !_value.IsXDependent || (carrierAlias != null && (_value.IsFwhmDependent || _value.IsXDependent)))
                        {
                            pools.AddErrorNode(TerminalLevel, Line, (int)ErrorCode.E2210_ExecutionReturnedNaN, ObjectClass, $"Decimal with index {i} of ArrayDecimal {(IndexParameter < 0 ? $"property {ObjectClass}" : $"parameter number {IndexParameter}")} returned NaN", _value.GetNode(i));
                            return;
                        }
                    }
                }
                // With an exclusive bound, equality is out of range: for floatMin 0 exclusive, an
                // element of 0 is reported, and -0.5 is reported under either flag.
                if (dec < floatMin || (!minInclusive && dec == floatMin))
                {
                    // Marks the pools before adding the range error; the upper-bound branch does
                    // the same.
                    pools.MarkFunctionLimitPointAbsurd();
                    pools.AddErrorNode(TerminalLevel, Line, (int)ErrorCode.E2220_ValueOutsideRange, ObjectClass, FormattableString.Invariant($"Decimal with index {i} of ArrayDecimal {(IndexParameter < 0 ? $"property {ObjectClass}" : $"parameter number {IndexParameter}")} must be more than {floatMin}({(minInclusive ? "including" : "excluding")}): Current {dec}"), _value.GetNode(i));
                    return;
                }
                else if (dec > floatMax || (!maxInclusive && dec == floatMax))
                {
                    pools.MarkFunctionLimitPointAbsurd();
                    pools.AddErrorNode(TerminalLevel, Line, (int)ErrorCode.E2220_ValueOutsideRange, ObjectClass, FormattableString.Invariant($"Decimal with index {i} of ArrayDecimal {(IndexParameter < 0 ? $"property {ObjectClass}" : $"parameter number {IndexParameter}")} must be less than {floatMax}({(maxInclusive ? "including" : "excluding")}): Current {dec}"), _value.GetNode(i));
                    return;
                }
            }
        }

        /// <summary>
        /// Runs the base clear first, then drops the value; the default instance is left untouched.
        /// </summary>
        public override void Clear()
        {
            base.Clear();

            if (_value != null)
                _value = null;
        }

        /// <summary>
        /// Delegates to the current value's own text form.
        /// </summary>
        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
