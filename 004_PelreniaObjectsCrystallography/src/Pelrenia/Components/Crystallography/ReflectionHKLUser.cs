/*
 * Describes a user-given reflection. Parameter 0 is an integer hkl array of length 3 and parameter
 * 1 is a decimal inten node. The properties are an integer Multiplicity with minimum 1 and a
 * decimal Shift node. Profile children are built through ProcessProfileMethods and kept in
 * Profiles. PreCalcule runs the base step, then each profile, then a check that reports hkl [0 0
 * 0] as an error.
 */
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.Profiles;

namespace Pelrenia.Objects.Crystallography
{
    public class ReflectionHKLUser : ObjectBase
    {
        protected PropertyType[][]? _parametersType = [[PropertyType.ArrayInteger, PropertyType.Decimal]];
        protected PropertyType[]? _propertiesType = [PropertyType.Integer, PropertyType.Decimal];
        public int Index;
        private int[] _hkl;

        protected override int TerminalLevel => 4;
        protected override bool[] Dependences => _dependences;

        protected override PropertyType[][] ParametersType => _parametersType!;
        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;
        protected override (int, object)[][] ParameterPossibilities => _parameterPossibilities;

        protected override PropertyType[] PropertiesType => _propertiesType!;
        protected override string[] PropertyNames => _propertyNames!;
        protected override (int, object, bool)[] PropertyMin => _propertyMin;
        /// <summary>
        /// Falls back to the first parameter's integer array whenever _hkl is null.
        /// </summary>
        public int[] HKL => _hkl ?? Parameters![0].ValueArrayInteger!.GetValue()!;
        public Node nI => Parameters![1].ValueDecimal!;
        public int Multiplicity => Properties![0].ValueInteger!;
        public Node nShift => Properties![1].ValueDecimal!;

        private static readonly bool[] _dependences = [
            /*level 00*/ false,
            /*level 01*/ true,
            /*level 02*/ true,
            /*level 03*/ false,
            /*level 04*/ false,
            /*level 05*/ true,
            /*level 06*/ true,
            /*level 07*/ true,
            /*level 08*/ true                     ];

        private List<ProfileBase>? _profiles;
        public List<ProfileBase>? Profiles { get => _profiles; private set => _profiles = value; }
        protected override int TotalChildrenList => 1;

        private static string[][] _parameterIdentifier = [
            /*Arg0*/ ["hkl", "inten"] ];
        /// <summary>
        /// Marks position 1, inten, with minimum 0 and isEqual true.
        /// </summary>
        private static (int position, object minValue, bool isEqual)[][] _parameterMin = [
            /*Arg0*/[(1,0,true)] ];
        static int[] hklLength = [3];
        /// <summary>
        /// Restricts position 0, hkl, to the lengths listed in hklLength, here only 3.
        /// </summary>
        private static (int position, object values)[][] _parameterPossibilities = [
            /*Arg0*/[(0,hklLength)]];
        private static string[] _propertyNames = ["Multiplicity", "Shift"];
        /// <summary>
        /// Gives Multiplicity, property 0, a minimum of 1 with isEqual true.
        /// </summary>
        private static (int position, object minValue, bool isEqual)[] _propertyMin = [(0,1,true)];

        public ReflectionHKLUser(ObjectFields fields) : base(fields) { }

        protected override bool ProcessChildren(ObjectFields field)
        {
            // Reports whether ProfileConstruct accepted the child field; _profiles and the count
            // in CountChildrenList[0] are passed by reference so it can update them.
            if (ProcessProfileMethods.ProfileConstruct(field, ref _profiles, ref CountChildrenList[0], ProfileLevel.Num2))
            {
                return true;
            }
            return false;
        }

        protected override void AssignChildrenList()
        {
            // Entries beyond the counted children are removed, so 5 profiles with a count of 3
            // keep the first 3. ChildrensList[0] becomes null when _profiles is null.
            if (_profiles?.Count > CountChildrenList[0])
            {
                _profiles.RemoveRange(CountChildrenList[0], _profiles.Count - CountChildrenList[0]);
            }
            ChildrensList[0] = _profiles?.Cast<ObjectBase>().ToList();
        }
        protected override void VerifyProcess()
        {
        }

        public override void PreCalculateNode()
        {
            base.PreCalculateNode();
        }

        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            // The base step runs before the profiles, and the hkl check runs last, after every
            // non-null profile has been prepared.
            base.PreCalcule(carrierCalc, carrierRef);
            if (Profiles is not null)
            {
                for (int i = 0; i < Profiles.Count; i++)
                {
                    Profiles[i]?.PreCalcule(carrierCalc, carrierRef);
                }
            }
            VerifyPreCalcule(carrierCalc, carrierRef, null);
        }

        protected override void VerifyPreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias? carrierAlias)
        {
            // An all-zero hkl only writes error 2500; the method neither returns early nor throws.
            if (HKL[0] == 0 && HKL[1] == 0 && HKL[2] == 0)
            {
                pools.ErrorsWrite(Line, 2500, ObjectClass, "HKL can't be [0 0 0]");
            }
        }
    }
}
