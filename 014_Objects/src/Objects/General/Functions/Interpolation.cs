/*
 * Adds a curve drawn through user-given points to the calculated values. Each parameter is a one-
 * or two-number array, which PreCalcule evaluates into points. CalculeYc then walks each row of X,
 * interpolating between consecutive points. A point given with only an x takes its y from the
 * observed data at that x, through GetXY. GetResults reports every number of every point, with an
 * ESD where it comes from a node.
 */
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Results;
using System;

namespace Pelrenia.Objects.Functions
{
    public class Interpolation : FunctionBase
    {
        private static readonly PropertyType[][] _parametersType =
            [
                [PropertyType.ArrayDecimal, PropertyType.Infinity],
            ];
        protected override PropertyType[][] ParametersType => _parametersType;

        /// <summary>
        /// One evaluated array per parameter, in parameter order, holding either [x] or [x, y].
        /// </summary>
        private double[][] points;
        private static int[] arrayLength;

        private static (int, object)[][] _parameterPossibilities =
            [
                [(0, new int[] { 1, 2 })],
            ];
        protected override (int, object)[][] ParameterPossibilities => _parameterPossibilities;

        public Interpolation(ObjectFields fields) : base(fields) { }

        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierReflec)
        {
            base.PreCalcule(carrierCalc, carrierReflec);

            if (Parameters == null || Parameters.Count == 0) return;

            // Reallocated only when the parameter count changes; a null parameter leaves its slot
            // holding whatever it had.
            if (points == null || points.Length != Parameters.Count) points = new double[Parameters.Count][];
            for (int i = 0; i < Parameters.Count; i++)
            {
                if (Parameters[i] != null)
                    points[i] = Parameters[i].ValueArrayFloat.GetValue(carrierCalc, null, null);
            }
            VerifyPreCalcule(carrierCalc);
        }

        public override void CalculeYc(double[][] Yc, CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            if (pools.IsCancel || points == null || points.Length == 0) return;

            double[] XY1 = new double[2];
            double[] XY2 = new double[2];

            // Each row restarts from the first two points, so at least two points are needed;
            // VerifyProcess reports an error when there are fewer.
            for (int i = 0; i < carrierCalc.X.Length; i++)
            {
                GetXY(points[0], XY1, carrierCalc);
                GetXY(points[1], XY2, carrierCalc);
                // j is the index of the point now held in XY2 and only moves forward. The x values
                // within a row and the points must both be in ascending x order for the right pair
                // to be used.
                int j = 1;

                for (int w = 0; w < carrierCalc.X[i].Length; w++)
                {
                    // Points up to XY2's x use the current pair, which also covers x values lying
                    // before the first point.
                    if (carrierCalc.X[i][w] <= XY2[0])
                    {
                        Yc[i][w] += BaseLibrary.Math.NumericMethods.Interpolation(ref XY1[0], ref XY1[1], ref XY2[0], ref XY2[1], ref carrierCalc.X[i][w]);
                        continue;
                    }
                    else if (points.Length > j + 1)
                    {
                        // Slides the pair forward, XY2 becoming XY1, until XY2's x reaches the
                        // current x or the last point is in use. Example: with points at x = 1, 3,
                        // 5, an x of 4 moves the pair from (1,3) to (3,5).
                        while (points.Length > j + 1 && carrierCalc.X[i][w] > XY2[0])
                        {
                            j++;
                            XY1[0] = XY2[0];
                            XY1[1] = XY2[1];
                            GetXY(points[j], XY2, carrierCalc);
                        }
                        Yc[i][w] += BaseLibrary.Math.NumericMethods.Interpolation(ref XY1[0], ref XY1[1], ref XY2[0], ref XY2[1], ref carrierCalc.X[i][w]);
                    }
                }
            }
        }

        private void GetXY(double[] parPoint, double[] xy, CarrierToCalcule carrierCalc)
        {
            // A null point leaves xy unchanged.
            if (parPoint == null) return;

            xy[0] = parPoint[0];
            // A two-number point supplies its own y.
            if (parPoint.Length == 2) { xy[1] = parPoint[1]; return; }

            double x = parPoint[0];
            // For a one-number point, indexs gives the row of X holding x and the position within
            // that row. y is then interpolated between that data point and the next.
            int[] indexs = BaseLibrary.Math.NumericMethods.GetIndexX(ref carrierCalc.X, ref x, carrierCalc.Steps);

            double[] xdata = carrierCalc.X[indexs[0]];
            double[] ydata = carrierCalc.Y[indexs[0]];

            int i = indexs[1];
            // At or past the last data point of the row, x and y are both taken from that last
            // point, so xy[0] can differ from the given x.
            if (i >= xdata.Length - 1)
            {
                i = xdata.Length - 1;
                x = xdata[i];
                xy[1] = ydata[i];
            }
            else
            {
                xy[1] = BaseLibrary.Math.NumericMethods.Interpolation(ref xdata[i], ref ydata[i], ref xdata[i + 1], ref ydata[i + 1], ref x);
            }
            xy[0] = x;
        }

        protected override void VerifyProcess()
        {
            if (Parameters == null) return;

            // Fewer than two parameters is an error because CalculeYc reads points[0] and
            // points[1].
            if (Parameters.Count < 2)
                pools.AddErrorNode(TerminalLevel, Line, 1132, ObjectClass,
                $"Interpolation must have at least two parameters", (Node)null);

            // Only the first array whose length is neither one nor two is reported.
            for (int i = 0; i < Parameters.Count; i++)
            {
                if (Parameters[i].ValueArrayFloat.Count != 1 && Parameters[i].ValueArrayFloat.Count != 2)
                {
                    pools.AddErrorNode(TerminalLevel, Line, 2310, ObjectClass,
                        $"ArrayDecimal parameters must have one or two decimal", (Node)null);
                    break;
                }
            }
        }

        public override void GetResults(ResultsFunction resultsFunc, CarrierExperimental carrierExp)
        {
            resultsFunc.ObjectClass = ObjectClass;
            if (Parameters != null && Parameters.Count > 0 && Parameters[0] is PropertyArrayDecimal)
            {
                // One NumberESD array per point, sized to that point's count of numbers.
                resultsFunc.ParametersArray = [];
                for (int i = 0; i < Parameters.Count; i++)
                {
                    resultsFunc.ParametersArray.Add(new BaseLibrary.Numbers.NumberESD[Parameters[i].ValueArrayFloat.Count]);
                    for (int j = 0; j < Parameters[i].ValueArrayFloat.Count; j++)
                    {
                        var node = Parameters[i].ValueArrayFloat.GetNode(j);
                        // A plain number has no node, so its evaluated value is reported with a
                        // NaN ESD.
                        if (node == null)
                        {
                            double[] values = Parameters[i].ValueArrayFloat.GetValue(carrierExp.carrierCalc, null, null);
                            resultsFunc.ParametersArray[i][j] = new BaseLibrary.Numbers.NumberESD(values[j], double.NaN);
                            continue;
                        }

                        // For a node, the ESD is computed before node.ESD is read.
                        node.CalculeESD(carrierExp.carrierCalc, null, null);
                        resultsFunc.ParametersArray[i][j] = new BaseLibrary.Numbers.NumberESD(pools.EvaluateNode(node, carrierExp.carrierCalc), node.ESD, "G10", node.GetNodeString());
                    }
                }
            }
        }
    }
}
