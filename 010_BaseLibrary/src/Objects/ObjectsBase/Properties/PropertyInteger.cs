/*
 * Holds an integer property or parameter parsed from the first ObjectFields text, with an optional
 * default, inclusive or exclusive bounds, and a deny list. SetDefault, SetMin, SetMax and SetDeny
 * configure it before parsing. ProcessProperty parses the text with invariant culture. PreCalcule
 * checks the parsed value against the bounds and deny list, and RaiseLimit writes those errors
 * unless pools is optimizing. Dependency and node steps do not apply, so their overrides are
 * empty.
 */
using System;
using System.Globalization;
using Pelrenia.Math.Nodes;

namespace Pelrenia.Objects
{
    public class PropertyInteger : PropertyBase, IPropertyImplement
    {

        /// <summary>
        /// Nullable so that "not set" is distinct from 0, which Value returns when unset.
        /// </summary>
        protected int? _value = null;
        protected int? _valueDefault = null;

        private int[] integerDeny = null;
        private bool minInclusive = true;
        private bool maxInclusive = true;
        /// <summary>
        /// The int extremes act as "no bound"; with the default inclusive flags they reject
        /// nothing.
        /// </summary>
        private int integerMin = int.MinValue;
        private int integerMax = int.MaxValue; 

        /// <summary>
        /// A default constructor parameter of a int
        /// </summary>
        public PropertyInteger(ObjectFields fields, int terminalLevel, int _indexParameter, bool[] verifyDependence): base(fields, terminalLevel, verifyDependence)
        {
        }


        public int Value
        {
            // Returns 0 when unset; use IsNull to tell this apart from a real 0.
            get { return _value ?? 0; }
        }

        public override bool IsNull
        {
            get { return _value == null; }
        }
        public override bool IsDefault
        {
            get { return _value == _valueDefault; }
        }

        protected override void ProcessProperty()
        {
            IsErrorProperty();
            if (isError)
                return;

            int i;
            // NumberStyles.Integer accepts surrounding whitespace and a leading sign only, so
            // "12.0", "1e3" or a value outside the int range fails. This writes error 1131 and
            // sets isError.
            if (int.TryParse(ObjectFields.Parameters[0].Item2, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
            {
                _value = i;
            }
            else
            {
                pools.ErrorsWrite(Line, 1131, ObjectClass, string.Format(CultureInfo.InvariantCulture, "{0} must be an integer: current \"{1}\"",
                    (IndexParameter < 0 ? string.Format(CultureInfo.InvariantCulture, "Property {0}", ObjectClass) : string.Format(CultureInfo.InvariantCulture, "Parameter number {0} of {1}", IndexParameter, ObjectClass)),
                    ObjectFields.Parameters[0].Item2));
                isError = true;
                return;

            }
        }

        public override void ProcessDependence()
        {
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
            else
            {
                // The as-cast yields null for any boxed type other than int (a boxed long, for
                // example), which then throws.
                var i = value as int?;
                if (!i.HasValue)
                {
                    throw new InvalidCastException();
                }
                else
                {
                    if (_valueDefault == null || _valueDefault != i)
                    {
                        _valueDefault = i.Value;
                    }
                }
            }
            // While the property has not been assigned from the source, the current value follows
            // the new default.
            if (!IsAssigned)
                _value = _valueDefault;
        }

        public override void Reset()
        {
            _value = _valueDefault;
            ObjectFields = new ObjectFields(pools);
        }

        public override void SetMin(object value, bool incl)
        {
            if(value == null)
            {
                if(integerMin != int.MinValue)
                {
                    integerMin = int.MinValue;
                }
            }
            else
            {
                // The unboxing cast throws InvalidCastException for any boxed type other than int.
                // minInclusive changes only when the bound value itself changes.
                int v = (int)value;
                if(integerMin != v)
                {
                    integerMin = v;
                    minInclusive = incl;
                }
            }
        }

        public override void SetMax(object value, bool incl)
        {
            if(value == null)
            {
                if(integerMax != int.MaxValue)
                {
                    integerMax = int.MaxValue;
                }
            }
            else
            {
                // Same rules as SetMin: it must be a boxed int, and maxInclusive changes only with
                // a new bound.
                int v = (int)value;
                if(integerMax != v)
                {
                    integerMax = v;
                    this.maxInclusive = incl;
                }
            }
        }

        public override void SetDeny(object value)
        {
            // Anything that is not an int[] becomes null, which turns the deny check off.
            int[] i = value as int[];
            if (integerDeny != i)
            {
                integerDeny = i;
            }
        }

        public override void SetPossibilities(object value)
        {
        }

        public override void PreCalculeNode()
        {
        }
        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            VerifyPreCalcule(carrierCalc, carrierRef, carrierAlias);
        }

        public override void VerifyProcess()
        {
        }

        protected override void VerifyPreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            // Checks only a value that is set, whether parsed or taken from the default.
            if (IsNull)
                return;

            int v = _value.Value;
            // For example, with integerMax 10 and maxInclusive false, a value of 10 fails the max
            // test with "less than 10(excluding)". The else-if means at most one bound error is
            // raised.
            if (v < integerMin || (!minInclusive && v == integerMin))
                RaiseLimit(2220, string.Format(CultureInfo.InvariantCulture, "Integer of {0} must be more than {1}({2}): Current {3}",
                        (IndexParameter < 0 ? string.Format(CultureInfo.InvariantCulture, "property {0}", ObjectClass) : string.Format(CultureInfo.InvariantCulture, "parameter number {0}", IndexParameter)),
                        integerMin,
                        minInclusive?"including":"excluding",
                        v));
            else if (v > integerMax || (!maxInclusive && v == integerMax))
                RaiseLimit(2220, string.Format(CultureInfo.InvariantCulture, "Integer of {0} must be less than {1}({2}): Current {3}",
                        (IndexParameter < 0 ? string.Format(CultureInfo.InvariantCulture, "property {0}", ObjectClass) : string.Format(CultureInfo.InvariantCulture, "parameter number {0}", IndexParameter)),
                        integerMax,
                        maxInclusive ? "including" : "excluding",
                        v));
            if (integerDeny != null)
            {
                // Each matching entry raises its own error 2230, so a value listed twice is
                // reported twice.
                for (int i = 0; i < integerDeny.Length; i++)
                {
                    if (integerDeny[i] == v)
                    {
                        RaiseLimit(2230, string.Format(CultureInfo.InvariantCulture, "Integer of {0} can't be {1}",
                        (IndexParameter < 0 ? string.Format(CultureInfo.InvariantCulture, "property {0}", ObjectClass) : string.Format(CultureInfo.InvariantCulture, "parameter number {0}", IndexParameter)),
                        integerDeny[i]));
                    }
                }
            }
        }

        private void RaiseLimit(int code, string message)
        {
            // While pools is optimizing, limit errors are dropped instead of written.
            if(!pools.IsOptimize)
            {
                pools.ErrorsWrite(Line, code, ObjectClass, message);
            }
        }

        public override void Clear()
        {
            base.Clear();
            // The default is kept, but Value returns 0 until it is assigned or reset.
            if (_value != null)
            {
                _value = null;
            }
        }

        public override string ToString()
        {
            return Value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
