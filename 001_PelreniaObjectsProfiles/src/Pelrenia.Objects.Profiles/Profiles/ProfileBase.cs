/*
 * Turns a profile's evaluated parameters into a sampled peak shape, stored either as real
 * intensities on the measured X grid (info.Y), on a centred convolution grid XNC, or as a complex
 * spectrum (info.YFT). ProcessChildren attaches the single Split child, and AfterProcess records
 * whether any value depends on peak position or on hkl. That flag decides whether PreCalcule can
 * fill dParameters without a reflection. PreCalculeConv then derives widths and asymmetry, and one
 * of the CalculeY* methods walks outward from the peak through the virtual CalculeProfile* hooks,
 * stops at an intensity cutoff and zeroes stale tails. Shape buffers are reused when grid
 * generations match, and an analytic spectrum can be shared across trials through a volatile cache
 * field. Derived classes must override the hooks that throw NotImplementedException on whichever
 * paths they use.
 */
using BaseLibrary;
using BaseLibrary.DependencyInjection;
using BaseLibrary.Math;
using BaseLibrary.Numbers;
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Results;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Sits under ObjectBase and supplies the profile-specific child handling, parameter evaluation
    /// and shape sampling; concrete profiles fill in the virtual hooks declared further down.
    /// </summary>
    public class ProfileBase : ObjectBase
    {
        /// <summary>
        /// These static tables are shared by every ProfileBase instance and are exposed through the
        /// Dependences, PropertiesType, PropertyNames and PropertyPossibilities overrides.
        /// </summary>
        private static bool[] _dependences;
        private static PropertyType[] _propertiesType;
        private static string[] _propertyNames;
        protected static EnumeratorProperty[] convList;
        private static (int, object)[] _propertyPossibilities;
        /// <summary>
        /// Holds one value per PropertyDecimal in Parameters, in Parameters order, and is filled by
        /// PreCalcule. An entry for a null parameter, or for a peak-dependent parameter evaluated
        /// without a reflection, keeps its previous value, or 0 right after allocation.
        /// </summary>
        protected double[] dParameters;

        /// <summary>
        /// Cache entry for an analytic spectrum: the shape snapshot used as key, the LC array it
        /// was computed on, the point count, the split, and a private clone of the spectrum.
        /// </summary>
        private sealed record ForcedShapeFT(
            double[] Key, double[] LC, int FTPoints, double Split, Complex[] YFT);

        // Cross-trial cache of the forced-shape FT (see TryCopyForcedShapeFT), read and written
        // through Volatile and without a lock.
        private ForcedShapeFT? forcedShapeFT = null;

        protected override int TerminalLevel => 3;
        protected override bool[] Dependences => _dependences;
        protected override PropertyType[] PropertiesType => _propertiesType;
        protected override string[] PropertyNames => _propertyNames;
        protected override (int, object)[] PropertyPossibilities => _propertyPossibilities;
        /// <summary>
        /// The profile has one child slot, and the Split property reads and writes slot 0.
        /// </summary>
        protected override int TotalChildren => 1;
        /// <summary>
        /// Returns null when Children is not built yet or slot 0 holds something that is not a
        /// Split. The setter ignores null values and does nothing while Children is null.
        /// </summary>
        public Split Split { get => Children is not null ? Children[0] as Split : null; protected set { if (value is not null && Children is not null) Children[0] = value; } }
        protected virtual bool IsFPA => false;
        public virtual bool IsHKLDependent { get; protected set; }
        public virtual bool IsCutoff => true;
        public virtual bool IsCutoffFT => true;
        /// <summary>
        /// These three throw unless a derived class overrides them. CanFFTSpace is read by
        /// PreCalculeConv and CalculeYFT, so any profile reaching those methods needs an override.
        /// </summary>
        public virtual bool CanRealSpace => throw new NotImplementedException();
        public virtual bool CanFFTSpace => throw new NotImplementedException();
        public virtual bool HasSpecialNumConv => throw new NotImplementedException();
        public virtual bool CanCalculateBefore { get; protected set; }
        public virtual bool IsPhaseDependent => false;
        public virtual bool NeedSampleMuTeo => false;

        public virtual void RaiseSampleMuTeoUnavailableError() { }

        /// <summary>
        /// Read by CalculeYNC, CalculeYNC2FT and CalculeYFT to mirror one half of the shape onto
        /// the other when the split is zero, so profiles reaching those paths must override it.
        /// </summary>
        internal virtual bool IsSymmetric => throw new NotImplementedException();

        /// <summary>
        /// An explicit choice stored in the first property takes precedence; otherwise SpaceDefault
        /// is used, which throws unless overridden. CalculeYFT treats null or true as permission to
        /// use the analytic transform.
        /// </summary>
        public bool? SpaceToCalcule
        {
            get
            {
                if (_spaceToCalcule.HasValue)
                    return _spaceToCalcule.Value;
                return SpaceDefault;
            }
        }
        protected virtual bool? SpaceDefault => throw new NotImplementedException();
        /// <summary>
        /// Maps the enumerator in Properties[0]: Real gives false, Fft gives true, and any other
        /// value gives null. The result is also null when there are no properties, when the first
        /// one is not a PropertyEnumerator, or when it is null.
        /// </summary>
        protected bool? _spaceToCalcule => Properties?.Length > 0 && Properties[0] is PropertyEnumerator && !Properties[0].IsNull ? (Properties[0].ValueEnumerator == EnumeratorProperty.Real ? false : (Properties[0].ValueEnumerator == EnumeratorProperty.Fft ? true : null)) : null;
        public bool IsXPeakDependent { get; protected set; }
        public virtual bool NeedSubFamilyReflection => false;
        public virtual bool NeedLatticeAndLaue { get => false; protected set { } }
        public bool IsPeakDependent => IsXPeakDependent || IsHKLDependent;
        /// <summary>Count of PropertyDecimal parameters (those that contribute one entry to dParameters).</summary>
        public int CountDecimalParamters => Parameters?.Count(c => c is PropertyDecimal) ?? 0;
        /// <summary>
        /// By default a profile adds no extra values to the shape key, and TryWriteShapeKeyExtras
        /// reports success without writing anything or moving k.
        /// </summary>
        public virtual int CountShapeKeyExtras => 0;
        public virtual bool TryWriteShapeKeyExtras(Span<double> key, ref int k) => true;
        public bool DParametersReady => !(dParameters is null);
        public ProfileLevel Level { get; protected set; }

        public ProfileBase(ObjectFields fields, ProfileLevel level) : base(fields) => Level = level;

        /// <summary>
        /// Only the class name "SPLIT" is handled here, matched case-insensitively. Returning true
        /// tells the caller the field was consumed, even when it is rejected as a duplicate; any
        /// other class name returns false.
        /// </summary>
        protected override bool ProcessChildren(ObjectFields field)
        {
            if (field.ObjectClass.ToUpperInvariant() is "SPLIT")
            {
                // The counter is incremented before the check, so only the first Split field
                // creates or updates the child. Every later one is reported through
                // pools.ErrorsWrite instead of replacing it.
                CountChildren[0]++;
                if (CountChildren[0] is 1)
                {
                    if (Split is null)
                        Split = new(field);
                    else
                        Split.Update(field);
                }
                else
                    pools.ErrorsWrite(field.Line, 1160, field.ObjectClass, "");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Scans Parameters and then Properties for values that depend on peak position or on hkl,
        /// and stops early once both flags are set. The flags drive CanCalculateBefore, which lets
        /// PreCalcule evaluate parameters without a reflection only when nothing depends on the
        /// peak.
        /// </summary>
        protected override void AfterProcess()
        {
            bool xDependente = false, hklDependente = false;
            if (Parameters is not null)
            {
                foreach (var param in Parameters)
                {
                    if (xDependente && hklDependente) break;
                    if (param is PropertyDecimal && param.ValueDecimal is not null)
                    {
                        if (param.ValueDecimal.IsXPeakDependent) xDependente = true;
                        if (param.ValueDecimal.IsHKLDependent) hklDependente = true;
                    }
                    else if (param is PropertyArrayDecimal && param.ValueArrayFloat is not null && param.ValueArrayFloat.IsXPeakDependent)
                    {
                        if (param.ValueArrayFloat.IsXPeakDependent) xDependente = true;
                        if (param.ValueArrayFloat.IsHKLDependent) hklDependente = true;
                    }
                }
            }
            if (Properties is not null)
            {
                foreach (var prop in Properties)
                {
                    if (xDependente && hklDependente) break;
                    // In this Properties scan an entry is inspected only when its value is
                    // hkl-dependent, so a value here that depends only on peak position does not
                    // set the X flag.
                    if (prop is PropertyDecimal && prop.ValueDecimal is not null && prop.ValueDecimal.IsHKLDependent)
                    {
                        if (!xDependente && prop.ValueDecimal.IsXPeakDependent) xDependente = true;
                        if (!hklDependente && prop.ValueDecimal.IsHKLDependent) hklDependente = true;
                    }
                    else if (prop is PropertyArrayDecimal && prop.ValueArrayFloat is not null && prop.ValueArrayFloat.IsHKLDependent)
                    {
                        if (!xDependente && prop.ValueArrayFloat.IsXPeakDependent) xDependente = true;
                        if (!hklDependente && prop.ValueArrayFloat.IsHKLDependent) hklDependente = true;
                    }
                    if (xDependente && hklDependente) break;
                }
            }
            IsXPeakDependent = xDependente;
            IsHKLDependent = hklDependente;
            // False whenever either dependence was found. PreCalcule then returns right after its
            // children when it is called with no reflection.
            CanCalculateBefore = !IsPeakDependent;
        }

        /// <summary>
        /// Returns NaN when there is no value function or no nodes. The function passed on re-runs
        /// PreCalcule before every evaluation, so dParameters reflects the node values current at
        /// that moment rather than those from the last full PreCalcule.
        /// </summary>
        protected double CalculeEsdByCentralDifference(Func<double> valueFunc, CarrierToCalcule carrierCalc, CarrierReflection carrierRef, params Node[] nodes)
        {
            if (valueFunc is null || nodes is null || nodes.Length == 0)
                return double.NaN;
            var value = NodeMethods.CalculeESD(() =>
            {
                PreCalcule(carrierCalc, carrierRef);
                return valueFunc();
            }, carrierCalc, carrierRef, null, nodes);
            // CalculeESD perturbed the params; restore base carrier state before later code reads it.
            PreCalcule(carrierCalc, carrierRef);
            return value;
        }

        /// <summary>
        /// The index counts only PropertyDecimal parameters, matching GetParameterEsd. The array
        /// exists only after PreCalcule has reached its allocation step.
        /// </summary>
        public double GetParameterValue(int i) => dParameters[i];

        /// <summary>
        /// Walks Parameters and counts only PropertyDecimal entries until the i-th one. Example:
        /// with [decimal A, array B, decimal C] and i = 1, A advances j to 1, B is skipped and C's
        /// ESD is returned. An i at or past the decimal count gives NaN, and a negative i returns
        /// the first decimal's ESD.
        /// </summary>
        public double GetParameterEsd(int i)
        {
            int j = 0;
            for (int k = 0; k < Parameters.Count; k++)
            {
                if (Parameters[k] is PropertyDecimal)
                {
                    if (j < i)
                        j++;
                    else
                        return Parameters[k].ValueDecimal.ESD;
                }
            }
            return double.NaN;
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            int i;
            for (int j = 0; j < Children?.Length; j++)
                Children[j]?.PreCalcule(carrierCalc, carrierRef);
            for (int j = 0; j < ChildrensList?.Length; j++)
                for (int k = 0; k < ChildrensList[j]?.Count; k++)
                    ChildrensList[j][k]?.PreCalcule(carrierCalc, carrierRef);

            // A peak-dependent profile has nothing useful to evaluate without a reflection, so
            // dParameters is left as it was.
            if (!CanCalculateBefore && carrierRef is null)
                return;

            // The array is reallocated only when the decimal count changes, so repeated calls
            // reuse it and keep values for entries skipped below.
            if (dParameters is null || dParameters.Length != CountDecimalParamters)
                dParameters = new double[CountDecimalParamters];

            i = 0;
            for (int j = 0; j < Parameters?.Count; j++)
            {
                if (Parameters[j] is PropertyDecimal)
                {
                    if (!Parameters[j].IsNull)
                    {
                        // Without a reflection only peak-independent values are evaluated;
                        // peak-dependent ones wait for a call that carries a reflection.
                        if (carrierRef is not null || !Parameters[j].ValueDecimal.IsPeakDependent)
                        {
                            Parameters[j].PreCalcule(carrierCalc, carrierRef);
                            dParameters[i] = pools.EvaluateNode(Parameters[j].ValueDecimal, carrierCalc, carrierRef);
                        }
                    }
                    // The index advances for every PropertyDecimal, null or skipped included, so
                    // position i always matches the i-th decimal used by GetParameterValue and
                    // GetParameterEsd.
                    i++;
                }
                else if (Parameters[j] is PropertyArrayDecimal)
                {
                    if (!Parameters[j].IsNull)
                        if (carrierRef is not null || !Parameters[j].ValueDecimal.IsPeakDependent)
                            Parameters[j].PreCalcule(carrierCalc, carrierRef);
                }
            }

            for (var j = 0; j < Properties?.Length; j++)
            {
                if (Properties[j] is PropertyDecimal && !Properties[j].IsNull)
                {
                    if (carrierRef is not null || !Properties[j].ValueDecimal.IsPeakDependent)
                        Properties[j].PreCalcule(carrierCalc, carrierRef);
                }
                else if (Properties[j] is PropertyArrayDecimal && !Properties[j].IsNull)
                {
                    if (carrierRef is not null || !Properties[j].ValueDecimal.IsPeakDependent)
                        Properties[j].PreCalcule(carrierCalc, carrierRef);
                }
            }

            VerifyPreCalcule(carrierCalc, carrierRef);
        }

        /// <summary>
        /// Samples the peak on the measured X grid. When CutOffAbsolute is 0 the window comes from
        /// CalculeYcW. Otherwise the profile is evaluated outward from the peak point on each side
        /// until it drops to the cutoff or lies more than dProfileXMax from xPeak. Example: I0 =
        /// 1000 and dCutOff = 0.001 give a cutoff of 1, and each walk stops at the first point with
        /// Y ≤ 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public virtual void CalculeYc(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            if (pools.IsCancel)
                return;
            var xMax = carrierExp.dProfileXMax;
            var dCutOff = carrierExp.dCutOff;

            CalculeIntensity(carrierExp, carrierPha, carrierRef, info);

            int startPos, endPos;
            int startLeftBound;
            if (carrierExp.CutOffAbsolute == 0)
            {
                CalculeYcW(carrierExp, carrierPha, carrierRef, info);
            }
            else
            {
                // A profile without cutoff uses 0, so its walks end only where the value reaches 0
                // or the distance limit is passed.
                if (IsCutoff)
                {
                    if (!double.IsNaN(info.I0))
                        dCutOff = info.I0 * carrierExp.dCutOff;
                    else
                        dCutOff = carrierExp.dCutOff;
                }
                else
                    dCutOff = 0;

                // Positions IndexXPeak on the grid point nearest below xPeak before the two walks
                // start from it.
                getCenter(carrierExp, in info);
                // Y is kept when its length matches, so values from an earlier, wider window
                // survive; the zeroing loops below clear them.
                if (info.Y is null || info.Y.Length != carrierExp.carrierCalc.X[info.indexXYE].Length)
                    info.Y = new double[carrierExp.carrierCalc.X[info.indexXYE].Length];
                var flgMudou = true;

                // The point that triggers the stop is still written and becomes the window edge.
                // The walk also stops at index 0.
                startPos = info.IndexXPeak;
                while (flgMudou)
                {
                    info.Y[startPos] = CalculeProfile(carrierExp, carrierPha, carrierRef, info, carrierExp.carrierCalc.X[info.indexXYE][startPos]);

                    if (info.Y[startPos] <= dCutOff || System.Math.Abs(carrierExp.carrierCalc.X[info.indexXYE][startPos] - info.xPeak) > xMax)
                        flgMudou = false;
                    if (flgMudou)
                    {
                        if (startPos <= 0)
                            break;
                        startPos--;
                    }
                }
                if (pools.IsCancel)
                    return;

                endPos = 0;
                flgMudou = true;
                // The right walk starts one past the peak point so the peak is not evaluated
                // twice.
                if (info.IndexXPeak + 1 < info.Y.Length)
                    endPos = info.IndexXPeak + 1;
                else
                    flgMudou = false;
                while (flgMudou)
                {
                    info.Y[endPos] = CalculeProfile(carrierExp, carrierPha, carrierRef, info, carrierExp.carrierCalc.X[info.indexXYE][endPos]);

                    if (info.Y[endPos] <= dCutOff || System.Math.Abs(carrierExp.carrierCalc.X[info.indexXYE][endPos] - info.xPeak) > xMax)
                        flgMudou = false;
                    if (flgMudou)
                    {
                        if (endPos >= carrierExp.carrierCalc.X[info.indexXYE].Length - 1)
                            break;
                        endPos++;
                    }
                }
                if (pools.IsCancel)
                    return;

                info.IndexXMin = startPos;
                info.IndexXMax = endPos;

                // Clears old values left of the new window, stopping at the first point that is
                // already zero. This relies on earlier windows having left one unbroken run of
                // non-zero values.
                startLeftBound = startPos;
                if (startLeftBound > 0)
                {
                    startLeftBound--;
                    do
                    {
                        info.Y[startLeftBound] = 0.0;
                        if (startLeftBound <= 0)
                            break;
                        startLeftBound--;
                    } while (info.Y[startLeftBound] != 0.0);
                }

                // Same clearing on the right side, bounded by the end of the segment.
                if (endPos < carrierExp.carrierCalc.X[info.indexXYE].Length - 1)
                {
                    endPos++;
                    do
                    {
                        info.Y[endPos] = 0.0;
                        if (endPos >= carrierExp.carrierCalc.X[info.indexXYE].Length - 1)
                            break;
                        endPos++;
                    } while (info.Y[endPos] != 0.0);
                }

                // Area, FWHM and beta are derived here only on the cutoff path; the branch that
                // delegates to CalculeYcW does not call them in this method.
                CalculeArea(carrierExp, carrierPha, carrierRef, info);
                CalculeFwhm(carrierExp, carrierPha, carrierRef, info);
                CalculeBeta(carrierExp, carrierPha, carrierRef, info);
            }
        }

        /// <summary>
        /// The first call, marked by IndexXPeak == int.MinValue, finds the segment and index with
        /// GetIndexX. Later calls slide the index within the same segment: down while the point
        /// lies above xPeak, or up while the next point is still below it. Example: X = 10.0, 10.1,
        /// 10.2, 10.3, index 0 and xPeak = 10.25 move to index 2. The writes to info work through
        /// `in` because only the reference is read-only.
        /// </summary>
        protected void getCenter(CarrierExperimental carrierExp, in ProfileInfo info)
        {
            if (info.IndexXPeak is int.MinValue)
            {
                var ret = BaseLibrary.Math.NumericMethods.GetIndexX(ref carrierExp.carrierCalc.X, ref info.xPeak, carrierExp.carrierCalc.Steps);
                info.indexXYE = ret[0];
                info.IndexXPeak = ret[1];
            }
            else
            {
                if (carrierExp.carrierCalc.X[info.indexXYE][info.IndexXPeak] > info.xPeak)
                {
                    while (info.IndexXPeak > 0 && carrierExp.carrierCalc.X[info.indexXYE][info.IndexXPeak] > info.xPeak)
                    {
                        if (info.IndexXPeak <= 0)
                            break;
                        info.IndexXPeak--;
                    }
                }
                else if (carrierExp.carrierCalc.X[info.indexXYE][info.IndexXPeak] < info.xPeak)
                {
                    while (info.IndexXPeak < carrierExp.carrierCalc.X[info.indexXYE].Length - 1 && carrierExp.carrierCalc.X[info.indexXYE][info.IndexXPeak + 1] < info.xPeak)
                    {
                        if (info.IndexXPeak >= carrierExp.carrierCalc.X[info.indexXYE].Length - 1)
                            break;
                        info.IndexXPeak++;
                    }
                }
            }
        }

        /// <summary>
        /// Samples the shape on the centred XNC grid. isCalculeNC is set on the reflection for the
        /// duration and cleared on both the reuse exit and the normal exit.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public virtual void CalculeYNC(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            carrierRef.isCalculeNC = true;

            CalculeIntensity(carrierExp, carrierPha, carrierRef, info);

            // Reuse Y when nothing that affects the shape has changed.
            if (CanReuseShape(info, info.Y?.Length ?? -1, carrierExp.XNC.Length,
                              info.YGridGeneration, carrierExp.GridGeneration))
            {
                info.ShapeRecomputed = false;
                pools.Profiler.CountShapeReused();
                carrierRef.isCalculeNC = false;
                return;
            }
            long sw = pools.Profiler.Begin();

            double intensityCutOff = 0;
            // FPA profiles and profiles without cutoff keep 0. When I0 is NaN, exactly 1 or
            // +infinity, dCutOff is used as an absolute level; otherwise it is scaled. Example: I0
            // = 500 and dCutOff = 0.002 give a cutoff of 1.
            if (IsCutoff && !IsFPA)
            {
                if (!double.IsNaN(info.I0) && info.I0 != 1 && !double.IsPositiveInfinity(info.I0))
                    intensityCutOff = info.I0 * carrierExp.dCutOff;
                else
                    intensityCutOff = carrierExp.dCutOff;
            }

            if (info.Y is null || info.Y.Length != carrierExp.XNC.Length)
                info.Y = new double[carrierExp.XNC.Length];

            int midPointOrLeft;
            // Picks the centre point, or the left of the two centre points for an even length. A
            // length of 7 gives 3 and a length of 8 also gives 3.
            if (NumbersMethods.IsOdd(carrierExp.XNC.Length))
                midPointOrLeft = (carrierExp.XNC.Length - 1) / 2;
            else
                midPointOrLeft = carrierExp.XNC.Length / 2 - 1;

            info.Y[midPointOrLeft] = CalculeProfileNC(carrierExp, carrierPha, carrierRef, info, carrierExp.XNC[midPointOrLeft]);

            int n = 1;
            bool flgChanged = true;

            // Fills the pairs mid - n and mid + n. The walk stops once both sides are at or below
            // the cutoff, but only for cutoff or FPA profiles; for any other profile it runs
            // across the whole grid.
            while (flgChanged)
            {
                info.Y[midPointOrLeft - n] = CalculeProfileNC(carrierExp, carrierPha, carrierRef, info, carrierExp.XNC[midPointOrLeft - n]);
                // A symmetric profile with zero split copies the left value to the right instead
                // of evaluating it again.
                if (IsSymmetric && info.Split == 0)
                    info.Y[midPointOrLeft + n] = info.Y[midPointOrLeft - n];
                else
                    info.Y[midPointOrLeft + n] = CalculeProfileNC(carrierExp, carrierPha, carrierRef, info, carrierExp.XNC[midPointOrLeft + n]);
                if (IsCutoff || IsFPA)
                {
                    if (info.Y[midPointOrLeft - n] <= intensityCutOff && info.Y[midPointOrLeft + n] <= intensityCutOff)
                        flgChanged = false;
                }

                if (flgChanged)
                {
                    // Once n reaches the centre index both ends are filled, so the walk ends even
                    // if the cutoff was never met.
                    if (n >= midPointOrLeft)
                        break;
                    n++;
                }
            }

            // The last point is evaluated outside the walk. For even lengths the pairs never reach
            // it: with length 8 the highest pair index is 3 + 3 = 6.
            info.Y[info.Y.Length - 1] = CalculeProfileNC(carrierExp, carrierPha, carrierRef, info, carrierExp.XNC[carrierExp.XNC.Length - 1]);
            // Zeros values left from an earlier, wider call beyond the stopping pair, until a pair
            // already reads zero on both sides.
            if (n < midPointOrLeft)
            {
                n++;
                do
                {
                    info.Y[midPointOrLeft - n] = 0.0;
                    info.Y[midPointOrLeft + n] = 0.0;
                    if (n >= midPointOrLeft)
                        break;
                    n++;
                } while (info.Y[midPointOrLeft - n] != 0.0 || info.Y[midPointOrLeft + n] != 0.0);
            }

            CalculeArea(carrierExp, carrierPha, carrierRef, info);
            CalculeBeta(carrierExp, carrierPha, carrierRef, info);
            CalculeFwhm(carrierExp, carrierPha, carrierRef, info);

            info.ShapeRecomputed = true;
            info.AxShapeChanged = false;
            // Recording the grid generation lets CanReuseShape accept this buffer on the next call
            // as long as the grid has not been rebuilt.
            info.YGridGeneration = carrierExp.GridGeneration;
            pools.Profiler.EndShapeCompute(sw);
            carrierRef.isCalculeNC = false;
        }

        /// <summary>
        /// Fills a complex buffer with real-space profile samples at SC[i] * multS2X, pairing index
        /// n with its mirror from the far end. No transform is applied here.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public virtual void CalculeYNC2FT(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            if (pools.IsCancel)
                return;

            CalculeIntensity(carrierExp, carrierPha, carrierRef, info);

            double intCutOff = 0;
            if (IsCutoff)
            {
                if (!double.IsNaN(info.I0))
                    intCutOff = info.I0 * carrierExp.dCutOff;
                else
                    intCutOff = carrierExp.dCutOff;
                // A NaN or infinite I0 product falls back to 0 so the real-part comparisons below
                // stay meaningful.
                if (double.IsNaN(intCutOff) || double.IsInfinity(intCutOff))
                    intCutOff = 0;
            }

            if (info.YFT is null || info.YFT.Length != carrierExp.SC.Length)
                info.YFT = CompositionFoldArrays.RentSpectrum(carrierExp.SC.Length);
            // YFT is overwritten here, so its cached grid generation is invalidated.
            info.YFTGridGeneration = 0;

            var temp = info.YFT;
            // For length 7, mid = 2 and the pairs are (0,6), (1,5) and (2,4), so the centre point
            // 3 = mid + 1 is evaluated separately when the walk reaches mid. For length 8 that
            // index is the partner of mid and is evaluated directly again.
            int mid = carrierExp.SC.Length / 2 - 1;
            int n = 0;
            bool flg = true;
            while (flg)
            {
                temp[n] = CalculeProfileNC(carrierExp, carrierPha, carrierRef, info, carrierExp.SC[n] * info.multS2X);
                if (IsSymmetric && info.Split == 0)
                    temp[temp.Length - 1 - n] = temp[n];
                else
                    temp[temp.Length - 1 - n] = CalculeProfileNC(carrierExp, carrierPha, carrierRef, info, carrierExp.SC[temp.Length - 1 - n] * info.multS2X);
                // For FPA profiles the first pair never stops the walk. Other profiles stop only
                // when the cutoff is enabled.
                if (IsFPA && n != 0 || (!IsFPA && IsCutoff))
                {
                    if (temp[n].Real <= intCutOff && temp[temp.Length - 1 - n].Real <= intCutOff)
                        flg = false;
                }

                if (flg)
                {
                    if (n < mid)
                        n++;
                    else
                    {
                        temp[mid + 1] = CalculeProfileNC(carrierExp, carrierPha, carrierRef, info, carrierExp.SC[mid + 1] * info.multS2X);
                        break;
                    }
                }
            }

            // Clears older samples past the stopping pair until a pair already reads zero.
            if (n < mid)
            {
                n++;
                do
                {
                    temp[n] = Complex.Zero;
                    temp[temp.Length - 1 - n] = Complex.Zero;
                    if (n >= mid)
                        break;
                    n++;
                } while (temp[n] != Complex.Zero || temp[temp.Length - 1 - n] != Complex.Zero);
            }

            CalculeArea(carrierExp, carrierPha, carrierRef, info);
            CalculeFwhm(carrierExp, carrierPha, carrierRef, info);
            CalculeBeta(carrierExp, carrierPha, carrierRef, info);
        }

        /// <summary>
        /// Builds the spectrum either analytically, when CanFFTSpace holds and the space choice is
        /// null or FFT, or by sampling in real space and applying an FFT. The cached spectrum is
        /// returned unchanged when nothing that affects the shape has changed, unless a recompute
        /// was forced.
        /// </summary>
        public virtual void CalculeYFT(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            if (pools.IsCancel)
                return;

            bool goAnalitic = CanFFTSpace && (!SpaceToCalcule.HasValue || SpaceToCalcule.GetValueOrDefault());

            // Only the sampled path computes the intensity here, and it does so before the reuse
            // check.
            if (!goAnalitic)
                CalculeIntensity(carrierExp, carrierPha, carrierRef, info);

            // Reuse the cached spectrum when no shape-affecting input changed, unless a shape
            // recompute was forced.
            if (!info.ForceShapeRecompute)
            {
                if (CanReuseShape(info, info.YFT?.Length ?? -1, carrierExp.SC.Length,
                                  info.YFTGridGeneration, carrierExp.GridGeneration))
                {
                    info.ShapeRecomputed = false;
                    pools.Profiler.CountShapeReused();
                    return;
                }
            }
            long sw = pools.Profiler.Begin();

            if (info.AxShapeReleased)
                RestoreReleasedShape(carrierExp, carrierPha, carrierRef, info);

            if (info.YFT is null || info.YFT.Length != carrierExp.SC.Length)
                info.YFT = CompositionFoldArrays.RentSpectrum(carrierExp.SC.Length);

            var split = info.Split;

            // The cross-trial cache is used only for a forced recompute on the analytic path in a
            // profile that opts in through SharesForcedShapeFT.
            bool useForcedShape = info.ForceShapeRecompute && goAnalitic && SharesForcedShapeFT;
            if (useForcedShape && TryCopyForcedShapeFT(carrierExp, info))
            {
                info.ShapeRecomputed = true;
                info.AxShapeChanged = false;
                info.ForceShapeRecompute = false;
                info.YFTStale = false;
                info.ShapeEverComputed = true;
                info.YFTGridGeneration = carrierExp.GridGeneration;
                pools.Profiler.EndShapeCompute(sw);
                return;
            }

            // The analytic path computes points 0 to FTPoints/2 and fills the upper half as
            // complex conjugates, the symmetry of a real-valued profile's transform; a symmetric
            // zero-split profile copies the values instead. Example: with FTPoints = 8, points 1,
            // 2 and 3 fill 7, 6 and 5. The middle point uses |LC[4]|.
            if (goAnalitic)
            {
                info.YFT[0] = CalculeProfileFT(carrierExp, carrierPha, carrierRef, info, carrierExp.LC[0]);
                int len = carrierExp.FTPoints / 2;
                for (int i = 1; i < len; i++)
                {
                    info.YFT[i] = CalculeProfileFT(carrierExp, carrierPha, carrierRef, info, carrierExp.LC[i]);
                    if (IsSymmetric && split == 0)
                        info.YFT[carrierExp.FTPoints - i] = info.YFT[i];
                    else
                        info.YFT[carrierExp.FTPoints - i] = new Complex(info.YFT[i].Real, -info.YFT[i].Imaginary);
                }
                info.YFT[carrierExp.FTPoints / 2] = CalculeProfileFT(carrierExp, carrierPha, carrierRef, info, System.Math.Abs(carrierExp.LC[carrierExp.FTPoints / 2]));
                if (IsSymmetric && split == 0)
                    info.YFT[carrierExp.FTPoints / 2] = new(info.YFT[carrierExp.FTPoints / 2].Real, info.YFT[carrierExp.FTPoints / 2].Imaginary);
            }
            else
            {
                // Samples across the whole SC grid and transforms the buffer in place.
                for (int i = 0; i < carrierExp.SC.Length; i++)
                    info.YFT[i] = CalculeProfileNC(carrierExp, carrierPha, carrierRef, info, carrierExp.SC[i] * info.multS2X);
                MathMethods.FFTCalcule(ref info.YFT);
            }
            // A spectrum finished after cancellation is not stored, so other trials never copy it.
            if (useForcedShape && !pools.IsCancel)
                StoreForcedShapeFT(carrierExp, info);
            info.ShapeRecomputed = true;
            info.AxShapeChanged = false;
            info.ForceShapeRecompute = false;
            info.YFTStale = false;
            info.ShapeEverComputed = true;
            info.YFTGridGeneration = carrierExp.GridGeneration;
            pools.Profiler.EndShapeCompute(sw);
        }

        /// <summary>
        /// Whether the forced-shape analytic FT is cached across trials.
        /// </summary>
        protected virtual bool SharesForcedShapeFT => false;

        /// <summary>
        /// LC is compared by reference, so an LC array rebuilt with equal values still misses. The
        /// split must match exactly and the snapshot must match element by element.
        /// </summary>
        private bool ForcedShapeKeyMatches(ForcedShapeFT entry, CarrierExperimental carrierExp, ProfileInfo info) =>
            entry.LC == carrierExp.LC
            && entry.FTPoints == carrierExp.FTPoints
            && entry.Split == info.Split
            && entry.YFT.Length == info.YFT.Length
            && info.ShapeSnapshot.SequenceEqual(entry.Key);

        private bool TryCopyForcedShapeFT(CarrierExperimental carrierExp, ProfileInfo info)
        {
            // Called for whatever it does to info before the snapshot is compared; its return
            // value is not used here. The base version only returns true.
            NeedRecomputeShape(info);
            // Reads the whole entry at once without a lock. The cached array is copied into
            // info.YFT rather than handed out, so later writes to info.YFT cannot change the
            // cache.
            var entry = Volatile.Read(in forcedShapeFT);
            if (entry is null || !ForcedShapeKeyMatches(entry, carrierExp, info))
                return false;
            entry.YFT.CopyTo(info.YFT, 0);
            return true;
        }

        /// <summary>
        /// An empty snapshot is never stored. The spectrum is cloned so later changes to info.YFT
        /// leave the entry intact; concurrent stores simply replace one another.
        /// </summary>
        private void StoreForcedShapeFT(CarrierExperimental carrierExp, ProfileInfo info)
        {
            if (info.ShapeSnapshot.IsEmpty)
                return;
            var entry = new ForcedShapeFT(info.ShapeSnapshot.ToArray(), carrierExp.LC, carrierExp.FTPoints, info.Split, (Complex[])info.YFT.Clone());
            Volatile.Write(ref forcedShapeFT, entry);
        }

        /// <summary>
        /// Restores shape state that was released before the spectrum is computed. Default no-op.
        /// </summary>
        protected virtual void RestoreReleasedShape(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info) { }

        /// <summary>
        /// Order matters: H first, then asymmetry from the Split if one exists, then HS only when
        /// radiation components exist and the profile supports FFT space, and finally VerifyInfo.
        /// Cancellation is checked after each step.
        /// </summary>
        public virtual void PreCalculeConv(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            CalculeH(carrierExp, carrierPha, carrierRef, info);
            if (pools.IsCancel)
                return;

            Split?.CalculeAsymmetry(info);
            if (pools.IsCancel)
                return;

            if (carrierExp.carrierRad is not null && carrierExp.carrierRad.Count > 0 && CanFFTSpace)
                CalculeHS(carrierExp, carrierPha, carrierRef, info);
            if (pools.IsCancel)
                return;

            VerifyInfo(info);
            if (pools.IsCancel)
                return;
        }

        /// <summary>
        /// Whether the cached shape must be recomputed; always true unless overridden.
        /// </summary>
        protected virtual bool NeedRecomputeShape(ProfileInfo info) => true;

        /// <summary>
        /// True when the cached shape can be reused: shape reuse enabled, no recompute needed,
        /// and the cached buffer still matches this reflection's grid.
        /// </summary>
        protected bool CanReuseShape(ProfileInfo info, int cachedLength, int gridLength, long cachedGeneration, long gridGeneration)
            => !pools.DisableShapeReuse
              && !NeedRecomputeShape(info)
              && cachedLength == gridLength
              && cachedGeneration == gridGeneration;

        /// <summary>
        /// Evaluates the profile only while info.xMin and info.xMax still hold their sentinel
        /// values. The half-width is 12·H for the exact type name Lorentz, 3·(3·eta + 1)·H for
        /// psVoigt or Voigt, and 3·H otherwise. Example: H = 0.1 and eta = 0.5 give ±0.75. info.Y
        /// must already be allocated, and IndexXMax itself is not evaluated.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public virtual void CalculeYcW(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            // A NaN width leaves info untouched.
            if (double.IsNaN(info.H))
                return;

            var ret = BaseLibrary.Math.NumericMethods.GetIndexX(ref carrierExp.carrierCalc.X, ref info.xPeak, carrierExp.carrierCalc.Steps);
            info.indexXYE = ret[0];
            info.IndexXPeak = ret[1];

            var flgMudou = true;

            if (info.xMin is int.MaxValue || info.xMax is int.MinValue)
            {
                if (this.GetType().Name is "Lorentz")
                {
                    info.xMin = info.xPeak - 24 * info.H / 2;
                    info.xMax = info.xPeak + 24 * info.H / 2;
                }
                else if (this.GetType().Name is "psVoigt" or "Voigt")
                {
                    info.xMin = info.xPeak - 6 * (3 * info.eta + 1) * info.H / 2;
                    info.xMax = info.xPeak + 6 * (3 * info.eta + 1) * info.H / 2;
                }
                else
                {
                    info.xMin = info.xPeak - 6 * info.H / 2;
                    info.xMax = info.xPeak + 6 * info.H / 2;
                }

                getLimits(carrierExp, info);

                for (int i = info.IndexXMin; i < info.IndexXMax; i++)
                    info.Y[i] = CalculeProfile(carrierExp, carrierPha, carrierRef, info, carrierExp.carrierCalc.X[info.indexXYE][i]);
            }

            flgMudou = true;
            // Clears old values outward from each window edge, stopping at the first point already
            // zero.
            for (int i = info.IndexXMin - 1; ((i >= 0) & flgMudou); i--)
            {
                if (info.Y[i] != 0.0)
                    info.Y[i] = 0.0;
                else
                    flgMudou = false;
            }
            flgMudou = true;
            for (int i = info.IndexXMax + 1; ((i < carrierExp.carrierCalc.X[info.indexXYE].Length) & flgMudou); i++)
            {
                if (info.Y[i] != 0.0)
                    info.Y[i] = 0.0;
                else
                    flgMudou = false;
            }
        }

        /// <summary>
        /// Turns info.xMin and info.xMax into grid indices. On a uniform grid, where Steps is not
        /// NaN, it estimates the index as (x - X[0]) / step, clamps it and adjusts by neighbours.
        /// Example: X[0] = 10, step 0.02 and xMin = 10.05 give 2, since X[3] = 10.06 is not below
        /// xMin. A non-uniform grid is bisected instead.
        /// </summary>
        protected void getLimits(CarrierExperimental carrierExp, ProfileInfo info)
        {
            if (!double.IsNaN(carrierExp.carrierCalc.Steps[info.indexXYE]))
            {
                info.IndexXMin = (int)((carrierExp.carrierCalc.X[info.indexXYE][(int)((info.xMin - carrierExp.carrierCalc.X[info.indexXYE][0]) / carrierExp.carrierCalc.Steps[info.indexXYE]) < carrierExp.carrierCalc.X[info.indexXYE].Length - 1 ? ((int)((info.xMin - carrierExp.carrierCalc.X[info.indexXYE][0]) / carrierExp.carrierCalc.Steps[info.indexXYE]) > 0 ? (int)((info.xMin - carrierExp.carrierCalc.X[info.indexXYE][0]) / carrierExp.carrierCalc.Steps[info.indexXYE]) : 0) : carrierExp.carrierCalc.X[info.indexXYE].Length - 1] - carrierExp.carrierCalc.X[info.indexXYE][0]) / carrierExp.carrierCalc.Steps[info.indexXYE]);
                // Ends on the last point below xMin, no higher than length - 2; otherwise it moves
                // down while the point is above xMin, no lower than 1.
                if (carrierExp.carrierCalc.X[info.indexXYE][info.IndexXMin] < info.xMin)
                {
                    while (info.IndexXMin < carrierExp.carrierCalc.X[info.indexXYE].Length - 2)
                    {
                        if (carrierExp.carrierCalc.X[info.indexXYE][info.IndexXMin + 1] < info.xMin)
                            info.IndexXMin++;
                        else
                            break;
                    }
                }
                else
                {
                    while (info.IndexXMin > 1)
                    {
                        if (carrierExp.carrierCalc.X[info.indexXYE][info.IndexXMin] > info.xMin)
                            info.IndexXMin--;
                        else
                            break;
                    }
                }
            }
            else
            {
                // Narrows a bisection bracket around xMin. The linear pass then picks the point
                // just below xMin; if xMin equals a grid point exactly, the strict comparisons
                // match nothing and the bracket's left end stands.
                int leftBound = 0;
                int rightBound = carrierExp.carrierCalc.X[info.indexXYE].Length - 1;
                int newLeftBound = leftBound, newRightBound = rightBound;
                var flgMudou = true;
                while (flgMudou)
                {
                    if (carrierExp.carrierCalc.X[info.indexXYE][(leftBound + rightBound) / 2] < info.xMin)
                    {
                        newLeftBound = leftBound;
                        leftBound = (leftBound + rightBound) / 2;
                    }
                    else
                    {
                        newRightBound = rightBound;
                        rightBound = (leftBound + rightBound) / 2;
                    }
                    if (!(leftBound != newLeftBound ||
                         (rightBound != newRightBound && rightBound - leftBound > 1)))
                        flgMudou = false;
                }
                for (int j = leftBound + 1, p = rightBound; j <= p; j++)
                    if (carrierExp.carrierCalc.X[info.indexXYE][j - 1] < info.xMin && carrierExp.carrierCalc.X[info.indexXYE][j] > info.xMin)
                        leftBound = j - 1;
                info.IndexXMin = leftBound;
            }

            if (!double.IsNaN(carrierExp.carrierCalc.Steps[info.indexXYE]))
            {
                info.IndexXMax = (int)((carrierExp.carrierCalc.X[info.indexXYE][(int)((info.xMax - carrierExp.carrierCalc.X[info.indexXYE][0]) / carrierExp.carrierCalc.Steps[info.indexXYE]) > 0 ? ((int)((info.xMax - carrierExp.carrierCalc.X[info.indexXYE][0]) / carrierExp.carrierCalc.Steps[info.indexXYE]) > carrierExp.carrierCalc.X[info.indexXYE].Length - 1 ? carrierExp.carrierCalc.X[info.indexXYE].Length - 1 : (int)((info.xMax - carrierExp.carrierCalc.X[info.indexXYE][0]) / carrierExp.carrierCalc.Steps[info.indexXYE])) : 0] - carrierExp.carrierCalc.X[info.indexXYE][0]) / carrierExp.carrierCalc.Steps[info.indexXYE]);
                // Ends on the first point at or above xMax. Example: xMax = 10.15 on the grid
                // above starts at 7 (10.14) and moves to 8 (10.16), so the window holds one point
                // beyond each limit.
                if (carrierExp.carrierCalc.X[info.indexXYE][info.IndexXMax] < info.xMax)
                {
                    while (info.IndexXMax < carrierExp.carrierCalc.X[info.indexXYE].Length - 2)
                    {
                        if (carrierExp.carrierCalc.X[info.indexXYE][info.IndexXMax] < info.xMax)
                            info.IndexXMax++;
                        else
                            break;
                    }
                }
                else
                {
                    while (info.IndexXMax > 1)
                    {
                        if (carrierExp.carrierCalc.X[info.indexXYE][info.IndexXMax - 1] > info.xMax)
                            info.IndexXMax--;
                        else
                            break;
                    }
                }
            }
            else
            {
                // Same bisection for xMax; the backward pass picks the first point above xMax.
                int leftBound = 0;
                int rightBound = carrierExp.carrierCalc.X[info.indexXYE].Length - 1;
                int newLeftBound = leftBound, newRightBound = rightBound;
                var flgMudou = true;
                while (flgMudou)
                {
                    if (carrierExp.carrierCalc.X[info.indexXYE][(leftBound + rightBound) / 2] < info.xMax)
                    {
                        newLeftBound = leftBound;
                        leftBound = (leftBound + rightBound) / 2;
                    }
                    else
                    {
                        newRightBound = rightBound;
                        rightBound = (leftBound + rightBound) / 2;
                    }
                    if (!(leftBound != newLeftBound ||
                         (rightBound != newRightBound && rightBound - leftBound > 1)))
                        flgMudou = false;
                }
                for (int j = rightBound - 1, p = leftBound; j >= p; j--)
                    if (carrierExp.carrierCalc.X[info.indexXYE][j + 1] > info.xMax && carrierExp.carrierCalc.X[info.indexXYE][j] < info.xMax)
                        rightBound = j + 1;
                info.IndexXMax = rightBound;
            }
        }

        /// <summary>
        /// Profile value at a measured x, used by CalculeYc and CalculeYcW.
        /// </summary>
        protected virtual double CalculeProfile(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double x) => throw new NotImplementedException();

        /// <summary>
        /// Profile value on the convolution grid, used by CalculeYNC, CalculeYNC2FT and the sampled
        /// path of CalculeYFT.
        /// </summary>
        protected virtual double CalculeProfileNC(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double x) => throw new NotImplementedException();

        /// <summary>
        /// Analytic transform value at an LC coordinate, used only on the analytic path of
        /// CalculeYFT.
        /// </summary>
        protected virtual Complex CalculeProfileFT(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double xL) => throw new NotImplementedException();

        /// <summary>
        /// First step of PreCalculeConv; CalculeYcW returns early when it leaves info.H as NaN.
        /// </summary>
        protected virtual void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info) => throw new NotImplementedException();

        protected virtual void CalculeHS(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info) => throw new NotImplementedException();

        /// <summary>
        /// Runs at the start of the shape methods, before any cutoff is derived from info.I0.
        /// </summary>
        protected virtual void CalculeIntensity(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info) => throw new NotImplementedException();

        internal virtual void CalculeArea(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info) => throw new NotImplementedException();

        protected virtual void CalculeBeta(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info) => throw new NotImplementedException();

        protected virtual void CalculeFwhm(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info) => throw new NotImplementedException();

        public virtual void NumericalConvolution(CarrierExperimental carrierExp, ProfileInfo info, ProfileInfo infoResult, bool isResult = false) => throw new NotImplementedException();

        public virtual IList<ReflectionToSubcomponent> GetSubcomponents(IList<int[]> equivalentReflections, CarrierPhase carrierPha) => throw new NotImplementedException();
        /// <summary>
        /// Sets each group's multiplicity to twice its count of equivalent reflections, so 4
        /// equivalents give 8. A null list does nothing.
        /// </summary>
        protected static void ApplyFriedelMultiplicity(IList<ReflectionToSubcomponent> groups)
        {
            if (groups is null)
                return;
            for (int j = 0; j < groups.Count; j++)
                groups[j].SetMult(groups[j].EquivalentReflections.Count * 2);
        }

        /// <summary>
        /// Last step of PreCalculeConv; the base version does nothing.
        /// </summary>
        protected virtual void VerifyInfo(ProfileInfo info) { }

        /// <summary>
        /// Fills results for this profile, then adds the Split's results as a child entry. The
        /// child list is created only when missing, so existing children are kept, and a null
        /// experimental carrier passes a null calculation carrier on.
        /// </summary>
        public virtual void GetResults(ResultsObjectsGeneral resultProfObj, CarrierExperimental? carrierExp, CarrierPhase? carrierPha, CarrierReflection? carrierRef)
        {
            GetterResultsObjectsMethods.GetResults(this, resultProfObj, carrierExp?.carrierCalc, carrierPha, carrierRef);
            if (Split is not null)
            {
                if (resultProfObj.Children is null)
                    resultProfObj.Children = new List<ResultsObjectsGeneral>();
                var resultSplit = new ResultsObjectsGeneral();
                GetterResultsObjectsMethods.GetResults(Split, resultSplit, carrierExp?.carrierCalc, carrierPha, carrierRef);
                resultProfObj.Children.Add(resultSplit);
            }
        }
    }
}
