/*
 * Models one named quantity in an expression tree: it holds either a parsed scalar in _value or an
 * equation in NodeUni, plus optional Min and Max bound nodes, fit flags and an ESD. Process turns
 * a VariableFields record into that state, and Fields is stored last as the reference for later
 * change checks. ProcessDependence must run before GetValue or GetVariablesFitDependence on an
 * equation variable, because both read VariablesDependent. During numerical differentiation,
 * CalculeDeltaDerivative picks a step DeltaDeriv that Value and GetValue add to _value. The
 * optimizer moves the value with UpdateDelta or AddCoupledDelta, clamped to the bounds, and
 * RestoreOldValue or RestoreCoupledState roll it back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

using BaseLibrary.Math;
using BaseLibrary.Numbers;

using static BaseLibrary.Numbers.NumbersMethods;

namespace Pelrenia.Math.Nodes
{
    /// <summary>
    /// A named node whose value is a literal or an equation; identifiers beginning with '$' are
    /// treated as implicit parameters throughout the class.
    /// </summary>
    public class Variable: Node, IComparable
    {
        /// <summary>
        /// A variable counts as a plain decimal exactly when it has no equation, whatever its value
        /// or bounds.
        /// </summary>
        public override bool IsJustAVariableDecimal
        {
            get
            {
                return IsDoubleValue;
            }
        }

        public override bool IsDependentOtherInternalVariable
        {
            get
            {
                // The property pattern is false when NodeUni is null, so scalar variables never
                // report dependence on internal variables.
                return NodeUni is { IsDependentOtherInternalVariable: true };
            }
        }

        #region attributes
        /// <summary>
        /// Raw flags as written by Process; the IsFit and OneByOneFit getters mask them to false
        /// for equation variables or while FixedByVoid is set.
        /// </summary>
        private bool oneByOneFit, fit;
        private double[][][] derivY;
        private bool userChanged;
        private bool inSlice;
        private ErrorNode errorOptimizing;
        private bool _jFullyRecalcule;
        /// <summary>
        /// double.MinValue is the "nothing saved" sentinel tested by CanRstoreOldValue,
        /// RestoreOldValue and AddCoupledDelta.
        /// </summary>
        private double oldValue = double.MinValue;
        /// <summary>
        /// Holds the DeltaDeriv saved by SetDeltaDerive; NaN means no saved step, which
        /// IsDeltaDerivChanged reads.
        /// </summary>
        protected double _oldDeltaDerivChanged = double.NaN;
        /// <summary>
        /// Value saved by PushSliceValue and put back by PopSliceValue; NaN while no slice is
        /// active.
        /// </summary>
        private double sliceSavedValue = double.NaN;

        #endregion

        #region properties

        public string Identifier
        {
            get;
            private set;
        }
        
        public int IndexPoolVar { get; private set; }

        /// <summary>
        /// Writes only when the index differs, so repeated calls with the same index leave the
        /// property untouched.
        /// </summary>
        public void SetIndexPool(int i)
        {
            if (IndexPoolVar != i)
            {
                IndexPoolVar = i;
            }
        }

        #region Values

        protected override sealed double Value
        {
            get
            {
                // While a derivative is being taken the read value is shifted by the
                // finite-difference step, so every consumer of Value sees the perturbed point.
                if (IsCalculeDerivative || IsCalculeDerivativeNode)
                {
                    return _value + DeltaDeriv;
                }
                else
                {
                    return _value;
                }
            }
        }

        public bool IsDoubleValueZero
        {
            get
            {
                // True only for a scalar variable whose stored value is exactly 0.0; any equation
                // variable gives false.
                return NodeUni == null && _value == 0.0;
            }
        }

        public Node Min
        {
            get;
            private set;
        }

        public Node Max
        {
            get;
            private set;
        }

        public bool IsOutOfLimits
        {
            get;
            private set;
        }

        public override sealed bool IsFit
        {
            get
            {
                // Fitting is reported only for scalar variables that are not fixed by FixedByVoid,
                // whatever the raw flag says.
                return NodeUni == null && (fit && !FixedByVoid);
            }
            protected set
            {
                fit = value;
            }
        }

        public bool FixedByVoid
        {
            get;
            set;
        }

        public bool WrittenOneByOneFit
        {
            get { return oneByOneFit; }
        }

        public bool OneByOneFit
        {
            get
            {
                // Same gating as IsFit; WrittenOneByOneFit exposes the unmasked flag.
                return NodeUni == null && (oneByOneFit && !FixedByVoid);
            }
            protected set
            {
                oneByOneFit = value;
            }
        }

        public bool IsDeltaDerivChanged
        {
            // True between SetDeltaDerive and RestoreDeltaDeriv (or UpdateDelta), when a saved
            // step is held.
            get { return !double.IsNaN(_oldDeltaDerivChanged); }
        }

        public double[][][] DerivY
        {
            get
            {
                return derivY;
            }
            set
            {
                derivY = value;
            }
        }

        public override sealed bool IsCalculeDerivative
        {
            get;
            set;
        }

        /// <summary>
        /// Step actually applied by the last UpdateDeltaCommon, after any clamping to Min or Max;
        /// AddCoupledDelta accumulates it.
        /// </summary>
        public double Delta
        {
            get;
            private set;
        }

        public bool IsRestricted
        {
            get
            {
                // A variable is restricted if either bound is present; one-sided bounds count.
                return Min != null || Max != null;
            }
        }

        public bool UserChanged
        {
            get
            {
                return userChanged;
            }
            set
            {
                userChanged = value;
            }
        }

        /// <summary>
        /// Set to true when UpdateDeltaCommon clamps the value to a bound, and restored by
        /// RestoreCoupledState.
        /// </summary>
        public bool JFullyRecalcule
        {
            get
            {
                return _jFullyRecalcule;
            }
            set
            {
                _jFullyRecalcule = value;
            }
        }

        public double Lambda
        {
            get;set;
        }
        #endregion

        public bool IsImplicit
        {
            get
            {
                // A '$' first character marks an implicit parameter; the whitespace check also
                // keeps Identifier[0] from running on an empty string.
                return !string.IsNullOrWhiteSpace(Identifier) && Identifier.Length > 0 && Identifier[0] == '$';
            }
        }

        public bool IsDoubleValue
        {
            get
            {
                return NodeUni == null;
            }
        }

        #region Fields; 
        public VariableFields Fields
        {
            get;
            protected set;
        }

        /// <summary>
        /// Both Fields-derived values read the last fields accepted by Process.
        /// </summary>
        public int IndexSinText { get
            {
                return Fields.Index;
            } }

        public int Length { get
            {
                return Fields.Length;
            } }
        #endregion
        #endregion

        #region testing value
        public bool CanRstoreOldValue
        {
            get
            {
                // False until UpdateDelta or AddCoupledDelta saves a value, and again after
                // RestoreOldValue consumes it.
                return oldValue != double.MinValue;
            }
        }
        #endregion

        #region constructor
        /// <summary>
        /// Line and pools go to the base node first, so Process can use pools for cancellation and
        /// error reporting.
        /// </summary>
        public Variable(VariableFields fields) : base(fields.Line, fields.Pools)
        {
            Process(fields);
        }
        #endregion

        #region public

        /// <summary>
        /// Reapplies a new field record to an existing variable; unchanged records return early
        /// inside Process.
        /// </summary>
        public void Update(VariableFields fields)
        {
            Process(fields);
        }

        /// <summary>
        /// Applies a field record in stages: value or equation, ESD, then bounds. Between stages it
        /// returns on pools.IsCancel, and it stores Fields only at the end, so a cancelled call
        /// leaves the old Fields in place and the next call compares against them again.
        /// </summary>
        protected void Process(VariableFields fields)
        {
            // After these two checks IsCalculeDerivativeNode is false, so Value reads the bare
            // _value unless IsCalculeDerivative itself is set.
            if (IsCalculeDerivative)
            {
                IsCalculeDerivativeNode = false;
            }

            if (IsCalculeDerivativeNode)
            {
                IsCalculeDerivativeNode = false;
            }

            if (fields.Equals(Fields))
            {
                return;
            }
            if (pools.IsCancel)
            {
                return;
            }

            Line = fields.Line;
            Identifier = fields.Identifier;
            // A variable needs either a literal or an equation; with neither, error 3330 is raised
            // and nothing further is applied.
            if (string.IsNullOrWhiteSpace(fields.Value) && string.IsNullOrWhiteSpace(fields.Equation))
            {
                RaiseGlobal(fields.Line, 3330, GetType().Name, $"Variable \"{fields.Identifier}\"");
                return;
            }

            if (!string.IsNullOrWhiteSpace(fields.Value))
            {
                // Reparses only when the text differs from the stored Fields.Value, so an
                // unchanged literal does not overwrite a value the optimizer has moved.
                if (fields.Value != Fields.Value)
                {
                    // Invariant culture with AllowThousands: for example "1,234.5" parses as
                    // 1234.5; on failure _value keeps its previous number and error 1131 is
                    // raised.
                    if (double.TryParse(fields.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double v))
                    {
                        _value = v;
                        UserChanged = true;
                    }
                    else
                    {
                        RaiseGlobal(fields.Line, 1131, this.GetType().Name, $"Impossible to assign {FieldsLabel(in fields)} with the value \"{fields.Value}\"");
                    }
                    // Giving a literal drops any previous equation, turning the variable back into
                    // a scalar.
                    if (NodeUni != null)
                    {
                        NodeUni = null;
                    }
                }
                // Implicit '$' parameters are always marked for fitting; named variables follow
                // the Refine flag.
                if (fields.Identifier[0] == '$')
                {
                    IsFit = true;
                }
                else
                {
                    IsFit = fields.Refine;
                }
                OneByOneFit = fields.OneByOneFit;
            }
            else if (!string.IsNullOrWhiteSpace(fields.Equation) || fields.Equation != Fields.Equation)
            {
                // The first equation builds a new Node; later ones update the existing node in
                // place.
                if (NodeUni == null)
                {
                    Node n = new Node(fields.Equation, in fields.Line, pools);
                    // An equation that resolves to a bare alias of another variable is rejected
                    // with error 2100 and not attached.
                    if (n.NodeUni is VariableAlias)
                    {
                        RaiseGlobal(fields.Line, 2100, this.GetType().Name, $"A variable ({fields.Equation}) can't be atributed to other variable ({fields.Identifier})");
                    }
                    else
                    {
                        NodeUni = n;
                    }
                }
                else
                {
                    NodeUni.Update(fields.Equation, in fields.Line);
                    if (NodeUni is VariableAlias)
                    {
                        RaiseGlobal(fields.Line, 2100, this.GetType().Name, $"A variable ({fields.Equation}) can't be atributed to other variable ({fields.Identifier})");
                    }
                }
                if (pools.IsCancel)
                {
                    return;
                }

                // Equation variables are not fit directly; their value follows from the equation.
                IsFit = false;
                UserChanged = true;
            }

            if (pools.IsCancel)
            {
                return;
            }

            // A parsable ESD text is stored; unparsable text leaves the previous ESD. Fields
            // without an ESD reset it to 0.
            if (fields.HasESD)
            {
                double esd;
                if (double.TryParse(fields.ESD, NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowTrailingSign, CultureInfo.InvariantCulture, out esd))
                {
                    SetESD(esd);
                }
            }
            else if (this.ESD != 0.0)
            {
                ESD = 0.0;
            }

            // The corrected ESD is derived from the ESD just set and the field's factor, so it
            // must follow the ESD branch.
            ESDCorrected = CorrectedEsdFactor.FromFactor(this.ESD, fields.ESDFactor);

            if (pools.IsCancel)
            {
                return;
            }

            // hasMin and hasMax record whether this record supplies each bound; bounds it omits
            // are cleared below.
            bool hasMin = false, hasMax = false;
            if (fields.RestType != null)
            {
                bool moreThanOne = false, depend = false;
                for (int i = 0; i < fields.RestType.Count; i++)
                {
                    // Any restraint type other than "min" is handled as a max. The first of each
                    // kind wins: for types ["min","min","max"], the second min is ignored and
                    // error 1160 is raised once.
                    if (fields.RestType[i] == "min" )
                    {
                        if (!hasMin)
                        {
                            // Each bound is parsed as its own Node, so it may be an expression as
                            // well as a number.
                            var v = new Node(fields.RestValue[i], in fields.Line, pools);
                            Min = v;
                            hasMin = true;
                        }
                        else
                        {
                            if (!moreThanOne)
                            {
                                moreThanOne = true;
                            }
                        }

                    }
                    else
                    {
                        if (!hasMax)
                        {
                            var v = new Node(fields.RestValue[i], in fields.Line, pools);
                            Max = v;
                            hasMax = true;
                        }
                        else if (!moreThanOne)
                        {
                            moreThanOne = true;
                        }
                    }
                }
                if (moreThanOne)
                {
                    RaiseGlobal(fields.Line, 1160, this.GetType().Name, $"Variable must have only one min and max restrain");
                }

                if (depend)
                {
                    RaiseGlobal(fields.Line, 2100, this.GetType().Name, $"Minimum or máximum of variables can't be dependent of implicit variable");
                }

            }
            // Bounds from an earlier record that the new record omits are removed here.
            if (!hasMin && Min != null)
            {
                Min = null;
            }
            if (!hasMax && Max != null)
            {
                Max = null;
            }

            if (pools.IsCancel)
            {
                return;
            }
            // Stored last so that fields.Equals(Fields) and the Value/Equation comparisons in the
            // next call describe fully applied state.
            Fields = fields;

        }

        public override string GetNodeString(bool isValueHidden = false)
        {
            // The raw field text is returned unless the caller hides values and the variable is
            // implicit, in which case only the value text is shown.
            if (!isValueHidden || !IsImplicit)
            {
                return Fields.ToString();
            }

            return Fields.Value;
        }
        public override sealed void ProcessDependence()
        {
            // Dependencies are computed once; a non-null list means this variable has already been
            // processed.
            if (VariablesDependent != null)
            {
                return;
            }
            if (pools.IsCancel)
            {
                return;
            }

            // Implicit parameters depend on nothing, so they end with an empty list.
            if (Identifier[0] == '$')
            {
                if ((VariablesDependent ??= []).Count > 0)
                {
                    VariablesDependent.Clear();
                }

                return;
            }

            // An equation variable starts from the dependencies of its equation.
            if (NodeUni != null)
            {
                NodeUni.ProcessDependence();
                VariablesDependent = NodeUni.VariablesDependent;
            }

            VariablesDependent ??= [];
            if (pools.IsCancel)
            {
                return;
            }

            // Variables used by the Min bound are merged in, compared case-insensitively to avoid
            // duplicates; an implicit one among them raises error 2100.
            if (Min != null)
            {
                Min.ProcessDependence();
                if (Min.VariablesDependent?.Count > 0)
                {
                    for (int i = 0; i < Min.VariablesDependent.Count; i++)
                    {
                        bool hasVariable = true;
                        for (int j = 0; j < VariablesDependent.Count; j++)
                        {
                            if (Min.VariablesDependent[i].Identifier.ToUpperInvariant() == VariablesDependent[j].Identifier.ToUpperInvariant())
                            {
                                hasVariable = false;
                                break;

                            }
                        }
                        if (hasVariable)
                        {
                            VariablesDependent.Add(Min.VariablesDependent[i]);

                            if (Min.VariablesDependent[i].Identifier[0] == '$')
                            {
                                RaiseGlobal(Line, 2100, this.GetType().Name, $"Minimum of variable \"{Identifier}\" can't be dependent of a implicit variable (={Min.VariablesDependent[i].Value})");
                            }

                        }
                    }
                }
            }

            if (pools.IsCancel)
            {
                return;
            }

            // Same merge for the Max bound, with the same case-insensitive duplicate check and
            // implicit-variable error.
            if (Max != null)
            {
                Max.ProcessDependence();
                if (Max.VariablesDependent?.Count > 0)
                {
                    for (int i = 0; i < Max.VariablesDependent.Count; i++)
                    {
                        bool hasVariable = true;
                        for (int j = 0; j < VariablesDependent.Count; j++)
                        {
                            if (Max.VariablesDependent[i].Identifier.ToUpperInvariant() == VariablesDependent[j].Identifier.ToUpperInvariant())
                            {
                                hasVariable = false;
                                break;
                            }
                        }
                        if (hasVariable)
                        {
                            VariablesDependent.Add(Max.VariablesDependent[i]);

                            if (Max.VariablesDependent[i].Identifier[0] == '$')
                            {
                                RaiseGlobal(Line, 2100, this.GetType().Name, $"Minimum of variable \"{Identifier}\" can't be dependent of a implicit variable (={Max.VariablesDependent[i].Value})");
                            }
                        }
                    }
                }
            }

            if (pools.IsCancel)
            {
                return;
            }

            // Builds the transitive closure. The outer loop reads Count on every pass, so entries
            // appended during the loop are expanded too: if A uses B and B uses C, A's list ends
            // with B and C.
            if (VariablesDependent.Count > 0)
            {
                for (int i = 0; i < VariablesDependent.Count; i++)
                {
                    VariablesDependent[i].ProcessDependence();
                    if (VariablesDependent[i].VariablesDependent.Count > 0)
                    {
                        for (int j = 0; j < VariablesDependent[i].VariablesDependent.Count; j++)
                        {
                            bool hasVariable = true;
                            for (int k = 0; k < VariablesDependent.Count; k++)
                            {
                                if (VariablesDependent[i].VariablesDependent[j].Identifier.ToUpperInvariant() == VariablesDependent[k].Identifier.ToUpperInvariant())
                                {
                                    hasVariable = false;
                                    break;

                                }
                            }
                            if (hasVariable)
                            {
                                VariablesDependent.Add(VariablesDependent[i].VariablesDependent[j]);
                            }
                        }

                    }
                }
                // If the closure contains this variable's own identifier, the variable depends on
                // itself and error 3320 is raised.
                for (int i = 0; i < VariablesDependent.Count; i++)
                {
                    if (VariablesDependent[i].Identifier.ToUpperInvariant() == Identifier.ToUpperInvariant())
                    {
                        RaiseGlobal(Line, 3320, this.GetType().Name, $"Variable \"{Identifier}\"");
                    }
                }
            }
        }


        /// <summary>
        /// Walks the dependency list and returns fit variables, recursing through non-fit ones to
        /// their fit sources. No deduplication is done, so a fit variable reached through two paths
        /// is listed twice. Requires ProcessDependence to have filled VariablesDependent.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<Variable> GetVariablesFitDependence()
        {
            System.Collections.Generic.List<Variable> result = new();

            for (int i = 0; i < VariablesDependent.Count; i++)
            {
                if (VariablesDependent[i].IsFit)
                {
                    result.Add(VariablesDependent[i]);
                }
                else
                {
                    var l = VariablesDependent[i].GetVariablesFitDependence();
                    result.AddRange(l);
                }
            }
            return result;
        }
        #endregion


        #region Slice

        public bool IsInSlice => inSlice;
        /// <summary>
        /// Temporarily replaces a scalar's value for a slice evaluation; nesting is refused so only
        /// one saved value exists, and PopSliceValue must follow to restore it.
        /// </summary>
        public void PushSliceValue(double value)
        {
            if (NodeUni != null)
            {
                throw new InvalidOperationException(
                    $"Variable {Identifier} has an expression and can't take a slice value");
            }
            if (inSlice)
            {
                throw new InvalidOperationException(
                    $"Variable {Identifier} already takes a slice value");
            }
            sliceSavedValue = this._value;
            this._value = value;
            inSlice = true;
        }

        /// <summary>Restores the scalar value. Idempotent if not in slice.</summary>
        public void PopSliceValue()
        {
            if (!inSlice)
            {
                return;
            }
            this._value = sliceSavedValue;
            sliceSavedValue = double.NaN;
            inSlice = false;
        }
        #endregion
        /// <summary>
        /// For an equation, the child is prepared and _value reset to NaN so no stale number
        /// survives. Variables that are not internally dependent then cache their current result in
        /// _value.
        /// </summary>
        public override sealed void PreCalculeNode()
        {
            if (NodeUni != null)
            {
                NodeUni?.PreCalculeNode();
                _value = double.NaN;
            }

            if (!IsInternalDependent)
            {
                _value = GetValue(null, null, null);
            }
        }
        /// <summary>
        /// Four cases in order: an unbounded scalar returns Value; an equation whose dependencies
        /// are not yet computed returns NaN; an unbounded equation returns its evaluated result; a
        /// bounded variable is evaluated, shifted by DeltaDeriv, and checked against Min and Max.
        /// </summary>
        public override sealed double GetValue(CarrierToCalcule carrierCalc = null, CarrierReflection carrierRef = null, CarrierAlias carrierAlias = null)
        {
            if (NodeUni == null)
            {
                if (Min == null && Max == null)
                {
                    return Value;
                }
            }

            else if (VariablesDependent == null)
            {
                return double.NaN;
            }

            // With no dependency under differentiation, the equation result is cached in _value
            // before the bounds check.
            if (NodeUni != null
                && (VariablesDependent.Count == 0 || VariablesDependent.Count(c => c.IsCalculeDerivative) == 0))
            {
                _value = NodeUni.GetValue(carrierCalc, carrierRef, carrierAlias);

                if (Min == null && Max == null)
                {
                    return Value;
                }
            }

            // While any dependency is being differentiated and there are no bounds, the equation
            // result is returned without being cached, so the perturbed value does not overwrite
            // _value.
            if (VariablesDependent?.Count > 0
                && VariablesDependent?.Count(c => c.IsCalculeDerivative) > 0
                && Min == null && Max == null)
            {
                double r;
                if (NodeUni != null)
                {
                    r =  NodeUni.GetValue(carrierCalc, carrierRef, carrierAlias);
                }
                else
                {
                    r = Value;
                }
                return r;
            }

            // Bounded path: a bound that is itself under differentiation is skipped and treated as
            // open, and limit warnings are suppressed while a derivative step is applied.
            var value = NodeUni != null ? NodeUni.GetValue(carrierCalc, carrierRef, carrierAlias) : _value;

            if (IsCalculeDerivative || IsCalculeDerivativeNode)
            {
                value += DeltaDeriv;
            }

            double min, max;
            if (Min != null && !Min.IsCalculeDerivative)
            {
                min = Min.GetValue(carrierCalc, carrierRef, carrierAlias);
                if (value < min && !IsCalculeDerivative && !IsCalculeDerivativeNode)
                {
                    RaiseNode(terminalLevel, Line, 3110, this.GetType().Name, string.Create(CultureInfo.InvariantCulture, $"{ToStringWithValueLine()} is less than minimum {min:G5}"));
                    IsOutOfLimits = true;
                }
            }
            else
            {
                min = double.NegativeInfinity;
            }
            if (Max != null && !Max.IsCalculeDerivative)
            {
                max = Max.GetValue(carrierCalc, carrierRef, carrierAlias);

                // Inconsistent bounds, such as min 5 and max 3, raise error 2500 and make the
                // result NaN.
                if (min > max)
                {
                    RaiseGlobal(Line, 2500, this.GetType().Name, $"The minimum (={min.ToString("G6", CultureInfo.InvariantCulture)}) of Variable \"{Identifier}\" is greater than maximum (={max.ToString("G6", CultureInfo.InvariantCulture)})");
                    
                    return double.NaN;
                }

                if (value > max && !IsCalculeDerivative && !IsCalculeDerivativeNode)
                {
                    RaiseNode(terminalLevel, Line, 3110, this.GetType().Name, string.Create(CultureInfo.InvariantCulture, $"{ToStringWithValueLine()} is greater than maximum {max:G5}"));

                    IsOutOfLimits = true;
                }
            }

            // IsOutOfLimits is only set here; RestoreOldValue and RestoreCoupledState clear it. A
            // fit variable past its limits gets an extra level-2 report.
            if (IsOutOfLimits && IsFit && !IsCalculeDerivative && !IsCalculeDerivativeNode)
            {
                RaiseNode(2, Line, 3110, this.GetType().Name, $"{ToStringWithValueLine()} is out of defined limits");
            }

            return value;
            
        }
        

        /// <summary>
        /// Saves the current step before overriding it; while saved, CalculeDeltaDerivative keeps
        /// the override and only flips its sign.
        /// </summary>
        public void SetDeltaDerive(double value)
        {
            _oldDeltaDerivChanged = DeltaDeriv;
            DeltaDeriv = value;
        }

        /// <summary>
        /// Puts back the step saved by SetDeltaDerive and marks nothing saved; called without a
        /// prior SetDeltaDerive, DeltaDeriv becomes NaN.
        /// </summary>
        public void RestoreDeltaDeriv()
        {
            DeltaDeriv = _oldDeltaDerivChanged;
            _oldDeltaDerivChanged = double.NaN;
        }

        internal override sealed void GetNodeWithESD(Queue<Node> nodesWithESD)
        {
            // A variable with a nonzero ESD is an uncertainty source, so it is queued once and its
            // equation is not searched further.
            if (!double.IsNaN(ESD) && ESD != 0 && !nodesWithESD.Contains(this))
            {
                nodesWithESD.Enqueue(this);
                return;
            }

            NodeUni?.GetNodeWithESD(nodesWithESD);
        }

        /// <summary>
        /// Chooses the finite-difference step. It is 1e-4 of the value when that exceeds 1e-9 in
        /// size: 5 gives 0.0005. A small positive value such as 1e-6 gives 1e-9, and zero or a
        /// small negative value gives 1e-6. The step then flips sign if requested and is pulled
        /// inside the bounds.
        /// </summary>
        public override sealed void CalculeDeltaDerivative(bool isDerivNegative = false)
        {
            // An externally set step from SetDeltaDerive takes priority over the computed one.
            if (IsDeltaDerivChanged)
            {
                if (isDerivNegative)
                {
                    DeltaDeriv *= -1;
                }
                return;
            }

            double value = _value;

            if (System.Math.Abs(value * 0.0001) > 1e-9)
            {
                DeltaDeriv = value * 0.0001;
            }
            else if (value > 1e-9)
            {
                DeltaDeriv = 1e-9;
            }
            else
            {
                DeltaDeriv = 1e-6;
            }

            if (isDerivNegative)
            {
                DeltaDeriv *= -1;
            }

            bool hasChanged = false;
            if (Min != null)
            {
                double min = Min.GetValue(null, null, null);

                // If the step crosses Min, it shrinks to 99.9% of the gap: value 1, step -0.0001
                // and min 0.99995 give step -0.00004995. A value already at the minimum keeps its
                // step.
                if (value + DeltaDeriv < min)
                {
                    if (value != min && value - min > 1e-12)
                    {
                        DeltaDeriv = (min - value) * 0.999;
                        hasChanged = true;
                    }
                }

            }
            if (Max != null)
            {
                double max = Max.GetValue(null, null, null);

                if (value + DeltaDeriv > max)
                {
                    // Both bounds were hit, so the step is fixed by the span: more than 1e-8 gives
                    // 1e-10, more than 1e-10 gives 1e-12, and a narrower span raises error 2500.
                    if (hasChanged)
                    {
                        double div = ((max - Min.GetValue(null, null, null)) / 1e-12);

                        if (div > 10000)
                        {
                            DeltaDeriv = 1e-10;
                            return;
                        }
                        else if (div > 100)
                        {
                            DeltaDeriv = 1e-12;
                            return;
                        }
                        else
                        {
                            RaiseGlobal(Line,2500, this.GetType().Name, $"The minimum (={Min.GetValue(null, null, null).ToString("G6", CultureInfo.InvariantCulture)}) and maximum (={max.ToString("G6", CultureInfo.InvariantCulture)}) of the variable \"{Identifier}\" are too close. It is not possible to calculate the derivative");
                            return;
                        }
                    }
                    // Same shrink toward Max: value 1, step 0.0001 and max 1.00005 give step
                    // 0.00004995.
                    if (value + DeltaDeriv > max)
                    {
                        if (value != max && max - value > 1e-12)
                        {
                            DeltaDeriv = (max - value) * 0.999;
                            hasChanged = true;
                        }
                    }
                }

            }
        }

        #region only recalculation of the app
        /// <summary>
        /// Applies an optimizer step: any saved derivative step is discarded and the current Value
        /// is kept in oldValue so RestoreOldValue can undo the move.
        /// </summary>
        public void UpdateDelta(double parDelta)
        {
            if (!double.IsNaN(_oldDeltaDerivChanged))
            {
                _oldDeltaDerivChanged = double.NaN;
            }
            oldValue = Value;
            UpdateDeltaCommon(parDelta);
        }

        /// <summary>
        /// A NaN step makes the value NaN. Without bounds the step is added directly. Otherwise the
        /// target is clamped, Delta records the move actually made, and JFullyRecalcule is set:
        /// value 2, step -3 and min 0 give value 0 and Delta -2.
        /// </summary>
        private void UpdateDeltaCommon(double parDelta)
        {
            if (IsNaN(parDelta))
            {
                _value = double.NaN;
                return;
            }
            Delta = parDelta;
            if (Min == null && Max == null)
            {
                _value += parDelta;
                return;
            }

            double value = _value + parDelta;
            double min, max;

            bool hasChanged = false;
            if (Min != null)
            {
                min = Min.GetValue(null, null, null);
                if (value < min)
                {
                    Delta = System.Math.Round(min - _value, 12);
                    _value = min;
                    JFullyRecalcule = true;
                    hasChanged = true;
                }

            }
            if (Max != null)
            {
                max = Max.GetValue(null, null, null);
                // Compared with the unclamped target, so if both bounds are crossed the Max clamp
                // overwrites the Min one.
                if (value > max)
                {
                    Delta = System.Math.Round(max - _value, 12);
                    _value = max;
                    JFullyRecalcule = true;
                    hasChanged = true;
                }
            }

            if (!hasChanged)
            {
                _value = value;
            }
        }
        /// <summary>
        /// Snapshot of everything AddCoupledDelta and UpdateDeltaCommon change, for
        /// RestoreCoupledState to roll back.
        /// </summary>
        public readonly record struct CoupledState(double Value, double Delta, bool IsOutOfLimits, bool JFullyRecalcule, double OldValue);

        public CoupledState CaptureCoupledState()
            => new(_value, Delta, IsOutOfLimits, JFullyRecalcule, oldValue);

        /// <summary>
        /// Adds a step on top of earlier ones in the same round: oldValue is captured only on the
        /// first call, and Delta accumulates, so Delta 0.1 followed by an unclamped step of 0.2
        /// gives Delta 0.3.
        /// </summary>
        public void AddCoupledDelta(double parDelta)
        {
            if (oldValue == double.MinValue)
            {
                oldValue = _value;
            }

            double newDelta = Delta;
            UpdateDeltaCommon(parDelta);
            Delta = newDelta + Delta;
        }

        /// <summary>
        /// Restores all five fields together, so a rejected coupled move leaves no partial state.
        /// </summary>
        public void RestoreCoupledState(in CoupledState state)
        {
            _value = state.Value;
            Delta = state.Delta;
            IsOutOfLimits = state.IsOutOfLimits;
            JFullyRecalcule = state.JFullyRecalcule;
            oldValue = state.OldValue;
        }

        /// <summary>
        /// No-op when nothing was saved; otherwise the value goes back, the limit flag clears, and
        /// the sentinel is restored so a second call does nothing.
        /// </summary>
        public void RestoreOldValue()
        {
            if (oldValue == double.MinValue)
            {

                return;
            }
            if (IsOutOfLimits) { IsOutOfLimits = false; }
            _value = oldValue;
            oldValue = double.MinValue;
        }
        #endregion

        /// <summary>
        /// A scalar's ESD is an input and only has NaN replaced by 0; equation variables propagate
        /// uncertainty through the base implementation.
        /// </summary>
        public override sealed void CalculeESD(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            if (NodeUni == null)
            {
                if (double.IsNaN(ESD))
                {
                    ESD = 0;
                }

                return;
            }

            base.CalculeESD(carrierCalc, carrierRef, carrierAlias);
        }

        public void SetESD(double esd)
        {
            ESD = esd;
        }

        public double ESDCorrected { get; private set; } = double.NaN;

        /// <summary>
        /// The value passes through CorrectedEsdFactor.Valid before being stored.
        /// </summary>
        public void SetCorrectedEsd(double correctedEsd)
            => ESDCorrected = CorrectedEsdFactor.Valid(correctedEsd);

        private double dualSeed = double.NaN;

        public void SeedDualCorrectedEsd(double corrected)
        {
            dualSeed = corrected;
        }
        public override sealed double DualCorrectedEsd
        {
            get
            {
                // IsFit already requires no equation, so this branch covers every scalar variable:
                // a seeded value wins, otherwise the ESD itself is returned.
                if (IsFit || NodeUni == null)
                {
                    if (!double.IsNaN(dualSeed))
                    {
                        return dualSeed;
                    }

                    return ESD;
                }
                return base.DualCorrectedEsd;
            }
            protected set
            {
                base.DualCorrectedEsd = value;
            }
        }
        public void CleanESDPublic()
        {
            this.CleanESD();
        }

        /// <summary>
        /// Only equation variables reset their ESD to NaN, so the next CalculeESD recomputes it; a
        /// scalar's user-given ESD is kept.
        /// </summary>
        internal override sealed void CleanESD()
        {
            if (NodeUni != null)
            {
                if (!IsNaN(ESD))
                {
                    ESD = double.NaN;
                }
                NodeUni.CleanESD();
            }
        }

        /// <summary>
        /// A variable's children for error and node traversal are its equation and both bound
        /// nodes; the four members below visit them in that order.
        /// </summary>
        protected override sealed bool ChildrenHaveError =>
            (NodeUni?.HasErrorTree ?? false)
            || (Min?.HasErrorTree ?? false)
            || (Max?.HasErrorTree ?? false);

        protected override sealed void VisitChildrenErrors(Action<Node> action)
        {
            NodeUni?.ForEachErroringNode(action);
            Min?.ForEachErroringNode(action);
            Max?.ForEachErroringNode(action);
        }

        protected override sealed void ClearChildrenErrors()
        {
            NodeUni?.ClearErrorsTree();
            Min?.ClearErrorsTree();
            Max?.ClearErrorsTree();
        }
        protected override sealed void VisitChildNodes(System.Action<Node> action)
        {
            NodeUni?.ForEachNode(action);
            Min?.ForEachNode(action);
            Max?.ForEachNode(action);
        }



        /// <summary>
        /// Validation pass with global errors: bounds that are internally dependent are rejected,
        /// and the current Value is checked against the bounds and the bounds against each other.
        /// Unlike GetValue it does not set IsOutOfLimits.
        /// </summary>
        public void RestrictionVerify()
        {
            double min, max;

            double value = Value;

            if (Min != null)
            {
                if (Min.IsInternalDependent)
                {
                    RaiseGlobal(Line, 2100, this.GetType().Name, $"Min of Variable \"{Identifier}\" can't be X, Y or xPeak dependent or a fucntion");
                }

                min = Min.GetValue(null, null, null);
                if (value < min)
                {
                    RaiseGlobal(Line, 3110, this.GetType().Name, $"Variable \"{Identifier}\" ({value.ToString("G6", CultureInfo.InvariantCulture)}) is less than minimum ({min.ToString("G6", CultureInfo.InvariantCulture)})");
                }

            }
            else
            {
                min = double.NegativeInfinity;
            }
            if (Max != null)
            {
                if (Max.IsInternalDependent)
                {
                    RaiseGlobal(Line, 2100, this.GetType().Name, $"Max of Variable \"{Identifier}\" can't be X, Y or xPeak dependent or a fucntion");
                }

                max = Max.GetValue(null, null, null);

                if (min > max)
                {
                    RaiseGlobal(Line, 3110, this.GetType().Name, $"The minimum ({min.ToString("G6", CultureInfo.InvariantCulture)}) of Variable \"{Identifier}\" is greater than maximum ({max.ToString("G6", CultureInfo.InvariantCulture)})");
                }

                if (value > max)
                {
                    RaiseGlobal(Line, 3110, this.GetType().Name, $"Variable \"{Identifier}\" ({value.ToString("G6", CultureInfo.InvariantCulture)}) is greater than maximun ({max.ToString("G6", CultureInfo.InvariantCulture)})");
                }
            }
        }

        #region methods override

        /// <summary>
        /// Variables with the same identifier, compared case-insensitively, are equal; other
        /// variables are ordered by Value. Numeric objects are converted with the invariant
        /// culture, and a null argument sorts first.
        /// </summary>
        public override sealed int CompareTo(object obj)
        {
            if (obj == null) return 1;

            if (obj is Variable variable)
            {
                if (variable.Identifier.ToUpperInvariant() == Identifier.ToUpperInvariant())
                {
                    return 0;
                }
                else
                {
                    return Value.CompareTo(variable.Value);
                }
            }

            if (obj is Node node)
            {
                return Value.CompareTo(node);
            }

            if (obj is double or int or float or decimal)
            {
                return Value.CompareTo(Convert.ToDouble(obj, CultureInfo.InvariantCulture));
            }

            throw new ArgumentException("Object is not a double");
        }
        #endregion


        /// <summary>
        /// Keeps the stored value text in step with a computed value. Later Process calls then see
        /// the same text and do not reparse and overwrite _value; "NaN" and unchanged text are
        /// ignored.
        /// </summary>
        public void UpdateValueText(in string valueText)
        {
           
            if (valueText != "NaN" && Fields.Value != valueText)
            {
                Fields = new VariableFields(Fields, valueText);
                
            }
        }

        public override sealed string ToString()
        {
            return "Variable " + Identifier;
        }

        /// <summary>
        /// Named variables show their quoted identifier. Implicit ones show their 1-based position
        /// from IndexParameter, or a generic label when the index is negative.
        /// </summary>
        public string IdentifierToTerminal()
        {
            if (IsImplicit)
            {
                if (IndexParameter < 0)
                {
                    return "implicit parameter";
                }
                else
                {
                    return $"parameter [{OrdinalIntegerToString(IndexParameter + 1)}]";
                }
            }
            else
            {
                return $"\"{Identifier}\"";
            }
        }

        public string IdentifierToDisplay()
        {
            // The owner class name is added only for indexed implicit parameters that have an
            // owner.
            if (IsImplicit && IndexParameter >= 0 && !string.IsNullOrEmpty(OwnerObjectClass))
            {
                return OwnerObjectClass + " " + IdentifierToTerminal();
            }
            else
            {
                return IdentifierToTerminal();
            }
        }

        public string ToStringWithValueLine()
        {
            string label = IsImplicit ? IdentifierToTerminal() : "Variable " + IdentifierToTerminal();
            // The value is written in invariant G5 and left out when NaN: 3.14159265 shows as " =
            // 3.1416".
            string suffix = !IsNaN(_value) ? string.Create(CultureInfo.InvariantCulture, $" = {_value:G5}") : string.Empty;
            return label + suffix + $" (line {Line})";
        }

        private static string FieldsLabel(in VariableFields fields)
        {
            // A null or empty identifier also takes the named branch, which avoids indexing an
            // empty string.
            if (string.IsNullOrEmpty(fields.Identifier) || fields.Identifier[0] != '$')
            {
                return $"var \"{fields.Identifier}\"";
            }

            return "an implicit parameter";
        }

        #region NetOptimize
        /// <summary>
        /// Holds the error stored by SetErrorOptimizing until ClearErrorMessageOptimize resets it
        /// to null.
        /// </summary>
        public ErrorNode GetErrorOptimizing()
        {
            return errorOptimizing;
        }

        public void SetErrorOptimizing(ErrorNode value)
        {
            errorOptimizing = value;
        }

        public void ClearErrorMessageOptimize()
        {
            errorOptimizing = null;
        }
        #endregion

        #region static methods

        /// <summary>
        /// Returns identifiers in the input list's order, duplicates included.
        /// </summary>
        public static List<string> GetListVariable(in List<Variable> parVariables)
        {
            List<string> result = [];

            foreach (Variable item in parVariables)
            {
                result.Add(item.Identifier);
            }
            return result;

        }

        /// <summary>
        /// Normalizes the word through the pool's text services, then compares it exactly
        /// (case-sensitive) with the identifier of each non-null pooled variable.
        /// </summary>
        public static bool IsWordVariable(string ident, INodeRuntime pools)
        {
            if (string.IsNullOrWhiteSpace(ident))
            {
                return false;
            }
            bool result = false;
            ident = pools.TextServices.GetIdentifier(ref ident);

            if (string.IsNullOrWhiteSpace(ident))
            {
                return false;
            }

            // For text such as "a = 2" only the part before the first space or '=' is kept, so "a"
            // is looked up.
            if (ident.Contains('='))
            {
                int i = 0;
                for (; ident[i] != ' ' && (ident[i] != '=' && i < ident.Length); i++)
                {

                }

                ident = ident[..i].Trim();
            }

            for (int i = 0; i < pools.VariablesCount(); i++)
            {
                if (!pools.VariablesIsNull(pools.VariableKeys[i])
                    && ident == pools.VariablesIdentifier(pools.VariableKeys[i]))
                {
                    result = true;
                    break;
                }
            }

            if (result)
            {
                return true;
            }
            return false;
        }
        #endregion
    }


}
