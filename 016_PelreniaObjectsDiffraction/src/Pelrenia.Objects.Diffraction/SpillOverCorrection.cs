using System.Runtime.CompilerServices;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Diffraction;

/// <summary>
/// Central dispatcher for the SpillOver correction model. Reads the
/// spill-over nodes and model selector from the
/// <see cref="CarrierExperimental"/> and forwards to the matching
/// <see cref="DiffractionMethods"/> model.
///
/// <see cref="HasSource"/> returns <c>false</c> when no
/// <c>SpillOver{...}</c> block was declared.
/// </summary>
public static class SpillOverCorrection
{
    /// <summary>
    /// Unit radius passed to every spill-over model.
    /// </summary>
    private const double UnitRadius = 1.0;

    /// <summary>True iff a SpillOver sub-object was declared on the
    /// experimental.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool HasSource(CarrierExperimental carrierExp) => carrierExp.nSpillOverLSample is not null;

    /// <summary>Evaluates the selected spill-over model at the given
    /// peak position; unknown models fall back to the exact one.</summary>
    public static double Compute(double xPeak, EnumeratorProperty model,
                                 double lsample, double divergence, double edge)
    {
        // Every model gets UnitRadius = 1.0, and only the trapezoidal model reads edge. Exact, and
        // any enumerator not listed, goes to SpillOverExact.
        return model switch
        {
            EnumeratorProperty.Linear      => DiffractionMethods.SpillOverLinear(xPeak, UnitRadius, lsample, divergence),
            EnumeratorProperty.Trapezoidal => DiffractionMethods.SpillOverTrapezoidal(xPeak, UnitRadius, lsample, divergence, edge),
            EnumeratorProperty.Gaussian    => DiffractionMethods.SpillOverGaussian(xPeak, UnitRadius, lsample, divergence),
            _                              => DiffractionMethods.SpillOverExact(xPeak, UnitRadius, lsample, divergence),
        };
    }

    /// <summary>Evaluates the spill-over nodes of the experimental and
    /// applies its model; an absent <c>edge</c> node counts as
    /// <c>edge = 0</c>.</summary>
    public static double Calcule(CarrierExperimental carrierExp, CarrierReflection carrierRef, double xPeak)
    {
        // HasSource tests only the lsample node. The divergence node is evaluated here without its
        // own null check.
        double lsample   = carrierExp.pools.EvaluateNode(carrierExp.nSpillOverLSample,   carrierExp.carrierCalc, carrierRef);
        double divergence= carrierExp.pools.EvaluateNode(carrierExp.nSpillOverDivergence,carrierExp.carrierCalc, carrierRef);
        // A missing edge counts as 0. Only the trapezoidal model reads it.
        double edge      = carrierExp.nSpillOverEdge is null
                            ? 0.0
                            : carrierExp.pools.EvaluateNode(carrierExp.nSpillOverEdge, carrierExp.carrierCalc, carrierRef);
        // The model comes from the experimental, not from the caller.
        return Compute(xPeak, carrierExp.SpillOverModel, lsample, divergence, edge);
    }
}
