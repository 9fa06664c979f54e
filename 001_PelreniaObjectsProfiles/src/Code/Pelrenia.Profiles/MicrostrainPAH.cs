/*
 * Computes a microstrain line-broadening profile in which the Adler-Houska coefficients alpha and
 * beta are scaled by an anisotropic contrast factor. That factor is the Lanvono invariant
 * multiplied by (d / a)^4. For each reflection, CalculeHS fills a ProfileInfo: alpha and beta go
 * into HSPartial, the contrast factor goes into k, and the two shift terms are set for cubic
 * groups when DislocationShift is present. VerifyInfo checks those values, and CalculeProfileFT
 * turns them into the Fourier coefficient at distance xL. GetStrainModel builds the same
 * contrast-times-strain expression as a function of hkl and L for the 3D strain images returned by
 * GetResults3DData.
 */
using System.Globalization;
using System.Numerics;
using Pelrenia.Math;
using BaseLibrary.Math;
using BaseLibrary.Numbers;
using Pelrenia.Enumerators;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects.ObjectsBase;
using Pelrenia.Objects;
using Pelrenia.Results;

namespace Pelrenia.Objects.Profiles;

/// <summary>
///   Microstrain model with the Adler-Houska mean-square strain (parameters alpha and beta)
///   and the anisotropic contrast factor from the Lanvono invariant, scaled by (d / a)^4.
///   Exposes a 3D microstrain map (<see cref="I3DImage" />) and per-peak microstrain.
/// </summary>
[ClassRegister(
    HistogramType.CrystalliteSize | HistogramType.MicroStrainPerPeak |
    HistogramType.MicroStrain3D, Category.VoigtType)]
public class MicrostrainPAH : DislocationBase, IStrainProfile, I3DImage
{
    private static PropertyType[][] _parametersType =
    [
        [PropertyType.Decimal,
            PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Infinity
        ]
    ];

    private static string[][] _parameterIdentifier = [["A", "B", "es"]];

    private static (int min, object value, bool include)[][] _parameterMin =
    [
        [(0, 0, true), (1, 0, true)]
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
    /// carrierCalc is not used; the images depend only on the metric tensors and the symmetry
    /// codes.
    /// </summary>
    public Results3DData[] GetResults3DData(CarrierToCalcule carrierCalc, iMatrix G, iMatrix GS, byte lattice,
        byte axisChoice, byte laue)
    {
        return StrainImages(G, GS, lattice, axisChoice, laue);
    }

    /// <summary>
    /// Returns null instead of a model in any of these cases: the parameters were not reduced to
    /// numbers beforehand, a metric tensor is missing, the parameter count does not fit the Laue
    /// group, any value is NaN, a is not positive, or alpha and beta are both zero.
    /// </summary>
    protected override StrainModel? GetStrainModel(iMatrix G, iMatrix GS, byte lattice, byte axisChoice, byte laue)
    {
        if (!CanCalculateBefore || dParameters == null || G == null || GS == null) return null;
        // n is the number of Lanvono contrast parameters for this Laue group. A result of 255 is
        // rejected, and dParameters must hold alpha, beta and exactly n more, so with n = 2 it
        // needs four entries.
        var n = DislocationMethods.AmountParameterLanvono(laue);
        if (n == 255 || dParameters.Length != 2 + n) return null;
        var alpha = dParameters[0];
        var beta = dParameters[1];
        var es = new double[n];
        for (var i = 0; i < n; i++) es[i] = dParameters[2 + i];
        // G[0,0] of the direct metric tensor is a squared, so a is the first cell length.
        var a = System.Math.Sqrt(G[0, 0]);
        if (double.IsNaN(alpha) || double.IsNaN(beta) || double.IsNaN(a) || a <= 0 || Array.Exists(es, double.IsNaN)) return null;
        // This is the same all-zero pair that VerifyInfo reports as an error for a reflection.
        if (alpha == 0 && beta == 0) return null;
        ISphericalHarmonic sh = new SHJarvinen();
        sh.SetSymmetry(laue, lattice, axisChoice);
        Func<double[], double, double> value = (hkl, L) =>
        {
            // d is the lattice spacing taken from the reciprocal metric tensor, since hkl·GS·hkl
            // equals 1/d^2.
            var d = 1 / System.Math.Sqrt(CrystallographyMethods.QuadraticForm(hkl, GS));
            // Example for a cubic cell with a = 4: (1 0 0) gives d = 4 and (d / a)^4 = 1. (1 1 0)
            // gives d ≈ 2.83 and (d / a)^4 = 1/4, so its invariant is scaled down fourfold.
            // CalculeHS applies the same scaling per reflection.
            var C = DislocationMethods.InvariantLanvono(hkl[0], hkl[1], hkl[2], es, laue, axisChoice) *
                    MathMethods.IntPow(d / a, 4);
            return DislocationMethods.MeanSquareStrainAdlerHouska(C, alpha, beta, L);
        };
        // The label is formatted with the invariant culture so its numbers always use a decimal
        // point.
        return new StrainModel(value, sh,
            string.Create(CultureInfo.InvariantCulture,
                $"Adler-Houska model with Lanvono anisotropy, alpha {alpha:G4}, beta {beta:G4}"));
    }

    #endregion

    public MicrostrainPAH(ObjectFields fields, ProfileLevel level) : base(fields, level)
    {
    }

    /// <summary>
    /// HS is set to NaN, and the two strain coefficients are kept in HSPartial instead. The
    /// contrast parameters are evaluated into values, and k ends as the Lanvono invariant times (d
    /// / a)^4.
    /// </summary>
    protected override void CalculeHS(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef,
        ProfileInfo info)
    {
        if (pools.IsCancel) return;
        // DislocationShift is allowed only with Laue codes 9 and 10, which the message treats as
        // cubic. Any other combination writes error 2220 and leaves info unchanged.
        if (carrierPha.Laue != 9 && carrierPha.Laue != 10 && DislocationShift != null)
        {
            pools.ErrorsWrite(Line!, 2220, ObjectClass,
                "The DislocationShift only can be used for cubic structure.");
            return;
        }
        // Checks that the list holds alpha, beta and the group's contrast parameters, then
        // re-checks cancellation before any parameter is read.
        VerifyParametersAmount(carrierPha.Laue);
        if (pools.IsCancel)
            return;

        // An existing two-slot array is reused; any other array, or null, is replaced.
        if (info.HSPartial == null || info.HSPartial.Length != 2)
            info.HSPartial = new double[2];
        if (!double.IsNaN(info.HS))
            info.HS = double.NaN;
        // values takes every parameter from index 2 on, which are the inputs to the invariant.
        var values = new double[Parameters!.Count - 2];
        // Precomputed numbers are copied straight from dParameters. Otherwise each expression is
        // evaluated through pools.EvaluateNode with this reflection, so it may vary from peak to
        // peak.
        if (CanCalculateBefore)
        {
            info.HSPartial[0] = dParameters![0];
            info.HSPartial[1] = dParameters[1];
            for (var i = 2; i < dParameters.Length; i++)
                values[i - 2] = dParameters[i];
        }
        else
        {
            info.HSPartial[0] = pools.EvaluateNode(Parameters[0].ValueDecimal!,
                carrierExp.carrierCalc, carrierRef);
            info.HSPartial[1] = pools.EvaluateNode(Parameters[1].ValueDecimal!,
                carrierExp.carrierCalc, carrierRef);

            for (var i = 2; i < Parameters.Count; i++)
                values[i - 2] = pools.EvaluateNode(Parameters[i].ValueDecimal!,
                    carrierExp.carrierCalc, carrierRef);
        }

        // Shift terms are filled only for cubic groups with DislocationShift; otherwise nonzero
        // values left from an earlier call are reset to zero.
        if (DislocationShift != null && (carrierPha.Laue == 9 || carrierPha.Laue == 10))
        {
            info.I0Left = DislocationMethods.DislocationH1Lanvono(carrierRef.HKL);
            info.I0Rigth = DislocationMethods.DislocationH2Lanvono(carrierRef.HKL);
        }
        else if (info.I0Left != 0 || info.I0Rigth != 0)
        {
            info.I0Left = 0;
            info.I0Rigth = 0;
        }

        info.k = DislocationMethods.InvariantLanvono(carrierRef.HKL, values,
            carrierPha.Laue, carrierPha.AxisChoice);
        // * (d / a)^4
        info.k *= MathMethods.IntPow(carrierRef.d / carrierPha.A, 4);
    }

    /// <summary>
    /// Returns exp(-c·(1/d)^2·k·(alpha·xL + beta·xL^2)), where c is the fixed factor in the code.
    /// When Split is set, this is multiplied by a phase term.
    /// </summary>
    protected override Complex CalculeProfileFT(CarrierExperimental carrierExp,
        CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double xL)
    {
        Complex u;
        // At xL = 0 the result is exactly 1 even if k or a coefficient is NaN, because NaN·0 would
        // otherwise carry NaN into the coefficient.
        if (xL == 0)
            u = 1;
        else
            u = System.Math.Exp(-19.739208802178716 * MathMethods.IntPow(1 / carrierRef.d, 2) * info.k *
                         (info.HSPartial![0] * xL + info.HSPartial[1] * MathMethods.IntPow(xL, 2)));

        // A nonzero Split multiplies by exp(-i·2π·Split·xL), which shifts the peak by Split
        // without changing its shape. For example, Split = 0.5 and xL = 1 give Dh = -1.
        if (info.Split != 0)
        {
            var Dh = new Complex(System.Math.Cos(info.Split * 2 * System.Math.PI * xL),
                -System.Math.Sin(info.Split * 2 * System.Math.PI * xL));
            return u * Dh;
        }

        return u;
    }

    /// <summary>
    /// Reports a k below zero or NaN; zero itself passes here, unlike in MicrostrainWUAH. It also
    /// reports each NaN coefficient and alpha and beta both zero, all under code 2210.
    /// </summary>
    protected override void VerifyInfo(ProfileInfo info)
    {
        if (info.k < 0 || info.k.IsNaN())
        {
            var contrastNodes = ContrastFactorNodes();
            pools.AddErrorNode(TerminalLevel, Line!, 2210, ObjectClass,
                $"Contrast factor can not be negative or NaN. Current " +
                $"{info.k.ToString("G4", CultureInfo.InvariantCulture)} " +
                $"for {info.PeakToString()}",
                contrastNodes);
            // The contrast-parameter expressions are flagged as well; the byte argument is 2 for a
            // NaN k and 1 for a negative one.
            pools.ProcessNodeProblemsWhitoutVariables(contrastNodes,
                "Contrast factor", ObjectClass, 
                (byte)(info.k.IsNaN() ? 2 : 1), -1);
        }
        if (info.HSPartial![0].IsNaN())
            pools.AddErrorNode(TerminalLevel, Line!, 2210, ObjectClass,
                $"The first parameter of {ObjectClass} could not be NaN. Current " +
                $"{info.HSPartial[0].ToString("G4", CultureInfo.InvariantCulture)} " +
                $"for peak {info.PeakToString()}", Parameters?[0]?.ValueDecimal);

        if (info.HSPartial[1].IsNaN())
            pools.AddErrorNode(TerminalLevel, Line!, 2210, ObjectClass,
                $"The second parameter of {ObjectClass} could not be NaN. Current " +
                $"{info.HSPartial[1].ToString("G4", CultureInfo.InvariantCulture)} " +
                $"for peak {info.PeakToString()}", Parameters?[1]?.ValueDecimal);

        if (info.HSPartial[0] == 0 && info.HSPartial[1] == 0)
            pools.AddErrorNode(TerminalLevel, Line!, 2210, ObjectClass,
                $"The first and second parameters of {ObjectClass} could not be simunateously zero. Current " +
                $"{info.HSPartial[0].ToString("G4", CultureInfo.InvariantCulture)} and "+
                $"{info.HSPartial[1].ToString("G4", CultureInfo.InvariantCulture)} " +
                $"for peak {info.PeakToString()}",
                [Parameters?[0]?.ValueDecimal, Parameters?[1]?.ValueDecimal], false);
    }

    /// <summary>
    /// Gathers the parameter expressions from index 2 on, which feed the contrast factor, and skips
    /// null entries. The list is empty when only alpha and beta exist.
    /// </summary>
    private IReadOnlyList<Node> ContrastFactorNodes()
    {
        var nodes = new List<Node>();
        for (var i = 2; i < Parameters!.Count; i++)
        {
            var node = Parameters[i]?.ValueDecimal;
            if (node is not null)
                nodes.Add(node);
        }
        return nodes;
    }

    /// <summary>
    /// Writes error 1132 when the count is not 2 + n; for example, a group with n = 2 needs exactly
    /// four parameters.
    /// </summary>
    private void VerifyParametersAmount(byte laue)
    {
        var n = DislocationMethods.AmountParameterLanvono(laue);
        if (Parameters!.Count != 2 + n)
        {
            pools.ErrorsWrite(Line!, 1132, ObjectClass,
                $"\"{DiffractionMethods.GetLaueString(laue)}\" Laue group accepts {2 + n} parameters: alpha, beta + {n} contrast factor parameters");
            return;
        }
    }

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
