/*
 * Holds a property or parameter whose value must be one of the EnumeratorProperty members.
 * ProcessProperty converts the first ObjectFields text through GetEnumeratorProperty, and a zero
 * result counts as unrecognised. SetDefault supplies a fallback value while nothing is assigned.
 * SetPossibilities limits the accepted members, and PreCalcule checks the value against them.
 * Bounds, deny lists, dependencies and node evaluation do not apply here, so those overrides are
 * empty.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Pelrenia.Objects
{

    public class PropertyEnumerator : PropertyBase, IPropertyImplement
    {

        /// <summary>
        /// Nullable, so that "not set" stays distinct from the zero member that Value returns.
        /// </summary>
        protected Enumerators.EnumeratorProperty? _value = null;
        protected Enumerators.EnumeratorProperty? _valueDefault = null;
        /// <summary>
        /// Members allowed by SetPossibilities; null means any value is accepted.
        /// </summary>
        private Enumerators.EnumeratorProperty[] enumeratorPossibilities = null;

        /// <summary>
        /// A default constructor parameter of an enumerator
        /// </summary>
        public PropertyEnumerator(ObjectFields fields, int terminalLevel, int _indexParameter, bool[] verifyDependence): base(fields, terminalLevel, verifyDependence)
        {
        }






        public Enumerators.EnumeratorProperty Value
        {
            // An unset value reads as the zero member, which ProcessProperty also treats as "not a
            // valid enumerator".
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

            var e = Enumerators.EnumeratorPropertyExtensions.GetEnumeratorProperty(ObjectFields.Parameters[0].Item2);
            // A zero result means the text was not recognised: error 2420 is written and isError
            // stops further processing.
            if (e != (Enumerators.EnumeratorProperty)0)
            {
                _value = e;
            }
            else
            {
                pools.ErrorsWrite(Line, 2420, ObjectClass, string.Format(CultureInfo.InvariantCulture, "The value {0} is not a valid enumerator", ObjectFields.Parameters[0].Item2));
                isError = true;
                return;
            }
        }

        public override void ProcessDependence()
        {
        }

        public override void Reset()
        {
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
            else
            {
                // The as-cast yields null for any boxed type other than EnumeratorProperty, which
                // then throws.
                var v = value as Enumerators.EnumeratorProperty?;
                if (!v.HasValue)
                {
                    throw new InvalidCastException("Value not a EnumeratorProperty");
                }
                else
                {
                    if (_valueDefault == null || _valueDefault != v)
                    {
                        _valueDefault = v.Value;
                    }
                }
            }
            // While the property has not been assigned from the source, the current value follows
            // the new default.
            if (!IsAssigned)
                _value = _valueDefault;
        }




        public override void SetMin(object value, bool incl)
        {
        }

        public override void SetMax(object value, bool incl)
        {
        }


        public override void SetDeny(object value)
        {
        }

        public override void SetPossibilities(object value)
        {
            // Anything that is not an EnumeratorProperty[] becomes null, which removes the
            // restriction.
            Enumerators.EnumeratorProperty[] i = value as Enumerators.EnumeratorProperty[];
            if (enumeratorPossibilities != i)
            {
                enumeratorPossibilities = i;
            }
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
            // An unset property is skipped only when its fields have no source line. Otherwise the
            // zero member returned by Value is checked against the possibilities.
            if (IsNull && ObjectFields.Line == 0)
                return;
            if (enumeratorPossibilities == null)
            {
                return;
            }
            var v = Value;

            bool sucesso = false;
            foreach (var e in enumeratorPossibilities)
            {
                if (e == v)
                {
                    sucesso = true;
                    break;
                }
            }
            if (!sucesso)
            {
                // Builds the list of allowed names for the message: ", " goes before each name
                // after the first, and "or " instead goes before a member equal to the last one.
                var sb = string.Empty;
                foreach (var e in enumeratorPossibilities)
                {
                    if (!string.IsNullOrWhiteSpace(sb))
                    {
                        if (e != enumeratorPossibilities.Last())
                        {
                            sb += ", ";
                        }
                        else
                        {
                            sb += "or ";
                        }
                    }
                    sb += Enumerators.EnumeratorPropertyExtensions.Name(e);
                }
                // Reports error 2220 with the list and the current value; a negative
                // IndexParameter names the property instead of a parameter number.
                pools.ErrorsWrite(Line, 2220, ObjectClass, string.Format(CultureInfo.InvariantCulture, "{0} must be a enumerator {1}: Current {2}",
                    (IndexParameter < 0 ? string.Format(CultureInfo.InvariantCulture, "Property {0}", ObjectClass) : string.Format(CultureInfo.InvariantCulture, "Parameter number {0}", IndexParameter)),
                    sb, v));
            }
        }

        public override void Clear()
        {
            base.Clear();
            if (_value != null)
            {
                // The default is kept, but Value now returns the zero member rather than the
                // default.
                _value = null;
            }
        }
        public override string ToString()
        {
            return Enumerators.EnumeratorPropertyExtensions.Name(Value);
        }
    }
}
