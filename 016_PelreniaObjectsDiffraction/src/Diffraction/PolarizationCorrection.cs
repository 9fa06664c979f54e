/*
 * Produces the polarization-dependent intensity factor for a reflection position. The factor is 1
 * when the experiment defines no monochromator, two-theta monochromator or PK node. Otherwise
 * Resolve evaluates those nodes, and Compute picks DiffractionMethods.LPFactorCos or LPFactor.
 */
using System.Runtime.CompilerServices;
using Pelrenia;
using Pelrenia.Crystallography;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Diffraction;

public static class PolarizationCorrection
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool HasPolarizationSource(CarrierExperimental carrierExp)
    {
        return carrierExp.nTwoThetaMono is not null || carrierExp.nMonochromator is not null || carrierExp.nPK is not null;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static PolarizationInputs Resolve(CarrierExperimental carrierExp, CarrierReflection carrierRef)
    {
        // nMonochromator takes precedence over nTwoThetaMono; if neither is set, Mono is 0.
        double Mono = carrierExp.nMonochromator is not null
            ? carrierExp.pools.EvaluateNode(carrierExp.nMonochromator, carrierExp.carrierCalc, carrierRef)
            : carrierExp.nTwoThetaMono is not null
                ? carrierExp.pools.EvaluateNode(carrierExp.nTwoThetaMono, carrierExp.carrierCalc, carrierRef)
                : 0d;
        double Pk = carrierExp.nPK is not null
            ? carrierExp.pools.EvaluateNode(carrierExp.nPK, carrierExp.carrierCalc, carrierRef)
            : 0d;
        // The flag records whether nMonochromator supplied Mono, and Compute uses it to choose the
        // cosine variant.
        return new PolarizationInputs(Mono, Pk, carrierExp.nMonochromator is not null);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double Compute(double xPeak, in PolarizationInputs inputs)
    {
        return inputs.UseMonochromatorCosine
            ? DiffractionMethods.LPFactorCos(xPeak, inputs.Mono, inputs.Pk)
            : DiffractionMethods.LPFactor(xPeak, inputs.Mono, inputs.Pk);
    }

    public readonly record struct PolarizationInputs(double Mono, double Pk, bool UseMonochromatorCosine);

    public static double Calcule(CarrierExperimental carrierExp, CarrierReflection carrierRef, double xPeak)
    {
        if (!HasPolarizationSource(carrierExp))
            return 1d;

        var inputs = Resolve(carrierExp, carrierRef);

        return Compute(xPeak, in inputs);
    }
}
