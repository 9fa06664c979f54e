/*
 * Computes a microstrain profile for cubic structures in which the Adler-Houska coefficients A and
 * B are scaled by a dislocation contrast factor built from e1, e2 and the H2 value of each
 * reflection. CalculeHS writes A and B into HSPartial and the contrast factor into k, VerifyInfo
 * checks them, and CalculeProfileFT turns them into the Fourier coefficient at distance xL with an
 * optional Split phase. GetStrainModel packages the same contrast-times-strain expression as a
 * function of hkl and L for the 3D strain images from GetResults3DData. Unlike MicrostrainPAH, the
 * contrast factor has no (d / a)^4 scaling and the parameter count is fixed at four.
 */
using System.Globalization;
using System.Numerics;
using BaseLibrary.Math;
using BaseLibrary.Numbers;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects.ObjectsBase;
using Pelrenia.Objects;
using Pelrenia.Results;

namespace Pelrenia.Objects.Profiles;

/// <summary>
///   Mean-square-strain microstrain model for cubic structures, using the Adler-Houska
///   form (parameters A and B) and the dislocation contrast factor computed from
///   e1, e2 and H^2 of the peak.
/// </summary>
[ClassRegister(
    HistogramType.MicroStrainPerPeak | HistogramType.MicroStrain3D, Category.VoigtType)]
public class MicrostrainWUAH : DislocationBase, IStrainProfile, I3DImage
{
    private static PropertyType[][] _parametersType =
    [
        new PropertyType[4]
    ];

    /// <summary>
    /// The order is fixed: A and B at positions 0 and 1, then e1 and e2 at 2 and 3, matching the
    /// dParameters indices read below.
    /// </summary>
    private static string[][] _parameterIdentifier = [["A", "B", "e1", "e2"]];

    private static (int min, object value, bool include)[][] _parameterMin =
    [
        [(0, 0, true), (1, 0, true), (2, 0, true)]
    ];

    /// <summary>
    /// Validation of parameters type
    /// </summary>
    protected override PropertyType[][] ParametersType
    {
        get { return _parametersType; }
    }
    /// <summary>
    /// Validation of parameters identifier
    /// </summary>
    protected override string[][] ParametersIdentifier
    {
        get { return _parameterIdentifier; }
    }
    /// <summary>
    /// Validation of parameters minimum values
    /// </summary>
    protected override (int, object, bool)[][] ParameterMin
    {
        get { return _parameterMin; }
    }

    #region 3D methods

    /// <summary>
    /// carrierCalc is not used; only the metric tensors and symmetry codes reach StrainImages.
    /// </summary>
    public Results3DData[] GetResults3DData(CarrierToCalcule carrierCalc, iMatrix G, iMatrix GS, byte lattice,
        byte axisChoice, byte laue)
    {
        return StrainImages(G, GS, lattice, axisChoice, laue);
    }

    /// <summary>
    /// Returns null unless the parameters are already numbers, both metric tensors exist, exactly
    /// four values are present, none is NaN, and A and B are not both zero.
    /// </summary>
    protected override StrainModel? GetStrainModel(iMatrix G, iMatrix GS, byte lattice, byte axisChoice, byte laue)
    {
        if (!CanCalculateBefore || dParameters == null || G == null || GS == null) return null;
        // the H2-dependent form is defined for cubic structures only
        if (laue != 9 && laue != 10) return null;
        if (dParameters.Length != 4) return null;
        var alpha = dParameters[0];
        var beta = dParameters[1];
        var e1 = dParameters[2];
        var e2 = dParameters[3];
        if (double.IsNaN(alpha) || double.IsNaN(beta) || double.IsNaN(e1) || double.IsNaN(e2)) return null;
        if (alpha == 0 && beta == 0) return null;
        ISphericalHarmonic sh = new SHJarvinen();
        sh.SetSymmetry(laue, lattice, axisChoice);
        // Each hkl gets its own contrast factor from H2, which then enters the Adler-Houska strain
        // at length L. G and GS are only checked for null here and take no part in the value.
        Func<double[], double, double> value = (hkl, L) =>
        {
            var h2 = DislocationMethods.DislocationH2(hkl[0], hkl[1], hkl[2]);
            var C = DislocationMethods.DislocationC(e1, e2, h2);
            return DislocationMethods.MeanSquareStrainAdlerHouska(C, alpha, beta, L);
        };
        return new StrainModel(value, sh,
            string.Create(CultureInfo.InvariantCulture,
                $"Adler-Houska model, alpha {alpha:G4}, beta {beta:G4}"));
    }

    #endregion

    #region structural methods
    public MicrostrainWUAH(ObjectFields fields, ProfileLevel level) : base(fields, level)
    {
    }
    /// <summary>
    /// Non-cubic phases write error 2220 and return before info is touched. Otherwise HS becomes
    /// NaN, A and B go into HSPartial, and e1 and e2 come from dParameters or are evaluated per
    /// reflection. They are then combined with H2 into k.
    /// </summary>
    protected override void CalculeHS(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef,
        ProfileInfo info)
    {
        if (pools.IsCancel) return;
        if (carrierPha.Laue != 9 && carrierPha.Laue != 10)
        {
            pools.ErrorsWrite(Line!, 2220, ObjectClass,
                $"The profile {ObjectClass} only can be used for cubic structure.");
            return;
        }

        if (info.HSPartial == null || info.HSPartial.Length != 2)
            info.HSPartial = new double[2];
        if (!double.IsNaN(info.HS))
            info.HS = double.NaN;
        double e1, e2;
        // Precomputed numbers are used as they are. Otherwise every expression is evaluated for
        // this reflection, so each peak may get its own e1 and e2.
        if (CanCalculateBefore)
        {
            info.HSPartial[0] = dParameters![0];
            info.HSPartial[1] = dParameters[1];
            e1 = dParameters[2];
            e2 = dParameters[3];
        }
        else
        {
            info.HSPartial[0] = pools.EvaluateNode(Parameters![0].ValueDecimal!,
                carrierExp.carrierCalc, carrierRef);
            info.HSPartial[1] = pools.EvaluateNode(Parameters[1].ValueDecimal!,
                carrierExp.carrierCalc, carrierRef);
            e1 = pools.EvaluateNode(Parameters[2].ValueDecimal!, carrierExp.carrierCalc, carrierRef);
            e2 = pools.EvaluateNode(Parameters[3].ValueDecimal!, carrierExp.carrierCalc, carrierRef);
        }

        // H2 of the reflection is also stored in I0Rigth, with I0Left fixed at 1, so both slots
        // are overwritten on every call.
        var H2hkl = DislocationMethods.DislocationH2(carrierRef.HKL);
        info.I0Left = 1;
        info.I0Rigth = H2hkl;
        info.k = DislocationMethods.DislocationC(e1, e2, H2hkl);
    }

    /// <summary>
    /// Same transform as MicrostrainPAH: exactly 1 at xL = 0, otherwise exp(-c·(1/d)^2·k·(A·xL +
    /// B·xL^2)). With positive k, A and B, a larger k or a smaller d damps the coefficient faster.
    /// </summary>
    protected override Complex CalculeProfileFT(CarrierExperimental carrierExp,
        CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double xL)
    {
        Complex u;
        if (xL == 0)
            u = 1;
        else
            u = System.Math.Exp(-19.739208802178716 * MathMethods.IntPow(1 / carrierRef.d, 2) * info.k *
                         (info.HSPartial![0] * xL + info.HSPartial[1] * MathMethods.IntPow(xL, 2)));
        // Without a split Dh stays 1 and u is returned as is. With Split = 0.25 and xL = 1, Dh =
        // cos(π/2) - i·sin(π/2) ≈ -i, a quarter-turn phase.
        Complex Dh;
        bool haveSplit = info.Split != 0;
        if (haveSplit)
            Dh = new Complex(System.Math.Cos(info.Split * 2 * System.Math.PI * xL),
                -System.Math.Sin(info.Split * 2 * System.Math.PI * xL));
        else
            Dh = 1;
        if (haveSplit)
            return u * Dh;
        else return u;
    }

    /// <summary>
    /// Reports a non-positive k with code 2220 and a NaN k with code 2210; the byte passed with the
    /// contrast nodes is 2 for NaN and 3 otherwise. NaN coefficients and an all-zero A and B pair
    /// are reported as in MicrostrainPAH.
    /// </summary>
    protected override void VerifyInfo(ProfileInfo info)
    {
        // dislocation contrast factor must be strictly positive
        if (info.k.IsNaN() || info.k <= 0)
        {
            var contrastNodes = ContrastFactorNodes();
            pools.AddErrorNode(TerminalLevel, Line!, info.k.IsNaN()? 2210:2220, ObjectClass,
                $"Contrast factor of {ObjectClass} must be more than zero. Current " +
                $"{info.k.ToString("G4", CultureInfo.InvariantCulture)} " +
                $"for {info.PeakToString()}",
                contrastNodes);
            pools.ProcessNodeProblemsWhitoutVariables(contrastNodes,
                "Contrast factor", ObjectClass,
                (byte)(info.k.IsNaN() ? 2 : 3), 0);
        }

        if (info.HSPartial![0].IsNaN())
            pools.AddErrorNode(TerminalLevel, Line!, 2210, ObjectClass,
                $"The first parameter of {ObjectClass} could not be NaN. Current " +
                $"{info.HSPartial[0].ToString("G4", CultureInfo.InvariantCulture)} " +
                $"for {info.PeakToString()}", Parameters?[0]?.ValueDecimal);

        if (info.HSPartial[1].IsNaN())
            pools.AddErrorNode(TerminalLevel, Line!, 2210, ObjectClass,
                $"The second parameter of {ObjectClass} could not be NaN. Current " +
                $"{info.HSPartial[1].ToString("G4", CultureInfo.InvariantCulture)} " +
                $"for {info.PeakToString()}", Parameters?[1]?.ValueDecimal);

        // A and B both zero are reported once, citing both parameter expressions together.
        if (info.HSPartial[0] == 0 && info.HSPartial[1] == 0)
            pools.AddErrorNode(TerminalLevel, Line!, 2210, ObjectClass,
                $"The first and second parameters of {ObjectClass} could not be simunateously zero. Current " +
                $"{info.HSPartial[0].ToString("G4", CultureInfo.InvariantCulture)} and " +
                $"{info.HSPartial[1].ToString("G4", CultureInfo.InvariantCulture)} " +
                $"for {info.PeakToString()}",
                [Parameters?[0]?.ValueDecimal, Parameters?[1]?.ValueDecimal], false);
    }

    /// <summary>
    /// The strain-parameter expressions (all parameters except the first two), which feed
    /// the contrast factor, for diagnostic reporting.
    /// </summary>
    private IReadOnlyList<Node> ContrastFactorNodes()
    {
        // With the four fixed parameters this yields the e1 and e2 expressions, or fewer if either
        // is null.
        var nodes = new List<Node>();
        for (var i = 2; i < Parameters!.Count; i++)
        {
            var node = Parameters[i]?.ValueDecimal;
            if (node is not null)
                nodes.Add(node);
        }
        return nodes;
    }

    #endregion

    /// <summary>
    /// Both values come back as NaN whatever the reflection.
    /// </summary>
    public (double, double) GetStrainRMS(ProfileInfo info, CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef)
    {
        return (double.NaN, double.NaN);
    }

    public (double, double) GetStrainMax(ProfileInfo info, CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef)
    {
        return (double.NaN, double.NaN);
    }
}
