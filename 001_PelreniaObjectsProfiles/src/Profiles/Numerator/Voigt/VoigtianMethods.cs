/*
 * Converts between a total width H with mixing ratio eta and separate Gaussian and Lorentzian
 * widths in HPartial, and into reciprocal-space widths. When peaks are convolved, their Gaussian
 * widths add in quadrature and their Lorentzian widths add linearly. The totals are then
 * recombined into H through a fifth-root polynomial with coefficients cH, and into eta through a
 * polynomial in L/H with coefficients cEta. Other methods go the other way, splitting H and eta
 * back into component widths, either exactly for a Voigt or through coefficient polynomials for a
 * pseudo-Voigt.
 */
using BaseLibrary.Math;
using Pelrenia;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Objects.AllCarriers;
using System.Runtime.CompilerServices;

namespace Pelrenia.Objects.Profiles;

public static class VoigtianMethods
{
    /// <summary>
    /// The slack allowed outside [0, 1] before eta is treated as out of range.
    /// </summary>
    public const double EtaDomainTolerance = 1e-9;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void CalculeVoigtianConvolution(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo result, List<ProfileInfo> infos)
    {
        // If any input lacks component widths, the result is left untouched.
        foreach (var info in infos)
            if (info.HPartial == null)
                return;

        if (result.HPartial == null)
            result.HPartial = new double[2];
        else
        {
            if (result.HPartial[0] != 0)
                result.HPartial[0] = 0;
            if (result.HPartial[1] != 0)
                result.HPartial[1] = 0;
        }

        foreach (var info in infos)
        {
            // For example, Gaussians 3 and 4 combine to 5, and Lorentzians 1 and 2 combine to 3.
            result.HPartial[0] += info.HPartial[0] * info.HPartial[0];
            result.HPartial[1] += info.HPartial[1];
        }
        // equations proposed by Balzar et al. Journal of applied Cry. (2004). 37., 911 - 924
        result.HPartial[0] = System.Math.Sqrt(result.HPartial[0]);

        // H = (Σ cH[i]·G^(5-i)·L^i)^(1/5). The number of terms follows the length of cH.
        result.H = 0;
        for (int i = 0; i < Constants.cH.Length; i++)
            result.H += Constants.cH[i] * BaseLibrary.Math.MathMethods.IntPow(result.HPartial[0], 5 - i) * BaseLibrary.Math.MathMethods.IntPow(result.HPartial[1], i);
        result.H = System.Math.Pow(result.H, 0.2);

        result.eta = 0;
        // The powers of L/H start at 1, so a purely Gaussian result (L = 0) gives eta = 0.
        for (int i = 0; i < Constants.cEta.Length; i++)
            result.eta += Constants.cEta[i] * BaseLibrary.Math.MathMethods.IntPow(result.HPartial[1] / result.H, i + 1);

        ProcessProfileMethods.SplitSum(result, infos);

        // Reciprocal widths are computed only when radiation exists. Level6 gets a total HS and
        // the mixing k, and Level5 gets separate component widths.
        if ((carrierExp.carrierRad?.Count ?? 0) > 0)
        {
            if (result.Level == ProfileLevel.Level6)
                CalculeHSPsVoigt(carrierExp, carrierPha, carrierRef, result);
            else if (result.Level == ProfileLevel.Level5)
                CalculeHSVoigt(carrierExp, carrierPha, carrierRef, result);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void CalculeHSPsVoigt(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        // HS = 4·cosθ·sin(H/4)/λ, with angles converted to radians and λ taken as the first
        // Radiation value for the peak's wavelength index.
        info.HS = 4 * System.Math.Cos(BaseLibrary.Math.MathMethods.Radians(info.xPeak / 2)) * System.Math.Sin(BaseLibrary.Math.MathMethods.Radians(info.H) / 4) / carrierExp.carrierRad[info.IndexLambda].Radiation[0];

        if (info.eta == 0)
            info.k = 0;
        else if (info.eta == 1)
            info.k = 1;
        else
        {
            double sqrtPiLn2 = System.Math.Sqrt(System.Math.PI * System.Math.Log(2));
            // For eta = 0.5, sqrt(π·ln2) ≈ 1.476, so k = 1/(1 + 0.5/(0.5·1.476)) ≈ 0.596.
            info.k = 1 / (1 + (1 - info.eta) / (info.eta * sqrtPiLn2));
        }
    }

    internal static void CalculeHSVoigt(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        if (info.HSPartial == null)
            info.HSPartial = new double[2];

        // Same conversion as HS, applied to each component width separately.
        info.HSPartial[0] = 4 * System.Math.Cos(BaseLibrary.Math.MathMethods.Radians(info.xPeak / 2)) * System.Math.Sin(BaseLibrary.Math.MathMethods.Radians(info.HPartial[0] / 4)) / carrierExp.carrierRad[info.IndexLambda].Radiation[0];
        info.HSPartial[1] = 4 * System.Math.Cos(BaseLibrary.Math.MathMethods.Radians(info.xPeak / 2)) * System.Math.Sin(BaseLibrary.Math.MathMethods.Radians(info.HPartial[1] / 4)) / carrierExp.carrierRad[info.IndexLambda].Radiation[0];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void CalculePsVoigtInfo(ProfileInfo info)
    {
        // An eta outside the tolerated range makes H and both component widths NaN.
        if (info.eta < -EtaDomainTolerance || info.eta > 1 + EtaDomainTolerance)
        {
            info.H = double.NaN;
            info.HPartial[0] = double.NaN;
            info.HPartial[1] = double.NaN;
            return;
        }

        double eta = info.eta;

        // Gaussian part: σ_G = (Σ cEtaG·ηⁿ)^0.5 · H.
        if (eta != 1)
        {
            // Adds onto the existing HPartial[0], so HPartial must be zero on entry. A
            // non-positive sum falls back to the full H.
            for (int i = 0; i < Constants.cEtaG.Length; i++)
                info.HPartial[0] += Constants.cEtaG[i] * BaseLibrary.Math.MathMethods.IntPow(eta, i);

            if (info.HPartial[0] > 0)
                info.HPartial[0] = System.Math.Sqrt(info.HPartial[0]) * info.H;
            else
                info.HPartial[0] = info.H;
        }
        else info.HPartial[0] = 0;

        // Lorentzian part: (Σ cEtaL·ηⁿ⁺¹) · H, capped at H. For η=0 the Lorentzian width is 0.
        if (eta != 0)
        {
            // Also accumulates, so HPartial[1] must start at zero.
            for (int i = 0; i < Constants.cEtaL.Length; i++)
                info.HPartial[1] += Constants.cEtaL[i] * BaseLibrary.Math.MathMethods.IntPow(eta, i + 1);

            if (info.HPartial[1] < 1)
                info.HPartial[1] = info.HPartial[1] * info.H;
            else
                info.HPartial[1] = info.H;
        }
        else info.HPartial[1] = 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void CalculeVoigtInfo(ProfileInfo info)
    {
        // The pure cases are handled separately so that 1/eta is never taken at eta = 0.
        if (info.eta == 0)
        {
            info.HPartial[0] = info.H;
            info.HPartial[1] = 0; 
        }
        else if (info.eta == 1)
        {
            info.HPartial[0] = 0;
            info.HPartial[1] = info.H;
        }
        else
        {
            double eta = info.eta;
            // bV is the Gaussian-to-Lorentzian ratio. For eta = 0.5, bV = 1, so both widths come
            // out equal.
            double bV = 1 / eta - 1;
            info.HPartial[1] = info.H / (Constants.vC1 + System.Math.Sqrt(Constants.vC2 + bV * bV));
            info.HPartial[0] = bV * info.HPartial[1];
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void CalculeInfoCaglioti(ProfileInfo info, double[] dParameters)
    {
        // H and eta are reset because the loops below add into them.
        info.H = 0;
        info.eta = 0;

        double tanT, cosT;
        double xDiff = info.xPeak / 2;

        tanT = System.Math.Tan(BaseLibrary.Math.MathMethods.Radians(xDiff));
        cosT = System.Math.Cos(BaseLibrary.Math.MathMethods.Radians(xDiff));

        // The Gaussian width is sqrt(U·tan²θ + V·tanθ + W + P/cos²θ), and the Lorentzian width is
        // X·tanθ + Y/cosθ.
        info.HPartial[0] = System.Math.Sqrt(dParameters[0] * tanT * tanT + dParameters[1] * tanT + dParameters[2] + dParameters[3] / (cosT * cosT));
        info.HPartial[1] = dParameters[4] * tanT + dParameters[5] / cosT;

        for (int i = 0; i < Constants.cH.Length; i++)
            info.H += Constants.cH[i] * BaseLibrary.Math.MathMethods.IntPow(info.HPartial[0], 5 - i) * BaseLibrary.Math.MathMethods.IntPow(info.HPartial[1], i);
        info.H = System.Math.Pow(info.H, 0.2);

        for (int i = 0; i < Constants.cEta.Length; i++)
            info.eta += Constants.cEta[i] * BaseLibrary.Math.MathMethods.IntPow(info.HPartial[1] / info.H, i + 1);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void CalculeHEtaFromVoigtComponents(ProfileInfo info)
    {
        // A NaN component makes both outputs NaN, instead of letting the polynomial carry it.
        if (double.IsNaN(info.HPartial[0]) || double.IsNaN(info.HPartial[1]))
        {
            info.H = double.NaN;
            info.eta = double.NaN;
            return;
        }

        info.H = 0;
        for (int i = 0; i < Constants.cH.Length; i++)
            info.H += Constants.cH[i]
                   * BaseLibrary.Math.MathMethods.IntPow(info.HPartial[0], 5 - i)
                   * BaseLibrary.Math.MathMethods.IntPow(info.HPartial[1], i);
        info.H = System.Math.Pow(info.H, 0.2);

        info.eta = 0;
        // When H is not positive, eta stays 0, which avoids dividing by zero.
        if (info.H > 0)
            for (int i = 0; i < Constants.cEta.Length; i++)
                info.eta += Constants.cEta[i]
                         * BaseLibrary.Math.MathMethods.IntPow(info.HPartial[1] / info.H, i + 1);
    }
}
