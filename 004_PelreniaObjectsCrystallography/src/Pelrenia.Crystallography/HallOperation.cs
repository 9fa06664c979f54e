namespace Pelrenia.Crystallography;

/// <summary>
/// The result of reading a Hall symbol: every operation of the group
/// its generators generate (lattice centring included).
/// </summary>
public sealed class HallOperation
{
    public string Hall { get; }
    public IReadOnlyList<SymmetryOperation> Operations { get; }
    public IReadOnlyList<double[]> CenteringTranslations { get; }

    /// <summary>Number of positions an atom in general position takes in the cell.</summary>
    public int AtomMultiplicity => this.Operations.Count;

    public HallOperation(string hall, IReadOnlyList<SymmetryOperation> operations, IReadOnlyList<double[]> centeringTranslations)
    {
        this.Hall = hall;
        this.Operations = operations;
        this.CenteringTranslations = centeringTranslations;
    }
}
