/*
 * Describes a selectable option with key, texts, an optional reason it is unavailable, and numeric
 * arguments.
 */
namespace Pelrenia.Results.Microstructure;

public sealed record MicrostructureChoice(
    string Key, string Label, string Description, string? UnavailableReason, string? YAxisLabel,
    MicrostructureNumberArgument[] Arguments);
