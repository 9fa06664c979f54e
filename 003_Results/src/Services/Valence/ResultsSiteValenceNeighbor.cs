using Pelrenia.Results;

namespace Pelrenia.Results;

/// <summary>
/// A coordination partner with its bond length and bond valence.
/// </summary>
/// <param name="Label">The partner site's label.</param>
/// <param name="Distance">The bond length in Å.</param>
/// <param name="Valence">
/// The bond valence in valence units.
/// </param>
public sealed record ResultsSiteValenceNeighbor(string Label, double Distance, double Valence)
{
    /// <summary>
    /// The expected bond expansion rate for this partner's bond valence.
    /// </summary>
    public double ExpectedExpansionRate => CellThermalScaling.BondExpansionRate(this.Valence);
}
