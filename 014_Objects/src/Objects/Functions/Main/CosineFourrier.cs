/*
 * Adds a cosine series Σ a_k·cos(k·x) to Yc, with x read in degrees and the coefficients a_k taken
 * from dNodes, so the k = 0 term is the constant a_0. ComputeCoefficientDerivative returns
 * cos(k·x), the derivative of the sum with respect to a_k.
 */
using Pelrenia.Enumerators;
using BaseLibrary.Math;
using System;

namespace Pelrenia.Objects.Functions
{
    /// <summary>
    /// Function to compute series Fourrier. 
    /// </summary>
    public class CosineFourrier : FunctionBase
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public CosineFourrier(ObjectFields fields) : base(fields) { }

        public override void CalculeYc(double[][] Yc, CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            if (pools.IsCancel || dNodes == null || dNodes.Length == 0) return;
            for (int i = 0; i < carrierCalc.X.Length; i++)
            {
                for (int j = 0; j < carrierCalc.X[i].Length; j++)
                {
                    for (int k = 0; k < dNodes.Length; k++)
                    {
                        // NaN coefficients are skipped rather than stopping the sum. Example: a_2
                        // at x = 60 adds a_2·cos(120°) = -0.5·a_2.
                        if (!double.IsNaN(dNodes[k]))
                            Yc[i][j] = Yc[i][j] + dNodes[k] * System.Math.Cos(k * MathMethods.Radians(carrierCalc.X[i][j]));
                    }
                }
            }
        }

        public override bool ComputeCoefficientDerivative(int basisIndex, double[][] X, double[][] outDeriv)
        {
            // No need to check singularity here (coefficient not multiplied by x)
            for (int i = 0; i < X.Length; i++)
            {
                var row = X[i];
                var outArr = outDeriv[i];
                for (int j = 0; j < row.Length; j++)
                {
                    outArr[j] = System.Math.Cos(basisIndex * MathMethods.Radians(row[j]));
                }
            }
            // This always succeeds because the basis does not depend on any cached range.
            return true;
        }
    }
}
