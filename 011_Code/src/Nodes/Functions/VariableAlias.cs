/*
 * A node that stands for a named value in an expression: either a built-in context quantity read
 * from the carrier objects passed to GetValue, or a user variable looked up by identifier in the
 * shared pool. The constructor picks the kind from the identifier, ignoring case, and any name
 * that is not built in becomes a Variable alias. Variable aliases pass dependency flags, ESD work,
 * text output and index/owner settings on to the referenced Variable, which ReadVariable
 * re-resolves on every access. Built-in aliases answer only the dependency flag that matches their
 * own kind. A cached pool index lets resolution skip the scan over VariableKeys while that key
 * still holds a variable with the same identifier.
 */
namespace Pelrenia.Math.Nodes
{
    internal enum VarialbeAliasType : byte
    {
        Variable,
        xPeak,
        IPeak,
        dRef,
        fwhm,
        x,
        xl,
        hkl,
        xMin,
        xMax,
        yMin,
        yMax
    }

    public class VariableAlias : Node
    {
        /// <summary>
        /// Stays Variable when the constructor rejects a blank identifier; Identifier is then null,
        /// so FindVariable resolves nothing and every forwarded query yields false, null or NaN.
        /// </summary>
        private VarialbeAliasType AliasType = VarialbeAliasType.Variable;

        // Override IsExpDependent logic
        public sealed override bool IsExpDependent
        {
            get
            {
                if (AliasType == VarialbeAliasType.Variable)
                {
                    // ReadVariable runs FindVariable first, so the flag follows whatever the pool
                    // holds at the time of the call rather than what it held at construction.
                    var variableRef = ReadVariable();
                    return variableRef != null && variableRef.IsExpDependent;
                }
                // Only the four range aliases count as experiment-dependent; they are the ones
                // GetValue reads from carrierCalc.
                return AliasType == VarialbeAliasType.xMin || AliasType == VarialbeAliasType.xMax || AliasType == VarialbeAliasType.yMin || AliasType == VarialbeAliasType.yMax;
            }
        }

        // Override IsXPeakDependent logic
        public sealed override bool IsXPeakDependent
        {
            get
            {
                if (AliasType == VarialbeAliasType.Variable)
                {
                    var variableRef = ReadVariable();
                    return variableRef != null && variableRef.IsXPeakDependent;
                }
                return AliasType == VarialbeAliasType.xPeak;
            }
        }

        // Override IsDReflectionDependent logic
        public sealed override bool IsDReflectionDependent
        {
            get
            {
                if (AliasType == VarialbeAliasType.Variable)
                {
                    var variableRef = ReadVariable();
                    return variableRef != null && variableRef.IsDReflectionDependent;
                }
                return AliasType == VarialbeAliasType.dRef;
            }
        }

        // Override IsIPeakDependent logic
        public sealed override bool IsIPeakDependent
        {
            get
            {
                if (AliasType == VarialbeAliasType.Variable)
                {
                    var variableRef = ReadVariable();
                    return variableRef != null && variableRef.IsIPeakDependent;
                }
                return AliasType == VarialbeAliasType.IPeak;
            }
        }

        // Override IsXDependent logic
        public sealed override bool IsXDependent
        {
            get
            {
                if (AliasType == VarialbeAliasType.Variable)
                {
                    var variableRef = ReadVariable();
                    return variableRef != null && variableRef.IsXDependent;
                }
                return AliasType == VarialbeAliasType.x || AliasType == VarialbeAliasType.xl;
            }
        }

        // Override IsHKLDependent logic
        public sealed override bool IsHKLDependent
        {
            get
            {
                if (AliasType == VarialbeAliasType.Variable)
                {
                    var variableRef = ReadVariable();
                    return variableRef != null && variableRef.IsHKLDependent;
                }
                return AliasType == VarialbeAliasType.hkl;
            }
        }

        // Override IsFwhmDependent logic
        public sealed override bool IsFwhmDependent
        {
            get
            {
                if (AliasType == VarialbeAliasType.Variable)
                {
                    var variableRef = ReadVariable();
                    return variableRef != null && variableRef.IsFwhmDependent;
                }
                return AliasType == VarialbeAliasType.fwhm;
            }
        }

        // Override ESD logic
        public sealed override double ESD
        {
            get
            {
                // The alias has no uncertainty of its own: the getter returns NaN whatever the
                // setter stored, and a referenced variable's ESD is reached through CalculeESD and
                // GetNodeWithESD instead.
                return double.NaN;
            }
            protected set => base.ESD = value;
        }

        // Override IsJustAVariableDecimal logic
        public sealed override bool IsJustAVariableDecimal
        {
            get
            {
                if (AliasType == VarialbeAliasType.Variable)
                {
                    var variableRef = ReadVariable();
                    return variableRef != null && variableRef.IsJustAVariableDecimal;
                }
                // A built-in context quantity is never a plain decimal variable.
                return false;
            }
        }

        private string Identifier { get; set; }

        // Variable properties
        private int indexVar { get => _indexVar; set => _indexVar = value; }
        /// <summary>
        /// int.MinValue is the sentinel for "no variable resolved"; FindVariable and ReadVariable
        /// test for it before touching the pool.
        /// </summary>
        private int _indexVar { get; set; } = int.MinValue;

        /// <summary>
        /// Component selector for GetValue: for hkl it indexes carrierRef.HKL, and for the four
        /// range aliases 0 picks X and 1 picks Y; any other value, including the default -1 for
        /// range aliases, yields NaN.
        /// </summary>
        internal int IndexArray = -1;

        // Constructor
        public VariableAlias(string parIdentifier, int parLine, INodeRuntime pools) : base(parLine, pools)
        {
            // A blank identifier raises error 1240 and leaves the alias as an unresolvable
            // Variable.
            if (string.IsNullOrWhiteSpace(parIdentifier))
            {
                RaiseGlobal(parLine, 1240, this.GetType().Name, "Identifier is null or empty");
                return;
            }
            Identifier = parIdentifier;

            // Matching ignores case, so "xpeak" and "XPeak" both become xPeak, while a name such
            // as "$a" falls to the default and is looked up in the pool.
            switch (Identifier.ToUpperInvariant())
            {
                case "X":
                    AliasType = VarialbeAliasType.x;
                    return;
                case "XL":
                    AliasType = VarialbeAliasType.xl;
                    return;
                case "XPEAK":
                    AliasType = VarialbeAliasType.xPeak;
                    return;
                case "DREF":
                    AliasType = VarialbeAliasType.dRef;
                    return;
                case "IPEAK":
                    AliasType = VarialbeAliasType.IPeak;
                    return;
                case "FWHM":
                    AliasType = VarialbeAliasType.fwhm;
                    return;
                case "HKL":
                    AliasType = VarialbeAliasType.hkl;
                    return;
                case "XMIN":
                    AliasType = VarialbeAliasType.xMin;
                    return;
                case "XMAX":
                    AliasType = VarialbeAliasType.xMax;
                    return;
                case "YMIN":
                    AliasType = VarialbeAliasType.yMin;
                    return;
                case "YMAX":
                    AliasType = VarialbeAliasType.yMax;
                    return;
                default:
                    AliasType = VarialbeAliasType.Variable;
                    // Resolves right away so an undefined name is reported at construction, with
                    // this node's line.
                    FindVariable();
                    return;
            }
        }

        /// <summary>
        /// Keeps the cached index when that key still exists, is non-null and has the same
        /// identifier ignoring case; otherwise it scans pools.VariableKeys, which must be non-null
        /// here. The scan takes the first case-insensitive match in key order, so with duplicate
        /// names the earliest key in that order wins.
        /// </summary>
        private void FindVariable()
        {
            if (string.IsNullOrWhiteSpace(Identifier))
            {
                indexVar = int.MinValue;
                return;
            }
            else
            {
                if (indexVar != int.MinValue && pools.VariablesContainsKey(indexVar)
                    && !pools.VariablesIsNull(indexVar) && !string.IsNullOrWhiteSpace(pools.VariablesIdentifier(indexVar))
                    && pools.VariablesIdentifier(indexVar).ToUpperInvariant() == Identifier.ToUpperInvariant()) return;
                else
                {
                    for (int i = 0; i < pools.VariableKeys.Length; i++)
                    {
                        if (!pools.VariablesIsNull(pools.VariableKeys[i]) && !string.IsNullOrWhiteSpace(pools.VariablesIdentifier(pools.VariableKeys[i]))
                            && pools.VariablesIdentifier(pools.VariableKeys[i]).ToUpperInvariant() == Identifier.ToUpperInvariant())
                        {
                            indexVar = pools.VariableKeys[i];
                            return;
                        }
                    }

                    // A reader pool suppresses the not-found error, but the index is still reset,
                    // so the alias evaluates to NaN.
                    if (!pools.IsReader)
                    {
                        RaiseGlobal(Line, 1240, this.GetType().Name, "Variable" + " \"" + Identifier + "\"" + " not found. It was not defined");
                    }
                    indexVar = int.MinValue;
                }
            }
        }

        /// <summary>
        /// Find the referenced variable
        /// </summary>
        public Variable ReferencedVariable()
        {
            // Built-in aliases reference no variable and return null.
            if (AliasType != VarialbeAliasType.Variable)
                return null;
            return ReadVariable();
        }

        /// <summary>
        /// Returns null when resolution failed or the resolved slot was set to null in the pool.
        /// </summary>
        private Variable ReadVariable()
        {
            FindVariable();
            if (indexVar != int.MinValue && pools.VariablesContainsKey(indexVar)
                && !pools.VariablesIsNull(indexVar))
                return pools.VariablesRead(indexVar);
            else
                return null;
        }

        // Override SetIndexParameter logic
        public sealed override void SetIndexParameter(int index)
        {
            base.SetIndexParameter(index);
            // Only identifiers that start with '$' pass the parameter index on to the referenced
            // variable; SetOwnerObjectClass below follows the same rule for the owner class.
            if (AliasType == VarialbeAliasType.Variable && !string.IsNullOrEmpty(Identifier) && Identifier[0] == '$')
            {
                var variableRef = ReadVariable();
                variableRef?.SetIndexParameter(index);
            }
        }

        public sealed override void SetOwnerObjectClass(string objectClass)
        {
            base.SetOwnerObjectClass(objectClass);
            if (AliasType == VarialbeAliasType.Variable && !string.IsNullOrEmpty(Identifier) && Identifier[0] == '$')
            {
                var variableRef = ReadVariable();
                variableRef?.SetOwnerObjectClass(objectClass);
            }
        }

        // Override GetNodeString logic
        public sealed override string GetNodeString(bool isValueHidden = false)
        {
            // With values hidden, a variable alias shows the referenced variable's own text, or
            // null if it cannot be resolved; otherwise the stored _objText is returned.
            if (isValueHidden && AliasType == VarialbeAliasType.Variable)
            {
                var variableRef = ReadVariable();
                return variableRef != null ? variableRef.GetNodeString(isValueHidden) : null;
            }
            return _objText;
        }

        // Override GetValue logic
        public sealed override double GetValue(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            // A non-NaN Value stored on the node takes priority over every lookup; NaN means
            // "derive from context".
            if (!double.IsNaN(Value))
                return Value;
            switch (AliasType)
            {
                case VarialbeAliasType.x:
                    // A missing carrier gives NaN instead of throwing; the other carrier-based
                    // cases behave the same way.
                    return carrierAlias == null ? double.NaN : carrierAlias.X;

                case VarialbeAliasType.xl:
                    return carrierAlias == null ? double.NaN : carrierAlias.XL;

                case VarialbeAliasType.fwhm:
                    return carrierAlias == null ? double.NaN : carrierAlias.Fwhm;

                case VarialbeAliasType.xPeak:
                    return carrierRef == null ? double.NaN : carrierRef.xPeak;

                case VarialbeAliasType.dRef:
                    return carrierRef == null ? double.NaN : carrierRef.d;

                case VarialbeAliasType.IPeak:
                    return carrierRef == null ? double.NaN : carrierRef.IPeak;

                case VarialbeAliasType.hkl:
                    // NaN when carrierRef or its HKL is null (the lifted comparison with a null
                    // length is false) or IndexArray is past the end; e.g. with HKL of length 3,
                    // IndexArray 2 returns HKL[2] and IndexArray 3 returns NaN.
                    return carrierRef == null ? double.NaN : IndexArray < (carrierRef.HKL?.Length) ? carrierRef.HKL[IndexArray] : double.NaN;

                case VarialbeAliasType.xMin:
                    // Needs both carrierCalc and its XMin; then IndexArray 0 gives X, 1 gives Y,
                    // and anything else drops through to NaN.
                    if (carrierCalc != null && carrierCalc.XMin != null)
                    {
                        if (IndexArray == 0)
                            return carrierCalc.XMin.X;
                        else if (IndexArray == 1)
                            return carrierCalc.XMin.Y;
                    }
                    return double.NaN;

                case VarialbeAliasType.xMax:
                    if (carrierCalc != null && carrierCalc.XMax != null)
                    {
                        if (IndexArray == 0)
                            return carrierCalc.XMax.X;
                        else if (IndexArray == 1)
                            return carrierCalc.XMax.Y;
                    }
                    return double.NaN;

                case VarialbeAliasType.yMin:
                    if (carrierCalc != null && carrierCalc.YMin != null)
                    {
                        if (IndexArray == 0)
                            return carrierCalc.YMin.X;
                        else if (IndexArray == 1)
                            return carrierCalc.YMin.Y;
                    }
                    return double.NaN;

                case VarialbeAliasType.yMax:
                    if (carrierCalc != null && carrierCalc.YMax != null)
                    {
                        if (IndexArray == 0)
                            return carrierCalc.YMax.X;
                        else if (IndexArray == 1)
                            return carrierCalc.YMax.Y;
                    }
                    return double.NaN;

                case VarialbeAliasType.Variable:
                default:
                    {
                        var variableRef = ReadVariable();
                        // Evaluates through pools.VariablesValue with the resolved index rather
                        // than calling the variable directly, so the pool's locking and error-tree
                        // collection apply.
                        return variableRef != null ? pools.VariablesValue(indexVar, carrierCalc, carrierRef, carrierAlias, true) : double.NaN;
                    }
            }
        }

        // Override ProcessDependence logic
        public sealed override void ProcessDependence()
        {
            // On cancel the existing list is left untouched; otherwise it is rebuilt on each call
            // so repeated calls do not pile up entries.
            if (pools.IsCancel)
                return;
            if (VariablesDependent == null)
                VariablesDependent = new System.Collections.Generic.List<Variable>();
            else
                VariablesDependent.Clear();
            if (AliasType == VarialbeAliasType.Variable)
            {
                var variableRef = ReadVariable();
                // Cancellation is checked again because the lookup may scan the whole pool.
                if (pools.IsCancel)
                    return;
                // A resolved variable alias depends on exactly that variable; built-in aliases end
                // with an empty list.
                if (variableRef != null)
                    VariablesDependent.Add(variableRef);
            }
        }

        // Override CalculeESD logic
        public sealed override void CalculeESD(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            // Only variable aliases delegate; built-in quantities have no ESD to compute.
            if (AliasType == VarialbeAliasType.Variable)
            {
                var variableRef = ReadVariable();
                if (variableRef != null)
                    variableRef.CalculeESD(carrierCalc, carrierRef, carrierAlias);
            }
        }

        // Override GetNodeWithESD logic
        internal sealed override void GetNodeWithESD(Queue<Node> nodes)
        {
            // Built-in aliases add nothing to the queue; a variable alias lets the referenced
            // variable enqueue its own nodes.
            if (AliasType == VarialbeAliasType.Variable)
            {
                var variableRef = ReadVariable();
                if (variableRef != null)
                    variableRef.GetNodeWithESD(nodes);
            }
        }

        // Override VerifyVariableAlias logic
        public sealed override void VerifyVariableAlias()
        {
            // Re-resolving here reports a variable that has gone missing, unless the pool is a
            // reader.
            if (AliasType == VarialbeAliasType.Variable)
                FindVariable();
        }

        public sealed override string ToString()
        {
            return "VarAlias " + Identifier;
        }

    }
}
