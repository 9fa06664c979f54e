/*
 * Holds a text property or parameter taken from the first ObjectFields entry, trimmed and with its
 * enclosing quotes removed, with an optional default used while nothing is assigned. Bounds, deny
 * lists, possibilities, dependencies and pre-calculation checks do not apply, so those overrides
 * do nothing.
 */
using System;
using System.Collections.Generic;

namespace Pelrenia.Objects
{
    public class PropertyString : PropertyBase, IPropertyImplement
    {

        protected string _value = null;
        protected string _valueDefault = null;

        /// <summary>
        /// A default constructor parameter of a string
        /// </summary>
        public PropertyString(ObjectFields fields, int terminalLevel, int _indexParameter, bool[] verifyDependence): base(fields, terminalLevel, verifyDependence)
        {
        }






        /// <summary>
        /// Returns null when neither a parsed value nor a default exists.
        /// </summary>
        public string Value
        {
            get { return _value; }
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

            // Unescapes \" to a quote before removing at most one leading and one trailing quote.
            // For example, "say \"hi\"" becomes "say "hi"" and then say "hi".
            string s = ObjectFields.Parameters[0].Item2.Trim();
            var indexStr = s.IndexOf("\\\"");
            if (indexStr >= 0)
            {
                s = s.Replace("\\\"", "\"");
            }
            if (s.Length > 0 && s[0] == '\"')
                s = s.Remove(0, 1);
            if (s.Length > 0 && s[s.Length - 1] == '\"')
                s = s.Remove(s.Length - 1, 1);
            _value = s;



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
                // The as-cast yields null for any non-string value, which then throws.
                var s = value as string;
                if (s == null)
                {
                    throw new InvalidCastException("Value not a string");
                }
                else
                {
                    if (_valueDefault == null || _valueDefault != s)
                    {
                        _valueDefault = s;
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
            // Text values have no verification step, so pre-calculation never reports errors for
            // this property.
            return;
        }

        public override void Clear()
        {
            base.Clear();
            if (_value != null)
            {
                // The default is kept, and Value and ToString return null until the value is set
                // again.
                _value = null;
            }
        }
        public override string ToString()
        {
            return Value;
        }
    }
}
