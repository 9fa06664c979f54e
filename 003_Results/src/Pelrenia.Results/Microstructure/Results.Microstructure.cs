/*
 * Declares immutable records for microstructure plots: a descriptor listing a plot's arguments,
 * series and choices, the options a caller may set, and curve and surface-point results.
 */
namespace Pelrenia.Results.Microstructure;

public sealed record MicrostructureDescriptor(
    string Id,
    int ExperimentalIndex,
    int PhaseIndex,
    string Experimental,
    string Phase,
    string Kind,
    string Label,
    string Description,
    MicrostructureNumberArgument[] Arguments,
    ResultsChartSeriesOption[] Series,
    string[] DefaultSeries,
    MicrostructureChoice[] Choices,
    string DefaultChoice,
    string? SurfaceArgumentLabel,
    double? SurfaceArgument,
    int MaxSelectedSeries);

/// <summary>
/// Every parameter has a default, so `new MicrostructurePlotOptions()` is valid. The keys and
/// arrays default to null, and PositiveSide defaults to true but may also be set to null.
/// </summary>
public sealed record MicrostructurePlotOptions(
    string? ChoiceKey = null,
    string[]? SeriesKeys = null,
    double[]? NumberArguments = null,
    double? SurfaceArgument = null,
    int AngularResolution = 8,
    bool NegativeIsZero = true,
    double[]? PlaneHKL = null,
    int ResolutionLevel = 3,
    bool? PositiveSide = true);

public sealed record MicrostructureCurve(string Name, double[] X, double[] Y);

public sealed record MicrostructureSurfacePoint(
    double Theta,
    double Phi,
    double Radius,
    double X,
    double Y,
    double Z);
