using Pelrenia;
using Pelrenia.Math;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Diffraction;

/// <summary>
/// The absorption factor of a reflection at xPeak: flat specimen (incident angle α, μ·T) or capillary (Sabine, μR),
/// times the empirical absorption function, the surface roughness and the spill-over corrections that are written.
/// </summary>
public static class AbsorptionCorrection
{
    public static double Calcule(CarrierExperimental carrierExp, CarrierReflection carrierRef, double xPeak)
    {
        IPools pools = carrierExp.pools;
        CarrierToCalcule carrierCalc = carrierExp.carrierCalc;

        double alpha = carrierExp.nAlpha is null ? double.NaN : pools.EvaluateNode(carrierExp.nAlpha, carrierCalc, carrierRef);
        double muT = carrierExp.GetSpecimenMuT(carrierRef);
        double aL = double.NaN, aB = double.NaN;
        if (carrierExp.nMuR is not null && carrierExp.IsCapillaryIntensity)
        {
            double muR = carrierExp.GetCapillaryMuR(carrierRef);
            aL = DiffractionMethods.SabineAL(muR);
            aB = DiffractionMethods.SabineAB(muR);
        }
        double absorption = DiffractionMethods.Absorption(xPeak, alpha, muT, aL, aB, carrierExp.IsVDS);

        if (carrierExp.nAbsFunction is not null)
            absorption *= pools.EvaluateNode(carrierExp.nAbsFunction, carrierCalc, carrierRef);

        if (carrierExp.nSurfaceRoughnessP is not null && carrierExp.nSurfaceRoughnessQ is not null)
            absorption *= SurfaceRoughnessCorrection.Calcule(carrierExp, carrierRef, xPeak);

        if (carrierExp.nSpillOverLSample is not null && carrierExp.nSpillOverDivergence is not null)
            absorption *= SpillOverCorrection.Calcule(carrierExp, carrierRef, xPeak);

        return absorption;
    }
}
