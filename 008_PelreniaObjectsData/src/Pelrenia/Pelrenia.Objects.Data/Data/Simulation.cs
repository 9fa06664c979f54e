/*
 * Builds calculated patterns on generated X grids in place of measured data. WriteXYInterval turns
 * the sorted intervals into per-interval X grids, uniform steps and the overall X limits.
 * CalculeSymulation validates the intervals, prepares nodes, computes yc, adds noise and
 * optionally writes XYE files, checking for cancellation between stages. Changed records whether
 * the last Update brought different fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using BaseLibrary.Numbers;
using Pelrenia;
using Pelrenia.Objects;

namespace Pelrenia.Objects.Data {
    public class Simulation : ExperimentalBase {

        public bool Changed { get; set; }

        public Simulation(ObjectFields fields) : base(fields) {
            Changed = true;
        }

        public override void Update(ObjectFields fields) {
            // Compares the current fields with the incoming ones before base.Update replaces them;
            // reversing the two lines would always compare the new fields with themselves.
            Changed = !ObjectFields.Equals(fields);
            base.Update(fields);
        }

        public override void CalculeSymulation() {
            if(pools.IsCancel) return;
            // The simulation flag is cleared again only at the end of a run that is not cancelled
            // or stopped early.
            pools.SetIsSimulation(true);
            verifyCondictionsSimulation();
            if(pools.IsCancel) return;
            SetXSL();
            if(pools.IsCancel || profileWindowBelowDataStep) return;
            PreCalculateNode();
            if(pools.IsCancel) return;
            PreCalculate();
            if(pools.IsCancel) return;
            ToComputerCurrent();
            CalculateYc(false);
            if(pools.IsCancel) return;
            GetXYMinMax();
            if(pools.IsCancel) return;
            AddNoise();
            if(pools.IsCancel) return;
            if(!pools.NoWriteSimulationXYEFiles) {
                CreateFileXYE();
            }
            pools.SetIsSimulation(false);
        }

        public override void WriteXYInterval() {
            base.WriteXYInterval();
            intervals.ForEach(x => {
                x?.PreCalculateNode();
                x?.PreCalcule(
                    carrierExp.carrierCalc);
            });
            if(pools.IsCancel) return;
            intervals = intervals.OrderBy(x => x.Xi).ToList();
            int[] sizes=new int[intervals.Count];
            double[] minXX = new double[intervals.Count];
            double[] maxXX = new double[intervals.Count];
            double[] stepNoRound=new double[intervals.Count];
            X = new double[minXX.Length][];
            yc = new double[minXX.Length][];
            E = new double[minXX.Length][];
            yb = new double[minXX.Length][];
            int countDecimal;
            for (int i = 0; i < sizes.Length; i++) {
                stepNoRound[i] = intervals[i].GetStep();
                // Each bound is rounded to as many decimals as NumbersMethods.CountDecimal reports
                // for the step, which is first rounded to 13 digits so tiny floating noise does
                // not add decimals.
                countDecimal = NumbersMethods.CountDecimal(System.Math.Round(stepNoRound[i], 13));
                minXX[i] = System.Math.Round(intervals[i].Xi, countDecimal);
                maxXX[i] = System.Math.Round(intervals[i].Xf, countDecimal);
            }
            int[] id = new int[minXX.Length];
            bool res = false;
            // For each i, id[i] becomes the last later index whose minimum is not above minXX[i].
            // If any such minimum is strictly smaller, the bounds are moved into those slots.
            for (int i = 0; i < minXX.Length; i++) {
                for (int j = 0; j < minXX.Length; j++) {
                    if(j > i && minXX[i] >= minXX[j]) {
                        id[i] = j;
                        if(minXX[i] != minXX[j])
                            res = true;
                    }
                }
            }
            if(res) {
                double[] minX = new double[minXX.Length];
                double[] maxX = new double[minXX.Length];
                for (int i = 0; i < X.Length; i++) {
                    minX[id[i]] = minXX[i];
                    maxX[id[i]] = maxXX[i];
                }
                minXX = minX;
                maxXX = maxX;
            }
            // After sorting, an interval starting before the previous one ends is reported as
            // error 2500.
            for (int i = 0; i < minXX.Length - 1; i++) {
                if(minXX[i + 1] < maxXX[i])
                    pools.ErrorsWrite(intervals[i].Line, 2500, ObjectClass, $"The Intervals of Simulation can't be overlapping");
            }
            if(pools.IsCancel) return;
            var xGrid = new List<double>[intervals.Count];
            for (int i = 0; i < xGrid.Length; i++) {
                xGrid[i] = new List<double>();
                xGrid[i].Add(minXX[i]);
            }
            for (int i = 0; i < xGrid.Length; i++) {
                // Steps from the minimum until the last point reaches or passes the maximum, then
                // drops that point, so the maximum is excluded. For example, min 10, max 10.1 and
                // step 0.05 give 10 and 10.05, ignoring rounding. An interval whose minimum is at
                // or above its maximum ends with no points.
                while (xGrid[i].Last() < maxXX[i]) {
                    var xf = intervals[i].GetStep();
                    xGrid[i].Add(xGrid[i].Last() + xf);
                }
                xGrid[i].RemoveAt(xGrid[i].Count - 1);
                sizes[i] = xGrid[i].Count;
            }
            for (int i = 0; i < sizes.Length; i++) {
                countDecimal = NumbersMethods.CountDecimal(stepNoRound[i]);
                X[i] = new double[sizes[i]];
                yc[i] = new double[sizes[i]];
                E[i] = new double[sizes[i]];
                yb[i] = new double[sizes[i]];
                X[i] = xGrid[i].ToArray();
            }
            if(pools.IsCancel) return;
            // The overall limits are the first point of the first interval and the last point of
            // the last interval.
            carrierExp.carrierCalc.XMin = new Point { X = X[0][0] };
            carrierExp.carrierCalc.XMax = new Point { X = X[X.Length - 1][X[X.Length - 1].Length - 1] };
            steps = new double[X.Length];
            for (int l = 0; l < X.Length; l++) {
                // The step of an interval is its first spacing rounded to 12 decimals. It becomes
                // NaN when there are fewer than two points or when any later spacing rounds to a
                // different value.
                double step = X[l].Length > 1 ? System.Math.Round(X[l][1] - X[l][0], 12) : double.NaN;
                for (int ix = 0; ix < X[l].Length; ix++) {
                    if(!double.IsNaN(step) && ix < X[l].Length - 1 && System.Math.Round(X[l][ix + 1] - X[l][ix], 12) != step) {
                        step = double.NaN;
                        break;
                    }
                }
                steps[l] = step;
            }
        }

        /// <summary>
        /// ResetCounts
        /// </summary>
        protected override void ResetCounts() {
            base.ResetCounts();
            // Sets XMax to the lowest and XMin to the highest double, so that any real X compares
            // beyond these starting values.
            carrierExp.carrierCalc.XMax.X = double.MinValue;
            carrierExp.carrierCalc.XMin.X = double.MaxValue;
        }

        /// <summary>
        /// Verify Condictions Simulation
        /// </summary>
        protected override void verifyCondictionsSimulation() {
            if(this.intervals != null) {
                for (int i = 0; i < intervals.Count; i++) {
                    var xi = intervals[i].Xi;
                    var xf = intervals[i].Xf;
                    var step = intervals[i].GetStep();
                    // An interval fails when any value is NaN, a bound is negative, xf exceeds
                    // 180, xf is not above xi, or the step is wider than the span. For example, xi
                    // 5, xf 5.5 and step 1 fail because 1 > 0.5.
                    if(double.IsNaN(xi) || double.IsNaN(xf) || double.IsNaN(step) || xi < 0 || xf < 0 || xf > 180 || xf <= xi || step > xf - xi)
                        pools.ErrorsWrite(intervals[i].Line, 2500, ObjectClass, string.Format(CultureInfo.InvariantCulture, "X initial (xi = {0}), X final (xf = {1}) and step ({2}) must be positive and xi<xf, step<xf-xi and xf<180", xi, xf, step));
                }
            }
        }

    }
}
