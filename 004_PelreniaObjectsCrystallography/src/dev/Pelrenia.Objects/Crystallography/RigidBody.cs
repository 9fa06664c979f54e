using Pelrenia.Crystallography;

namespace Pelrenia.Objects.Crystallography;

/// <summary>
/// An alternate conformer for one symmetry image of a rigid member atom.
/// </summary>
/// <param name="AtomIndex">Asymmetric-unit atom index.</param>
/// <param name="Operation">Symmetry operation for the target image.</param>
/// <param name="Translation">Unit-cell translation for the target image.</param>
/// <param name="Code">Alternate-conformer code.</param>
/// <param name="FromMemberImage">True when the reference comes from a member image.</param>
internal sealed record RigidBodyMemberReference(
    int AtomIndex,
    SymmetryOperation Operation,
    int[] Translation,
    string Code,
    bool FromMemberImage);

/// <summary>
/// Editable script rewrite for one member of a stored rigid body.
/// </summary>
public readonly record struct RigidMemberRewrite(
    string Body,
    int Line,
    int Order,
    double Value,
    double Current);
