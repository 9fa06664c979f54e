/*
 * Describes a numeric argument with a label, an optional unit, a default value and optional
 * bounds, each with an exclusivity flag.
 */
namespace Pelrenia.Results.Microstructure;

public sealed record MicrostructureNumberArgument(
    string Label, string? Unit, double Default, double? Min, bool MinExclusive, double? Max, bool MaxExclusive);
