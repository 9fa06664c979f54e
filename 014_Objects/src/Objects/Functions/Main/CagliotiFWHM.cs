/*
 * Adds, at every nonzero x, the value sqrt(U·tan²θ + V·tanθ + W + P/cos²θ) to the running Yc. Here
 * θ is half of x converted from degrees to radians, and U, V, W, P are the four evaluated
 * parameters held in dNodes. The object has a single parameter form with four entries named u, v,
 * w and p, and its PreCalcule only defers to the base class.
 */
using Pelrenia.Enumerators;
using BaseLibrary.Math;
using System;

namespace Pelrenia.Objects.Functions
{
    /// <summary>
    /// <see cref="Caglioti"/>
    /// </summary>
    public class CagliotiFWHM : FunctionBase
    {
        /// <summary>
        /// Verify the implemented types of parameters.
        /// 
        /// First array is for first implementation Caglioti.
        /// 
        /// </summary>
        static PropertyType[][] _parametersType = new PropertyType[][]
        {
            new PropertyType[4],//U, V, W, P
        };
        protected override PropertyType[][] ParametersType { get { return _parametersType; } }
        static string[][] _parameterIdentifier = new string[][]
        {
            new string[] {"u", "v", "w", "p"}
        };
        protected override string[][] ParametersIdentifier { get { return _parameterIdentifier; } }

        public CagliotiFWHM(ObjectFields fields) : base(fields) { }
        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierReflec)
        {
            base.PreCalcule(carrierCalc, carrierReflec);
        }

        /// <summary>
        /// Compute <see cref="Caglioti"/>.
        /// </summary>
        public override void CalculeYc(double[][] Yc, CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            if (pools.IsCancel || dNodes == null || dNodes.Length == 0) return;
            for (int i = 0; i < carrierCalc.X.Length; i++)
            {
                for (int j = 0; j < carrierCalc.X[i].Length; j++)
                {
                    // Points at x equal to 0 are left unchanged. Example: x = 90 gives θ = 45°,
                    // tanθ = 1 and cos²θ = 0.5, so the added value is sqrt(U + V + W + 2P).
                    if (carrierCalc.X[i][j] != 0)
                    {
                        var theta = carrierCalc.X[i][j];
                        Yc[i][j] = Yc[i][j] + System.Math.Sqrt(dNodes[0] * System.Math.Pow(System.Math.Tan(MathMethods.Radians(theta / 2)), 2) + dNodes[1] * System.Math.Tan(MathMethods.Radians(theta / 2)) + dNodes[2] + dNodes[3] / System.Math.Pow(System.Math.Cos(MathMethods.Radians(theta / 2)), 2));
                    }
                }
            }
        }
    }
}
