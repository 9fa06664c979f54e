/*
 * Adds the power series dNodes[z]·x^z to each computed y value, in the uncentered form with no
 * range scaling; a null or empty node list adds nothing.
 */
using Pelrenia.Enumerators;
using System;

namespace Pelrenia.Objects.Functions
{
    public class PolynomialClassic : FunctionBase
    {
        public PolynomialClassic(ObjectFields fields) : base(fields) { }

        public override void CalculeYc(double[][] Yc, CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            if (pools.IsCancel || dNodes == null || dNodes.Length == 0) return;

            for (int x = 0; x < carrierCalc.X.Length; x++)
            {
                for (int y = 0; y < carrierCalc.X[x].Length; y++)
                {
                    for (int z = 0; z < dNodes.Length; z++)
                    {
                        // Math.Pow(x, 0) is 1, so dNodes[0] acts as the constant term.
                        Yc[x][y] += dNodes[z] * System.Math.Pow(carrierCalc.X[x][y], z);
                    }

                }
            }
        }

    }
}
