/*
 * Carries the reported figures for one restraint. Every double starts as NaN, so comparisons with
 * it fail until it is set; Label starts empty, and Form alone may be null.
 */
using BaseLibrary.Numbers;

namespace Pelrenia.Results;

public sealed class ResultsRestraint
{
    // Threshold (in sigma) of |residual| for a restraint violation.
    public const double ViolationThreshold = 3;

    public int Line { get; set; }
    public string? Form { get; set; }
    public string Label { get; set; } = string.Empty;
    public double Value { get; set; } = double.NaN;
    public double ValueEsd { get; set; } = double.NaN;
    public double ValueEsdCorrected { get; set; } = double.NaN;
    public double Target { get; set; } = double.NaN;
    public double Sigma { get; set; } = double.NaN;
    public double Residual { get; set; } = double.NaN;
    public double Contribution { get; set; } = double.NaN;
}
