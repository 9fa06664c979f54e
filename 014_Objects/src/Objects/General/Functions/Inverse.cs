/*
 * Adds the sum of p/x over the values in dNodes, filled by the base PreCalcule, to the calculated
 * values, either at one point or over the whole grid.
 */
using Pelrenia.Enumerators;
using System;

namespace Pelrenia.Objects.Functions
{
    public class Inverse : FunctionBase
    {
        private static readonly PropertyType[][] _parametersType =
            [
                [PropertyType.Decimal]
            ];
        protected override PropertyType[][] ParametersType => _parametersType;

        public Inverse(ObjectFields fields) : base(fields) { }

        public override void CalculeYc(in double parX, ref double parY)
        {
            if (pools.IsCancel || dNodes == null || dNodes.Length == 0) return;
            for (int i = 0; i < dNodes.Length; i++)
            {
                // NaN parameters are skipped. An x of 0 gives an infinite or NaN term under double
                // division.
                if (!double.IsNaN(dNodes[i])) parY += dNodes[i] / parX;
            }
        }

        public override void CalculeYc(double[][] Yc, CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            if (pools.IsCancel || dNodes == null || dNodes.Length == 0) return;
            for (int i = 0; i < carrierCalc.X.Length; i++)
            {
                for (int j = 0; j < carrierCalc.X[i].Length; j++)
                {
                    // Every non-NaN parameter contributes its own p/x term at each grid point.
                    for (int k = 0; k < dNodes.Length; k++)
                    {
                        if (!double.IsNaN(dNodes[k])) Yc[i][j] += dNodes[k] / carrierCalc.X[i][j];
                    }
                }
            }
        }
    }
}
