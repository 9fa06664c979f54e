using System.Runtime.CompilerServices;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Diffraction;

/// <summary>
/// Single point of dispatch for the SurfaceRoughness correction.
/// Reads the model selector through
/// <c>CarrierExperimental.SurfaceRoughnessModel</c> and the (p, q)
/// coefficients from the experimental, then forwards to the matching
/// <see cref="DiffractionMethods"/> model.
///
/// <see cref="HasSource"/> returns <c>false</c> when the experimental
/// has no <c>SurfaceRoughness{}</c> attached.
/// </summary>
public static class SurfaceRoughnessCorrection
{
    /// <summary>True iff a SurfaceRoughness sub-object was declared on
    /// the experimental.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool HasSource(CarrierExperimental carrierExp) => carrierExp.nSurfaceRoughnessP is not null;

    /// <summary>
    /// Apply the requested model to the supplied geometry.
    /// </summary>
    public static double Compute(double xPeak, EnumeratorProperty model, double p, double q)
    {
        // Only Pitschke is matched explicitly. Every other enumerator value runs the Suortti
        // model.
        return model switch
        {
            EnumeratorProperty.Pitschke => DiffractionMethods.SurfaceRoughnessPitschke(xPeak, p, q),
            _                           => DiffractionMethods.SurfaceRoughnessSuortti (xPeak, p, q),
        };
    }

    /// <summary>
    /// Convenience overload that reads the model + (p, q) coefficients
    /// directly from the experimental and the reflection-level
    /// evaluation context.
    /// </summary>
    public static double Calcule(CarrierExperimental carrierExp, CarrierReflection carrierRef, double xPeak)
    {
        // HasSource tests only the p node. The q node is evaluated here without its own null
        // check.
        double p = carrierExp.pools.EvaluateNode(carrierExp.nSurfaceRoughnessP, carrierExp.carrierCalc, carrierRef);
        double q = carrierExp.pools.EvaluateNode(carrierExp.nSurfaceRoughnessQ, carrierExp.carrierCalc, carrierRef);
        // The model comes from the experimental, not from the caller.
        return Compute(xPeak, carrierExp.SurfaceRoughnessModel, p, q);
    }
}
