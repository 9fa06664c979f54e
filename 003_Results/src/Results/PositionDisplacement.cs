/*
 * Immutable records that carry displacement results: each position holds total, thermal, static,
 * static random and static correlated tensors, gathered per atom row with its Debye temperature
 * and esd.
 */
namespace Pelrenia.Results;

public sealed record PositionDisplacement(
    int PositionIndex,
    bool OperatorFound,
    DisplacementTensor Total,
    DisplacementTensor Thermal,
    DisplacementTensor Static,
    DisplacementTensor StaticRandom,
    DisplacementTensor StaticCorrelated);

public sealed record AtomDisplacementResult(
    int Row,
    bool HasU,
    bool HasDecomposition,
    BaseLibrary.Numbers.NumberESD DebyeTemperature,
    IReadOnlyList<PositionDisplacement> Positions);

public sealed record DisplacementTensors(IReadOnlyList<AtomDisplacementResult> Atoms);
