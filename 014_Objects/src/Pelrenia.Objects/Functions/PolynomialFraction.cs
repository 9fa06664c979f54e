/*
 * Adds a sum of fractional-root terms dNodes[z]·(x - dNodes[0])^(1/z), for z from 1 upward, to
 * computed y values. dNodes[0] is the shift, and fewer than two nodes add nothing.
 */
using Pelrenia.Enumerators;
using System;

namespace Pelrenia.Objects.Functions
{
    public class PolynomialFraction : FunctionBase
    {
        private static readonly PropertyType[][] _parametersType = { new PropertyType[2], new PropertyType[1] { PropertyType.UNSIGNED | PropertyType.INTEGER } };

        protected override PropertyType[][] ParametersType => _parametersType;
        public PolynomialFraction(ObjectFields fields) : base(fields) { }

        public override void CalculeYc(double[][] Yc, CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            if (pools.IsCancel || dNodes == null || dNodes.Length <= 1) return;

            for (int x = 0; x < carrierCalc.X.Length; x++)
            {
                for (int y = 0; y < carrierCalc.X[x].Length; y++)
                {
                    for (int z = 1; z < dNodes.Length; z++)
                    {
                        // z = 1 gives a linear term and z = 2 a square root: with shift 1,
                        // coefficient 3 and x = 5, the term is 3·√4 = 6. Math.Pow returns NaN for
                        // a negative base with these exponents.
                        Yc[x][y] += dNodes[z] * System.Math.Pow(carrierCalc.X[x][y] - dNodes[0], 1d / z);
                    }

                }
            }
        }

    }
}
