/*
 * Two parameter-line objects for group members: GroupMemberImage holds a label and an optional
 * symmetry string, and GroupMembers holds a list of labels. Each declares its accepted layouts
 * through paired type and identifier tables. Both read values back with empty strings in place of
 * missing or null ones.
 */
using Pelrenia.Enumerators;
using Pelrenia.Objects.ObjectsBase;

namespace Pelrenia.Objects.Crystallography;

// A group member image: a label and an optional image symmetry.
public sealed class GroupMemberImage : ObjectBase
{
    /// <summary>
    /// There are two accepted layouts: label alone, or label then symmetry. Rows pair by position
    /// with _parameterIdentifier.
    /// </summary>
    private static readonly PropertyType[][] _parametersType =
    [
        new[] { PropertyType.String },
        new[] { PropertyType.String, PropertyType.String }
    ];
    private static readonly string[][] _parameterIdentifier =
    [
        new[] { nameof(Label) },
        new[] { nameof(Label), nameof(Symmetry) }
    ];

    protected override PropertyType[][] ParametersType => _parametersType;
    protected override string[][] ParametersIdentifier => _parameterIdentifier;

    public GroupMemberImage(ObjectFields fields) : base(fields) { }

    /// <summary>
    /// Returns empty when Parameters is null or has no entries.
    /// </summary>
    public string Label => ((Parameters?.Count ?? 0) > 0) ? (Parameters[0].ValueString ?? string.Empty) : string.Empty;

    public string Symmetry => ((Parameters?.Count ?? 0) > 1) ? (Parameters[1].ValueString ?? string.Empty) : string.Empty;
}

// A line of additional group member labels.
public sealed class GroupMembers : ObjectBase
{
    private static readonly PropertyType[][] _parametersType =
    [
        new[] { PropertyType.String, PropertyType.Infinity }
    ];
    private static readonly string[][] _parameterIdentifier =
    [
        new[] { nameof(Labels) }
    ];

    protected override PropertyType[][] ParametersType => _parametersType;
    protected override string[][] ParametersIdentifier => _parameterIdentifier;

    public GroupMembers(ObjectFields fields) : base(fields) { }

    /// <summary>
    /// A new list is built on each read, with one entry per parameter; a null Parameters gives an
    /// empty list.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Labels =>
        Parameters is null
            ? []
            : [.. Parameters.Select(p => p.ValueString ?? string.Empty)];

    public int LabelLine => Line;
}
