using System.Collections.Generic;

namespace Pelrenia.Results;

/// <summary>
/// The thermal correction as the refinement uses it (<ThERMAL> RESTRAINT), and
/// the f·U function code lines, an added-on feature of the program.
/// </summary>
public sealed class ResultsThermalRestraint
{
    /// <summary>The stated limitation of the restraint method.</summary>
    public const string LimitationNote =
        "The correction uses the differential U, f·U_thermal + U_static_correlated, frozen at the start of each refinement cycle and not derived in U or T; a U that absorbs absorption, roughness or static disorder gives a wrong correction.";

    /// <summary>
    /// False by default; the lists then stay empty.
    /// </summary>
    public bool HasRestraint { get; set; }
    /// <summary>
    /// NaN means the temperature is unset, whereas ResultsThermalAnalysis uses null for this.
    /// </summary>
    public double TemperatureK { get; set; } = double.NaN;
    public List<ResultsThermalRestraintBond> Bonds { get; } = [];
    public List<ResultsThermalRestraintSite> Sites { get; } = [];
    public List<ResultsThermalFunction> Functions { get; } = [];
    public List<string> Warnings { get; } = [];
}

/// <summary>One bond of the <ThERMAL> RESTRAINT list, d - d0.</summary>
public sealed class ResultsThermalRestraintBond
{
    public string CentralLabel { get; set; } = string.Empty;
    public string NeighborLabel { get; set; } = string.Empty;
    public string Symmetry { get; set; } = string.Empty;
    public double Distance { get; set; } = double.NaN;
    /// <summary>
    /// d - d0, in the same units as Distance.
    /// </summary>
    public double Delta { get; set; } = double.NaN;
}

/// <summary>One site of the <ThERMAL> RESTRAINT: Pauling bond valence sum against nox.</summary>
public sealed class ResultsThermalRestraintSite
{
    public List<string> Labels { get; } = [];
    public double Nox { get; set; } = double.NaN;
    /// <summary>
    /// Compared against Nox; NaN when not computed.
    /// </summary>
    public double BondValenceSum { get; set; } = double.NaN;
}

/// <summary>One evaluated thermal function code line (UISO, TXX, LXY, SXX).</summary>
public sealed record ResultsThermalFunction(string Identifier, int Line, double Value);
