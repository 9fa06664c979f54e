/*
 * Adds a smooth step imax·(0.5 + atan((x - x0)/w)/π) to Yc; for a positive width it rises from 0
 * far below x0 to imax far above it and equals imax/2 at x0. The four-parameter form uses wl for x
 * below x0 and wr from x0 upward. This gives an asymmetric step that stays continuous, because
 * both halves give imax/2 at x0. The scalar CalculeYc overload applies the same formulas to a
 * single point, and VerifyPreCalcule reports widths of mixed sign.
 */
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;
using BaseLibrary.Math;
using System;
using System.Globalization;

namespace Pelrenia.Objects.Functions
{
    /// <summary>
    /// Arctangent step function.
    /// </summary>
    public class FunctionArctangent : FunctionBase
    {
        static PropertyType[][] _parametersType = new PropertyType[][]
        {
            new PropertyType[3],//x0, imax, w
            new PropertyType[4],//x0, imax, wl, wr
        };
        protected override PropertyType[][] ParametersType { get { return _parametersType; } }

        static string[][] _parameterIdentifier = new string[][]
        {
            new string[] { "x0", "imax", "w"},
            new string[] { "x0", "imax", "wl", "wr"}
        };
        protected override string[][] ParametersIdentifier { get { return _parameterIdentifier; } }

        /// <summary>
        /// Lists the width indices with the value 0, since a zero width would divide the atan
        /// argument by zero.
        /// </summary>
        static (int, object)[][] _parameterDeny = new (int, object)[][]
        {
            new (int, object)[] {(2, 0) },
            new (int, object)[] {(2, 0), (3, 0)}
        };
        protected override (int, object)[][] ParameterDeny { get { return _parameterDeny; } }

        public FunctionArctangent(ObjectFields fields) : base(fields) { }

        protected override void VerifyPreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            if (dNodes.Length == 4)
            {
                // With opposite signs the shape is no longer a step. For wl < 0 and wr > 0, both
                // sides tend to imax away from x0, with a minimum of imax/2 at x0.
                if ((dNodes[2] > 0 && dNodes[3] < 0) || (dNodes[2] < 0 && dNodes[3] > 0))
                    pools.AddErrorNode(TerminalLevel, Line, 2230, ObjectClass, string.Create(CultureInfo.InvariantCulture, $"Parameters wl (={dNodes[2]:G3}) and wr (={dNodes[3]:G3}) must have same signs"), [Parameters[2].ValueDecimal, Parameters[3].ValueDecimal]);
            }
        }
        public override void CalculeYc(in double parX, ref double parY)
        {
            if (pools.IsCancel || dNodes == null || dNodes.Length == 0) return;
            // Example: x0 = 10, imax = 100, w = 2 and x = 12 give atan(1) = π/4, so 100·(0.5 +
            // 0.25) = 75 is added.
            if (dNodes.Length == 3)
                parY = parY + dNodes[1] * (0.5d + (1 / System.Math.PI) * System.Math.Atan((parX - dNodes[0]) / dNodes[2]));
            else if (dNodes.Length == 4)
            {
                if (parX < dNodes[0])
                    parY = parY + dNodes[1] * (0.5d + (1 / System.Math.PI) * System.Math.Atan((parX - dNodes[0]) / dNodes[2]));
                else parY = parY + dNodes[1] * (0.5d + (1 / System.Math.PI) * System.Math.Atan((parX - dNodes[0]) / dNodes[3]));
            }
        }

        /// <summary>
        /// Compute function atan.
        /// Possibe inputs = {x0, imax, w}, {x0, imax, wl, wr}
        /// Possible names = {x0: position, imax: height, w: width}, {wl: left width, wr: right width}
        /// </summary>
        public override void CalculeYc(double[][] Yc, CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            if (pools.IsCancel || dNodes == null || dNodes.Length == 0) return;
            var X = carrierCalc?.X;
            // Parameter counts other than 3 or 4 add nothing.
            if (dNodes.Length == 3)
            {
                for (int i = 0; i < X?.Length; i++)
                {
                    for (int j = 0; j < X[i].Length; j++)
                    {
                        Yc[i][j] = Yc[i][j] + dNodes[1] * (0.5d + (1 / System.Math.PI) * System.Math.Atan((X[i][j] - dNodes[0]) / dNodes[2]));
                    }
                }
            }
            else if (dNodes.Length == 4)
            {
                for (int i = 0; i < X?.Length; i++)
                {
                    for (int j = 0; j < X[i].Length; j++)
                    {
                        // The point x0 itself takes the right width. Both sides agree there, so
                        // this choice does not change the value.
                        if (X[i][j] < dNodes[0])
                            Yc[i][j] = Yc[i][j] + dNodes[1] * (0.5d + (1 / System.Math.PI) * System.Math.Atan((X[i][j] - dNodes[0]) / dNodes[2]));
                        else Yc[i][j] = Yc[i][j] + dNodes[1] * (0.5d + (1 / System.Math.PI) * System.Math.Atan((X[i][j] - dNodes[0]) / dNodes[3]));
                    }
                }
            }
        }
    }
}
