/*
 * Numeric helpers for peak profiles: areas, full widths at half maximum, and transfers of a
 * profile between sampling grids. The Transpose methods add a profile sampled on a Fourier-space
 * grid (xS with info.YFT) or a numeric-convolution grid (XNC with info.Y) onto another array. They
 * walk outward from the peak until the value falls to the cutoff from PeakRelativeCutOff or the
 * offset exceeds carrierExp.dProfileXMax. They store the search positions reached in
 * info.IndexXMin and info.IndexXMax, which the info-based FWHM overload reads as its bisection
 * bounds. GetIndexXRef and GetIndexXRefGeneral keep their index between calls, so each step of a
 * monotone walk resumes near the previous match.
 */
using System;
using BaseLibrary.Math;
using Pelrenia.Objects.AllCarriers;
using System.Numerics;
using ComplexM = System.Numerics.Complex;

namespace Pelrenia.Objects.Profiles
{
    public static class ProfileMethods
    {
        public static bool ToInitialize;

        /// <summary>
        /// Trapezoid rule over consecutive sample pairs. Example: Y = {0, 2, 0} with step 1 gives
        /// (0+2)/2 + (2+0)/2 = 2. The loop count comes from X, so Y needs at least X.Length values,
        /// and fewer than two points give 0.
        /// </summary>
        public static double CalculeNumericArea(in double[] Y, in double[] X, in double step)
        {
            double area = 0;
            // NaN marks a non-uniform grid whose widths come from X; any other value, including 0,
            // is used as the width of every interval.
            if (!double.IsNaN(step))
            {
                for (int i = 0; i < X.Length - 1; i++)
                    area += (Y[i] + Y[i + 1]) * step / 2;
            }
            else
            {
                for (int i = 0; i < X.Length - 1; i++)
                    area += (Y[i] + Y[i + 1]) * (X[i + 1] - X[i]) / 2;
            }

            return area;
        }

        /// <summary>
        /// Left-rectangle sum of the real parts on a grid read in wrapped order. It walks from the
        /// midpoint to the end, adds the interval from the last sample back to X[0], then continues
        /// from the start. Each term is a sample's value times the gap to the next sample, and
        /// imaginary parts are ignored.
        /// </summary>
        public static double CalculeNumericArea(in ComplexM[] Y, in double[] X)
        {
            double area = 0;

            for (int i = X.Length / 2; i < X.Length - 1; i++)
                area += Y[i].Real * (X[i + 1] - X[i]);

            // The width X[0] - X[^1] links the tail of the array to its head, so the walk stays
            // contiguous across the array ends.
            area += Y[Y.Length - 1].Real * (X[0] - X[X.Length - 1]);
            for (int i = 0; i < X.Length / 2 - 2; i++)
                area += Y[i].Real * (X[i + 1] - X[i]);

            return area;
        }

        /// <summary>
        /// Same wrapped walk as the overload above, with every interval width multiplied by
        /// degreeLambdaSecTheta; a factor of 2, for example, doubles the result.
        /// </summary>
        public static double CalculeNumericArea(in ComplexM[] Y, in double[] xS, double degreeLambdaSecTheta)
        {
            double area = 0;

            for (int i = xS.Length / 2; i < xS.Length - 1; i++)
                area += Y[i].Real * degreeLambdaSecTheta * (xS[i + 1] - xS[i]);

            area += Y[Y.Length - 1].Real * degreeLambdaSecTheta * (xS[0] - xS[xS.Length - 1]);
            for (int i = 0; i < xS.Length / 2 - 2; i++)
                area += Y[i].Real * degreeLambdaSecTheta * (xS[i + 1] - xS[i]);

            return area;
        }

        /// <summary>
        /// Sums only the positive region around the peak, stopping each way at the first sample
        /// that is not above zero; NaN also stops, because the test is negated. The width is the
        /// carrier's fixed step when it is not NaN, otherwise the forward gap X[i+1] - X[i] on the
        /// grid chosen by info.indexXYE.
        /// </summary>
        public static double CalculeNumericArea(CarrierExperimental carrierExp, ProfileInfo info)
        {
            double area = 0;

            if (!double.IsNaN(carrierExp.carrierCalc.Steps[info.indexXYE]))
            {
                // The left walk includes the peak sample and stops before index 0; the right walk
                // starts one past the peak, so the peak is counted once.
                for (int i = info.IndexXPeak; i > 0; i--)
                {
                    if (!(info.Y[i] > 0))
                        break;
                    area += info.Y[i] * carrierExp.carrierCalc.Steps[info.indexXYE];
                }

                for (int i = info.IndexXPeak + 1; i < info.Y.Length; i++)
                {
                    if (!(info.Y[i] > 0))
                        break;
                    area += info.Y[i] * carrierExp.carrierCalc.Steps[info.indexXYE];
                }
            }
            else
            {
                for (int i = info.IndexXPeak; i > 0; i--)
                {
                    if (!(info.Y[i] > 0))
                        break;
                    area += info.Y[i] * (carrierExp.carrierCalc.X[info.indexXYE][i + 1] -
                                         carrierExp.carrierCalc.X[info.indexXYE][i]);
                }

                // The bound stops one short of the grid end because each term reads X[i + 1].
                for (int i = info.IndexXPeak + 1; i < carrierExp.carrierCalc.X[info.indexXYE].Length - 1; i++)
                {
                    if (!(info.Y[i] > 0))
                        break;
                    area += info.Y[i] * (carrierExp.carrierCalc.X[info.indexXYE][i + 1] -
                                         carrierExp.carrierCalc.X[info.indexXYE][i]);
                }
            }

            return area;
        }

        /// <summary>
        /// Width at I0/2 of a single peak lying between the array ends. One bisection over
        /// 0..Length/2 finds the rising crossing and another over Length/2..Length-1 finds the
        /// falling one, each interpolated between its bracketing samples. It returns NaN for fewer
        /// than 3 points or an end already above half height. Example: crossings at x = 1.5 and 4.5
        /// give 3.
        /// </summary>
        public static double CalculeNumericFwhm(in double[] Y, in double[] X, double I0)
        {
            if (Y.Length < 3 || Y[0] > I0 / 2 || Y[^1] > I0 / 2)
                return double.NaN;

            int i = 0;
            int j = Y.Length / 2;
            int center = (j + i) / 2;
            do
            {
                // A sample above half height pulls the upper bound down to center, otherwise the
                // lower bound moves up; the loop ends once the bounds are at most 2 apart.
                if (Y[center] > I0 / 2)
                {
                    j = center;
                    center = (i + center) / 2;
                }
                else
                {
                    i = center;
                    center = (j + center) / 2;
                }

            } while (j - i > 2);

            // Stepping back when center sits above half height makes center and center + 1
            // straddle I0/2 for the interpolation.
            if (Y[center] > I0 / 2)
                center--;
            double xMin = NumericMethods.Interpolation(Y[center], X[center], Y[center + 1], X[center + 1], I0 / 2);

            i = Y.Length / 2;
            j = Y.Length - 1;
            center = (j + i) / 2;
            do
            {
                // On the falling edge the test is reversed, so a sample below half height pulls
                // the upper bound down.
                if (Y[center] < I0 / 2)
                {
                    j = center;
                    center = (i + center) / 2;
                }
                else
                {
                    i = center;
                    center = (j + center) / 2;
                }

            } while (j - i > 2);

            if (Y[center] < I0 / 2)
                center--;

            return NumericMethods.Interpolation(Y[center], X[center], Y[center + 1], X[center + 1], I0 / 2) - xMin;
        }

        /// <summary>
        /// Width at I0/2 of the real part of a Fourier-space profile in one of two layouts. In the
        /// wrapped layout the peak sits at index 0 and spans both ends. Otherwise the code climbs
        /// to the local maximum nearest the higher end and walks outward from it.
        /// </summary>
        public static double CalculeNumericFwhm(in ComplexM[] Y, in double[] X, double I0, bool? hasShiftFT = null)
        {
            int i = Y.Length / 2;
            int j = Y.Length - 1;
            int center = (j + i) / 2;

            double xMin = 0;
            double xMax = 0;

            // Unless the caller passes false, the data decide the layout: Y[0] and Y[^1] both
            // above half height selects the wrapped layout, and anything else selects the
            // peak-inside layout.
            if (hasShiftFT != false)
            {
                if (!hasShiftFT.HasValue && Y[0].Real > Y[1].Real && Y[0].Real > Y[^1].Real)
                    hasShiftFT = false;

                if (Y[0].Real > I0 / 2 && Y[^1].Real > I0 / 2)
                    hasShiftFT = false;
                else hasShiftFT = true;
            }

            // Wrapped layout: xMin comes from a bisection over Length/2..Length-1 and xMax from
            // one over 0..Length/2-1. Each falls back to its lower bound i when center ends on the
            // wrong side of half height, so center and center + 1 bracket the crossing.
            if (hasShiftFT == false)
            {
                do
                {
                    if (Y[center].Real > I0 / 2)
                    {
                        j = center;
                        center = (i + center) / 2;
                    }
                    else
                    {
                        i = center;
                        center = (j + center) / 2;
                    }

                } while (j - i > 2);

                if (Y[center].Real > I0 / 2)
                    center = i;
                xMin = NumericMethods.Interpolation(Y[center].Real, X[center], Y[center + 1].Real, X[center + 1],
                    I0 / 2);

                i = 0;
                j = Y.Length / 2 - 1;
                center = (j + i) / 2;
                do
                {
                    if (Y[center].Real < I0 / 2)
                    {
                        j = center;
                        center = (i + center) / 2;
                    }
                    else
                    {
                        i = center;
                        center = (j + center) / 2;
                    }

                } while (j - i > 2);

                if (Y[center].Real < I0 / 2)
                    center = i;
                xMax = NumericMethods.Interpolation(Y[center].Real, X[center], Y[center + 1].Real, X[center + 1],
                    I0 / 2);
            }
            else
            {
                // Peak-inside layout: closeTo climbs from the higher end while the neighbour
                // toward the interior is larger. Example: Y = {1, 3, 9, 4, 2} has Y[^1] = 2 > Y[0]
                // = 1, so the climb starts at index 4 and stops at index 2.
                int closeTo = 0;
                if (Y[^1].Real > Y[0].Real)
                {
                    closeTo = Y.Length - 1;

                    for (; closeTo > 0 && Y[closeTo].Real < Y[closeTo - 1].Real; closeTo--)
                    {
                        ;
                    }
                }
                else
                {
                    closeTo = 0;
                    for (; closeTo < Y.Length - 1 && Y[closeTo].Real < Y[closeTo + 1].Real; closeTo++)
                    {
                        ;
                    }
                }

                // i walks left from the peak while samples stay above half height, so i and i + 1
                // bracket the left crossing.
                i = closeTo;
                for (; i > 0 && Y[i].Real > I0 / 2; i--)
                {
                }

                if (Y[i].Real > I0 / 2)
                    i--;

                xMin = NumericMethods.Interpolation(Y[i].Real, X[i], Y[i + 1].Real, X[i + 1], I0 / 2);

                j = closeTo;

                // j walks right the same way and is the first sample at or below half height, so
                // the bracket is j - 1 and j.
                for (; j < Y.Length - 1 && Y[j].Real > I0 / 2; j++)
                {
                }

                if (Y[j].Real > I0 / 2)
                    j--;
                xMax = NumericMethods.Interpolation(Y[j].Real, X[j], Y[j - 1].Real, X[j - 1], I0 / 2);
            }

            return xMax - xMin;
        }

        /// <summary>
        /// Same bisection as the plain-array overload, but over IndexXMin..IndexXPeak and
        /// IndexXPeak..IndexXMax. Positions come from carrierExp.carrierCalc.X[info.indexXYE] and
        /// the height from info.I0. The stored bounds, written by the Transpose methods here,
        /// decide where the crossings are sought.
        /// </summary>
        public static double CalculeNumericFwhm(in ProfileInfo info, CarrierExperimental carrierExp)
        {
            int i = info.IndexXMin;

            int j = info.IndexXPeak;
            int center = (j + i) / 2;
            do
            {
                if (info.Y[center] > info.I0 / 2)
                {
                    j = center;
                    center = (i + center) / 2;
                }
                else
                {
                    i = center;
                    center = (j + center) / 2;
                }

            } while (j - i > 2);

            // Falling back to the lower bound i keeps the crossing between center and center + 1.
            if (info.Y[center] > info.I0 / 2)
                center = i;
            double xMin = NumericMethods.Interpolation(
                info.Y[center], carrierExp.carrierCalc.X[info.indexXYE][center],
                info.Y[center + 1], carrierExp.carrierCalc.X[info.indexXYE][center + 1], info.I0 / 2);

            i = info.IndexXPeak;
            j = info.IndexXMax;
            center = (j + i) / 2;
            do
            {
                if (info.Y[center] < info.I0 / 2)
                {
                    j = center;
                    center = (i + j) / 2;
                }
                else
                {
                    i = center;
                    center = (j + i) / 2;
                }

            } while (j - i > 2);

            if (info.Y[center] < info.I0 / 2)
                center = i;

            return NumericMethods.Interpolation(
                       info.Y[center], carrierExp.carrierCalc.X[info.indexXYE][center],
                       info.Y[center + 1], carrierExp.carrierCalc.X[info.indexXYE][center + 1], info.I0 / 2) -
                   xMin;
        }

        // Relative pruning of transposed Fourier-space profile values:
        // values below cutOffFraction * peak are treated as negligible.
        public static double PeakRelativeCutOff(double cutOffFraction, double peakValue)
        {
            double cutOff = cutOffFraction * peakValue;
            // A non-finite or non-positive product gives 0, so callers, which stop at values at or
            // below the cutoff, then stop only at zero or negative values. Example: fraction 0.001
            // with peak 2000 gives 2, and a NaN peak gives 0.
            if (!double.IsFinite(cutOff) || cutOff <= 0)
                return 0;

            return cutOff;
        }

        /// <summary>
        /// Adds a Fourier-space profile onto real-space Y. For each x[k], the degree offset from
        /// xPeak is scaled by tRad into xS units, and YFT's real part is interpolated there and
        /// multiplied by multInt. The += lets several profiles accumulate in the same Y. The walk
        /// goes left from IndexXPeak - 1 and right from IndexXPeak, and the xS positions reached
        /// are stored in IndexXMin and IndexXMax.
        /// </summary>
        public static void TransposeFT2X(in double[] Y, in double[] x, in double[] xS, in ProfileInfo info, double multInt,
            double cutOffFraction, CarrierExperimental carrierExp, IPools pools)
        {
            // ====== Peak setup & early exits ======
            double xPeak = info.xPeak;
            double xMaxLimit = carrierExp.dProfileXMax;
            int xLen = x.Length;
            ComplexM[] yFt = info.YFT;
            int yFtLen = yFt.Length;

            // A peak outside the grid returns before Y or the stored indices change.
            if (xPeak < x[0] || xPeak > x[x.Length - 1])
                return;

            // The cutoff is taken relative to yFt[0], which is read as the peak height of the
            // transform.
            double fCutOff = PeakRelativeCutOff(cutOffFraction, yFt[0].Real * multInt);
            // tRad is cos(xPeak/2) times π / (180 times the wavelength), i.e. the ConvertDeltaX2XS
            // scale times cos θ. Example: xPeak = 60° and wavelength 1.5 give 0.866 · 3.1416 / 270
            // ≈ 0.0101, so a 1° offset maps to dx ≈ 0.0101.
            double tRad = System.Math.Cos(MathMethods.Radians(xPeak / 2)) * System.Math.PI /
                          (180.0 * carrierExp.carrierRad[info.IndexLambda].Radiation[0]);
            // The left search starts at the last xS index. Because mid is passed by reference,
            // each step resumes where the previous one stopped instead of rescanning.
            int mid = info.YFT.Length - 1;

            // ====== Left branch (descending k) ======
            {
                int k = info.IndexXPeak - 1;
                for (; k >= 0; k--)
                {
                    double dx = tRad * (x[k] - xPeak);
                    GetIndexXRef(in dx, in xS, ref mid, true);
                    double t;
                    // An interior index interpolates between mid and mid + 1, the last index pairs
                    // with index 0 across the wrap, and an index past the end is shifted back by
                    // yFtLen - 1.
                    if (mid < yFtLen - 1)
                        t = NumericMethods.Interpolation(xS[mid], yFt[mid].Real, xS[mid + 1], yFt[mid + 1].Real,
                            dx) * multInt;
                    else if (mid == yFtLen - 1)
                        t = NumericMethods.Interpolation(xS[mid], yFt[mid].Real, xS[0], yFt[0].Real, dx) * multInt;
                    else
                        t = NumericMethods.Interpolation(xS[mid - (yFtLen - 1)], info.YFT[mid - (yFtLen - 1)].Real,
                            xS[mid + 1 - (yFtLen - 1)], info.YFT[mid + 1 - (yFtLen - 1)].Real, dx) * multInt;

                    // The break comes before the add, so the first point that is out of range or
                    // at the cutoff is not written.
                    if (System.Math.Abs(x[k] - xPeak) > xMaxLimit || t <= fCutOff)
                        break;

                    Y[k] += t;
                }

                info.IndexXMin = mid - 1;
            }

            // ====== Right branch (ascending k) ======
            {
                // The right search has its own index, starting at xS index 0.
                int mid2 = 0;
                for (int k = info.IndexXPeak; k < xLen; k++)
                {
                    double dx = tRad * (x[k] - xPeak);
                    GetIndexXRef(in dx, in xS, ref mid2, false);
                    double t;
                    if (mid2 < yFtLen - 1)
                        t = NumericMethods.Interpolation(xS[mid2], yFt[mid2].Real, xS[mid2 + 1], yFt[mid2 + 1].Real,
                            dx) * multInt;
                    else if (mid2 == yFtLen - 1)
                        t = NumericMethods.Interpolation(xS[mid2], yFt[mid2].Real, xS[0], yFt[0].Real, dx) * multInt;
                    else
                        t = NumericMethods.Interpolation(xS[mid2 - (yFtLen - 1)], yFt[mid2 - (yFtLen - 1)].Real,
                            xS[mid2 + 1 - (yFtLen - 1)], yFt[mid2 + 1 - (yFtLen - 1)].Real, dx) * multInt;

                    if (System.Math.Abs(x[k] - xPeak) > xMaxLimit || t <= fCutOff)
                        break;

                    Y[k] += t;
                }

                info.IndexXMax = mid2 + 1;
            }
        }

        /// <summary>
        /// Same transfer as TransposeFT2X, but XNC already holds offsets from the peak, so dx is
        /// tRad · XNC[k]. The walks start from the middle index, and the cutoff fraction comes from
        /// carrierExp.dCutOff.
        /// </summary>
        public static void TransposeFT2XCN(in double[] Y, in double[] XNC, in double[] xS, in ProfileInfo info,
            in double multInt, CarrierExperimental carrierExp, IPools pools)
        {
            ComplexM[] yFt = info.YFT;
            double xMaxLimit = carrierExp.dProfileXMax;

            double fCutOff = PeakRelativeCutOff(carrierExp.dCutOff, yFt[0].Real * multInt);

            int xLen = XNC.Length;
            int yFtLen = yFt.Length;

            double tRad = System.Math.Cos(MathMethods.Radians(info.xPeak / 2)) * System.Math.PI /
                          (180.0 * carrierExp.carrierRad[info.IndexLambda].Radiation[0]);
            int mid = yFtLen - 1;

            // ====== Left branch (descending k) ======
            {
                // Example: xLen = 101 starts the left walk at index 50 and the right walk at 51,
                // so each point is visited once.
                int k = (xLen - 1) / 2;
                for (; k >= 0; k--)
                {
                    double dx = tRad * XNC[k];
                    GetIndexXRef(in dx, in xS, ref mid, true);
                    double t;
                    if (mid < yFtLen - 1)
                        t = NumericMethods.Interpolation(xS[mid], yFt[mid].Real, xS[mid + 1], yFt[mid + 1].Real,
                            dx) * multInt;
                    else if (mid == yFtLen - 1)
                        t = NumericMethods.Interpolation(xS[mid], yFt[mid].Real, xS[0], yFt[0].Real, dx) * multInt;
                    else
                        t = NumericMethods.Interpolation(xS[mid - (yFtLen - 1)], yFt[mid - (yFtLen - 1)].Real,
                            xS[mid + 1 - (yFtLen - 1)], yFt[mid + 1 - (yFtLen - 1)].Real, dx) * multInt;

                    if (System.Math.Abs(XNC[k]) > xMaxLimit || t <= fCutOff)
                        break;

                    Y[k] += t;
                }

                // The clamp is needed because mid - 1 is -1 when the search ended at index 0.
                info.IndexXMin = mid - 1;
                if (info.IndexXMin < 0)
                    info.IndexXMin = 0;
            }

            // ====== Right branch (ascending k) ======
            {
                int mid2 = 0;
                for (int k = (xLen - 1) / 2 + 1; k < xLen; k++)
                {
                    double dx = tRad * XNC[k];
                    GetIndexXRef(in dx, in xS, ref mid2, false);
                    double t;
                    if (mid2 < yFtLen - 1)
                        t = NumericMethods.Interpolation(xS[mid2], yFt[mid2].Real, xS[mid2 + 1], yFt[mid2 + 1].Real,
                            dx) * multInt;
                    else if (mid2 == yFtLen - 1)
                        t = NumericMethods.Interpolation(xS[mid2], yFt[mid2].Real, xS[0], yFt[0].Real, dx) * multInt;
                    else
                        t = NumericMethods.Interpolation(xS[mid2 - (yFtLen - 1)], yFt[mid2 - (yFtLen - 1)].Real,
                            xS[mid2 + 1 - (yFtLen - 1)], yFt[mid2 + 1 - (yFtLen - 1)].Real, dx) * multInt;

                    // Unlike the left branch, the right walk also stops when the search reaches
                    // either end of xS.
                    if (mid2 >= yFtLen - 1 || mid2 <= 0 || System.Math.Abs(XNC[k]) > xMaxLimit || t <= fCutOff)
                        break;

                    Y[k] += t;
                }

                info.IndexXMax = mid2 + 1;
                // IndexXMax is kept at or below the last valid YFT index.
                if (info.IndexXMax >= yFtLen)
                    info.IndexXMax = yFtLen - 1;
            }
        }

        // Transpose Numeric Convolution profile to real-space grid.
        public static void TransposeXNC2X(in double[] Y1, in double[] x1, double[] xNC, in ProfileInfo info,
            in double multInt, double cutOffFraction, CarrierExperimental carrierExp)
        {
            // Returns without touching Y1 when info, xNC or info.Y is null, and again below when
            // the peak lies outside x1. info.Y is read as the profile sampled on xNC, centred on
            // its middle index.
            if (info == null || xNC == null || info.Y == null)
                return;
            // ====== Peak and x-range validation ======
            double xPeak = info.xPeak;
            double[] yInt = info.Y;
            double xMaxLimit = carrierExp.dProfileXMax;

            if (xPeak < x1[0] || xPeak > x1[^1])
                return;

            // The cutoff is relative to the middle sample of info.Y, at index (xNC.Length - 1) /
            // 2, taken as the peak height.
            double fCutOff = PeakRelativeCutOff(cutOffFraction, yInt[(xNC.Length - 1) / 2] * multInt);
            int xLen = x1.Length;
            int yLen = yInt.Length;
            // ====== Left branch (descending k) ======
            {
                // Each branch restarts at the middle of xNC and passes mid by reference to
                // NumericMethods.GetIndexX, so the search resumes from the previous match as k
                // moves away from the peak.
                int mid = (xNC.Length - 1) / 2;
                for (int k = info.IndexXPeak - 1; k >= 0; k--)
                {
                    double dx = x1[k] - xPeak;
                    NumericMethods.GetIndexX(ref xNC, ref dx, ref mid);
                    double t = 0;
                    if (mid < yLen - 1)
                        t = NumericMethods.Interpolation(xNC[mid], yInt[mid], xNC[mid + 1], yInt[mid + 1], dx) *
                            multInt;

                    // The walk stops at either end of xNC, beyond dProfileXMax, or at the cutoff;
                    // t stays 0 when mid has no right neighbour.
                    if (mid >= yLen - 1 || mid <= 0 || System.Math.Abs(dx) > xMaxLimit || t <= fCutOff)
                        break;

                    Y1[k] += t;
                }

                info.IndexXMin = mid - 1;
                if (info.IndexXMin < 0)
                    info.IndexXMin = 0;
            }

            // ====== Right branch (ascending k) ======
            {
                int mid = (xNC.Length - 1) / 2;
                for (int k = info.IndexXPeak; k < xLen; k++)
                {
                    double dx = x1[k] - xPeak;
                    NumericMethods.GetIndexX(ref xNC, ref dx, ref mid);
                    double t = 0;
                    if (mid < yLen - 1)
                    {
                        t = NumericMethods.Interpolation(xNC[mid], yInt[mid], xNC[mid + 1], yInt[mid + 1], dx) *
                            multInt;
                    }
                    else if (mid == info.Y.Length - 1)
                    {
                        t = NumericMethods.Interpolation(xNC[mid], yInt[mid], xNC[0], yInt[0], dx) * multInt;
                    }
                    else
                    {
                        t = NumericMethods.Interpolation(xNC[mid - (yLen - 1)], yInt[mid - (yLen - 1)],
                            xNC[mid + 1 - (yLen - 1)], yInt[mid + 1 - (yLen - 1)], dx) * multInt;
                    }

                    if (mid >= yLen - 1 || mid <= 0 || System.Math.Abs(dx) > xMaxLimit || t <= fCutOff)
                        break;

                    Y1[k] += t;
                }

                // Both stored indices are clamped to the index range of info.Y.
                info.IndexXMax = mid + 1;
                if (info.IndexXMax >= yLen)
                    info.IndexXMax = yLen - 1;
            }
        }

        /// <summary>
        /// Fills the Fourier-grid array Y by sampling info.Y, given on XNC, at each XCFT coordinate
        /// and scaling by multInt; the real value becomes a complex entry with zero imaginary part.
        /// The upper half of XCFT is walked downward from the end and the lower half upward from 0.
        /// Each walk stops once the coordinate leaves XNC's range, and entries not reached keep
        /// their previous values.
        /// </summary>
        public static void TransposeXX(in ComplexM[] Y, in double[] XCFT, in double[] XNC, in ProfileInfo info,
            in double multInt,
            in double cutOff)
        {
            // Both walks start their search from the middle of info.Y and carry closeTo from step
            // to step.
            int closeTo = (info.Y.Length - 1) / 2;
            double x;
            // ====== Right branch (descending k) ======
            for (int k = XCFT.Length - 1; k > XCFT.Length / 2; k--)
            {
                x = XCFT[k];
                if (x < XNC[0])
                    break;
                GetIndexXRefGeneral(in x, in XNC, ref closeTo, true);
                // An overrun at the top sets closeTo to XNC.Length, which fails this test, so
                // nothing is written.
                if (closeTo < info.Y.Length - 1)
                {
                    double tmpValue = NumericMethods.Interpolation(XNC[closeTo], info.Y[closeTo], XNC[closeTo + 1],
                        info.Y[closeTo + 1], x) * multInt;
                    Y[k] = tmpValue;
                }
            }

            // ====== Left branch (ascending k) ======
            closeTo = (info.Y.Length - 1) / 2;
            for (int k = 0; k < XCFT.Length / 2 - 1; k++)
            {
                x = XCFT[k];
                if (x > XNC[^1])
                    break;
                GetIndexXRefGeneral(in x, in XNC, ref closeTo, false);
                // At the top end the left-side search returns Length - 2; with info.Y and XNC of
                // equal length, this test leaves that point unwritten.
                if (closeTo < info.Y.Length - 2)
                {
                    double tmpValue = NumericMethods.Interpolation(XNC[closeTo], info.Y[closeTo], XNC[closeTo + 1],
                        info.Y[closeTo + 1], x) * multInt;
                    Y[k] = tmpValue;
                }
            }
        }

        // Quickly finds the index where the stopping point is closest to the target x value.
        private static void GetIndexXRef(in double x, in double[] xs, ref int closeTo, bool isLeftSide)
        {
            // Moves closeTo through a circular xs toward x: an index past the end is wrapped by
            // subtracting the length, and stepping below 0 wraps to the last index. The right-side
            // search stops at index Length/2 and the left-side search at Length/2 - 1, so for
            // Length = 8 the stops are 4 and 3. Going up, the right side ends at the first index
            // with xs ≥ x, and the left side ends where the next value is ≥ x.
            if (closeTo > xs.Length - 1)
                closeTo -= xs.Length;

            if (!isLeftSide)
            {
                if (xs[closeTo] > x)
                {
                    // A downward search that starts at index 0 returns at once, as does an upward
                    // search that starts at the last index.
                    if (closeTo == 0)
                        return;
                    do
                    {
                        closeTo--;
                        if (closeTo == -1) closeTo = xs.Length + closeTo;
                        if (closeTo == xs.Length / 2)
                            break;
                    } while (xs[closeTo] > x);
                }
                else
                {
                    if (closeTo == xs.Length - 1)
                        return;
                    while (xs[closeTo] < x)
                    {
                        closeTo++;
                        if (closeTo > xs.Length - 1) closeTo -= xs.Length;
                        if (closeTo == xs.Length / 2)
                            break;
                    }
                }
            }
            else
            {
                if (xs[closeTo] > x)
                {
                    if (closeTo == 0)
                        return;
                    do
                    {
                        closeTo--;
                        if (closeTo == -1) closeTo = xs.Length + closeTo;
                        if (closeTo == xs.Length / 2 - 1)
                            break;
                    } while (xs[closeTo] > x);
                }
                else
                {
                    if (closeTo == xs.Length - 1)
                        return;
                    while (xs[closeTo + 1] < x)
                    {
                        closeTo++;
                        if (closeTo > xs.Length - 1) closeTo -= xs.Length;
                        if (closeTo == xs.Length / 2 - 1)
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Non-circular variant for an ascending grid. The start is clamped to the last index,
        /// downward moves stop at 0, and upward moves end with xnc[closeTo + 1] ≥ x. Running off
        /// the top yields xnc.Length on the right side, a past-the-end marker, and xnc.Length - 2
        /// on the left side.
        /// </summary>
        private static void GetIndexXRefGeneral(in double x, in double[] xnc, ref int closeTo, bool isLeftSide)
        {
            if (closeTo > xnc.Length - 1)
                closeTo = xnc.Length - 1;

            if (!isLeftSide)
            {
                if (xnc[closeTo] > x)
                {
                    if (closeTo == 0)
                        return;

                    do
                    {
                        closeTo--;
                        if (closeTo == -1)
                        {
                            closeTo = 0;
                            return;
                        }
                    } while (xnc[closeTo] > x);
                }
                else
                {
                    if (closeTo == xnc.Length - 1)
                        return;

                    while (xnc[closeTo + 1] < x)
                    {
                        closeTo++;
                        if (closeTo > xnc.Length - 2)
                        {
                            closeTo = xnc.Length;
                            return;
                        }
                    }
                }
            }
            else
            {
                if (xnc[closeTo] > x)
                {
                    if (closeTo == 0)
                        return;

                    do
                    {
                        closeTo--;
                        if (closeTo == -1)
                        {
                            closeTo = 0;
                            return;
                        }
                    } while (xnc[closeTo] > x);
                }
                else
                {
                    if (closeTo == xnc.Length - 1)
                        return;

                    while (xnc[closeTo + 1] < x)
                    {
                        closeTo++;
                        if (closeTo > xnc.Length - 2)
                        {
                            closeTo = xnc.Length - 2;
                            return;
                        }
                    }
                }
            }
        }

        // Convert delta2Theta (degrees) -> xS (radians / Lambda).
        public static double ConvertDeltaX2XS(double x, in double Lambda)
        {
            // Example: x = 1° with Lambda = 1.5 gives 0.0174533 / 1.5 ≈ 0.011636.
            return MathMethods.Radians(x) / Lambda;
        }

        // Convert normalised xS -> delta2Theta (degrees). Inverse of ConvertDeltaX2XS.
        public static double ConvertDeltaXS2X(double xS, in double Lambda)
        {
            // Example: xS = 0.011636 with Lambda = 1.5 gives 0.017454 rad, about 1°.
            return MathMethods.Degrees(Lambda * xS);
        }

        /// <summary>
        /// Multiplies the transforms of all profiles element by element into YcI; by the
        /// convolution theorem the product is the transform of their convolution. The length comes
        /// from the first profile's YFT, so every other YFT and YcI must be at least that long. A
        /// single profile is copied unchanged, and an empty list fails at profileInfos[0].
        /// </summary>
        public static void ConvolutionFFT(in System.Collections.Generic.List<ProfileInfo> profileInfos, in ComplexM[] YcI)
        {
            for (int i = 0; i < profileInfos[0].YFT.Length; i++)
            {
                YcI[i] = profileInfos[0].YFT[i];
                for (int j = 1; j < profileInfos.Count; j++)
                    YcI[i] *= profileInfos[j].YFT[i];
            }
        }
    }
}
