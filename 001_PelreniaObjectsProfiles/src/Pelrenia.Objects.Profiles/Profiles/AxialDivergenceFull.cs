/*
 * Builds an axial-divergence peak shape numerically and samples it at profile positions. CalculeH
 * gathers the five parameters, either precomputed or evaluated as nodes, and passes them to
 * CalculeAxShape. That method skips the work while its memoised inputs and the peak position are
 * unchanged. Otherwise it derives peak constants, bounds the shape from boundaries at three β
 * values, lays a 2049-point radian grid and fills it through BuildAxialShape. That integration
 * calls BuildI2 for each β; BuildI2 picks a zone in ComputeBoundary and deposits closed-form
 * integrals through AxialHelper. CalculeProfileNC then reads the stored shape by linear
 * interpolation.
 */
using System;
using System.Buffers;
using System.Linq;
using BaseLibrary;
using Pelrenia;
using Pelrenia.Enumerators;
using Pelrenia.Objects;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.ObjectsBase;
using BaseLibrary.Math;
using Pelrenia.Objects.FPACarriers;

#pragma warning disable CS0660 // O tipo define o operador == ou o operador !=, mas não substitui Object.Equals(object o)

namespace Pelrenia.Objects.Profiles
{
    using Math = System.Math;

    #region Profiles
    /// <summary>
    /// Axial-divergence profile whose shape is built on its own fine grid from the
    /// parameters dAxX0, wS, wR, einner and eouter, and kept in the profile info until
    /// one of its inputs changes.
    /// </summary>
    public class AxialDivergenceFull : AxShapeFPABase
    {
        /// <summary>
        /// The three parameter tables are indexed alike: entry k of each describes parameter k,
        /// which CalculeH reads as dParameters[k] or Parameters[k].
        /// </summary>
        private static PropertyType[][] _parametersType = {
            new PropertyType[]
            {
                PropertyType.realPositive,
                PropertyType.realPositive,
                PropertyType.realRCS,
                PropertyType.angle,
                PropertyType.angle
            }
        };
        private static string[][] _parameterIdentifier = {
            new string[] { "dAxX0", "wS", "wR", "einner", "eouter" }
        };
        private static (int iMin, object oMin, bool include)[][] _parameterMin = {
            new (int, object, bool)[]
            {
                (0, 0d, false),
                (0, 0d, false),
                (0, 0d, false),
                (0, 0d, false),
                (0, 0d, false)
            }
        };
        private static PropertyType[] _propertyTypes = new PropertyType[]
        {
            PropertyType.realPositive
        };
        private static string[] _propertyNames = { "cutoffAxALG" };
        private static (int iDefault, object oDefault)[] _propertyDefault = new (int, object)[]
        {
            (0, 0.0001)
        };
        protected override PropertyType[][] ParametersType => _parametersType;
        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;
        protected override PropertyType[] PropertiesType => _propertyTypes;
        protected override string[] PropertyNames => _propertyNames;
        protected override (int, object)[] PropertyDefault => _propertyDefault;

        /// <summary>
        /// The profile reports no FFT-space form, only a real-space one.
        /// </summary>
        public override bool CanFFTSpace => false;

        public override bool CanRealSpace => true;

        protected override bool? SpaceDefault => true;

        /// <summary>
        /// Number of β steps of the shape integration.
        /// </summary>
        private const int IntegrationSteps = 15;

        /// <summary>
        /// Number of points of the fine grid the shape is built on.
        /// </summary>
        private const int FineGridPoints = 2049;

        public AxialDivergenceFull(ObjectFields fields, ProfileLevel level) : base(fields, level)
        {
        }

        protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            // H is set to NaN on every call, and the check only avoids a redundant write. This
            // profile's result is carried by AxShape, AxGrid0 and AxStep instead.
            if (!double.IsNaN(info.H))
                info.H = double.NaN;

            double dAxX0, wS, wR, eInner, eOuter;
            // With CanCalculateBefore the values come precomputed from dParameters; otherwise each
            // parameter node is evaluated against the calculation carrier and the reflection.
            if (CanCalculateBefore)
            {
                dAxX0 = dParameters[0];
                wS = dParameters[1];
                wR = dParameters[2];
                eInner = dParameters[3];
                eOuter = dParameters[4];
            }
            else
            {
                dAxX0 = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
                wS = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
                wR = pools.EvaluateNode(Parameters[2].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
                eInner = pools.EvaluateNode(Parameters[3].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
                eOuter = pools.EvaluateNode(Parameters[4].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
            }

            CalculeAxShape(info, dAxX0, wS, wR, eInner, eOuter);
        }

        /// <summary>
        /// Builds the shape of the lengths dAxX0, wS, wR and the Soller angles einner, eouter
        /// (0: no Soller slit) into the profile info, unless its inputs are unchanged.
        /// </summary>
        protected void CalculeAxShape(ProfileInfo info, double dAxX0, double wS, double wR, double eInner, double eOuter)
        {
            // The grid is built in radians, matching CalculeProfileNC, which converts x to radians
            // before indexing.
            double thetaRad = MathMethods.Radians(info.xPeak);
            double eInnerRad = MathMethods.Radians(eInner), eOuterRad = MathMethods.Radians(eOuter);
            // The radius argument is 1.0, so the lengths enter the constants directly. For
            // example, with dAxX0 = 10 and wS = 20, Beta1 = (20 − 10)/2 = 5 and Beta2 = (20 +
            // 10)/2 = 15.
            var pc = AxialDivergenceFullMath.AxialPeakConstants.Create(thetaRad, 1.0,
                dAxX0, wS, wR);

            // The memoised shape is reused while its inputs are unchanged.
            ReadOnlySpan<double> cacheParams = stackalloc double[] { dAxX0, wS, wR,
                eInner, eOuter, info.xPeak };
            // A rebuild is needed when any of the six cached inputs differs, the peak position
            // included. It is also needed when the info holds no 2049-point shape, or when the
            // pools disable shape reuse.
            bool changed = info.ShapeInputsChanged(cacheParams)
                || !info.HasAxShape(FineGridPoints)
                || pools.DisableShapeReuse;
            // The flag is OR-ed so that an unchanged call never clears a change that
            // NeedRecomputeShape has not yet seen.
            info.AxShapeChanged |= changed;
            if (!changed)
                return;

            double xa = eInnerRad;
            // A positive einner caps β at half its angle, while 0 leaves Beta2 uncapped.
            // BuildAxialShape applies the same cap, so the range found here covers every β it
            // integrates.
            double beta2 = xa > 0 ? Math.Min(pc.Beta2, xa / 2) : pc.Beta2;

            double zMin = 0, zMax = 0;
            bool first = true;

            // The boundaries at β = 0, beta2/2 and beta2 set the extent of the grid; NaN
            // boundaries are skipped.
            Span<double> betas = stackalloc double[] { 0, beta2 / 2, beta2 };
            foreach (double beta in betas)
            {
                var bd = AxialDivergenceFullMath.ComputeBoundary(pc, beta);
                Span<double> boundaries = stackalloc double[] { bd.A, bd.B, bd.C, bd.D, bd.Eps0 };
                foreach (double z in boundaries)
                {
                    if (double.IsNaN(z)) continue;
                    if (first) { zMin = zMax = z; first = false; }
                    else
                    {
                        if (z < zMin) zMin = z;
                        if (z > zMax) zMax = z;
                    }
                }
            }

            // With no usable boundary or an empty range, the shape is set to null and
            // CalculeProfileNC then returns 0 everywhere.
            if (first || zMax <= zMin) { info.AxShape = null; return; }

            double span = zMax - zMin;
            // The range is padded by 8% of its width at each end: for example, [−0.001, 0.001] has
            // span 0.002 and becomes [−0.00116, 0.00116].
            zMin = zMin - span * 0.08;
            zMax = zMax + span * 0.08;

            int nPoints = FineGridPoints;
            // 2049 points give 2048 intervals, so xg[0] is zMin and xg[2048] is zMax.
            double step = (zMax - zMin) / (nPoints - 1);
            var xg = new double[nPoints];
            for (int i = 0; i < nPoints; i++)
                xg[i] = zMin + i * step;

            // i3 comes from the info and becomes the stored shape; i2p and i2m are scratch arrays
            // that are refilled for each β.
            double[] i3 = info.AxShapeBuffer(nPoints);
            var i2p = new double[nPoints];
            var i2m = new double[nPoints];
            AxialDivergenceFullMath.BuildAxialShape(pc, thetaRad, xg, xa, eOuterRad,
                IntegrationSteps, i3, i2p, i2m);

            // Shape, origin and step are stored together, because CalculeProfileNC needs all three
            // to map x to an index.
            info.AxShape = i3;
            info.AxGrid0 = zMin;
            info.AxStep = step;
        }

        protected override double CalculeProfileNC(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double x)
        {
            if (info.AxShape is not { } shape)
                return 0;

            // x is converted to radians and mapped to a fractional index on the shape grid;
            // positions outside the grid give 0.
            double dblIndex = (MathMethods.Radians(x) - info.AxGrid0) / info.AxStep;
            if (dblIndex < 0 || dblIndex > shape.Length - 1)
                return 0;

            int i = (int)dblIndex;
            // An index exactly at the last point returns that sample, since shape[i + 1] would be
            // out of range.
            if (i >= shape.Length - 1)
                return shape[shape.Length - 1];

            // Linear interpolation: for index 10.25 the result is 0.75·shape[10] + 0.25·shape[11].
            double frac = dblIndex - i;
            return shape[i] * (1 - frac) + shape[i + 1] * frac;
        }
    }

    /// <summary>
    /// Numerical building blocks of the axial-divergence shape.
    /// </summary>
    public static class AxialDivergenceFullMath
    {
        /// <summary>
        /// Adds the area of one zone, restricted to [einner, eouter], into the grid cells
        /// it covers and returns the range of touched indices, or (-1, -1) if none.
        /// </summary>
        public static (int iMin, int iMax) AxialHelper(ReadOnlySpan<double> grid,
            double[] accum, double eps0, double einner, double eouter,
            double k, double y0)
        {
            // The grid is taken as uniform, with its step derived only from the end points. Fewer
            // than two points, or a non-positive or NaN step, deposit nothing.
            int pointsI = grid.Length;
            if (pointsI < 2)
                return (-1, -1);

            double step = (grid[^1] - grid[0]) / (pointsI - 1);
            if (step <= 0 || double.IsNaN(step))
                return (-1, -1);

            // The bounds may come in either order and are clipped to the grid; nothing is
            // deposited when no overlap remains.
            double lo0 = Math.Min(einner, eouter), hi0 = Math.Max(einner, eouter);
            lo0 = Math.Max(lo0, grid[0]);
            hi0 = Math.Min(hi0, grid[^1]);
            if (hi0 <= lo0)
                return (-1, -1);

            // The first cell is the one holding the lower bound, clamped so that cell i + 1 always
            // exists.
            int i = (int)Math.Floor((lo0 - grid[0]) / step);
            if (i < 0) i = 0;
            if (i > pointsI - 2) i = pointsI - 2;
            int minIdx = int.MaxValue, maxIdx = int.MinValue;

            for (; i <= pointsI - 2; i++)
            {
                double x0 = grid[0] + i * step;
                double x1 = x0 + step;
                if (x0 >= hi0) break;
                double lo = Math.Max(x0, lo0);
                double hi = Math.Min(x1, hi0);
                if (hi <= lo) continue;

                // The part of the cell inside the bounds is integrated exactly with the
                // closed-form primitives of y0 + k/√|ε − eps0|; a zero area is skipped.
                double area = PrimitiveArea(hi, eps0, k, y0) - PrimitiveArea(lo, eps0, k, y0);
                if (area == 0)
                    continue;

                double moment = PrimitiveMoment(hi, eps0, k, y0) - PrimitiveMoment(lo, eps0, k, y0);
                // The centroid comes from the first moment about eps0 and is clamped into the
                // cell, so the split fractions stay between 0 and 1.
                double cen = eps0 + moment / area;
                if (double.IsNaN(cen))
                    continue;
                if (cen < x0) cen = x0;
                else if (cen > x1) cen = x1;

                // The area is split between the two cell ends in proportion to the centroid
                // position, which keeps both the area and its centre. For example, with step 1,
                // cell start 0, centroid 0.25 and area 2, accum[i] gains 1.5 and accum[i + 1]
                // gains 0.5.
                double frac = (cen - x0) / step;
                double density = area / step;
                accum[i] += density * (1 - frac);
                accum[i + 1] += density * frac;

                if (i < minIdx) minIdx = i;
                if (i + 1 > maxIdx) maxIdx = i + 1;
            }

            if (minIdx == int.MaxValue)
                return (-1, -1);

            // The upper end is exclusive, one past the last touched index, matching the filled <
            // hi loop in BuildAxialShape.
            return (minIdx, maxIdx + 1);
        }

        /// <summary>
        /// Holds the constants of one peak position: the lengths, the β limits Beta1 and Beta2, the
        /// tangent and secant of the angle, EpsA, and High for angles above π/2.
        /// </summary>
        public readonly struct AxialPeakConstants
        {
            public readonly double R, Lx, Ls, Lr, Beta1, Beta2, Tan2T, Sec2T, EpsA;
            public readonly bool High;

            private AxialPeakConstants(double r, double lx, double ls, double lr,
                double beta1, double beta2, double tan2T, double sec2T, double epsA,
                bool high)
            {
                R = r;
                Lx = lx;
                Ls = ls;
                Lr = lr;
                Beta1 = beta1;
                Beta2 = beta2;
                Tan2T = tan2T;
                Sec2T = sec2T;
                EpsA = epsA;
                High = high;
            }

            public static AxialPeakConstants Create(double twoThetaRad, double r,
                double lx, double ls, double lr)
            {
                double cosT = Math.Cos(twoThetaRad);
                double sinT = Math.Sin(twoThetaRad);

                double beta1 = (ls - lx) / (2 * r);
                double beta2 = (ls + lx) / (2 * r);
                double tan2T = sinT / cosT;
                // EpsA is cot/(2r²); like Tan2T, it turns negative above π/2.
                double epsA = cosT / sinT / (2 * r * r);

                return new AxialPeakConstants(r, lx, ls, lr, beta1, beta2, tan2T, 1 / cosT,
                    epsA, twoThetaRad > Math.PI / 2);
            }

            public double BetaMax => Beta2;
        }

        /// <summary>
        /// Holds the result of ComputeBoundary. R is the zone (1, 2 or 3), and A to D are four ε
        /// bounds in the order BuildI2 consumes them. Z0Plus and Z0Minus keep the extents A and B
        /// computed there, and Eps0 is β²·tan/2.
        /// </summary>
        public readonly struct AxialBoundary
        {
            public readonly int R;
            public readonly double A, B, C, D, Z0Plus, Z0Minus, Eps0;

            public AxialBoundary(int r, double a, double b, double c, double d,
                double z0p, double z0m, double eps0)
            {
                R = r;
                A = a;
                B = b;
                C = c;
                D = d;
                Z0Plus = z0p;
                Z0Minus = z0m;
                Eps0 = eps0;
            }
        }

        public static AxialBoundary ComputeBoundary(in AxialPeakConstants c, double beta)
        {
            double sec = c.Sec2T;
            double r = c.R;

            // A and B are the upper and lower extents for this β, and each switches formula once β
            // passes Beta1 or −Beta1.
            double A = beta < c.Beta1 ? c.Lx / 2 + beta * r * (1 + sec) : c.Ls / 2 + beta * r * sec;
            double B = beta < -c.Beta1 ? -c.Ls / 2 + beta * r * sec : -c.Lx / 2 + beta * r * (1 + sec);
            // EPS0 = β²·tan/2, which is zero at β = 0. Each e is EPS0 lowered by EpsA times the
            // squared gap between ±Lr/2 and A or B.
            double EPS0 = 0.5 * beta * beta * c.Tan2T;
            double halfLr = c.Lr / 2;

            double e1 = EPS0 - c.EpsA * Sqr(halfLr - A);
            double e2 = EPS0 - c.EpsA * Sqr(halfLr + B);
            double e3 = EPS0 - c.EpsA * Sqr(halfLr - B);
            double e4 = EPS0 - c.EpsA * Sqr(halfLr + A);
            if (c.High)
            {
                (e1, e2) = (e2, e1);
                (e3, e4) = (e4, e3);
            }

            int zone;
            double b1, b2, b3, b4;
            // The zone depends on whether Lr exceeds the width A − B and on where A and B fall
            // relative to ±Lr/2. Each branch orders the e values into the four bounds. In the
            // first branch, zones 2 and 3 share one order and differ only in the case BuildI2
            // takes.
            if (c.Lr > A - B)
            {
                if (A <= halfLr && B >= -halfLr)
                {
                    zone = 1;
                    b1 = e1; b2 = e3; b3 = e2; b4 = e4;
                }
                else if ((A > halfLr && B < halfLr) || (A > -halfLr && B < -halfLr))
                {
                    zone = 2;
                    b1 = e3; b2 = e1; b3 = e2; b4 = e4;
                }
                else
                {
                    zone = 3;
                    b1 = e3; b2 = e1; b3 = e2; b4 = e4;
                }
            }
            else if (A >= halfLr && B <= -halfLr)
            {
                zone = 1;
                b1 = e2; b2 = e3; b3 = e1; b4 = e4;
            }
            else if ((A > halfLr && -halfLr < B && B < halfLr) || (-halfLr < A && A < halfLr && B < -halfLr))
            {
                zone = 2;
                b1 = e3; b2 = e2; b3 = e1; b4 = e4;
            }
            else
            {
                zone = 3;
                b1 = e3; b2 = e2; b3 = e1; b4 = e4;
            }

            return new AxialBoundary(zone, b1, b2, b3, b4, A, B, EPS0);
        }

        private static double Sqr(double x) => x * x;

        /// <summary>
        /// F1 to F4 set k and y0 of the density y0 + k/√|ε − eps0| passed to AxialHelper. F1 uses
        /// y0 = 0 and k = √|eps0 − eb| − √|eps0 − ea|. F2 uses y0 = −1 and F3 uses y0 = +1, both
        /// with k = √|eps0 − ea|. F4 uses y0 = +1 with that k negated.
        /// </summary>
        private static (int iMin, int iMax) F1(ReadOnlySpan<double> grid, double[] dst,
            double eps0, double eIn, double eOut, double ea, double eb) =>
            AxialHelper(grid, dst, eps0, eIn, eOut, Math.Sqrt(Math.Abs(eps0 - eb)) - Math.Sqrt(Math.Abs(eps0 - ea)), 0);

        private static (int iMin, int iMax) F2(ReadOnlySpan<double> grid, double[] dst,
            double eps0, double eIn, double eOut, double ea) =>
            AxialHelper(grid, dst, eps0, eIn, eOut, Math.Sqrt(Math.Abs(eps0 - ea)), -1);

        private static (int iMin, int iMax) F3(ReadOnlySpan<double> grid, double[] dst,
            double eps0, double eIn, double eOut, double ea) =>
            AxialHelper(grid, dst, eps0, eIn, eOut, Math.Sqrt(Math.Abs(eps0 - ea)), 1);

        private static (int iMin, int iMax) F4(ReadOnlySpan<double> grid, double[] dst,
            double eps0, double eIn, double eOut, double ea) =>
            AxialHelper(grid, dst, eps0, eIn, eOut, -Math.Sqrt(Math.Abs(eps0 - ea)), 1);

        /// <summary>
        /// Widens the running (lo, hi) band by a range returned from AxialHelper;
        /// a negative range is ignored.
        /// </summary>
        private static void Widen(ref int lo, ref int hi, (int iMin, int iMax) r)
        {
            if (r.iMin < 0) return;
            if (r.iMin < lo) lo = r.iMin;
            if (r.iMax > hi) hi = r.iMax;
        }

        /// <summary>
        /// Fills i2p and i2m for one β and returns the touched range and eps0.
        /// </summary>
        public static (int iMin, int iMax, double eps0) BuildI2(in AxialPeakConstants c,
            double beta, ReadOnlySpan<double> grid, double[] i2p, double[] i2m)
        {
            var z = ComputeBoundary(c, beta);
            double eps0 = z.Eps0;
            // The four bounds are read in the order ComputeBoundary stored them for the zone.
            double wn = z.A, ks = z.B, wf = z.C, kl = z.D;

            int lo = int.MaxValue, hi = int.MinValue;
            // Zone 1 deposits two pieces into each of i2p and i2m, zone 2 deposits one into i2p
            // and three into i2m, and any other zone deposits all three into i2m. lo and hi grow
            // to cover every piece.
            switch (z.R)
            {
                case 1:
                    Widen(ref lo, ref hi, F1(grid, i2p, eps0, eps0, wn, wn, ks));
                    Widen(ref lo, ref hi, F2(grid, i2p, eps0, wn, ks, ks));
                    Widen(ref lo, ref hi, F1(grid, i2m, eps0, eps0, wf, wf, kl));
                    Widen(ref lo, ref hi, F2(grid, i2m, eps0, wf, kl, kl));
                    break;
                case 2:
                    Widen(ref lo, ref hi, F2(grid, i2p, eps0, eps0, wn, wn));
                    Widen(ref lo, ref hi, F3(grid, i2m, eps0, eps0, ks, wn));
                    Widen(ref lo, ref hi, F1(grid, i2m, eps0, ks, wf, wf, kl));
                    Widen(ref lo, ref hi, F2(grid, i2m, eps0, wf, kl, kl));
                    break;
                default:
                    Widen(ref lo, ref hi, F4(grid, i2m, eps0, wn, ks, wn));
                    Widen(ref lo, ref hi, F1(grid, i2m, eps0, ks, wf, wf, kl));
                    Widen(ref lo, ref hi, F2(grid, i2m, eps0, wf, kl, kl));
                    break;
            }

            // (-1, -1) marks a β at which no piece touched the grid.
            return lo == int.MaxValue ? (-1, -1, eps0) : (lo, hi, eps0);
        }

        /// <summary>
        /// Integrates the shape over β ∈ [0, βMax] with the trapezoidal rule in nsteps
        /// steps and writes it into i3.
        /// </summary>
        public static void BuildAxialShape(in AxialPeakConstants c, double twoTheta0Rad,
            ReadOnlySpan<double> grid, double alphaI, double alphaD, int nsteps,
            double[] i3, double[] scratchI2p, double[] scratchI2m)
        {
            // i3 is cleared first, so with nsteps below 1 or no positive β range the shape stays
            // all zero.
            Array.Clear(i3);

            if (nsteps < 1)
                return;

            // This is the same cap as in CalculeAxShape: a positive alphaI limits β to alphaI/2.
            double beta2 = alphaI > 0 ? Math.Min(c.Beta2, alphaI / 2) : c.Beta2;
            if (beta2 <= 0)
                return;

            double tan2t = c.Tan2T;
            double cos2t = Math.Abs(Math.Cos(twoTheta0Rad));

            // There are nsteps + 1 samples from β = 0 to β = beta2; with 15 steps and beta2 =
            // 0.03, β advances by 0.002.
            for (int n = 0; n <= nsteps; n++)
            {
                double beta = beta2 * n / nsteps;

                // The scratch arrays are cleared for each β because AxialHelper only adds into
                // them.
                Array.Clear(scratchI2p);
                Array.Clear(scratchI2m);
                var (lo, hi, eps0) = BuildI2(c, beta, grid, scratchI2p, scratchI2m);
                if (lo < 0)
                    continue;

                // The centre shifts by β/|cos| and stays 0 when the cosine is exactly zero.
                double center = cos2t == 0 ? 0 : beta / cos2t;

                // Both alpha factors are triangular windows 1 − |2u/alpha| floored at 0, or 1 when
                // alpha is not positive. For example, with alphaI = 0.04 and β = 0.01, scaleI is
                // 0.5.
                double scaleI = alphaI > 0 ? Math.Max(0, 1 - Math.Abs(2 * beta / alphaI)) : 1.0;
                // Trapezoid weights are 1 at both ends and 2 inside; the half-step is applied in
                // the final factor.
                double weight = n == 0 || n == nsteps ? 1.0 : 2.0;

                for (int filled = lo; filled < hi; filled++)
                {
                    // The offset √(2·tan·(eps0 − ε)) is taken as 0 where the radicand is negative.
                    // The two branches, centre ± offset, each get their own alphaD window.
                    double diff = 2 * tan2t * (eps0 - grid[filled]);
                    if (diff < 0) diff = 0;
                    double dp = Math.Sqrt(diff);
                    double xP = center + dp;
                    double xM = center - dp;
                    double scaleDp = alphaD > 0 ? Math.Max(0, 1 - Math.Abs(2 * xP / alphaD)) : 1.0;
                    double scaleDm = alphaD > 0 ? Math.Max(0, 1 - Math.Abs(2 * xM / alphaD)) : 1.0;

                    i3[filled] += (scratchI2p[filled] * scaleDp + scratchI2m[filled] * scaleDm)
                        * scaleI * weight;
                }
            }

            // The final factor is 2R²|tan|·h/2 with h = beta2/nsteps, which completes the
            // trapezoid sum. For beta2 = 0.03 and 15 steps, h/2 is 0.001.
            double bb = 2 * c.R * c.R * Math.Abs(tan2t) * beta2 / (2 * nsteps);
            for (int i = 0; i < i3.Length; i++)
                i3[i] *= bb;
        }

        /// <summary>
        /// Antiderivative in ε of y0 + k/√|ε − eps0|. The sign term keeps it continuous across
        /// eps0, so a cell straddling eps0 is integrated in one difference.
        /// </summary>
        private static double PrimitiveArea(double eps, double eps0, double k, double y0)
        {
            double d = eps - eps0;
            double ad = Math.Abs(d);
            return y0 * d + 2 * k * Math.Sign(d) * Math.Sqrt(ad);
        }

        /// <summary>
        /// Antiderivative of (ε − eps0)(y0 + k/√|ε − eps0|), the first moment about eps0, which
        /// gives the centroid offset in AxialHelper.
        /// </summary>
        private static double PrimitiveMoment(double eps, double eps0, double k, double y0)
        {
            double d = eps - eps0;
            double ad = Math.Abs(d);
            return y0 * d * d * 0.5 + (2.0 / 3) * k * ad * Math.Sqrt(ad);
        }
    }
    #endregion
}
