/*
 * Adds w·sin(β·L)/β to Yc at each x, where β = 4π·sin(x/2 in radians)/λ, L is the first parameter
 * and w is the second. λ is the optional third parameter; otherwise it is the radiation wavelength
 * carried by carrierCalc. VerifyBeforePreCalcule reports an error when neither source provides it.
 */
using Pelrenia.Enumerators;
using BaseLibrary.Math;
using System;

namespace Pelrenia.Objects.Functions
{
    /// <summary>
    /// Compute Debye-Scherrer Equation.
    /// </summary>
    public class DebyeLike : FunctionBase
    {
        static PropertyType[][] _parametersType = new PropertyType[][]
        {
            new PropertyType[2],
            new PropertyType[3],
        };
        protected override PropertyType[][] ParametersType { get { return _parametersType; } }
        static string[][] _parameterIdentifier = new string[][]
        {
            new string[] { "lenght", "w"},
            new string[] { "lenght", "weigth", "lambda" }
        };
        protected override string[][] ParametersIdentifier { get { return _parameterIdentifier; } }
        /// <summary>
        /// Each parameter index of both forms is paired with the bound 0.
        /// </summary>
        static (int, object, bool)[][] _parameterMin = new (int, object, bool)[][]
        {
            new (int, object, bool)[] {(0, 0, false), (1, 0, false)},
            new (int, object, bool)[] {(0, 0, false), (1, 0, false), (2, 0, false)}
        };
        protected override (int, object, bool)[][] ParameterMin { get { return _parameterMin; } }

        public DebyeLike(ObjectFields fields) : base(fields) { }

        public override void CalculeYc(double[][] Yc, CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            if (pools.IsCancel || dNodes == null || dNodes.Length == 0) return;
            // Example: x = 60 and λ = 2 give sin(30°) = 0.5 and β = 4π·0.5/2 = π, so the point
            // gains w·sin(π·L)/π.
            var lambda = (dNodes.Length > 2) ? dNodes[2] : carrierCalc?.Lambda ?? 0;
            for (int i = 0; i < carrierCalc.X.Length; i++)
            {
                for (int j = 0; j < carrierCalc.X[i].Length; j++)
                {
                    var beta = 4 * System.Math.PI * System.Math.Sin(MathMethods.Radians(carrierCalc.X[i][j] / 2)) / lambda;
                    Yc[i][j] = Yc[i][j] + dNodes[1] * System.Math.Sin(beta * dNodes[0]) / beta;
                }
            }
        }
        protected override void VerifyBeforePreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            // Only the two-parameter form needs the carried wavelength, because a third parameter
            // supplies λ directly.
            if (carrierCalc != null && carrierCalc.Lambda == 0 && Parameters.Count <= 2)
            {
                pools.ErrorsWrite(Line, 4110, ObjectClass, "It is necessary a radiation to calcule this function");
            }
        }
    }
}
