/*
 * Evaluates a pseudo-Voigt peak: eta times a Lorentzian plus (1 - eta) times a Gaussian, both with
 * width H. Subclasses supply H and eta through CalculeH. On a split peak, CalculeIntensity must
 * run before the profile methods, because it fills I0Left, I0Rigth and the scale factors C that
 * multiply the two halves. CalculeProfileFT uses the HS and k already left in info.
 */
using Pelrenia.Enumerators;
using Pelrenia.Objects;
using Pelrenia.Objects.Profiles;
using System.Numerics;
using Pelrenia.Objects.AllCarriers;
using System.Runtime.CompilerServices;
using CarrierPhase = Pelrenia.Objects.AllCarriers.CarrierPhase;

namespace Pelrenia.Objects.Profiles;

using Math = System.Math;

public class psVoigtBase : BellBase
{
    public override bool AnalytConvVoigt => true;

    /// <summary>
    /// Unless _canFFTSpace already holds a value, FFT-space work is allowed only when Split is
    /// absent or zero.
    /// </summary>
    public override bool CanFFTSpace
        => _canFFTSpace ?? (Split is null || Split.IsZero);

    public psVoigtBase(ObjectFields fields, ProfileLevel level) : base(fields, level)
    {
    }
    protected sealed override double CalculeProfileNC(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double x)
    {
        double val;
        // The exact peak point uses the unsplit width H and no C factor. Elsewhere a negative
        // offset takes the left width H(1-Split) scaled by C[0], and a positive one takes the
        // right width H(1+Split) scaled by C[1].
        if (info.Split == 0 || x == 0)
        {
            val = x / info.H;
            return info.eta * (Pelrenia.Math.Constants.aL / info.H) / (1 + 4 * val * val) + (1 - info.eta) * (Pelrenia.Math.Constants.aG / info.H * Math.Exp(-Pelrenia.Math.Constants.bG * val * val));
        }
        else if (x <= 0)
        {
            val = x / (info.H * (1 - info.Split));
            return (info.eta * (Pelrenia.Math.Constants.aL / (info.H * (1 - info.Split))) / (1 + 4 * val * val) + (1 - info.eta) * (Pelrenia.Math.Constants.aG / (info.H * (1 - info.Split)) * Math.Exp(-Pelrenia.Math.Constants.bG * val * val))) * info.C[0];
        }
        
        val = x / (info.H * (1 + info.Split));
        return  (info.eta * (Pelrenia.Math.Constants.aL / (info.H * (1 + info.Split))) / (1 + 4 * val * val) + (1 - info.eta) * (Pelrenia.Math.Constants.aG / (info.H * (1 + info.Split)) * Math.Exp(-Pelrenia.Math.Constants.bG * val * val))) * info.C[1];        
    }

    protected sealed override double CalculeProfile(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double x)
    {
        double val;
        // Same split logic as CalculeProfileNC, but x is an absolute position compared against
        // xPeak.
        if (info.Split == 0 || x == info.xPeak)
        {
            val = (x - info.xPeak) / info.H;
            return info.eta * (Pelrenia.Math.Constants.aL / info.H) / (1 + 4 * val * val) + (1 - info.eta) * (Pelrenia.Math.Constants.aG / info.H * Math.Exp(-Pelrenia.Math.Constants.bG * val * val));
        }

        if (x <= info.xPeak)
        {
            val = (x-info.xPeak) / (info.H * (1 - info.Split));
            return (info.eta * (Pelrenia.Math.Constants.aL / (info.H * (1 - info.Split))) / (1 + 4 * val * val) + (1 - info.eta) * (Pelrenia.Math.Constants.aG / (info.H * (1 - info.Split)) * Math.Exp(-Pelrenia.Math.Constants.bG * val * val))) * info.C[0];
        }

        val = (x-info.xPeak) / (info.H * (1 + info.Split));
        return (info.eta * (Pelrenia.Math.Constants.aL / (info.H * (1 + info.Split))) / (1 + 4 * val * val) + (1 - info.eta) * (Pelrenia.Math.Constants.aG / (info.H * (1 + info.Split)) * Math.Exp(-Pelrenia.Math.Constants.bG * val * val))) * info.C[1];
    }

    protected sealed override Complex CalculeProfileFT(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double xL)
    {
        // k mixes a Gaussian and an exponential term at the scaled coordinate HS·xL. Unlike the
        // Lorentzian base, a split peak is not turned into NaN here.
        double xHBeta = info.HS * xL;
        return (Complex)((1 - info.k) * Math.Exp(-Pelrenia.Math.Constants.bGFT * xHBeta * xHBeta) + info.k * Math.Exp(-Math.PI * Math.Abs(xHBeta)));
    }

    protected sealed override void CalculeHS(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        if (carrierExp.carrierRad == null || carrierExp.carrierRad.Count == 0)
        {
            return;
        }

        // HPartial is allocated only by CalculeH, so if CalculeH has not run, this returns and
        // leaves HS untouched.
        if (info.HPartial == null)
            return;
        VoigtianMethods.CalculeHSPsVoigt(carrierExp, carrierPha, carrierRef, info);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected sealed override void CalculeIntensity(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        // An unsplit peak sets only I0, leaving I0Left, I0Rigth and C as they were.
        if (info.Split == 0)
        {
            info.I0 = info.eta * Pelrenia.Math.Constants.aL / info.H + (1 - info.eta) * Pelrenia.Math.Constants.aG / info.H;
            return;
        }
        var h1 = info.H * (1 - info.Split);
        var h2 = info.H * (1 + info.Split);
        info.I0Left = info.eta * Pelrenia.Math.Constants.aL / h1 + (1 - info.eta) * Pelrenia.Math.Constants.aG / h1;
        info.I0Rigth = info.eta * Pelrenia.Math.Constants.aL / h2 + (1 - info.eta) * Pelrenia.Math.Constants.aG / h2;
        // C makes both halves reach the same peak height. For example, I0Left = 10 and I0Rigth = 5
        // give C = [0.667, 1.333]. Both I0Left·C[0] and I0Rigth·C[1] then equal 6.667, their
        // harmonic mean, which becomes I0.
        info.C = [2 / (1 + info.I0Left / info.I0Rigth), 2 / (1 + info.I0Rigth / info.I0Left), 0];
        info.I0 = info.I0Left * info.C[0];
        // C[2] weights, by eta, a Lorentzian and a Gaussian term. Each term is a C-scaled
        // right-width quantity minus the matching left-width one, and the Lorentzian term extends
        // to carrierExp.dProfileXMax.
        var intPseudo = (h2 * info.C[1] - h1 * info.C[0]) / (4 * Math.Sqrt(Math.PI * Math.Log(2)));
        var intLorentz = (h2 * info.C[1] * Math.Log(Math.Pow(2 * carrierExp.dProfileXMax / h2, 2) + 1) - h1 * info.C[0] * Math.Log(Math.Pow(2 * carrierExp.dProfileXMax / h1, 2) + 1)) / (4 * Math.PI);
        info.C[2] = info.eta * intLorentz + (1 - info.eta) * intPseudo;
    }

    protected sealed override void CalculeBeta(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        // eta = 1 gives π·H/2. eta = 0 gives π·H/(2·sqrt(π·ln2)), about 1.064·H. Values in between
        // blend the two denominators linearly.
        info.Beta = Math.PI * info.H / (2 * info.eta + 2 * (1 - info.eta) * Math.Pow(Math.PI * Math.Log(2), 0.5));
    }
}
