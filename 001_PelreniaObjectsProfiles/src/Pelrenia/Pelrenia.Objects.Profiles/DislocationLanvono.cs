/*
 * Builds a dislocation broadening profile from a Wilkens strain model with a Lanvono contrast
 * factor whose Laue-dependent parameter count comes from DislocationMethods. CalculeHS runs per
 * reflection and fills ProfileInfo: rho, Re and b² go in HSPartial, shift weights go in I0Left and
 * I0Rigth for cubic Laue 9 or 10, and the scaled contrast factor goes in k. CalculeProfileFT then
 * turns those values into the Fourier coefficient at distance xL, with an optional phase shift
 * taken from info.Split. GetStrainModel repeats the same contrast arithmetic from metric matrices
 * and feeds the 3D images.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using BaseLibrary.Math;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects.ObjectsBase;
using Pelrenia.Results;

namespace Pelrenia.Objects.Profiles;

public class DislocationLanvono : DislocationBase, I3DImage
{
    private static PropertyType[][] _parametersType =[
        [PropertyType.Microstructure, PropertyType.Microstructure, PropertyType.Microstructure, PropertyType.Microstructure, PropertyType.Microstructure, PropertyType.Infinity]
    ];

    protected override PropertyType[][] ParametersType => _parametersType;

    /// <summary>
    /// The first three parameters are fixed as rho, re and burgers; every parameter after them is a
    /// Laue-dependent contrast coefficient.
    /// </summary>
    private static string[][] _parameterIdentifier =
    [
        ["rho", "re", "burgers", "es"]
    ];

    protected override string[][] ParametersIdentifier =>  _parameterIdentifier;

    /// <summary>
    /// Only rho, re and burgers (indices 0 to 2) get a lower bound of zero; the contrast
    /// coefficients have no minimum here.
    /// </summary>
    private static (int, object, bool)[][] _parameterMin = new (int, object, bool)[][]
    {
        [(0, 0, false), (1, 0, false), (2, 0, false)]
    };

    protected override (int, object, bool)[][] ParameterMin => _parameterMin;

    /// <summary>
    /// The single row is null, so no upper bound is listed for any parameter.
    /// </summary>
    private static (int, object, bool)[][] _parameterMax = new (int, object, bool)[][]
    {
        null
    };

    protected override (int, object, bool)[][] ParameterMax => _parameterMax;

    /// <summary>
    /// Passes the matrices and symmetry codes unchanged to StrainImages; carrierCalc is not used.
    /// </summary>
    public Results3DData[] GetResults3DData(CarrierToCalcule carrierCalc, iMatrix G, iMatrix GS, byte lattice, byte axisChoice, byte laue)
        => this.StrainImages(G, GS, lattice, axisChoice, laue);

    /// <summary>
    /// Returns null instead of a model when pre-calculation is off, a matrix is missing, the Laue
    /// group has no Lanvono count (byte.MaxValue), or the cached parameter count is not 3 plus that
    /// count. If it succeeds, the model pairs a Laue-symmetric harmonic with a mean-square-strain
    /// closure over hkl and L.
    /// </summary>
    protected override StrainModel? GetStrainModel(iMatrix? G, iMatrix? GS, byte lattice, byte axisChoice, byte laue)
    {
        if (!this.CanCalculateBefore || this.dParameters == null || G == null || GS == null)
            return null;
        byte amount = DislocationMethods.AmountParameterLanvono(laue);
        if (amount == byte.MaxValue || this.dParameters.Length != (3 + amount))
            return null;
        // Pick up the Wilkens + Lanvono parameters.
        double rho = this.dParameters[0];
        double re = this.dParameters[1];
        // The Burgers length is squared once here; the model text shows the unsquared value from
        // dParameters[2].
        double b2 = MathMethods.IntPow(this.dParameters[2], 2);
        double[] Q = new double[(int)amount];
        for (int i = 0; i < amount; ++i)
            Q[i] = this.dParameters[3 + i];
        // Any NaN or non-positive parameter or unit-cell edge is rejected here.
        double a = System.Math.Sqrt(G[0, 0]);
        // The first element of G stands in for the cell edge a. Contrast coefficients in Q are
        // checked only for NaN, so negative values pass.
        if (double.IsNaN(rho) || rho <= 0.0
            || double.IsNaN(re) || re <= 0.0
            || double.IsNaN(b2) || b2 <= 0.0
            || double.IsNaN(a) || a <= 0.0
            || System.Array.Exists(Q, double.IsNaN))
            return null;
        // Spherical harmonic with the symmetry of the Laue group.
        var harmonic = new SHJarvinen();
        harmonic.SetSymmetry(laue, lattice, axisChoice);
        // The closure captures rho, re, b2, Q and a, so later changes to dParameters do not reach
        // a model that already exists.
        Func<double[], double, double> msdModel = (hkl, L) =>
        {
            double Ghkl = 1 / System.Math.Sqrt(CrystallographyMethods.QuadraticForm(hkl, GS));
            double C = DislocationMethods.InvariantLanvono(hkl[0], hkl[1], hkl[2], Q, laue, axisChoice);
            // Contrast factor normalised in the units of <B&B2> from CMWP3D.
            double contrast = C * MathMethods.IntPow(Ghkl / a, 4);
            return DislocationMethods.MeanSquareStrainWilkens(contrast, rho, b2, re, L);
        };
        return new StrainModel(msdModel, harmonic, string.Create(CultureInfo.InvariantCulture, $"Wilkens model with Lanvono anisotropy, rho {rho:G4} 1/Å², Re {re:G4} Å, b {this.dParameters[2]:G4} Å"));
    }

    #region constructor

    public DislocationLanvono(ObjectFields fields, ProfileLevel level) : base(fields, level)
    {
    }

    #endregion

    #region calcule

    /// <summary>
    /// Fills HSPartial as [rho, re, b²], taking cached dParameters when CanCalculateBefore and
    /// otherwise evaluating each parameter node for this reflection. It sets I0Left and I0Rigth,
    /// then sets k to the Lanvono invariant of the hkl times (d/A)^4. CalculeProfileFT and
    /// VerifyInfo read these fields afterwards.
    /// </summary>
    protected override void CalculeHS(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        if (this.pools.IsCancel)
            return;

        // D&C effect only can be used for Cubic 1 or 2. 
        if (carrierPha.Laue != 9 && carrierPha.Laue != 10 && this.DislocationShift != null)
        {
            pools.ErrorsWrite(this.Line, (int)ErrorCode.ProfileConditionDependencies, this.ObjectClass, "The DislocationShift only can be used for cubic structure.");
            return;
        }

        // A wrong parameter count only writes an error here; the method still continues.
        this.VerifyParametersAmount(carrierPha.Laue);

        if (this.pools.IsCancel)
            return;
        
        // 1. create the space to save
        if (info.HSPartial == null || info.HSPartial.Length != 3)
            info.HSPartial = new double[3];

        // HS is marked NaN because the width values used later are kept in HSPartial.
        if (!double.IsNaN(info.HS))
            info.HS = double.NaN;

        // 2. extract the parameters.
        double[] Q = new double[this.Parameters.Count - 3];
        if (this.CanCalculateBefore)
        {
            info.HSPartial[0] = this.dParameters![0];
            info.HSPartial[1] = this.dParameters![1];
            info.HSPartial[2] = MathMethods.IntPow(this.dParameters![2], 2);
            for (int i = 3; i < this.dParameters!.Length; i++)
                Q[i - 3] = this.dParameters![i];
        } 
        else
        { 
            info.HSPartial[0] = this.pools.EvaluateNode(this.Parameters![0].ValueDecimal, carrierExp.carrierCalc, carrierRef);
            info.HSPartial[1] = this.pools.EvaluateNode(this.Parameters![1].ValueDecimal, carrierExp.carrierCalc, carrierRef);
            info.HSPartial[2] = MathMethods.IntPow(this.pools.EvaluateNode(this.Parameters![2].ValueDecimal, carrierExp.carrierCalc, carrierRef), 2);
            for (int i = 3; i < this.Parameters.Count; i++)
                Q[i - 3] = this.pools.EvaluateNode(this.Parameters![i].ValueDecimal, carrierExp.carrierCalc, carrierRef);
        }

        // 3. verify the shift terms 
        if (this.DislocationShift != null)
        { 
            // Cubic phases get the Lanvono H1 and H2 weights for hkl, which
            // DislocationShift.CalculeShift multiplies by s1 and s2.
            if (carrierPha.Laue == 9 || carrierPha.Laue == 10)
            {
                info.I0Left = DislocationMethods.DislocationH1Lanvono(carrierRef.HKL!);
                info.I0Rigth = DislocationMethods.DislocationH2Lanvono(carrierRef.HKL!);
            }
            else if (info.I0Left != 0 || info.I0Rigth != 0)
            {
                // Values left over from an earlier call are zeroed so that no stale shift is
                // applied.
                info.I0Left = 0;
                info.I0Rigth = 0;
            }
        }
        else if (info.I0Left != 0 || info.I0Rigth != 0)
        {
            // Without a DislocationShift the weights are reset to zero for the same reason.
            info.I0Left = 0;
            info.I0Rigth = 0;
        }
                
        // 4. calcule the C 
        info.k = DislocationMethods.InvariantLanvono(carrierRef.HKL!, Q, (byte)carrierPha.Laue, (byte)carrierPha.AxisChoice);
        // normalize in the unit of <B&B2> from CMWP3D, the peak are more sharp.
        info.k = info.k * MathMethods.IntPow(carrierRef.d / carrierPha.A, 4);
    }

    /// <summary>
    /// Computes exp(-π/2·(xL/d)²·k·rho·b²·W(xL/Re)), with rho, Re and b² taken from HSPartial[0],
    /// [1] and [2]. At xL = 0 the result is exactly 1, which keeps the profile normalised.
    /// </summary>
    protected override Complex CalculeProfileFT(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double xL)
    {
        Complex ft;
        if (xL == 0)
            ft = new Complex(1, 0);
        else
            ft = new Complex(System.Math.Exp(-System.Math.PI / 2 * MathMethods.IntPow(xL / carrierRef.d, 2) * info.k * info.HSPartial![0] * info.HSPartial![2] * DislocationMethods.WilkensFunction(xL / info.HSPartial![1])), 0);
        // A nonzero Split multiplies by exp(-i·2π·Split·xL), which moves the peak by Split in the
        // reciprocal variable.
        if (info.Split != 0)
        {
            Complex ftShift = new Complex(System.Math.Cos(info.Split * 2 * System.Math.PI * xL), -System.Math.Sin(info.Split * 2 * System.Math.PI * xL));
            return ft * ftShift;
        }
        return ft;
    }

    /// <summary>
    /// A negative k is reported against the first contrast parameter node (index 3), because that
    /// is where the contrast factor comes from.
    /// </summary>
    protected override void VerifyInfo(ProfileInfo info)
    {
        if (info.k < 0)
            this.pools.AddErrorNode(this.TerminalLevel, this.Line, (int)ErrorCode.DislocationLanvono, this.ObjectClass, "Contrast factor can not be negative. Current " + info.k.ToString("G4", CultureInfo.InvariantCulture) + " for peak " + info.xPeak.ToString("G5", CultureInfo.InvariantCulture), this.Parameters?[3]?.ValueDecimal);
    }

    /// <summary>
    /// For a Laue group whose expected count is 2, exactly 5 parameters are accepted; any other
    /// count writes an error that names the group.
    /// </summary>
    private void VerifyParametersAmount(byte laue)
    {
        byte expected = DislocationMethods.AmountParameterLanvono(laue);
        if (this.Parameters.Count != 3 + expected)
        {
            this.pools.ErrorsWrite(this.Line, (int)ErrorCode.ProfileAmountParameter, this.ObjectClass, $"\"{DiffractionMethods.GetLaueString(laue)}\" Laue group accepts {3 + expected} parameters: rho, re, burgers + {expected} contrast factor parameters");
            return;
        }
    }

    #endregion

}
