/*
 * Collects a list of polynomial coefficients as decimal nodes and returns them in parameter order.
 */
using Pelrenia;
using Pelrenia.Objects;
using Pelrenia.Enumerators;
using System.Linq;
using BaseLibrary.Math;
using Pelrenia.Math.Nodes;

namespace Pelrenia.Objects.Diffraction
{
    public class ShiftPolynomialTan : ObjectBase
    {
        #region Attributes
        /// <summary>
        /// Only one identifier, coefficient, is listed against the two entries of the type row.
        /// </summary>
        private static PropertyType[][] _paramtersType = [[PropertyType.Decimal, PropertyType.Infinity]];
        private static string[][] _parameterIdentifier = [["coefficient"]];
        protected double[] dNodes;
        #endregion
        #region Overrides
        protected override PropertyType[][] ParametersType => _paramtersType;
        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        #endregion
        #region Constructors

        public ShiftPolynomialTan(ObjectFields fields) : base(fields)
        {

        }
        #endregion
        #region Methods
        public Node[] GetCoefficents()
        {
            // One node per parameter, in declared order; returns null when Parameters is null.
            return Parameters?.Select(x => x.ValueDecimal).ToArray();
        }
        #endregion
    }
}
