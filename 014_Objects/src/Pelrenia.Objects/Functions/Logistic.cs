/*
 * Adds a logistic (sigmoid) curve to computed y values, either symmetric with one width or
 * asymmetric with separate left and right widths. The number of nodes in dNodes, three or four,
 * selects the form in both CalculeYc overloads. VerifyPreCalcule reports an error for four-node
 * sets whose widths differ in sign. Both forms give imax/2 at x = x0, so the asymmetric curve
 * stays continuous where it switches width.
 */
using Pelrenia.Enumerators;
using System;

namespace Pelrenia.Objects.Functions
{
    public class Logistic : FunctionBase
    {
        /// <summary>
        /// The two array lengths fix the two accepted parameter counts, 3 and 4, matching the
        /// identifier lists below.
        /// </summary>
        private static readonly PropertyType[][] _parametersType = { new PropertyType[3], new PropertyType[4] } ;
        private static string[][] _parameterIdentifier = { [ "x0", "imax", "w" ], [ "x0", "imax", "wl", "wr" ] };
        /// <summary>
        /// Each entry pairs a parameter index with the value 0 for that set, and the indexes are
        /// those of the width parameters, which the formulas divide by.
        /// </summary>
        private static (int, object)[][] _parameterDeny = { [ ( 2,0) ], [ ( 2,0), ( 3,0 ) ] };

        protected override PropertyType[][] ParametersType => _parametersType;

        protected override string[][] ParametersIdentifier => _parameterIdentifier;


        protected override (int, object)[][] ParameterDeny => _parameterDeny;


        public Logistic(ObjectFields fields) : base(fields) { }


        protected override void VerifyPreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            if (dNodes.Length == 4)
            {
                // Error 2230 is raised only for opposite signs, e.g. wl = 1 and wr = -2; a zero
                // width passes this check.
                if ((dNodes[2] > 0d && dNodes[3] < 0d) || (dNodes[2] < 0d && dNodes[3] > 0d))
                    pools.AddErrorNode(TerminalLevel, Line, 2230, ObjectClass, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Parameters wl (={dNodes[2]:G3}) and wr (={dNodes[3]:G3}) must have same signs"), [Parameters[2].ValueDecimal, Parameters[3].ValueDecimal]);
            }

        }

        public override void CalculeYc(in double parX, ref double parY)
        {
            if (pools.IsCancel || dNodes == null || dNodes.Length == 0) return;


            if (dNodes.Length == 3)
            {
                // y += imax / (1 + exp(-(x - x0)/w)); with imax = 10, w = 2 and x = x0 + 2 this
                // adds 10/(1 + e^-1) ≈ 7.31.
                parY += dNodes[1] * (1 / (1 + System.Math.Exp(-(parX - dNodes[0]) / dNodes[2])));
                return;
            }
            
            if (dNodes.Length == 4)
            {
                // Points strictly left of x0 use wl, and points at or right of x0 use wr.
                if (parX < dNodes[0])
                    parY += dNodes[1] * (1 / (1 + System.Math.Exp(-(parX - dNodes[0]) / dNodes[2])));
                else
                    parY += dNodes[1] * (1 / (1 + System.Math.Exp(-(parX - dNodes[0]) / dNodes[3])));
            }

        }

        public override void CalculeYc(double[][] Yc, CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            if (pools.IsCancel || dNodes == null || dNodes.Length == 0) return;

            if (dNodes.Length == 3)
            {
                for (int x = 0; x < carrierCalc.X.Length; x++)
                    for (int y = 0; y < carrierCalc.X[x].Length; y++)
                        Yc[x][y] += dNodes[1] * (1 / (1 + System.Math.Exp(-(carrierCalc.X[x][y] - dNodes[0]) / dNodes[2])));
                return;
            }

            if (dNodes.Length == 4)
            {
                for (int x = 0; x < carrierCalc.X.Length; x++)
                    for (int y = 0; y < carrierCalc.X[x].Length; y++)
                        if (carrierCalc.X[x][y] < dNodes[0])
                            Yc[x][y] += dNodes[1] * (1 / (1 + System.Math.Exp(-(carrierCalc.X[x][y] - dNodes[0]) / dNodes[2])));
                        else
                            Yc[x][y] += dNodes[1] * (1 / (1 + System.Math.Exp(-(carrierCalc.X[x][y] - dNodes[0]) / dNodes[3])));
            }
        } 
    }
}
