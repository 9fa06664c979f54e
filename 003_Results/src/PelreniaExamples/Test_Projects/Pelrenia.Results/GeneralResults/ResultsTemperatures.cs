using BaseLibrary.Numbers;

namespace Pelrenia.Results;

/// <summary>
/// Thermal analysis belonging to one measurement temperature, which is
/// refined together with the other temperatures (multi-temperature analysis).
/// </summary>
public sealed class ResultsMultiTemperatureSite
{
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// NaN rather than zero marks a mass that is not known.
    /// </summary>
    public double Mass { get; set; } = double.NaN;
    /// <summary>
    /// F0 shows the Debye temperature in whole kelvin.
    /// </summary>
    public ThermalQuantity DebyeTemperature { get; set; } = new() { Format = "F0" };
    public ThermalQuantity StaticU { get; set; } = new() { Format = "F5" };
    public double ReducedChiSquare { get; set; } = double.NaN;
    public int PointCount { get; set; }
    public string? Note { get; set; }
}

/// <summary>
/// Expansion factor of a <a,b> parameter family, expansion rate and expected
/// value from the structure type of the two cations.
/// </summary>
public sealed class ResultsMultiTemperatureBond
{
    public string CentralLabel { get; set; } = string.Empty;
    public string NeighborLabel { get; set; } = string.Empty;
    public string Symmetry { get; set; } = string.Empty;
    /// <summary>
    /// Exponent format with three decimals, unlike the fixed-point formats of the other quantities.
    /// </summary>
    public ThermalQuantity ExpansionRate { get; set; } = new() { Format = "E3" };
    /// <summary>
    /// A plain double with no ESD; stays NaN when no expected rate is set.
    /// </summary>
    public double ExpectedExpansionRate { get; set; } = double.NaN;
    public int PointCount { get; set; }
    public string? Note { get; set; }
}
