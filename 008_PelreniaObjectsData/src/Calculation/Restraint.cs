using System.Globalization;
using Pelrenia.Enumerators;

namespace Pelrenia.Objects
{
    /// <summary>
    /// A Restraint line of the Calculation: an expression drawn to a target with a sigma, optionally labelled.
    /// </summary>
    public class Restraint : ObjectBase
    {
        private static readonly PropertyType[][] _parametersType = [
            [PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal],
            [PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.String]
        ];
        private static readonly string[][] _parameterIdentifier = [
            ["expression", "target", "sigma"],
            ["expression", "target", "sigma", "label"]
        ];
        private static readonly (int, object, bool)[][] _parameterMin = [[(2, 0, false)], [(2, 0, false)]];

        protected override PropertyType[][] ParametersType => _parametersType;
        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;

        public Restraint(ObjectFields fields) : base(fields)
        {
        }

        /// <summary>
        /// The label of the restraint, "Restraint line n" when not written.
        /// </summary>
        public string Label => Parameters?.Count > 3 ? Parameters[3].ValueString : string.Format(CultureInfo.InvariantCulture, "Restraint line {0}", Line);

        public RestraintTerm ToTerm() => new RestraintTerm(Parameters[0].ValueDecimal, Parameters[1].ValueDecimal, Parameters[2].ValueDecimal, Label, Line);
    }
}
