using BaseLibrary;
using Pelrenia.Objects.Attributes;
using Pelrenia.ProcessCodeBasic;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Pelrenia.Objects
{
    /// <summary>
    /// Integer array type property for the properties (only XML CDATA and text) that optimizes to use references for simple value of the array if not variable dependent and to use the property of variables of the array if variable dependent
    /// </summary>
    [ObjectRoot(_xmlRoot = "PropertyArrayInteger")]
    public class PropertyArrayInteger : PropertyBase, IPropertyImplement
    {
        /// <summary>
        /// Internal reference
        /// </summary>
        protected ArrayInteger _value = null;

        /// <summary>
        /// If not null, this is the default value
        ///     <para><see cref="IsDefault"/></para>
        /// </summary>
        protected ArrayInteger _valueDefault = null;

        private int[] integerDeny = null;

        private int[] arrayLength = null;

        private bool minInclusive = true;
        private bool maxInclusive = true;
        /// <summary>
        /// The full int range with inclusive ends is the unbounded state that SetMin and SetMax
        /// restore on null.
        /// </summary>
        private int integerMin = int.MinValue;

        private int integerMax = int.MaxValue;

        /// <summary>
        /// Constructor with the object fields defining this property
        /// </summary>
        /// <param name="fields">Object fields of the property</param>
        /// <param name="terminalLevel">Level in tree terminal</param>
        /// <param name="_indexParameter">Index of the parameter</param>
        /// <param name="verifyDependence">Which operation depend of this value</param>
        public PropertyArrayInteger(ObjectFields fields
                            , int terminalLevel
                            , int _indexParameter, bool[] verifyDependence
                            ) : base(fields, terminalLevel, verifyDependence) { }

        /// <summary>
        /// Value of the property or null
        ///     <para><see cref="IsNull"/></para>
        /// </summary>
        public ArrayInteger Value
        {
            get
            {
                return _value;
            }
        }

        #region IPropertyBase

        /// <summary>
        /// = <see cref="Value"/> is null
        /// </summary>
        public override bool IsNull => this._value == null;

        /// <summary>
        /// = <see cref="Value"/> is reference of the default value
        /// </summary>
        public override bool IsDefault => this._value == this._valueDefault;
        
        #endregion IPropertyBase

        /// <summary>
        /// Rewrite the line number in _value if there is no line number update in object fields
        /// </summary>
        /// <param name="oldLine"></param>
        /// <param name="newLine"></param>
        protected  override void RelocateValueLines(int oldLine, int newLine)
        {
            // The default value does not come from a text line and is never moved; a value is
            // moved only when its Line equals oldLine.
            if (this._value != null && !IsDefault && this._value.Line == oldLine)
                this._value.Line = newLine;
        }

        #region Process
        /// <summary>
        /// Process the property
        /// </summary>
        protected override void ProcessProperty()
        {
            IsErrorProperty();
            if (isError) return;

            // Cancellation returns before any value is built, so the previous value stays.
            if (pools.IsCancel) return;

            if (ObjectFields.Parameters[0].Item1 == ProcessTextServices.NodeType.OpenCurvesBraket)
            {// variable dependent
                // A value that is still the default instance is replaced, not updated, so Update
                // never changes the shared default; any other existing value is updated in place
                // on reload.
                if (_value == null || _value == _valueDefault)
                    _value = new ArrayInteger(ObjectFields.Parameters[0].Item2, Line, pools);
                else // if xml reload the value is not null
                    _value.Update(ObjectFields.Parameters[0].Item2, Line);
            }
            else if (ObjectFields.Parameters[0].Item1 == ProcessTextServices.NodeType.Const
                    && ObjectFields.Parameters[0].Item2 == "hkl")
            {// hkl not dependent
                if (_value == null || _value == _valueDefault)
                    _value = new ArrayInteger(ObjectFields.Parameters[0].Item2, Line, pools);
                else // if xml reload the value is not null
                    _value.Update(ObjectFields.Parameters[0].Item2, Line);
            }

            // Runs whenever _value is non-null, including a previous value or the default when
            // neither branch above matched.
            if (_value != null)
                pools.BuildArray(_value);
        }
        /// <summary>
        /// Not implemented
        /// </summary>
        public override void ProcessDependence()
        {
        }

        /// <summary>
        /// Reset the property to default value if it cane to default else reset to null
        /// </summary>
        public override void Reset()
        {
            // new ObjectFields(pools) is evaluated from the old fields before the setter runs, so
            // the fresh fields keep the same pools.
            _value = _valueDefault;
            ObjectFields = new ObjectFields(pools);
        }
        #endregion Process

        #region IPropertyImplement
        /// <summary>
        /// Define the default value, default value cane use if there is no Property<ArrayInteger> parameter;
        ///     <para>Valid if HKL property, only aspect</para>
        /// </summary>
        /// <param name="value"></param>
        public override void SetDefault(object value)
        {
            if (value == null)
            {
                if (this._valueDefault != null)
                    this._valueDefault = null;
            }
            else
            {
                // Only an int[] is accepted; an ArrayInteger or any other type throws.
                if (!(value is int[] valueInt)) throw new InvalidCastException("Value not a ArrayInteger");
                // The existing default is updated in place because _value may reference the same
                // instance, so an unassigned property sees the new numbers too.
                if (_valueDefault == null)
                    _valueDefault = new ArrayInteger(valueInt);
                else
                    _valueDefault.Update(valueInt);
            }

            // Only an unassigned property follows the default; a null default then also sets
            // _value to null.
            if (!IsAssigned)
                _value = _valueDefault;
        }

        /// <summary>
        /// Integer data type property
        /// </summary>
        /// <param name="value">integer value or null to reset the value</param>
        /// <param name="incl">integer value inclusive</param>
        public override void SetMin(object value, bool incl)
        {
            // Null restores int.MinValue, the unbounded value, and leaves minInclusive unchanged.
            if (value == null)
            {
                if (integerMin != int.MinValue)
                {
                    integerMin = int.MinValue;
                }
            }
            else
            {
                int valueInt = (int)value;
                // The inclusive flag changes only together with a new bound; repeating the same
                // bound keeps the previous flag.
                if (integerMin != valueInt)
                {
                    integerMin = valueInt;
                    minInclusive = incl;
                }
            }
        }

        /// <summary>
        /// Integer data type property
        /// </summary>
        /// <param name="value">integer value or null to reset the value</param>
        /// <param name="incl">integer value inclusive</param>
        public override void SetMax(object value, bool incl)
        {
            // Null restores int.MaxValue, the unbounded value, and leaves maxInclusive unchanged.
            if (value == null)
            {
                if (integerMax != int.MaxValue)
                {
                    integerMax = int.MaxValue;
                }
            }
            else
            {
                int valueInt = (int)value;
                if (integerMax != valueInt)
                {
                    integerMax = valueInt;
                    maxInclusive = incl;
                }
            }
        }

        /// <summary>
        /// Compare the value to integer. no min max
        ///     <para>Cane use SetDenied() and SetPossibilities() to verify process</para>
        /// </summary>
        /// <param name="value">integer value to deny or null to reset the value</param>
        public override void SetDeny(object value)
        {
            // Anything that is not an int[], including null, clears the denied list; the array is
            // stored by reference.
            int[] valueInt = value as int[];
            if (integerDeny != valueInt)
            {
                integerDeny = valueInt;
            }
        }

        /// <summary>
        /// Possibilities of lenght
        /// </summary>
        /// <param name="value">Array of integer with de size</param>
        public override void SetPossibilities(object value)
        {
            // Anything that is not an int[], including null, clears the allowed lengths; the array
            // is stored by reference.
            int[] valueInt = value as int[];
            if (arrayLength != valueInt)
            {
                arrayLength = valueInt;
            }

            // Verification runs on every call, even when the same array reference was passed
            // again.
            VerifyArrayLength();
        }

        /// <summary>
        /// Verify array length with possibilities
        /// </summary>
        private void VerifyArrayLength()
        {
            if (pools.IsCancel)
                return;
            if (IsNull && ObjectFields.Line == 0) return;
            // A null list of lengths means any length is accepted.
            if (arrayLength == null) return;
            bool is_equal = true;
            is_equal = false;
            // Any one matching length is enough; with a null _value the Count is null, no length
            // matches and the error is written.
            for (int i = 0; i < arrayLength.Length; i++)
                if (arrayLength?[i] == _value?.Count)
                {
                    is_equal = true;
                    break;
                }
            if (!is_equal)
            {
                // Builds the allowed list, e.g. {1, 3, 6} gives "1, 3 or 6", {2, 4} gives "2 or
                // 4", {3} gives "3".
                string pass = string.Empty;
                for (int j = 0; j < arrayLength.Length; j++)
                {
                    if (!string.IsNullOrWhiteSpace(pass))
                    {
                        if (j == arrayLength.Length - 1) pass += " or ";
                        else pass += ", ";
                    }
                    pass += arrayLength[j].ToString();
                }
                // IndexParameter below zero selects the wording, e.g. "Parameter number 2 must be
                // array of length 1, 3 or 6" or "Property X must be array of length 3".
                pools.ErrorsWrite(Line, 2310, ObjectClass,
                  string.Format(CultureInfo.InvariantCulture, "{0} must be array of length {1}", IndexParameter < 0 ? string.Format(CultureInfo.InvariantCulture, "Property {0}", ObjectClass) : string.Format(CultureInfo.InvariantCulture, "Parameter number {0}", IndexParameter), pass));
            }
        }

        #endregion IPropertyImplement

        #region Aspect
        /// <summary>
        /// Method of precalcule the reference in array if dependent
        /// </summary>
        public override void PreCalculeNode()
        {
            if (_value != null)
                _value.PreCalculeNode();
        }
        /// <summary>
        /// Method of constructed aspect with valid property engine, only aspect
        /// </summary>
        /// <param name="carrierCalc">Aspect carrier parameter</param>
        /// <param name="carrierRef">Aspect carrier reflection (not implemented)</param>
        /// <param name="carrierAlias">Aspect carrier with alias references (not implemented)</param>
        public override void PreCalcule( CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            // The value is evaluated against the carriers before the verification hook, which runs
            // even when _value is null.
            if (_value != null)
            {
                _value.GetValue(carrierCalc, carrierRef, carrierAlias);
            }

            VerifyPreCalcule(carrierCalc, carrierRef, carrierAlias);
        }
        /// <summary>
        /// Not implemented
        /// </summary>
        public override void VerifyProcess()
        {
        }

        /// <summary>
        /// Not implemented
        /// </summary>
        /// <param name="carrierCalc"><inheritdoc cref="PreCalcule( CarrierToCalcule, CarrierReflection, CarrierAlias)" /></param>
        /// <param name="carrierRef"><inheritdoc cref="PreCalcule( CarrierToCalcule, CarrierReflection, CarrierAlias)" /></param>
        /// <param name="carrierAlias"><inheritdoc cref="PreCalcule( CarrierToCalcule, CarrierReflection, CarrierAlias)" /></param>
        protected override void VerifyPreCalcule( CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
        }
        #endregion Aspect

        /// <summary>
        /// Clear values, set value to null
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            // The default is kept so Reset can restore it after a Clear.
            if(_value != null)
                _value = null;
        }
        /// <summary>
        /// ToString from value
        /// </summary>
        /// <returns><see cref="Value"/></returns>
        public override string ToString()
        {
            // Gives null when there is no value.
            return Value?.ToString();
        }
    }

    /// <summary>
    /// Class Base of the properties
    /// </summary>
    public class PropertyBase : IPropertyImplement
    {
        /// <summary>
        /// Textservices static
        /// </summary>
        protected static readonly ProcessTextServices textServices = new ProcessTextServices();

        /// <summary>
        /// Pool reference (<see cref="ObjectFields.pools"/>)
        /// </summary>
        protected IPools pools
        {
            get
            {
                return ObjectFields.pools;
            }
        }

        /// <summary>
        /// Flags by index: 0 x, 1 x peaks, 2 d reflection, 3 peak intensity, 4 fwhm, 5 hkl, 6
        /// experimental uncertainties, 7 variables, 8 fit.
        /// </summary>
        private static bool[] DependencesDefault = new bool[9] { false, false, false, false, false, false, true, true, true };
        /// <summary>
        /// Aspect process depend x values
        /// </summary>
        protected virtual bool CanXDependent
        {
            get
            {
                return this.Dependences[0];
            }
        }

        /// <summary>
        /// Aspect process depend x, only peaks, values
        /// </summary>
        protected virtual bool CanXPeakDependent
        {
            get
            {
                return this.Dependences[1];
            }
        }

        /// <summary>
        /// Aspect process depend d reflection values
        /// </summary>
        protected virtual bool CanDReflectionDependent
        {
            get
            {
                return this.Dependences[2];
            }
        }

        /// <summary>
        /// Aspect process depend intensity values from peaks
        /// </summary>
        protected virtual bool CanIPeakDependent
        {
            get
            {
                return this.Dependences[3];
            }
        }

        /// <summary>
        /// Aspect process depend peak resolution for intensity filter
        /// </summary>
        protected virtual bool CanFwhmDependent
        {
            get
            {
                return this.Dependences[4];
            }
        }

        /// <summary>
        /// Aspect process depend hkl values
        /// </summary>
        protected virtual bool CanHKLDependent
        {
            get
            {
                return this.Dependences[5];
            }
        }

        /// <summary>
        /// Aspect process depend experimental uncertainties values
        /// </summary>
        protected virtual bool CanExpDependent
        {
            get
            {
                return this.Dependences[6];
            }
        }

        /// <summary>
        /// Aspect process depend variables values
        /// </summary>
        protected virtual bool CanVariableDependent
        {
            get
            {
                return this.Dependences[7];
            }
        }

        /// <summary>
        /// Aspect process depend if fit process
        /// </summary>
        protected virtual bool CanFit
        {
            get
            {
                return this.Dependences[8];
            }
        }

        /// <summary>
        /// Property Class Level
        /// </summary>
        protected virtual int TerminalLevel { get; set; }

        protected bool isError = false;

        private ObjectFields _objectFields;

        /// <summary>
        /// Rescue object fields data
        ///     <para>setter reference textservices options manager</para>
        /// </summary>
        protected ObjectFields ObjectFields
        {
            get { return _objectFields; }
            set {
                _objectFields = value;
                // The pools getter reads from the fields just assigned, so _objectFields must be
                // set first; textServices is static, so this changes the cancel option seen by
                // every property.
                textServices.SetCancelTextOperation(pools.CancelInTextOperation);
            }
        }

        /// <summary>
        /// Gets the zero-based line number in the text where this ObjectField was found
        /// </summary>
        public int Line => ObjectFields.Line;

        /// <summary>
        /// Level of parameter in ast DFS (default -1)
        /// </summary>
        public int IndexParameter
        {
            get
            {
                var param = ObjectFields.Parameters;
                // Item3 of the first parameter, or -1 when there are no parameters;
                // VerifyArrayLength uses the sign to choose its message.
                return param != null && param.Count > 0 ? param[0].Item3 : -1;
            }
        }

        /// <summary>
        /// XML Attribute Reference Value
        /// </summary>
        public virtual string ObjectClass
        {
            get
            {
                // Falls back to the runtime type name so error messages always name something.
                if (string.IsNullOrWhiteSpace(ObjectFields.ObjectClass)) return GetType().Name;
                return ObjectFields.ObjectClass;
            }
        }

        /// <summary>
        /// Use to inform if Property has been defined at parameter
        /// </summary>
        public bool IsParameter { get; protected set; }

        /// <summary>
        /// Value is null, defined by the derived property
        /// </summary>
        public virtual bool IsNull => false;

        /// <summary>
        /// Value is the default value, defined by the derived property
        /// </summary>
        public virtual bool IsDefault => false;

        /// <summary>
        /// To verify if the property has been assigned, true if there was .xml or text reference
        /// </summary>
        public bool IsAssigned
        {
            get
            {
                // Only a non-blank object class counts, so SetDefault overwrites the value only
                // while this is false.
                return !string.IsNullOrWhiteSpace(ObjectFields.ObjectClass);
            }
        }

        /// <summary>
        /// Value to compare in transformations and filters
        ///     <para>When this value is incompatible with the values to be processed the value by default is used in the calculations</para>
        ///     <para>If no default value is defined the identity or limit is used in the calculations</para>
        ///     <para>The maximum or minimum value or the first value found in the denied values is issued as a warning of a compatibility problem</para>
        /// </summary>
        public Node ValueDecimal
        {
            // Valid only on a PropertyDecimal; on another type the as-cast gives null and reading
            // Value throws NullReferenceException.
            get { return (this as PropertyDecimal).Value; }
        }

        /// <summary>
        /// Value to compare in transformations and filters
        ///     <para>When this value is incompatible with the values to be processed the value by default is used in the calculations</para>
        ///     <para>If no default value is defined the identity or limit is used in the calculations</para>
        ///     <para>The maximum or minimum value or the first value found in the denied values is issued as a warning of a compatibility problem</para>
        /// </summary>
        public int ValueInteger
        {
            // Same rule for PropertyInteger; the same holds for the other typed Value accessors
            // below.
            get { return (this as PropertyInteger).Value; }
        }

        /// <summary>
        /// Value to validate in transformations and filters
        ///     <para>When this value is incompatible with the values to be processed the value by default is used in the calculations</para>
        ///     <para>If no default value is defined the process is not carried out and the global filter validation is set to false</para>
        /// </summary>
        public bool ValueBoolean
        {
            get { return (this as PropertyBoolean).Value; }
        }

        /// <summary>
        /// Value to compare in transformations and filters
        ///     <para>When this value is incompatible with the values to be processed the value by default is used in the calculations</para>
        ///     <para>If no default value is defined the process is not carried out and the global filter validation is set to false</para>
        /// </summary>
        public string ValueString
        {
            get { return (this as PropertyString).Value; }
        }

        /// <summary>
        /// Aspect processing in channal process at <see cref="IDataProcess"/> and isolated in norm filter 
        ///     <para>In case value in <see cref="Enumerators.ModePropagate"/> use of pool reference</para>
        /// </summary>
        public Enumerators.EnumeratorProperty ValueEnumerator
        {
            get { return (this as PropertyEnumerator).Value; }
        }

        /// <summary>
        /// Array of float cane have dependent variables
        ///     <para>At <see cref="IPointsValuesContainer"/> use for all points calculations</para>
        /// </summary>
        public Math.ArrayDecimal ValueArrayFloat
        {
            get { return (this as PropertyArrayDecimal).Value; }
        }

        /// <summary>
        /// Array of int cane have dependent variables
        ///     <para>At <see cref="IPointsValuesContainer"/> use for all points calculations</para>
        /// </summary>
        public Math.ArrayInteger ValueArrayInteger
        {
            get { return (this as PropertyArrayInteger).Value; }
        }

        /// <summary>
        /// Operation process variable dependents, verify if the Property Class cane use during the process
        /// </summary>
        protected bool[] Dependences = DependencesDefault;

        /// <summary>
        /// Property constructor
        /// </summary>
        /// <param name="fields">Object fields compatibility <see cref="ObjectFields"/></param>
        /// <param name="terminalLevel">Intial Level in XML or DFS from AST MSF</param>
        /// <param name="verifyDependence">Set the dependence to reference <see cref="Dependences"/></param>
        public PropertyBase(  ObjectFields fields
                            , int terminalLevel
                            , bool[] verifyDependence)
        {
            TerminalLevel = terminalLevel;
            // A null argument falls back to the static default array, which is then shared by
            // every such property, so its elements must not be written.
            Dependences = verifyDependence ?? DependencesDefault;

            // A blank object class leaves the property unassigned: the fields are stored but
            // nothing is processed.
            if (!string.IsNullOrWhiteSpace(fields.ObjectClass))
                Process(fields);
            else
                ObjectFields = fields;
        }

        /// <summary>
        /// Update control
        /// </summary>
        public void Update(ObjectFields fields) => Process(fields);

        private void Process(ObjectFields fields)
        {
            // The error flag is cleared before every pass so an earlier failure does not block
            // reprocessing.
            if (isError)
                isError = false;

            // Identical fields mean nothing but the position can differ, so only the line and
            // start index are moved and the value is not rebuilt.
            if (ObjectFields.Equals(fields))
            {
                RelocateLine(fields);
                return;
            }

            bool IsNewParameter = !ObjectFields.EqualsParameters(fields.Parameters, ObjectFields.Parameters);
            bool IsNewChild = !ObjectFields.EqualsChildren(fields.Children, ObjectFields.Children);
            int oldLine = ObjectFields.Line;

            ObjectFields = fields;

            // With unchanged parameters the existing value object is kept, so its stored line must
            // follow the move; with new parameters ProcessProperty rebuilds it from the new Line
            // instead.
            if (!IsNewParameter)
                RelocateValueLines(oldLine, fields.Line);

            // The new fields are stored before the cancel check, so a cancelled pass still leaves
            // the property pointing at the latest text.
            if (pools.IsCancel)
                return;

            // The property value is processed before the children, so an error from ProcessBlock
            // is raised after the value is already built.
            if (IsNewParameter)
                this.ProcessProperty();

            if (IsNewChild)
                this.ProcessBlock();
        }

        /// <summary>
        /// Move this property to a new Line/StartIndex only if Parameters and Children are unchanged
        /// </summary>
        /// <param name="moved"></param>
        internal void RelocateLine(ObjectFields moved)
        {
            // No work when both line and start index are unchanged, which avoids rerunning the
            // setter.
            if (this.ObjectFields.Line == moved.Line
                && this.ObjectFields.StartIndex == moved.StartIndex)
                return;

            int oldLine = ObjectFields.Line;
            // The fields are copied, edited and written back through the setter, which also
            // reapplies the cancel option to textServices.
            ObjectFields v = ObjectFields;
            v.Line = moved.Line;
            v.StartIndex = moved.StartIndex;

            ObjectFields = v;

            RelocateValueLines(oldLine, moved.Line);
        }

        /// <summary>
        /// Move this property to new Line if this property moved and Parameters and Children unchanged
        /// </summary>
        /// <param name="map"></param>
        internal void RelocateLines(IReadOnlyDictionary<int, ObjectFields> map)
        {
            // Only entries found in the map are moved; properties absent from it keep their line.
            if (ObjectBase.TryGetMovedEntry(map, ObjectFields, out ObjectFields moved))
                RelocateLine(moved);
        }

        /// <summary>
        /// Rewrite the line number in type stream if there is no line number update in object fields
        /// </summary>
        /// <param name="oldLine"></param>
        /// <param name="newLine"></param>
        protected virtual void RelocateValueLines(int oldLine, int newLine)
        {}

        /// <summary>
        /// Process code to construct one type property
        ///     <para>Auxiliary method of Process, if there is one property change</para>
        /// </summary>
        protected virtual void ProcessProperty()
        {
        }

        /// <summary>
        /// To verify typing error of the text reference
        /// </summary>
        protected virtual void IsErrorProperty()
        {
            // The checks run in order and each returns after setting isError, so ProcessProperty
            // can rely on exactly one parameter at index 0.
            if (ObjectFields.Parameters == null || ObjectFields.Parameters.Count == 0)
            {
                string pass = Pelrenia.Basic.ErrorMethods.GetSyntaxError(ObjectFields.ObjectClass, null);
                pools.ErrorsWrite(Line, 1134, ObjectClass, "No data was assigned" + Environment.NewLine
                                                     + pass);
                isError = true;
                return;
            }

            // The tokens are joined with spaces, e.g. "1", "+", "2" gives Wrong expression: "1 +
            // 2".
            if (ObjectFields.Parameters.Count > 1)
            {
                string pass = string.Empty;
                for (int i = 0; i < ObjectFields.Parameters.Count; i++)
                {
                    pass += ObjectFields.Parameters[i].Item2;
                    if (i < ObjectFields.Parameters.Count - 1)
                        pass += " ";
                }
                pools.ErrorsWrite(Line, 1134, ObjectClass,
                                  string.Format(CultureInfo.InvariantCulture, "Wrong expression: \"{0}\"", pass));
                isError = true;
                return;
            }

            // Here Count is exactly one, so the message holds only the single operator or unit
            // token.
            if(ObjectFields.Parameters[0].Item1 == ProcessTextServices.NodeType.Operator
                || ObjectFields.Parameters[0].Item1 == ProcessTextServices.NodeType.Unit)
            {
                string pass = string.Empty;
                for (int i = 0; i < ObjectFields.Parameters.Count; i++)
                {
                    pass += ObjectFields.Parameters[i].Item2;
                    if (i < ObjectFields.Parameters.Count - 1)
                        pass += " ";
                }
                pools.ErrorsWrite(Line, 1131, ObjectClass,
                                  string.Format(CultureInfo.InvariantCulture, "Wrong expression: \"{0}\"", pass));
                isError = true;
                return;
            }
        }

        /// <summary>
        /// Process children objects
        /// </summary>
        protected virtual void ProcessBlock()
        {
            // A property holds no child objects; any child writes error 1141, but a value built by
            // ProcessProperty is kept.
            if (ObjectFields.HasObjectChild(ObjectFields.Children))
            {
                pools.ErrorsWrite(Line, 1141, ObjectClass, string.Empty); 
                if (!this.isError)
                    this.isError = true;
            }
        }

        /// <summary>
        /// Set status of dependence
        /// </summary>
        /// <param name="value">Values of dependence</param>
        public void SetDependences(bool[] value)
        {
            // Null restores the shared default; any other array is stored by reference, not
            // copied.
            if (value is null)
            {
                Dependences = DependencesDefault;
                return;
            }

            if (this.Dependences != value)
                this.Dependences = value;
        }

        /// <summary>
        /// Reset values and ObjectFields to default
        /// </summary>
        public virtual void Clear()
        {
            _objectFields = default;
        }

        /// <inheritdoc cref="IPropertyImplement.PreCalcule"/>
        protected virtual void VerifyPreCalcule( CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
        }

        #region IPropertyImplement
        /// <inheritdoc cref="IPropertyImplement.SetDefault(object)"/>
        public virtual void SetDefault(object value)
        {
        }

        /// <inheritdoc cref="IPropertyImplement.Reset()"/>
        public virtual void Reset()
        {
        }

        /// <inheritdoc cref="IPropertyImplement.SetMin(object, bool)"/>
        public virtual void SetMin(object value, bool incl )
        {
        }

        /// <inheritdoc cref="IPropertyImplement.SetMax(object, bool)"/>
        public virtual void SetMax(object value, bool incl)
        {
        }

        /// <inheritdoc cref="IPropertyImplement.SetDeny(object)"/>
        public virtual void SetDeny(object value)
        {
        }

        /// <inheritdoc cref="IPropertyImplement.SetPossibilities(object)"/>
        public virtual void SetPossibilities(object value)
        {
        }

        /// <inheritdoc cref="IPropertyImplement.ProcessDependence()"/>
        public virtual void ProcessDependence()
        {
        }

        /// <inheritdoc cref="IPropertyImplement.PreCalculeNode"/>
        public virtual void PreCalculeNode()
        {
        }

        /// <inheritdoc cref="IPropertyImplement.PreCalcule"/>
        public virtual void PreCalcule( CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias = null)
        {
        }

        /// <inheritdoc cref="IPropertyImplement.VerifyProcess()"/>
        public virtual void VerifyProcess()
        {
        }
        #endregion IPropertyImplement

        /// <summary>
        /// Method to require the type of the value from text, rounds the .xml and text types for a defined type
        /// </summary>
        /// <param name="type">Math text token node type in text</param>
        /// <param name="value">Text value</param>
        public static Enumerators.PropertyType? DefinePropertyType(ProcessTextServices.NodeType type, string value)
        {
            switch (type)
            {
                case ProcessTextServices.NodeType.XML:
                case ProcessTextServices.NodeType.CDATA:
                    return Enumerators.PropertyType.XML;
                case ProcessTextServices.NodeType.Number:
                    // A leading '#' is taken as Decimal before any parsing.
                    if (value.Length > 0 && value[0] == '#')
                        return Enumerators.PropertyType.Decimal;
                    // Integer is tried before double, so "12" gives Integer while "1.5" or "1e3"
                    // gives Decimal; a non-blank esd part still gives Decimal, else the result is
                    // null.
                    if (int.TryParse(value, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
                        return Enumerators.PropertyType.Integer;
                    else if (double.TryParse(value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double _))
                        return Enumerators.PropertyType.Decimal;
                    else
                    {
                        (string esd, string err) = textServices.GetNumberEsdParameter(value);
                        if (!string.IsNullOrWhiteSpace(esd)) return Enumerators.PropertyType.Decimal;
                    }
                    break;
                case ProcessTextServices.NodeType.OpenCurlyBraket:
                    return Enumerators.PropertyType.Enumerator;
                case ProcessTextServices.NodeType.OpenParentese:
                    int index1 = 0;
                    (ProcessTextServices.NodeType t1, string v2) = textServices.GetUni(ref value, ref index1);
                    // The names are compared in upper case only here; any other first token also
                    // gives Decimal.
                    if (v2 == "XMIN" || v2 == "XMAX" || v2 == "YMIN" || v2 == "YMAX")
                    {
                        return Enumerators.PropertyType.Decimal;
                    }
                    else if(v2 == "HKL")
                    {
                        return Enumerators.PropertyType.ArrayField;
                    }
                    return Enumerators.PropertyType.Decimal;
                case ProcessTextServices.NodeType.VariableImplicit:
                case ProcessTextServices.NodeType.VariableImplicitInOriginalForm:
                    return Enumerators.PropertyType.Decimal;
                case ProcessTextServices.NodeType.OpenCurvesBraket:
                    // Reading starts at index 1 here, not at 0 as in the parenthesis case.
                    int index = 1;
                    (ProcessTextServices.NodeType t, string v1) = textServices.GetUni(ref value, ref index);
                    // An integer first token such as "1" gives ArrayField; another number such as
                    // "1.5" gives ArrayDecimal.
                    if (t == ProcessTextServices.NodeType.Number)
                    {
                        if (int.TryParse(v1, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out int t2))
                            return Enumerators.PropertyType.ArrayField;
                        return Enumerators.PropertyType.ArrayDecimal;
                    }
                    else if(t == ProcessTextServices.NodeType.Const)
                    {
                        // The constants are compared case-insensitively in this branch.
                        string v1Upper = v1.ToUpperInvariant();
                        if (v1Upper == "XMIN" || v1Upper == "XMAX" || v1Upper == "YMIN" || v1Upper == "YMAX")
                        {
                            return Enumerators.PropertyType.ArrayDecimal;
                        }
                        else if (v1Upper == "HKL")
                        {
                            return Enumerators.PropertyType.ArrayField;
                        }
                    }
                    // Any other first token gives no type, so the method returns null.
                    break;
                case ProcessTextServices.NodeType.Const:
                    // Order matters: true and false are tested before the enumerator names, then
                    // the x and y limits; any other constant gives XML.
                    if(value.ToUpperInvariant() == "TRUE" || value.ToUpperInvariant() == "FALSE")
                        return Enumerators.PropertyType.Boolean;
                    foreach (string val in Enum.GetNames(typeof(Enumerators.EnumeratorProperty)))
                        if (value.ToUpperInvariant() == val.ToUpperInvariant())
                            return Enumerators.PropertyType.Enumerator;
                    string vUpper = value.ToUpperInvariant();
                    if (vUpper == "XMIN" || vUpper == "XMAX" || vUpper == "YMIN" || vUpper == "YMAX")
                    {
                        return Enumerators.PropertyType.Decimal;
                    }
                    return Enumerators.PropertyType.XML;
            }

            return null;
        }

        /// <summary>
        /// Privative method verification of the type
        /// </summary>
        /// <param name="prop">Property reference</param>
        public static Enumerators.PropertyType GetType(PropertyBase prop)
        {
            if (prop is PropertyDecimal)
                return Enumerators.PropertyType.Decimal;
            else if (prop is PropertyInteger)
                return Enumerators.PropertyType.Integer;
            else if (prop is PropertyString)
                return Enumerators.PropertyType.String;
            else if (prop is PropertyBoolean)
                return Enumerators.PropertyType.Boolean;
            else if (prop is PropertyEnumerator)
                return Enumerators.PropertyType.Enumerator;
            else if (prop is PropertyArrayDecimal)
                return Enumerators.PropertyType.ArrayDecimal;
            else if (prop is PropertyArrayInteger)
                return Enumerators.PropertyType.ArrayField;
            else return Enumerators.PropertyType.Unknow;
        }
    }

    /// <summary>
    /// Boolean type property for properties (only XML CDATA and text)
    /// </summary>
    [ObjectRoot(_xmlRoot = "PropertyBoolean")]
    public class PropertyBoolean : PropertyBase, IPropertyImplement
    {
        /// <summary>
        /// Internal reference
        /// </summary>
        protected bool? _value = null;

        /// <summary>
        /// Default value
        /// </summary>
        protected bool? _valueDefault = null;

        /// <summary>
        /// Constructor with the object fields defining this property
        /// </summary>
        /// <param name="fields">Object fields of the property</param>
        /// <param name="terminalLevel">Level in tree terminal</param>
        /// <param name="_indexParameter">Index of the parameter</param>
        /// <param name="verifyDependence">Which operation depend of this value</param>
        public PropertyBoolean(ObjectFields fields
                            , int terminalLevel
                            , int _indexParameter, bool[] verifyDependence
                            ) : base(fields, terminalLevel, verifyDependence) { }

        /// <summary>
        /// Value of the property or false if null
        ///     <para><see cref="IsNull"/></para>
        /// </summary>
        public bool Value
        {
            // Null and false both read as false; use IsNull to tell them apart.
            get { return _value == true; }
        }

        #region IPropertyBase
        /// <summary>
        /// = <see cref="Value"/> is null
        /// </summary>
        public override bool IsNull => !this._value.HasValue;


        /// <summary>
        /// = <see cref="Value"/> is reference of the default value
        /// </summary>
        public override bool IsDefault => this._value == this._valueDefault;
        #endregion IPropertyBase

        #region Process
        /// <summary>
        /// Process the property
        /// </summary>
        protected override void ProcessProperty()
        {
            IsErrorProperty();
            if (isError) return;

            // Compared case-insensitively; any other text sets isError and leaves the previous
            // value.
            if (ObjectFields.Parameters[0].Item2.ToUpperInvariant() == "TRUE")
            { _value = true; return; }
            else if (ObjectFields.Parameters[0].Item2.ToUpperInvariant() == "FALSE")
            { _value = false; return; }

            isError = true;
            return;
        }
        /// <summary>
        /// Not implemented
        /// </summary>
        public override void ProcessDependence()
        {
        }
        #endregion Process

        #region IPropertyImplement
        /// <summary>
        /// Define the default value, default value cane use if there is no parameter
        /// </summary>
        /// <param name="value"></param>
        public override void SetDefault(object value)
        {
            if (value == null)
            {
                if (_valueDefault != null)
                    _valueDefault = null;
            }
            else
            {
                // Only a boxed bool is accepted; anything else throws.
                if (!(value is bool valueBool))  throw new InvalidCastException();
                if (_valueDefault == null || _valueDefault!=valueBool)
                    _valueDefault = valueBool;
            }

            // Only an unassigned property follows the default; a null default then also clears
            // _value.
            if (!IsAssigned)
                _value = _valueDefault;
        }

        /// <summary>
        /// Reset the property to default value if it cane to default else reset to null
        /// </summary>
        public override void Reset()
        {
            // As in the array property, the fresh fields take the pools of the old ones before the
            // setter runs.
            _value = _valueDefault;
            ObjectFields = new ObjectFields(pools);
        }
        /// <summary>
        /// Class does not implement method
        /// </summary>
        public override void SetMin(object value, bool incl) { }

        /// <summary>
        /// Class does not implement method
        /// </summary>
        public override void SetMax(object value, bool incl) { }

        /// <summary>
        /// Class does not implement method
        /// </summary>
        public override void SetDeny(object value) { }

        /// <summary>
        /// Class does not implement method
        /// </summary>
        public override void SetPossibilities(object value) { }
        #endregion IPropertyImplement

        #region Aspect
        /// <summary>
        /// Method of precalcule the reference in array if dependent
        /// </summary>
        public override void PreCalculeNode()
        {
        }
        /// <summary>
        /// Method of constructed aspect with valid property engine, only aspect
        /// </summary>
        /// <param name="carrierCalc">Aspect carrier parameter</param>
        /// <param name="carrierRef">Aspect carrier reflection (not implemented)</param>
        /// <param name="carrierAlias">Aspect carrier with alias references (not implemented)</param>
        public override void PreCalcule( CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            VerifyPreCalcule(carrierCalc, carrierRef, carrierAlias);
        }

        /// <summary>
        /// Not implemented
        /// </summary>
        public override void VerifyProcess()
        {
        }

        /// <summary>
        /// Not implemented
        /// </summary>
        /// <param name="carrierCalc"><inheritdoc cref="PreCalcule( CarrierToCalcule, CarrierReflection, CarrierAlias)" /></param>
        /// <param name="carrierRef"><inheritdoc cref="PreCalcule( CarrierToCalcule, CarrierReflection, CarrierAlias)" /></param>
        /// <param name="carrierAlias"><inheritdoc cref="PreCalcule( CarrierToCalcule, CarrierReflection, CarrierAlias)" /></param>
        protected override void VerifyPreCalcule( CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
        }
        #endregion Aspect

        /// <summary>
        /// Clear values, set value to null
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            if (_value != null)
                _value = null;
        }

        /// <summary>
        /// ToString from value
        /// </summary>
        /// <returns><see cref="Value"/></returns>
        public override string ToString()
        {
            // A null value prints "False".
            return Value.ToString();
        }
    }
}
