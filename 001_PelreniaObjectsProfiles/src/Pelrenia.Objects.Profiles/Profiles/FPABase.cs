/*
 * Sets the common behaviour of the profiles in this family. They are asymmetric, default to FFT
 * space, use their own numerical convolution, and handle no child objects. The shape is recomputed
 * only when a shape input changes. Intensity, beta and FWHM are reported as NaN, and the area is
 * fixed.
 */
using System.Numerics;
using BaseLibrary;
using BaseLibrary.Collections;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles;

public class FPABase : ProfileBase
{

    protected override bool IsFPA => true;
    public override bool IsCutoff => true;
    internal override bool IsSymmetric => false;

    public override bool CanRealSpace => false;
    public override bool CanFFTSpace => true;
    public override bool HasSpecialNumConv => true;

    protected override bool? SpaceDefault => false;

    public FPABase(ObjectFields fields, ProfileLevel level) : base(fields, level)
    {
    }

    protected override bool ProcessChildren(ObjectFields field)
    {
        return false;
    }

    protected override bool NeedRecomputeShape(ProfileInfo info)
    {
        // Missing HPartial or HSPartial slots become NaN, so the comparison always covers ten
        // values whatever the array lengths.
        return info.ShapeInputsChanged(
                [info.H, info.xPeak, info.Split, info.HS, info.Step,
                 info.HPartial != null && info.HPartial.Length > 0 ? info.HPartial[0] : double.NaN,
                 info.HPartial != null && info.HPartial.Length > 1 ? info.HPartial[1] : double.NaN,
                 info.HSPartial != null && info.HSPartial.Length > 0 ? info.HSPartial[0] : double.NaN,
                 info.HSPartial != null && info.HSPartial.Length > 1 ? info.HSPartial[1] : double.NaN,
                 info.HSPartial != null && info.HSPartial.Length > 2 ? info.HSPartial[2] : double.NaN]);
    }


    protected override void CalculeIntensity(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        info.I0 = double.NaN;
    }

    internal override void CalculeArea(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        // The area is fixed at 1, which matches profiles normalised to unit integral, such as the
        // exponential one.
        info.Area = 1;
    }

    protected override void CalculeBeta(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        info.Beta = double.NaN;
    }
    protected override void CalculeFwhm(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        info.Fwhm = double.NaN;
    }
}
