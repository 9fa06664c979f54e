/*
 * Holds the result for one phase: the points used, the fitted sites and bonds, and any notes.
 * Explanation holds the same fixed text for every analysis; Analyze fills the get-only lists.
 */
using System.Collections.Generic;

namespace Pelrenia.Results;

public sealed class ResultsMultiTemperatureAnalysis
{
    public static IReadOnlyList<string> Explanation { get; } =
    [
        "Site: U(T) = U_Debye(T, θD, m) + U_static, fitted to the Uiso of the site at each temperature (without the USystematic of the pattern), weights 1/esd².",
        "Bond: dR/dT is the slope of the weighted straight line through the distances; expected is Brown, Dabkowski and McCleary (1997), eq. 13.",
        "The esd are from the weighted least squares without scaling; the corrected esd propagate the corrected esd of each temperature.",
        "Not included: the esd of the temperatures and the covariance between Experimentals."
    ];

    public string PhaseLabel { get; set; } = string.Empty;
    public List<ResultsMultiTemperaturePoint> Points { get; } = [];
    public List<ResultsMultiTemperatureSite> Sites { get; } = [];
    public List<ResultsMultiTemperatureBond> Bonds { get; } = [];
    public List<string> Notes { get; } = [];
}

/// <summary>
/// Pairs each contributing experimental's label with its measurement temperature in kelvin.
/// </summary>
public sealed record ResultsMultiTemperaturePoint(string ExperimentalLabel, double TemperatureK);
