namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>The strain of one nearest-neighbour bond.</summary>
public sealed record BondStrainMeasure(int I, int J, double Ratio, double AlongBurgers, BondRejection Reason);

/// <summary>The per-atom and per-bond strain measures of a defect.</summary>
public sealed record AtomicStrainResult(IReadOnlyList<AtomStrainMeasure> Atoms, IReadOnlyList<BondStrainMeasure> Bonds);
