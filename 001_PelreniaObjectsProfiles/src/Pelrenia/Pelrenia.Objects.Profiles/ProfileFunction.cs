/*
 * Evaluates a user-written expression as a real-space peak shape, optionally with an explicit FWHM
 * as second parameter and, when a third parameter exists, an intensity. CalculeH fills info.H and
 * info.I0 either from precomputed dParameters or by evaluating the parameter nodes.
 * CalculeIntensity then records the peak value I0 and, for a split peak, the left and right peak
 * values I0Left and I0Rigth, which CalculeProfile and CalculeProfileNC divide by. Both profile
 * methods share one CarrierAliasProfile cached on the ProfileInfo and push a new FWHM or I0 into
 * it only when the value differs. A split peak evaluates the same expression with a narrower width
 * on the left and a wider one on the right.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using BaseLibrary.Numbers;
using Pelrenia.Enumerators;
using Pelrenia.Objects;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles;

public class ProfileFunction : ProfileBase
{
    /// <summary>
    /// Two accepted signatures: the expression alone, or the expression followed by a FWHM
    /// expression; the identifier rows below follow the same order.
    /// </summary>
    private static readonly PropertyType[][] _parametersType =
    [
        [PropertyType.VerifyFunction],
        [PropertyType.VerifyFunction, PropertyType.VerifyFunction]
    ];

    private static string[][] _parameterIdentifier =
    [
        ["Function"],
        ["Function", "FWHM"]
    ];

    /// <summary>
    /// Only the two-parameter form sets a lower bound, on index 1 (the FWHM) with value 0; the
    /// one-parameter form has no bounds (null).
    /// </summary>
    private static (int, object, bool)[][] _parameterMin =
    [
        null,
        [(1, 0, false)]
    ];

    /// <summary>
    /// Nine flags per parameter. The expression of the one-parameter form clears the fifth flag,
    /// the expression of the two-parameter form sets all nine, and the FWHM clears the first and
    /// fifth.
    /// </summary>
    private static bool[] dependenceFunction1 = [true, true, true, true, false, true, true, true, true];
    private static bool[] dependenceFunction2 = [true, true, true, true, true, true, true, true, true];
    private static bool[] dependenceFwhm = [false, true, true, true, false, true, true, true, true];

    /// <summary>
    /// Pairs each parameter index with its flag array, one row per signature in the same order as
    /// _parametersType.
    /// </summary>
    private static (int, bool[])[][] _parameterSpecificDependences =
    [
        [(0, dependenceFunction1)],
        [(0, dependenceFunction2), (1, dependenceFwhm)]
    ];

    protected override PropertyType[][] ParametersType => _parametersType;
    protected override string[][] ParametersIdentifier => _parameterIdentifier;

    protected override (int, object, bool)[][] ParameterMin => _parameterMin;

    protected override (int, bool[])[][] ParameterDependences => _parameterSpecificDependences;

    public override bool IsCutoff => false;

    public override bool CanRealSpace => true;

    public override bool HasSpecialNumConv => false;

    public virtual bool AnalytConvVoigt => false;

    protected override bool? SpaceDefault => null;

    /// <summary>
    /// A peak counts as symmetric when no Split is set or when it is zero.
    /// </summary>
    internal override bool IsSymmetric => Split == null || Split.IsZero;

    public override bool CanFFTSpace => false;

    public ProfileFunction(ObjectFields fields, ProfileLevel level)
        : base(fields, level) { }

    protected override void VerifyProcess()
    {
        // Split needs the explicit FWHM because the left and right widths are derived from it as
        // H·(1−Split) and H·(1+Split).
        if (Split != null && Parameters.Count < 2)
            pools.ErrorsWrite(Line, 1143, ObjectClass,
                $"Split can be assigned together an explicit fwhm (second parameter)");
    }

    protected override double CalculeProfile(CarrierExperimental carrierExp, CarrierPhase carrierPha,
        CarrierReflection carrierRef, ProfileInfo info, double x)
    {
        // The carrier is created once per ProfileInfo and reused for every x, so later calls only
        // pay for the value comparisons below.
        var carrier = info.CarrierAliasProfile ??= new CarrierAliasProfile();

        if (Parameters?.Count > 2 && carrier.I0 != info.I0)
            carrier.SetI0(info.I0);

        // Unsplit peak: the carrier gets the full width H, but only when a FWHM parameter exists;
        // with the expression alone its width is not touched.
        if (info.Split == 0)
        {
            if (Parameters?.Count > 1 && carrier.Fwhm != info.H) carrier.SetFwhm(info.H);

            return pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef,
                new CarrierAlias(carrier, x));
        }

        // Left half, x on or before the peak: width H·(1−Split), scaled by I0/I0Left.
        // CalculeIntensity set I0Left to the expression's value at xPeak with this same width, so
        // this half reaches I0 at the peak. Example: H = 0.1 and Split = 0.2 give 0.08 here and
        // 0.12 on the right.
        if (x <= info.xPeak)
        {
            if (carrier.Fwhm != info.H * (1 - info.Split))
                carrier.SetFwhm(info.H * (1 - info.Split));

            return pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef,
                       new CarrierAlias(carrier, x)) *
                   info.I0 / info.I0Left;
        }

        // Right half: width H·(1+Split), scaled by I0/I0Rigth so both halves meet at I0 at xPeak.
        if (carrier.Fwhm != info.H * (1 + info.Split))
            carrier.SetFwhm(info.H * (1 + info.Split));

        return pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef,
                   new CarrierAlias(carrier, x)) *
               info.I0 / info.I0Rigth;
    }

    /// <summary>
    /// Same as CalculeProfile except that x is measured from the peak: the expression receives x +
    /// xPeak, and the sign of x picks the side of a split peak.
    /// </summary>
    protected override double CalculeProfileNC(CarrierExperimental carrierExp, CarrierPhase carrierPha,
        CarrierReflection carrierRef, ProfileInfo info, double x)
    {
        var carrier = info.CarrierAliasProfile ??= new CarrierAliasProfile();

        if (Parameters?.Count > 2 && carrier.I0 != info.I0)
            carrier.SetI0(info.I0);

        if (info.Split == 0)
        {
            if (Parameters?.Count > 1 && carrier.Fwhm != info.H) carrier.SetFwhm(info.H);

            return pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef,
                new CarrierAlias(carrier, x + info.xPeak));
        }

        if (x <= 0)
        {
            if (carrier.Fwhm != info.H * (1 - info.Split))
                carrier.SetFwhm(info.H * (1 - info.Split));

            return pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef,
                       new CarrierAlias(carrier, x + info.xPeak)) *
                   info.I0 / info.I0Left;
        }

        if (carrier.Fwhm != info.H * (1 + info.Split))
            carrier.SetFwhm(info.H * (1 + info.Split));

        return pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef,
                   new CarrierAlias(carrier, x + info.xPeak)) *
               info.I0 / info.I0Rigth;
    }

    protected override System.Numerics.Complex CalculeProfileFT(CarrierExperimental carrierExp, CarrierPhase carrierPha,
        CarrierReflection carrierRef, ProfileInfo info, double xL)

    {
        // No Fourier-space form exists for this profile (CanFFTSpace is false); any call throws.
        throw new Exception();
    }

    protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha,
        CarrierReflection carrierRef, ProfileInfo info)
    {
        // H stays 0 when only the expression is given.
        info.H = 0;
        // When parameters can be calculated beforehand, their values are read from dParameters.
        // Otherwise the FWHM and intensity nodes are evaluated with an empty alias carrier.
        if (CanCalculateBefore)
        {
            if (Parameters.Count > 1)
                info.H = dParameters[1];
            if (Parameters.Count > 2)
                info.I0 = dParameters[2];
        }
        else
        {
            if (Parameters.Count > 1)
            {
                var result = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierExp.carrierCalc, carrierRef,
                    new CarrierAlias());
                info.H = result;
            }

            if (Parameters.Count > 2)
            {
                var result = pools.EvaluateNode(Parameters[2].ValueDecimal, carrierExp.carrierCalc, carrierRef,
                    new CarrierAlias());
                info.I0 = result;
            }
        }
    }

    internal override void CalculeArea(CarrierExperimental carrierExp, CarrierPhase carrierPha,
        CarrierReflection carrierRef, ProfileInfo info)
    {
        // info.Y is on the convolution grid XNC in CalculeYNC, else on the data grid.
        info.Area = carrierRef.isCalculeNC ? ProfileMethods.CalculeNumericArea(info.Y, carrierExp.XNC, info.Step)
            : ProfileMethods.CalculeNumericArea(carrierExp, info);
    }

    protected override void CalculeBeta(CarrierExperimental carrierExp, CarrierPhase carrierPha,
        CarrierReflection carrierRef, ProfileInfo info)
    {
        // An arbitrary expression yields no integral breadth, so Beta is NaN.
        info.Beta = double.NaN;
    }

    protected override void CalculeFwhm(CarrierExperimental carrierExp, CarrierPhase carrierPha,
        CarrierReflection carrierRef, ProfileInfo info)
    {
        // The FWHM is reported only when one was given explicitly; with the expression alone it is
        // unknown.
        if (Parameters.Count > 1)
            info.Fwhm = info.H;
        else
            info.Fwhm = double.NaN;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected override void CalculeIntensity(CarrierExperimental carrierExp, CarrierPhase carrierPha,
        CarrierReflection carrierRef, ProfileInfo info)
    {
        var carrier = info.CarrierAliasProfile ??= new CarrierAliasProfile();

        // With a third parameter, I0 comes from it; otherwise I0 is the expression's value at
        // xPeak with width H.
        if (Parameters.Count == 3)
            info.I0 = pools.EvaluateNode(Parameters[2].ValueDecimal, carrierExp.carrierCalc, carrierRef,
                new CarrierAlias());
        else
        {
            if (carrier.Fwhm != info.H)
                carrier.SetFwhm(info.H);

            info.I0 = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef,
                new CarrierAlias(carrier, info.xPeak));
        }

        // For a split peak, each half's own peak value is taken at xPeak with a fresh carrier of
        // width H·(1−Split) or H·(1+Split); the profile methods divide by these.
        if (info.Split != 0)
        {
            info.I0Left = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef,
                new CarrierAlias(new CarrierAliasProfile(info.H * (1 - info.Split), double.NaN), info.xPeak));
            info.I0Rigth = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef,
                new CarrierAlias(new CarrierAliasProfile(info.H * (1 + info.Split), double.NaN), info.xPeak));
        }
    }

    protected override void VerifyInfo(ProfileInfo info)
    {
        // A NaN FWHM is reported with code 2210 and a zero or negative one with 2220, attached to
        // the FWHM node.
        if (Parameters.Count > 1)
        {
            if (info.H.IsNaN() || info.H <= 0)
                pools.AddErrorNode(TerminalLevel, Line, info.H.IsNaN() ? 2210 : 2220, ObjectClass,
                    string.Create(CultureInfo.InvariantCulture,
                        $"FWHM must be more than 0 (excluding): Current {info.H:G3} for {info.PeakToString()}"),
                    Parameters[1].ValueDecimal);
        }

        // The same check applies to I0 when a third parameter exists, attached to the third
        // parameter's node when there are exactly three.
        if (Parameters.Count > 2)
            if (info.I0.IsNaN() || info.I0 <= 0)
                pools.AddErrorNode(TerminalLevel, Line, info.I0.IsNaN() ? 2210 : 2220, ObjectClass,
                    string.Create(CultureInfo.InvariantCulture,
                        $"Intensity I0 must be more than 0: Current {info.I0:G3} for {info.PeakToString()}"),
                    Parameters.Count == 3 ? Parameters[2].ValueDecimal : Parameters[0].ValueDecimal);
    }
}
