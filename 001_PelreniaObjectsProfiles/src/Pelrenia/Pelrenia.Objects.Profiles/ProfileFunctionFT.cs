/*
 * Defines a peak directly in Fourier space: the first expression gives the real part and an
 * optional second one the imaginary part, both evaluated at xL and returned as a complex value.
 * Real-space evaluation is not offered, so CalculeProfile and CalculeProfileNC throw, and
 * CalculeH, CalculeHS and VerifyInfo do nothing. FWHM and integral breadth are reported as NaN.
 * The area is integrated numerically from info.Y on the convolution grid XNC. CalculeIntensity
 * works like ProfileFunction's, but places the peak at 0 when computing on the convolution grid.
 */
using System;
using System.Runtime.CompilerServices;
using Pelrenia.Enumerators;
using Pelrenia.Objects;
using Pelrenia.Objects.AllCarriers;
using System.Numerics;
using Pelrenia.Objects.Profiles;
using BaseLibrary.Numbers;

namespace Pelrenia.Objects.Profiles;

public class ProfileFunctionFT : ProfileBase
{
    /// <summary>
    /// Nine flags with the fifth cleared, matching the one-parameter expression in ProfileFunction.
    /// </summary>
    private static readonly bool[] _dependences = [true, true, true, true, false, true, true, true, true];
    protected override bool[] Dependences => _dependences;

    /// <summary>
    /// Accepted signatures: real part only, or real and imaginary parts.
    /// </summary>
    private static readonly PropertyType[][] _parametersType =
    [
        [PropertyType.VerifyFunction],
        [PropertyType.VerifyFunction, PropertyType.VerifyFunction]
    ];

    private static string[][] _parameterIdentifier =
    [
        ["FunctionReal"],
        ["FunctionReal", "FunctionImag"]
    ];

    protected override PropertyType[][] ParametersType => _parametersType;
    protected override string[][] ParametersIdentifier => _parameterIdentifier;
    public override bool IsCutoff => false;

    public override bool CanRealSpace => false;

    public override bool HasSpecialNumConv => false;

    public virtual bool AnalytConvVoigt => false;

    protected override bool? SpaceDefault => true;

    internal override bool IsSymmetric => false;

    public override bool CanFFTSpace => true;

    public ProfileFunctionFT(ObjectFields fields, ProfileLevel level)
        : base(fields, level) { }

    protected override bool ProcessChildren(ObjectFields field) => false;

    protected override void VerifyProcess() { }

    /// <summary>
    /// Real-space forms are not available for a Fourier-space profile (CanRealSpace is false);
    /// calling either one throws.
    /// </summary>
    protected override double CalculeProfile(CarrierExperimental carrierExp, CarrierPhase carrierPha,
        CarrierReflection carrierRef, ProfileInfo info, double x)
        => throw new Exception();

    protected override double CalculeProfileNC(CarrierExperimental carrierExp, CarrierPhase carrierPha,
        CarrierReflection carrierRef, ProfileInfo info, double x)
        => throw new Exception();

    protected override Complex CalculeProfileFT(CarrierExperimental carrierExp, CarrierPhase carrierPha,
        CarrierReflection carrierRef, ProfileInfo info, double xL)
    {
        // Constant case: when values can be calculated beforehand and no expression depends on x,
        // the precomputed dParameters are returned without evaluating any node.
        if (CanCalculateBefore && !Parameters.Any(p => p.ValueDecimal.IsXDependent))
        {
            // A lone real part converts implicitly to a complex value with a zero imaginary part.
            if (Parameters?.Count == 1)
                return dParameters[0];
            return new Complex(dParameters[0], dParameters[1]);
        }
        // Otherwise each expression is evaluated at xL, with NaN as the alias carrier's first
        // value.
        if (Parameters?.Count == 1)
            return pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef,
                    new CarrierAlias(double.NaN, xL));
        return new Complex(pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef,
                    new CarrierAlias(double.NaN, xL)), pools.EvaluateNode(Parameters[1].ValueDecimal, carrierExp.carrierCalc, carrierRef,
                    new CarrierAlias(double.NaN, xL)));
    }

    /// <summary>
    /// No width or shape step is derived from a Fourier-space expression.
    /// </summary>
    protected override void CalculeHS(CarrierExperimental carrierExp, CarrierPhase carrierPha,
        CarrierReflection carrierRef, ProfileInfo info)
    { }

    protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha,
        CarrierReflection carrierRef, ProfileInfo info)
    { }

    internal override void CalculeArea(CarrierExperimental carrierExp, CarrierPhase carrierPha,
        CarrierReflection carrierRef, ProfileInfo info)
    {
        // Always integrates on the convolution grid XNC, whereas ProfileFunction uses the data
        // grid unless isCalculeNC is set.
        info.Area = ProfileMethods.CalculeNumericArea(info.Y, carrierExp.XNC, info.Step);
    }

    protected override void CalculeBeta(CarrierExperimental carrierExp, CarrierPhase carrierPha,
        CarrierReflection carrierRef, ProfileInfo info)
    {
        // No integral breadth is derived here, so Beta stays NaN.
        info.Beta = double.NaN;
    }

    protected override void CalculeFwhm(CarrierExperimental carrierExp, CarrierPhase carrierPha,
        CarrierReflection carrierRef, ProfileInfo info)
    {
        // No FWHM is derived from a Fourier-space expression, so it stays NaN.
        info.Fwhm = double.NaN;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected override void CalculeIntensity(CarrierExperimental carrierExp, CarrierPhase carrierPha,
        CarrierReflection carrierRef, ProfileInfo info)
    {
        // With three parameters, I0 comes from the third. Otherwise the real-part expression is
        // evaluated at the peak with width H; the peak sits at 0 on the convolution grid
        // (peak-relative coordinates) and at xPeak otherwise.
        if (Parameters.Count == 3)
            info.I0 = pools.EvaluateNode(Parameters[2].ValueDecimal, carrierExp.carrierCalc, carrierRef,
                new CarrierAlias());
        else
        {
            info.CarrierAliasProfile ??= new CarrierAliasProfile();
            var carrier = info.CarrierAliasProfile;
            if (carrier.Fwhm != info.H)
                carrier.SetFwhm(info.H);
            info.I0 = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef,
                new CarrierAlias(carrier, carrierRef.isCalculeNC ? 0 : info.xPeak));
        }
        // For a split peak, the left and right peak values are taken the same way with fresh
        // carriers of width H·(1−Split) and H·(1+Split).
        if (info.Split != 0)
        {
            info.CarrierAliasProfile ??= new CarrierAliasProfile();
            info.I0Left = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef,
                new CarrierAlias(new CarrierAliasProfile(info.H * (1 - info.Split), double.NaN),
                carrierRef.isCalculeNC ? 0 : info.xPeak));
            info.I0Rigth = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef,
                new CarrierAlias(new CarrierAliasProfile(info.H * (1 + info.Split), double.NaN),
                carrierRef.isCalculeNC ? 0 : info.xPeak));
        }
    }

    protected override void VerifyInfo(ProfileInfo info)
    { }
}
