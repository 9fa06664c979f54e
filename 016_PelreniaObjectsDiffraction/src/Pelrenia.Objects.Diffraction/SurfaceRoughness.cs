/*
 * Declares a surface-roughness correction with two decimal coefficients, p and q, and a model
 * selector between Suortti and Pitschke, exposing each as a node or an enumerator value.
 */
using BaseLibrary.Math;
using Pelrenia;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects;
using Pelrenia.Enumerators;

namespace Pelrenia.Objects.Diffraction
{
    public class SurfaceRoughness : ObjectBase
    {
        #region Attributes
        private readonly static PropertyType[][] _paramtersType = [[PropertyType.Decimal, PropertyType.Decimal]];
        private static string[][] _parameterIdentifier = [["p", "q"]];
        /// <summary>
        /// Declared without an initializer, so the parameter bound tables are null and no minimum
        /// or maximum is supplied.
        /// </summary>
        private readonly static (int Index, object Value, bool IsPercentage)[][] _parameterMin;
        private readonly static (int Index, object Value, bool IsPercentage)[][] _parameterMax;

        // Model selector defaults to Suortti; Pitschke is the alternative.
        private readonly static PropertyType[] _propertyTypes = [PropertyType.Enumerator];
        private static string[] _propertyNames = ["CorrectionType"];
        /// <summary>
        /// Also null, so no default is declared here.
        /// </summary>
        private readonly static (int Index, object Value)[] _propertyDefault;
        /// <summary>
        /// The only two values the CorrectionType property accepts.
        /// </summary>
        private static EnumeratorProperty[] enumCorrectionType = [EnumeratorProperty.Suortti, EnumeratorProperty.Pitschke];
        private readonly static (int Index, object Value)[] _propertyPossibilities = [(0, enumCorrectionType)];
        #endregion

        #region Overrides
        protected override PropertyType[][] ParametersType => _paramtersType;
        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;
        protected override (int, object, bool)[][] ParameterMax => _parameterMax;
        protected override PropertyType[] PropertiesType => _propertyTypes;
        protected override string[] PropertyNames => _propertyNames;
        protected override (int, object)[] PropertyDefault => _propertyDefault;
        protected override (int, object)[] PropertyPossibilities => _propertyPossibilities;
        #endregion

        #region Properties
        /// <summary>
        /// p is parameter 0 and q is parameter 1, in identifier order.
        /// </summary>
        public Node P => Parameters[0].ValueDecimal;
        public Node Q => Parameters[1].ValueDecimal;
        /// <summary>
        /// An unset property yields Suortti directly, without going through the null default table.
        /// </summary>
        public EnumeratorProperty Model => Properties[0].IsNull
            ? EnumeratorProperty.Suortti
            : Properties[0].ValueEnumerator;
        #endregion

        #region Constructors
        public SurfaceRoughness(ObjectFields fields) : base(fields)
        {
        }
        #endregion
    }
}
