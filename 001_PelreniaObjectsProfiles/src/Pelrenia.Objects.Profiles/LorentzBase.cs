/*
 * Computes a Lorentzian peak of full width H for the bell-profile pipeline. CalculeIntensity
 * stores the peak heights in info. CalculeProfile and CalculeProfileNC read those heights to give
 * the value at an absolute position or at an offset from the peak. CalculeBeta and CalculeHS
 * derive a breadth and a reciprocal-space width. With a nonzero Split the halves use widths
 * H(1-Split) and H(1+Split), so CalculeIntensity must already have run on the same info.
 */
using Pelrenia.Enumerators;
using Pelrenia.Objects;
using Pelrenia.Objects.Profiles;
using Pelrenia.Objects.AllCarriers;
using System.Numerics;
using System.Runtime.CompilerServices;
using static BaseLibrary.Math.MathMethods;

namespace Pelrenia.Objects.Profiles;

using Math = System.Math;

public class LorentzBase : BellBase
{
    public override bool AnalytConvVoigt => true;
    public LorentzBase(ObjectFields fields, ProfileLevel level) : base(fields, level)
    {
    }

    protected sealed override void CalculeHS(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        if (carrierExp.carrierRad == null || carrierExp.carrierRad.Count == 0)
        {
            return;
        }
        // Leaves HS unchanged when no radiation is loaded. Otherwise HS uses the half-angle
        // xPeak/2 and a quarter of H, both converted from degrees, divided by the first Radiation
        // value of the entry at IndexLambda.
        info.HS = 4 * Math.Cos(Radians(info.xPeak / 2)) * Math.Sin(Radians(info.H / 4)) / carrierExp.carrierRad[info.IndexLambda].Radiation[0];
        info.k = 0;
    }
    
    protected sealed override double CalculeProfileNC(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double x)
    {
        double val;
        // Here x is the offset from the peak. At x = ±H/2, val = ±0.5 and the denominator is 2, so
        // the result is half the peak height aL/H.
        if (info.Split == 0)
        {
            val = x / info.H;
            return Pelrenia.Math.Constants.aL / info.H / (1 + 4 * val * val);
        }
        if (x <= 0)
        {
            val = x / (info.H * (1 - info.Split));
            // Multiplying by I0/I0Left scales the left half's own peak height, aL/(H(1-Split)),
            // down to I0. The right half is scaled the same way, so both halves meet at one
            // height.
            return Pelrenia.Math.Constants.aL / (info.H * (1 - info.Split)) / (1 + 4 * val * val) * info.I0 / info.I0Left;
        }
        val = x / (info.H * (1 + info.Split));
        return Pelrenia.Math.Constants.aL / (info.H * (1 + info.Split)) / (1 + 4 * val * val) * info.I0 / info.I0Rigth;
    }    
    
    protected sealed override double CalculeProfile(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double x)
    {
        double val;
        if (info.Split == 0)
        {
            val = (x - info.xPeak) / info.H;
            return Pelrenia.Math.Constants.aL / info.H / (1 + 4 * val * val);
        }
        if (x <= info.xPeak)
        {
            val = (x - info.xPeak) / (info.H * (1 - info.Split));
            return Pelrenia.Math.Constants.aL / (info.H * (1 - info.Split)) / (1 + 4 * val * val) * info.I0 / info.I0Left;
        }
        val = (x - info.xPeak) / (info.H * (1 + info.Split));
        return Pelrenia.Math.Constants.aL / (info.H * (1 + info.Split)) / (1 + 4 * val * val) * info.I0 / info.I0Rigth;
    }

    protected sealed override Complex CalculeProfileFT(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double xL)
    {
        // A transform is given only for the unsplit profile; a split profile yields NaN.
        if (info.Split == 0)
            return (Complex)Math.Exp(-Math.PI * info.HS * Math.Abs(xL));
        else
            return (Complex)double.NaN;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected sealed override void CalculeIntensity(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        info.I0 = Pelrenia.Math.Constants.aL / info.H;
        if (info.Split != 0)
        {
            info.I0Left = Pelrenia.Math.Constants.aL / (info.H * (1 - info.Split));
            info.I0Rigth = Pelrenia.Math.Constants.aL / (info.H * (1 + info.Split));
        }
    }
    
    protected sealed override void CalculeBeta(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        // Beta is the reciprocal of the peak height I0 = aL/H.
        info.Beta = info.H / Pelrenia.Math.Constants.aL;
    }
}
