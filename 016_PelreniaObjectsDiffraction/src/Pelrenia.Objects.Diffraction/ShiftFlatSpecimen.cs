/*
 * Declares a flat-specimen shift with either one parameter, alphadiv, or two, alphadiv and
 * lsample, and exposes them as nodes.
 */
using BaseLibrary.Math;
using Pelrenia;
using Pelrenia.Math.Nodes;
using Pelrenia.Math;
using Pelrenia.Objects;
using Pelrenia.Enumerators;
using System;

namespace Pelrenia.Objects.Diffraction
{
    public class ShiftFlatSpecimen : ObjectBase
    {
        #region Parameters
        /// <summary>
        /// One type row per accepted form, one parameter or two; the element types are left at the
        /// enum's default value.
        /// </summary>
        private static PropertyType[][] _paramtersType = new PropertyType[][]
        {
            new PropertyType[1],
            new PropertyType[2],
        };
        private static string[][] _parameterIdentifier = new string[][]{
            new string[] {"alphadiv"},
            new string[] { "alphadiv", "lsample" }
        };
        /// <summary>
        /// Both parameters must be at least 0.0 in either form.
        /// </summary>
        private static (int Index, object Value, bool IsPercentage)[][] _parameterMin = new (int Index, object Value, bool IsPercentage)[][]
        {
            new (int Index, object Value, bool IsPercentage)[] { (0, 0.0, false) },
            new (int Index, object Value, bool IsPercentage)[] { (0, 0.0, false), (1, 0.0, false) }

        };

        /// <summary>
        /// The one-parameter form has no upper bounds; in the two-parameter form only lsample is
        /// capped, at 2.0.
        /// </summary>
        private static (int Index, object Value, bool IsPercentage)[][] _parameterMax = new (int Index, object Value, bool IsPercentage)[][]
        {
            null,
            new (int Index, object Value, bool IsPercentage)[] { (1, 2.0, false) }

        };
        #endregion

        #region Overrides
        protected override PropertyType[][] ParametersType => _paramtersType;
        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;
        protected override (int, object, bool)[][] ParameterMax => _parameterMax;
        #endregion
        #region Properties
        public Node AlphaDiv => Parameters[0].ValueDecimal;
        /// <summary>
        /// Null when the one-parameter form was used, so callers must check it before evaluating.
        /// </summary>
        public Node LSample => Parameters.Count>1? Parameters[1].ValueDecimal:null;
        #endregion
        #region Constructors
        public ShiftFlatSpecimen(ObjectFields fields) : base(fields)
        {

        }
        #endregion
    }
}
