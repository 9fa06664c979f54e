/*
 * Fixes the shared behaviour of Voigt profiles: they are evaluated only in Fourier space and are
 * symmetric. The real-space profile, Beta and Area are NaN, and Fwhm is H. The Fourier kernel
 * multiplies a Gaussian transform by a Lorentzian one, using the reciprocal-space widths in
 * HSPartial. CalculeHS fills HSPartial from HPartial through VoigtianMethods, so CalculeH must
 * have set HPartial before CalculeHS, and HSPartial must be set before the kernel is evaluated.
 */
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Objects.AllCarriers;
using System.Numerics;

namespace Pelrenia.Objects.Profiles;

public class VoigtBase : BellBase
{
    public sealed override bool CanRealSpace => false;
    public sealed override bool CanFFTSpace => true;
    public sealed override bool HasSpecialNumConv => false;
    internal sealed override bool IsSymmetric => true;
    public sealed override bool AnalytConvVoigt => true;
    protected sealed override bool? SpaceDefault => true;

    public VoigtBase(ObjectFields fields, ProfileLevel level) : base(fields, level)
    {
    }

    /// <summary>
    /// Always false: no child objects are processed.
    /// </summary>
    protected sealed override bool ProcessChildren(ObjectFields field)
    {
        return false;
    }

    protected sealed override double CalculeProfile(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double x)
    {
        // Never a usable value, since CanRealSpace is false and only the transform is evaluated.
        return double.NaN;
    }

    protected sealed override Complex CalculeProfileFT(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double xL)
    {
        // Kernel exp(−π²/(4·ln2)·(β_G·ξ)² − π·β_L·|ξ|).
        double exponential = info.HSPartial[0] * xL;
        // HSPartial[0] is the Gaussian width and HSPartial[1] the Lorentzian width. At xL = 0 the
        // result is 1, and with HSPartial[1] = 0 it reduces to a pure Gaussian transform.
        return System.Math.Exp(-System.Math.PI * System.Math.PI / (4 * System.Math.Log(2)) * exponential * exponential - System.Math.PI * info.HSPartial[1] * System.Math.Abs(xL));
    }

    protected sealed override void CalculeHS(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        // Returns without changes when there is no radiation, because converting to reciprocal
        // space needs a wavelength.
        if (carrierExp.carrierRad == null || carrierExp.carrierRad.Count == 0)
            return;

        VoigtianMethods.CalculeHSVoigt(carrierExp, carrierPha, carrierRef, info);
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    protected sealed override void CalculeIntensity(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        // Beta runs first, then Fwhm. Fwhm copies H, so H must already be computed.
        CalculeBeta(carrierExp, carrierPha, carrierRef, info);
        CalculeFwhm(carrierExp, carrierPha, carrierRef, info);
    }

    protected sealed override void CalculeBeta(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        info.Beta = double.NaN;
    }

    protected sealed override void CalculeFwhm(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        info.Fwhm = info.H;
    }

    internal sealed override void CalculeArea(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        // No closed-form area is provided for this profile.
        info.Area = double.NaN;
    }
}
