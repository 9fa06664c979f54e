/*
 * Describes a reflection whose position and intensity are given directly as two decimal nodes,
 * with an integer multiplicity, and whose shape comes from attached profile children. The static
 * tables feed the ObjectBase overrides that define its parameters, bounds and dependences. During
 * processing, ProcessChildren hands each child field to the profile builder. AssignChildrenList
 * then trims the profile list to the counted size and publishes it, and AfterProcess sets IsPeak
 * from the object class. PreCalcule runs the base step first and then precalculates the nodes of
 * every non-null profile.
 */
using BaseLibrary.Math;
using Pelrenia;
using Pelrenia.Objects.Errors;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects;
using Pelrenia.Objects.Atoms;
using Pelrenia.Objects.Crystallography;
using Pelrenia.Objects.Profiles;
using Pelrenia.Enumerators;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BaseLibrary;
using BaseLibrary.Collections;
using Pelrenia.Basic;
using Pelrenia.Results;

namespace Pelrenia.Objects.Diffraction
{
    public class ReflectionXIUser : ObjectBase
    {
        /// <summary>
        /// Nine dependence flags, one per quantity named in the trailing comments; only G, M and
        /// Multiplicity are set.
        /// </summary>
        private static readonly bool[] _dependences =
        {
            false,      // Y
            false,      // X
            false,      // Temperature
            false,      // X2
            false,      // Line
            false,      // I
            true,       // G
            true,       // M
            true        // Multiplicity
        };
        #region Attributes
        protected PropertyType[][] _parametersType = [[PropertyType.Decimal, PropertyType.Decimal]];
        protected PropertyType[] _propertiesType = [PropertyType.Integer];
        private List<ProfileBase> _profiles;
        #endregion
        #region Parameters

        /// <summary>
        /// Index 0 is the position read by nX and index 1 is the intensity read by nI.
        /// </summary>
        private static string[][] _parameterIdentifier = new string[][]
        {
            new string[] { "x0", "inten" }
        };

        private static (int Index, object Value, bool IsPercentage)[][] _parameterMin = new (int Index, object Value, bool IsPercentage)[][]
        {
            new (int Index, object Value, bool IsPercentage)[] {(0, 0, false), (1, 0, false) }, // Peak_{x0}
        };

        /// <summary>
        /// Only the position has an upper bound (180); the intensity is bounded below by 0 in
        /// _parameterMin but not above.
        /// </summary>
        private static (int Index, object Value, bool IsPercentage)[][] _parameterMax = new (int Index, object Value, bool IsPercentage)[][]
        {
            new (int Index, object Value, bool IsPercentage)[] {(0, 180, false) } // Peak_{x0}
        };

        /// <summary>
        /// Overrides the dependences of the intensity (index 1): read in the order labelled in
        /// _dependences, it also depends on X and Temperature besides G, M and Multiplicity.
        /// </summary>
        private static (int Index, bool[] Value)[][] _parameterSpecificDependences = new (int Index, bool[] Value)[][]
        {
            new (int Index, bool[] Value)[]
                {(1, new bool[]{false, true, true, false, false, false, true, true, true }) }
        };
        #endregion
        #region Properties
        private static string[] _propertyNames = { "Multiplicity" };
        /// <summary>
        /// Multiplicity has a minimum of 1.
        /// </summary>
        private static (int Index, object Value, bool isNaN)[] _propertyMin = new (int Index, object Value, bool isNaN)[]
        {
            (0, 1, true)
        };
        #endregion
        #region Overrides
        protected override int TerminalLevel => 4;
        protected override bool[] Dependences => _dependences;
        protected override PropertyType[][] ParametersType => _parametersType;
        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;
        protected override (int, object, bool)[][] ParameterMax => _parameterMax;
        protected override (int, bool[])[][] ParameterDependences => _parameterSpecificDependences;
        protected override PropertyType[] PropertiesType => _propertiesType;
        protected override string[] PropertyNames => _propertyNames;
        protected override (int, object, bool)[] PropertyMin => _propertyMin;

        protected override int TotalChildrenList => 1;
        #endregion
        #region Properties
        public Node nX => Parameters[0].ValueDecimal;
        public Node nI => Parameters[1].ValueDecimal;
        public double D { get; private set; }
        public bool IsPeak { get; private set; }

        public bool IsUpdated { get; set; } = false;
        public int Multiplicity => Properties[0].ValueInteger;
        public List<ProfileBase> Profiles => _profiles;
        #endregion
        #region Constructors
        public ReflectionXIUser(ObjectFields fields) : base(fields) { }
        #endregion
        #region ProcessFields
        protected override bool ProcessChildren(ObjectFields field)
        {
            string objectClass = field.ObjectClass.ToUpperInvariant();


            // The builder receives the list and the slot-0 counter by reference so it can create
            // the list and advance the count; a true return means the field was taken as a
            // profile, false leaves it unhandled.
            if (Pelrenia.Objects.Profiles.ProcessProfileMethods.ProfileConstruct(field, ref _profiles, ref CountChildrenList[0], ProfileLevel.Reflection))
                return true;
            return false;
        }
        protected override void AssignChildrenList()
        {
            // Drops entries past the counted size: with 5 stored and a count of 3, the last 2 are
            // removed. A null list makes the lifted comparison false, so nothing is removed.
            if (_profiles?.Count > CountChildrenList[0])
            {
                _profiles.RemoveRange(CountChildrenList[0], _profiles.Count - CountChildrenList[0]);
            }
            // Stays null when no profile was built.
            ChildrensList[0] = _profiles?.Cast<ProfileBase>().ToList<ObjectBase>();
        }
        protected override void AfterProcess()
        {
            // Upper-casing makes the class match case-insensitive, so any spelling of PeakXI sets
            // IsPeak; every other class clears it.
            if (ObjectClass.ToUpperInvariant() == "PEAKXI")
            {
                IsPeak = true;
                return;
            }
            IsPeak = false;


        }
        #endregion
        #region Methods
        public override void PreCalculateNode()
        {
            base.PreCalculateNode();

        }

        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            base.PreCalcule(carrierCalc, carrierRef);
            // With no profile list the comparison with null is false and the loop is skipped.
            for (int i = 0; i < Profiles?.Count; i++)
            {
                Profiles[i]?.PreCalculateNode();
            }
        }

        #endregion
    }
}
