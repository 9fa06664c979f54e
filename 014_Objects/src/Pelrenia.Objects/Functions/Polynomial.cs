/*
 * Adds the power series dNodes[z]·x^z to computed y values, optionally on x rescaled so the data
 * range maps onto [-1, 1]. PreCalcule caches the range ends and their sum and difference.
 * CalculeYc and ComputeCoefficientDerivative read those cached values, so PreCalcule has to run
 * before either of them when centering is on. ComputeCoefficientDerivative fills the partial
 * derivative of y with respect to one coefficient.
 */
using Pelrenia.Enumerators;
using System;

namespace Pelrenia.Objects.Functions
{
    public class Polynomial : FunctionBase
    {
        private static readonly PropertyType[] propertiesTypes = { PropertyType.BOOLEAN };
        private static readonly string[] propertiesNames = ["CenteredInMiddle"];
        /// <summary>
        /// CenteredInMiddle defaults to false, which gives the plain power series.
        /// </summary>
        private static (int, object)[] _propertyDefault = [(0, false)];

        double xMin;
        double xMax;

        double xSum;
        double xSub;
        #region Properties

        protected override PropertyType[] PropertiesType => propertiesTypes;
        protected override string[] PropertyNames => propertiesNames;
        protected override (int, object)[] PropertyDefault => _propertyDefault;


        private bool CenteredMiddle { get => Properties[0].ValueBoolean; set => Properties[0].SetDefault(value); }


        #endregion Properties

        public Polynomial(ObjectFields fields, bool centeredMiddle) : base(fields)
        {
            CenteredMiddle = centeredMiddle;
        }


        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierReflec)
        {
            base.PreCalcule(carrierCalc, carrierReflec);

            if (xMin != carrierCalc.XMin.X)
                xMin = carrierCalc.XMin.X;

            if (xMax != carrierCalc.XMax.X)
                xMax = carrierCalc.XMax.X;

            // xSub and xSum feed the centering map xp = (2x - xSum)/xSub; with xMin = 0 and xMax =
            // 10, the points x = 0, 5 and 10 map to -1, 0 and 1.
            xSub = xMax - xMin;
            xSum = xMax + xMin;
        }


        public override void CalculeYc(double[][] Yc, CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            if (pools.IsCancel || dNodes == null || dNodes.Length == 0) return;

            if (CenteredMiddle)
            {
                for (int x = 0; x < carrierCalc.X.Length; x++)
                {
                    for (int y = 0; y < carrierCalc.X[x].Length; y++)
                    {
                        double xp = (2 * carrierCalc.X[x][y] - xSum) / xSub;

                        for (int z = 0; z < dNodes.Length; z++)
                        {
                            // In this branch a NaN coefficient adds nothing to the sum.
                            if (!double.IsNaN(dNodes[z]))
                                Yc[x][y] += dNodes[z] * System.Math.Pow(xp, z);
                        }

                    }
                }
                return;
            }


            for (int x = 0; x < carrierCalc.X.Length; x++)
            {
                for (int y = 0; y < carrierCalc.X[x].Length; y++)
                {
                    for (int z = 0; z < dNodes.Length; z++)
                    {
                        Yc[x][y] += dNodes[z] * System.Math.Pow(carrierCalc.X[x][y], z);
                    }

                }
            }

           
        }


        public override bool ComputeCoefficientDerivative(int basisIndex, double[][] X, double[][] outDeriv)
        {
            bool centered = CenteredMiddle;
            if (centered)
            {
                // Centering divides by xSub, so a zero or NaN range returns false and leaves
                // outDeriv untouched.
                if (xSub == 0 ||
                    double.IsNaN(xSub))
                    return false;
            }

            for (int i = 0; i < X.Length; i++)
            {
                double[] xRow = X[i];
                double[] output = outDeriv[i];

                for (int j = 0; j < xRow.Length; j++)
                {
                    double xp = centered ? (2 * xRow[j] - xSum) / xSub : xRow[j];
                    // y is linear in each coefficient, so its derivative with respect to
                    // dNodes[basisIndex] is xp^basisIndex; for basisIndex 0, Math.Pow gives 1 even
                    // at xp = 0.
                    output[j] = System.Math.Pow(xp, basisIndex);
                }
            }
            return true;
        }


    }
}
