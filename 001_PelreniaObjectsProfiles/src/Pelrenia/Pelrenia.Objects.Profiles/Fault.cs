/*
 * Models planar-fault broadening for FCC phases, which the code identifies as Laue 9 or 10, using
 * a probability alpha and a probability beta, each between 0 and 1. The profile works only in
 * Fourier space, is asymmetric, and needs reflections split into subfamilies. FaultMethods groups
 * equivalent reflections by l0·σ. CalculeHS stores alpha and beta plus the per-reflection integers
 * and coefficients in info.C. CalculeProfileFT builds a complex coefficient from those values, and
 * area, integral breadth and FWHM are left as NaN.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BaseLibrary.Collections;
using BaseLibrary.Numbers;
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects.ObjectsBase;
using Pelrenia.Math;
using Pelrenia.Results;

namespace Pelrenia.Objects.Profiles;

public class Fault : ProfileBase
{
    #region fields

    private static PropertyType[][] _parametersType =[
        [PropertyType.Microstructure, PropertyType.Microstructure]
        ];
    protected override PropertyType[][] ParametersType => _parametersType;

    private static string[][] _parameterIdentifier =
    [
        ["faultalpha","faultbeta"]
        ];
    protected override string[][] ParametersIdentifier => _parameterIdentifier;

    /// <summary>
    /// Alpha and beta are both bounded to the closed range 0 to 1, with the minimum of 0 here and
    /// the maximum of 1 in the next table.
    /// </summary>
    private static (int, object, bool)[][] _parameterMin = new (int, object, bool)[][]
    {
        [(0, 0, true),(1, 0, true)]// alpha & beta
    };

    protected override (int, object, bool)[][] ParameterMin => _parameterMin; 

    private static (int, object, bool)[][] _parameterMax = new(int, object, bool)[][]
    {
        [(0, 1, true),(1, 1, true)]// alpha & beta
    };

    protected override (int,object,bool)[][] ParameterMax => _parameterMax;

    /// <summary>
    /// These flags make the base class use only the FFT path, give no cutoff or special
    /// convolution, and ask for subfamily reflections through GetSubcomponents.
    /// </summary>
    public override bool IsCutoff => false;

    public override bool CanRealSpace => false;

    public override bool CanFFTSpace => true;

    internal override bool IsSymmetric => false;

    public override bool HasSpecialNumConv => false;

    protected override bool? SpaceDefault => true;

    public override bool NeedSubFamilyReflection => true;

    public Fault(ObjectFields fields, ProfileLevel level): base(fields, level)
    {
    }

    /// <summary>
    /// Returns false, so no child objects are processed for a fault.
    /// </summary>
    protected override bool ProcessChildren(ObjectFields field)
    {
        return false;
    }

    #endregion

    #region calcule

    /// <summary>
    /// Does nothing; all of this profile's state is set in CalculeHS.
    /// </summary>
    protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        return;
    }

    /// <summary>
    /// Non-cubic phases get an error and return before anything is written to info.
    /// </summary>
    protected override void CalculeHS(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        // 1. the FCC faults family only for FCC
        if (carrierPha.Laue != 9 && carrierPha.Laue != 10)
        {
            pools.ErrorsWrite(this.Line, (int)ErrorCode.ProfileConditionDependencies, this.ObjectClass, "The Fault model only can be used for FCC structure.");
            return;
        }

        // 2. create the space to save
        if (info.HSPartial == null || info.HSPartial.Length != 2)
            info.HSPartial = new double[2];
        // HS is marked NaN; the values used later are alpha and beta in HSPartial and the entries
        // in C.
        if (!double.IsNaN(info.HS))
            info.HS = double.NaN;

        // 3. extract the parameters.
        if (this.CanCalculateBefore)
        { 
            info.HSPartial[0] = this.dParameters![0];
            info.HSPartial[1] = this.dParameters![1];
        }
        else
        {
            info.HSPartial[0] = this.pools.EvaluateNode(this.Parameters![0].ValueDecimal, carrierExp.carrierCalc, carrierRef);
            info.HSPartial[1] = this.pools.EvaluateNode(this.Parameters![1].ValueDecimal, carrierExp.carrierCalc, carrierRef);
        }

        // 4. calcule the C.
        double alpha = info.HSPartial![0];
        double beta = info.HSPartial![1];
        int l0 = FaultMethods.CalculeL0(carrierRef!.HKL!);
        int sigmal0 = FaultMethods.CalculeSigmaL0(l0);
        int h02 = FaultMethods.Calculeh02(carrierRef.HKL!);
        double B = 0;
        double a = 0;
        (B, a) = FaultMethods.Coefficients(alpha, beta);
        // C is laid out as [l0, σ, h², then the two values from Coefficients], and
        // CalculeProfileFT reads it back by these positions.
        info.C = [l0, sigmal0, h02, a, B];
        // DSpacing is stored so that NeedRecomputeShape can detect a change in d.
        info.DSpacing = carrierRef != null ? carrierRef.d : double.NaN;
    }

    /// <summary>
    /// Collects d, alpha, beta and the five entries of C, using NaN for any that are missing, so
    /// the shape is rebuilt only when ShapeInputsChanged reports a difference.
    /// </summary>
    protected override bool NeedRecomputeShape(ProfileInfo info)
    {
        Span<double> span = [info.DSpacing, 
            info.HSPartial != null && info.HSPartial.Length > 0 ? info.HSPartial[0] : double.NaN,
            info.HSPartial != null && info.HSPartial.Length > 1 ? info.HSPartial![1] : double.NaN,
            info.C != null && info.C.Length > 0 ? info.C![0] : double.NaN,
            info.C != null && info.C.Length > 1 ? info.C![1] : double.NaN,
            info.C != null && info.C.Length > 2 ? info.C![2] : double.NaN,
            info.C != null && info.C.Length > 3 ? info.C![3] : double.NaN,
            info.C != null && info.C.Length > 4 ? info.C![4] : double.NaN];
        return info.ShapeInputsChanged(span);
    }

    /// <summary>
    /// The real part is a power decay in |xL|, the imaginary part is scaled by beta and by the
    /// signs of xL and l0, and both are multiplied by a phase factor. When σ = 0 (l0 divisible by
    /// 3) the result is exactly 1.
    /// </summary>
    protected override Complex CalculeProfileFT(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double xL)
    {
        double beta = info.HSPartial![1];
        double l0 = info.C![0];
        double sigma0 = info.C![1];
        double h02 = info.C![2];
        double B = info.C![3];
        double a = info.C![4];
        double q = 1 / carrierRef.d;

        /// <summary>
        /// real part
        /// </summary>
        double exp;
        // At xL = 0, σ = 0, or a base of 1, the power is exactly 1, so the profile stays
        // normalised at the origin.
        if (xL == 0 || sigma0 == 0 || a == 1)
            exp = 1;
        else
        {
            exp = System.Math.Pow(a, System.Math.Abs(0.5 * xL * q * (l0 / h02) * sigma0));
            // An infinite power is replaced by 0 when xL·l0·σ is negative.
            if (NumbersMethods.IsInfinity(exp) && (xL * l0 * sigma0) < 0)
                exp = 0;
        }

        /// <summary>
        /// imaginary part
        /// </summary>
        double imaginary;
        // The imaginary part is zero at the origin and for reflections with σ = 0, so those
        // coefficients stay real.
        if (sigma0 == 0 || xL == 0)
            imaginary = 0;
        else
            imaginary = -exp * sigma0 * (xL < 0 ? -1 : 1) * (l0 < 0 ? -1 : 1) * beta / B;

        /// <summary>
        /// split
        /// </summary>
        double split;
        // The split is proportional to q·(l0/h²)·σ, so for example a (2,0,0) reflection gets σ =
        // -1 and its split has the opposite sign of the bracket times q/2.
        if (sigma0 == 0)
            split = 0;
        else
            split = -(1 / (2 * System.Math.PI) * System.Math.Atan(B / (1 - beta)) - 1.0 / 6) * q * (l0 / h02) * sigma0;

        /// <summary>
        /// shift
        /// </summary>
        Complex ftSplit;
        // The shift multiplies by exp(-i·2π·split·xL), the same phase form used in
        // DislocationLanvono.
        if (split == 0)
            ftSplit = new Complex(1, 0);
        else
            ftSplit = new Complex(System.Math.Cos(split * 2 * System.Math.PI * xL), -System.Math.Sin(split * 2 * System.Math.PI * xL));

        return new Complex(exp, imaginary)* ftSplit;
    }

    /// <summary>
    /// Groups the equivalent reflections by FaultMethods and attaches this profile to each group,
    /// so that each subcomponent is calculated with its own l0 and σ.
    /// </summary>
    public override IList<ReflectionToSubcomponent> GetSubcomponents(IList<int[]> equivalentReflections, CarrierPhase carrierPha)
    {
        var list = FaultMethods.GetSubcomponents(equivalentReflections);
        list.Foreach(item => item.SetProfile(this));
        return list;
    }

    #endregion

    #region calcule area beta fwhm

    /// <summary>
    /// Area, integral breadth and FWHM are not computed for this profile and are always NaN.
    /// </summary>
    internal override void CalculeArea(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        info.Area = double.NaN;
    }

    protected override void CalculeBeta(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        info.Beta = double.NaN;
    }

    protected override void CalculeFwhm(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        info.Fwhm = double.NaN;
    }

    #endregion

    #region verify info

    /// <summary>
    /// Reports alpha or beta below zero separately, each against its own parameter node.
    /// </summary>
    protected override void VerifyInfo(ProfileInfo info)
    {
        if (info.HSPartial[0] < 0)
            this.pools.AddErrorNode(this.TerminalLevel, this.Line, (int)ErrorCode.ProfileConditionDependencies, this.ObjectClass, "The alpha of Fault must be greater than or equal to zero.", this.Parameters?[0]?.ValueDecimal);
        if (info.HSPartial[1] < 0)
            this.pools.AddErrorNode(this.TerminalLevel, this.Line, (int)ErrorCode.ProfileConditionDependencies, this.ObjectClass, "The beta of Fault must be greater than or equal to zero.", this.Parameters?[1]?.ValueDecimal);
    }

    #endregion
}
