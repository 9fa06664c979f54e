/*
 * Holds the distortion of a rigid body in one of two parameter forms: a single value s, or six
 * values e11, e22, e33, e12, e13 and e23. IsIsotropic tells them apart by whether exactly one
 * parameter is present.
 */
using BaseLibrary;
using Pelrenia.Enumerators;

namespace Pelrenia.Objects.Crystallography;

public sealed class RigidBodyDistortion : RigidBodyVector
{
    private static readonly PropertyType[][] _parametersType =
    [
        [PropertyType.Double],
        [PropertyType.Double, PropertyType.Double, PropertyType.Double, PropertyType.Double, PropertyType.Double, PropertyType.Double]
    ];

    private static readonly string[][] _parameterIdentifier =
    [
        ["s"],
        ["e11", "e22", "e33", "e12", "e13", "e23"]
    ];

    protected override PropertyType[][] ParametersType => _parametersType;

    protected override string[][] ParametersIdentifier => _parameterIdentifier;

    public RigidBodyDistortion(ObjectFields fields) : base(fields) { }

    // The isotropic form.

    public bool IsIsotropic => Parameters?.Count == 1;
}
