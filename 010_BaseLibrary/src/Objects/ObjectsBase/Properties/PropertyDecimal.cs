/*
 * Holds one numeric property or parameter as a parsed expression Node, with an optional default, a
 * lower and upper bound, and a list of denied values. ProcessProperty parses the first entry of
 * ObjectFields into _value, and ProcessDependence rebuilds that node's dependency flags.
 * VerifyProcess then rejects dependencies the property does not allow. PreCalcule evaluates the
 * node through pools and passes the result to VerifyPreCalcule, which reports NaN results, values
 * outside the bounds and denied values. SetDefault, SetMin, SetMax and SetDeny configure the
 * property before parsing, and Reset and Clear return it to the default or to no value.
 */
using System;
using System.Globalization;
using BaseLibrary.Numbers;
using Pelrenia.Math.Nodes;

namespace Pelrenia.Objects
{
    public class PropertyDecimal : PropertyBase, IPropertyImplement
    {


        /// <summary>
        /// Parsed expression for the value written in the source; null until ProcessProperty runs,
        /// or after Clear.
        /// </summary>
        protected Node _value;
        private Node _valueDefault;

        /// <summary>
        /// Values the evaluated result may not equal; null disables the check in VerifyPreCalcule.
        /// </summary>
        private double[] floatDeny = null;
        /// <summary>
        /// Bounds default to the infinities so that any finite result passes until SetMin or SetMax
        /// narrows them.
        /// </summary>
        private double floatMin = double.NegativeInfinity;
        private double floatMax = double.PositiveInfinity; 
        /// <summary>
        /// When false, a result exactly equal to the bound is also rejected.
        /// </summary>
        private bool minInclusive = true;
        private bool maxInclusive = true;

        /// <summary>
        /// A default constructor parameter of a Node
        /// </summary>
        public PropertyDecimal(ObjectFields fields, int terminalLevel, int _indexParameter, bool[] verifyDependence): base(fields, terminalLevel, verifyDependence)
        {
        }






        /// <summary>
        /// Falls back to the default node when nothing has been parsed, and is null only when
        /// neither exists.
        /// </summary>
        public Node Value
        {
            get
            {
                if(_value == null)
                {
                    if(_valueDefault == null)
                    {
                        return null;
                    }
                    return this._valueDefault;
                }
                return _value;
            }
        }

        public override bool IsNull
        {
            get { return _value == null; }
        }
        /// <summary>
        /// Compares the two fields with ==, so a property with neither a value nor a default also
        /// counts as default.
        /// </summary>
        public override bool IsDefault
        {
            get { return _value == _valueDefault; }
        }

        protected override void ProcessProperty()
        {
            IsErrorProperty();
            if (isError)
                return;

            int line = Line;
            // When _value is still the default node, a new Node is built instead of calling Update
            // on it, so that parsing never changes the stored default.
            if (_value == null || IsDefault)
                _value = new Node(ObjectFields.Parameters[0].Item2, ref line, pools);
            else
                _value.Update(ObjectFields.Parameters[0].Item2, ref line);
            if (_value != null)
            {
                // The node is handed to pools.BuildNode only after parsing, and the parameter
                // index and owner class are set on it afterwards.
                pools.BuildNode(_value);
            }
            _value?.SetIndexParameter(IndexParameter);
            _value?.SetOwnerObjectClass(ObjectClass);

        }

        protected override void RelocateValueLines(int oldLine, int newLine)
        {
            // The default node is skipped because it did not come from a source line of this
            // property.
            if (_value != null && !IsDefault)
            {
                _value.RelocateLine(oldLine, newLine);
            }
        }

        public override void ProcessDependence()
        {
            if (_value == null)
                return;
            // Dependencies are cleared before they are recomputed so that flags from an earlier
            // parse do not remain.
            _value.ClearDependence();
            _value.ProcessDependence();
        }

        public override void Reset()
        {
            // Restores the default and gives the property a fresh ObjectFields on the same pools.
            _value = _valueDefault;
            ObjectFields = new ObjectFields(pools);
        }

        public override void SetDefault(object value)
        {
            if (value == null)
            {
                if (_valueDefault != null)
                {
                    _valueDefault = null;
                }
            }
            else if (value is Node)
            {
                Node n = value as Node;
                if (_valueDefault == null || _valueDefault != n)
                {
                    _valueDefault = n;
                }
            }
            else
            {
                // Numbers are turned into text with the invariant culture and parsed like source
                // text, so 0.5 becomes "0.5" whatever the current locale. Any type other than
                // null, Node, double or int throws InvalidCastException.
                if (value is double)
                {
                    double f = (double)value;
                    int line = 0;
                    var f2 = new Node(f.ToString(CultureInfo.InvariantCulture), ref line, pools);
                    _valueDefault = f2;
                }
                else if (value is int)
                {
                    int i = (int)value;
                    int line = 0;
                    var i2 = new Node(i.ToString(CultureInfo.InvariantCulture), ref line, pools);
                    _valueDefault = i2;
                }
                else
                {
                    throw new InvalidCastException();
                }
            }
            // While the property has not been assigned from the source, the current value follows
            // the new default.
            if (!IsAssigned)
                _value = _valueDefault;
        }


        public override void SetMin(object value, bool incl)
        {
            if(value == null)
            {
                if(floatMin != double.NegativeInfinity)
                {
                    floatMin = double.NegativeInfinity;
                }
            }
            else
            {
                double v;
                // A boxed int cannot be unboxed directly as double, so it is unboxed as int first;
                // any other boxed type except double throws InvalidCastException on the cast
                // below.
                if (value.GetType() == typeof(int))
                {
                    v = (double)(int)value;
                }
                else
                {
                    v = (double)value;
                }
                // minInclusive is updated only together with a new bound, so repeating the same
                // bound with a different incl keeps the earlier inclusiveness. A null value
                // restores negative infinity but leaves minInclusive unchanged.
                if(floatMin != v)
                {
                    floatMin = v;
                    minInclusive = incl;
                }
            }
        }

        public override void SetMax(object value, bool incl)
        {
            if(value == null)
            {
                if(floatMax != double.PositiveInfinity)
                {
                    floatMax = double.PositiveInfinity;
                }
            }
            else
            {
                double v;
                // Same unboxing rule as SetMin; maxInclusive likewise changes only when the bound
                // itself changes.
                if (value.GetType() == typeof(int))
                {
                    v = (int)value;
                }
                else
                {
                    v = (double)value;
                }
                if(floatMax != v)
                {
                    floatMax = v;
                    this.maxInclusive = incl;
                }
            }
        }

        public override void SetDeny(object value)
        {
            // Anything that is not a double[] becomes null, which turns the deny check off.
            double[] d = value as double[];
            if (floatDeny != d)
            {
                floatDeny = d;
            }
        }

        public override void SetPossibilities(object value)
        {
        }


        public override void PreCalculeNode()
        {
            _value?.PreCalculeNode();
        }

        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            if (_value != null)
            {
                // Evaluates with the given carriers first; VerifyPreCalcule then evaluates the
                // node again and checks the result.
                pools.EvaluateNode(_value, carrierCalc, carrierRef, carrierAlias);
                VerifyPreCalcule(carrierCalc, carrierRef, carrierAlias);
            }
        }

        public override void VerifyProcess()
        {
            // Uses Value, so a default node is also checked even when nothing was written in the
            // source.
            if (Value == null) {
                //As nothing is declared this process does not verify anything
                return;
            }
            
            if((!CanXDependent && Value.IsXDependent)
                ||
               (!CanXPeakDependent && Value.IsXPeakDependent)
                ||
               (!CanDReflectionDependent && Value.IsDReflectionDependent)
                ||
               (!CanIPeakDependent && Value.IsIPeakDependent)
                ||
               (!CanFwhmDependent && Value.IsFwhmDependent)
                ||
               (!CanVariableDependent && Value.CountVariablesDependet > 0)
                ||
               (!CanExpDependent && Value.IsExpDependent)
                ||
               (!CanFit && Value.IsFit)
                )
            {
                // The message lists every dependency this property forbids, not only the ones the
                // value uses. For example, if only CanXDependent and CanFit are false, it reads
                // "x; Refinable Variable".
                var sb = string.Empty;
                if (!CanXDependent)
                {
                    sb += (string.IsNullOrWhiteSpace(sb) ? "" : "; ") + "x";
                }
                if(!CanXPeakDependent)
                {
                    sb += (string.IsNullOrWhiteSpace(sb) ? "" : "; ") + "xpeak";
                }
                if(!CanDReflectionDependent)
                {
                    sb += (string.IsNullOrWhiteSpace(sb) ? "" : "; ") + "dreflection";
                }
                if(!CanIPeakDependent)
                {
                    sb += (string.IsNullOrWhiteSpace(sb) ? "" : "; ") + "ipeak";
                }
                if(!CanFwhmDependent)
                {
                    sb += (string.IsNullOrWhiteSpace(sb) ? "" : "; ") + "fwhm";
                }
                if(!CanVariableDependent)
                {
                    sb += (string.IsNullOrWhiteSpace(sb) ? "" : "; ") + "Variables";
                }
                if(!CanExpDependent)
                {
                    sb += (string.IsNullOrWhiteSpace(sb) ? "" : "; ") + "xmin; xmax; ymin; ymax";
                }
                if(!CanFit)
                {
                    sb += (string.IsNullOrWhiteSpace(sb) ? "" : "; ") + "Refinable Variable";
                }
                // A negative IndexParameter marks a named property, so no index is passed;
                // otherwise the parameter index goes with the error.
                pools.ErrorsWrite(Line, 2100, ObjectClass, string.Format(CultureInfo.InvariantCulture, "{0} can't be dependent on: {1}",
                    (IndexParameter < 0 ? string.Format(CultureInfo.InvariantCulture, "Property {0}",  ObjectClass) : string.Format(CultureInfo.InvariantCulture, "parameter [{0}] of {1}", IndexParameter, ObjectClass)),
                    sb),
                    IndexParameter < 0 ? (int?)null : IndexParameter);
            }
        }

        protected override void VerifyPreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            // Unlike VerifyProcess, a property that has only a default is not checked here.
            if (IsNull)
                return;
            double v = pools.EvaluateNode(_value, carrierCalc, carrierRef, carrierAlias);
            if(double.IsNaN(v))
            {
                // A NaN from a peak-dependent expression is reported only when a reflection
                // carrier is present. A NaN from an fwhm- or x-dependent expression is reported
                // only when an alias carrier is present, since without them such a result may be
                // expected.
                if (!_value.IsPeakDependent || (carrierRef != null && _value.IsPeakDependent))
                {
                    if ((!_value.IsFwhmDependent && !_value.IsXDependent) || (carrierAlias != null && (_value.IsFwhmDependent || _value.IsXDependent)))
                        pools.AddErrorNode(TerminalLevel, Line, 2210, ObjectClass, string.Format(CultureInfo.InvariantCulture, "Decimal {0} returned NaN",
                            (IndexParameter < 0 ? string.Format(CultureInfo.InvariantCulture, "property {0}", ObjectClass) : string.Format(CultureInfo.InvariantCulture, "parameter [{0}] of {1}", NumbersMethods.OrdinalIntegerToString(IndexParameter + 1), ObjectClass))
                            ), _value);
                }
            }

            // NaN never matches these comparisons, so a NaN result produces no limit or deny
            // error. For example, with floatMin 0 and minInclusive false, a result of 0 gives
            // error 2220 "must be more than 0 (excluding)". Because of the else-if, at most one
            // bound error is reported.
            if (v < floatMin || (!minInclusive && v == floatMin))
            {
                // The limit violation is also flagged to pools before the error is added.
                pools.MarkFunctionLimitPointAbsurd();
                pools.AddErrorNode(TerminalLevel, Line, 2220, ObjectClass, string.Format(CultureInfo.InvariantCulture, "Decimal {0} must be more than {1} ({2}): Current {3}", 
                    (IndexParameter < 0 ? string.Format(CultureInfo.InvariantCulture, "property {0}", ObjectClass) : string.Format(CultureInfo.InvariantCulture, "parameter [{0}] of {1}", NumbersMethods.OrdinalIntegerToString(IndexParameter + 1), ObjectClass)),
                    floatMin,
                    minInclusive?"including":"excluding",
                    v.ToString("G5", CultureInfo.InvariantCulture)),
                    _value);
            } else if (v > floatMax || (!maxInclusive && v == floatMax))
            {
                pools.MarkFunctionLimitPointAbsurd();
                pools.AddErrorNode(TerminalLevel, Line, 2220, ObjectClass, string.Format(CultureInfo.InvariantCulture, "Decimal {0} must be less than {1} ({2}): Current {3}",
                    (IndexParameter < 0 ? string.Format(CultureInfo.InvariantCulture, "property {0}", ObjectClass) : string.Format(CultureInfo.InvariantCulture, "parameter [{0}] of {1}", NumbersMethods.OrdinalIntegerToString(IndexParameter + 1), ObjectClass)),
                    floatMax,
                    maxInclusive ? "including" : "excluding",
                    v.ToString("G5", CultureInfo.InvariantCulture)),
                    _value);
            }
            if (floatDeny != null)
            {
                // Compares with exact double equality, and each matching entry adds its own error
                // 2230.
                for (int i = 0; i < floatDeny.Length; i++)
                {
                    if (floatDeny[i] == v)
                    {
                        pools.AddErrorNode(TerminalLevel, Line, 2230, ObjectClass, string.Format(CultureInfo.InvariantCulture, "Decimal {0} can't be {1}",
                            (IndexParameter < 0 ? string.Format(CultureInfo.InvariantCulture, "property {0}",  ObjectClass) : string.Format(CultureInfo.InvariantCulture, "parameter [{0}] of {1}", NumbersMethods.OrdinalIntegerToString(IndexParameter + 1), ObjectClass)),
                        floatDeny[i]),
                        _value);
                    }
                }
            }
        }

        public override void Clear()
        {
            base.Clear();
            // Only the parsed value is dropped and the default is kept, so Value returns the
            // default after Clear.
            if (_value!= null)
            {
                _value = null;
            }
        }
    }
}
