/*
 * Adds a three-piece curve to computed y values: a root-based piece left of x0, the parabola a2(x
 * - x0)² + y0 between x0 and xc, and a second parabola from xc onward. Each piece's remaining
 * coefficients are derived so the pieces join with matching value and slope at x0 and at xc. That
 * leaves seven free parameters, read by position from dNodes.
 */
using BaseLibrary.Numbers;
using Pelrenia.Enumerators;
using System;

namespace Pelrenia.Objects.Functions
{
    public class ThreePolynomials : FunctionBase
    {
        private static readonly PropertyType[][] _parametersType = { new PropertyType[7] };
        private static string[][] _parameterIdentifier = { ["f2", "f3", "a2", "x0", "y0", "a3", "xc"] };

        protected override PropertyType[][] ParametersType => _parametersType;
        protected override string[][] ParametersIdentifier => _parameterIdentifier;

        public ThreePolynomials(ObjectFields fields) : base(fields) { }

        double f2 => dNodes[0];
        double f3 => dNodes[1];

        double a2 => dNodes[2];
        double x0 => dNodes[3];
        double y0 => dNodes[4];

        double a3 => dNodes[5];
        double xc => dNodes[6];

        public override void CalculeYc(double[][] Yc, CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            if (pools.IsCancel || dNodes == null || dNodes.Length != 7) return;

            // b1 and m1 make the left piece equal y0 with zero slope at x0, the vertex of the
            // middle parabola; at x0 the m1·x term cancels f2·√x0/2 + f3·∛x0/3.
            double b1 = (y0 - (f2 * System.Math.Pow(x0, 0.5) / 2) - (2 * f3 * System.Math.Pow(x0, 0.333333333333333333) / 3));
            double m1 = -((2 * f3) + (3 * f2 * System.Math.Pow(x0, 0.166666666666666666))) / (6 * System.Math.Pow(x0, 0.6666666666666666));


            for (int x = 0; x < carrierCalc.X.Length; x++)
            {
                for (int y = 0; y < carrierCalc.X[x].Length; y++)
                {
                    if (carrierCalc.X[x][y] < x0)
                    {
                        Yc[x][y] += (m1 * carrierCalc.X[x][y]) + (f2 * System.Math.Pow(carrierCalc.X[x][y], 0.5))
                                    + (f3 * System.Math.Pow(carrierCalc.X[x][y], 0.333333333333333333)) + b1;
                        continue;
                    }
                    
                    if(carrierCalc.X[x][y] < xc)
                    {
                        
                        Yc[x][y] += a2 * System.Math.Pow(carrierCalc.X[x][y] - x0, 2) + y0;
                        continue;
                    }

                    // The coefficients are expanded so that the value a2(xc - x0)² + y0 and the
                    // slope 2a2(xc - x0) at xc match the middle parabola, and a3 sets the
                    // curvature beyond xc.
                    Yc[x][y] += (a3 * System.Math.Pow(carrierCalc.X[x][y], 2)) + 2 * (a2 * (xc - x0) - a3 * xc) * carrierCalc.X[x][y]
                                + a2 * (System.Math.Pow(x0, 2) - System.Math.Pow(xc, 2)) + (a3 * System.Math.Pow(xc, 2)) + y0;
                }
            }
        }
    }
}
