/*
 * Holds everything needed to draw one microstructure figure: axis labels, arguments, curves,
 * markers, a surface grid, sections and plane projections. Extra members are init-only except
 * SizeDistribution, which can still be set after construction.
 */
using BaseLibrary.Numbers;
using Pelrenia.Basic;

namespace Pelrenia.Results.Microstructure;

/// <summary>Plot data for a microstructure figure: curves, markers, surface, sections and projections.</summary>
public sealed record MicrostructurePlotData(
    MicrostructureDescriptor Item,
    string Description,
    string XAxisLabel,
    string YAxisLabel,
    string ChoiceKey,
    double[] Arguments,
    string[] SeriesKeys,
    double? SurfaceArgument,
    MicrostructureCurve[] Curves,
    ResultsChartMarker[] Markers,
    MicrostructureSurfacePoint[][] Surface,
    MicrostructureCurve[] Sections,
    int NonFinitePoints,
    bool NegativeIsZero = true)
{
    /// <summary>
    /// Defaults to an empty array, so consumers can iterate without a null check.
    /// </summary>
    public MicrostructurePlaneProjection[] PlaneProjections { get; init; } = Array.Empty<MicrostructurePlaneProjection>();

    public string Quantity { get; init; } = "";
    /// <summary>
    /// Has no initializer, so it stays null unless set, unlike Quantity.
    /// </summary>
    public string Unit { get; init; }
    public double AxisLimit { get; init; }
    public double AxisStep { get; init; }
    public SizeDistributionRecord SizeDistribution { get; set; }
    public bool HighlightFirstCurve { get; init; }
    public string[] Notes { get; init; } = System.Array.Empty<string>();
}
