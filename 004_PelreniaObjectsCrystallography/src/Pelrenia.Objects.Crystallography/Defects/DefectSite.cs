using System.Collections.Generic;

namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>
/// One site of the parent cell: its index, element, fractional positions and
/// an optional label and type.
/// </summary>
internal sealed record DefectSite(int Index, string Element, IReadOnlyList<double[]> Positions)
{
    /// <summary>
    /// Label and Type default to empty strings, never null, unless set.
    /// </summary>
    public string Label { get; init; } = "";
    public string Type { get; init; } = "";
}
