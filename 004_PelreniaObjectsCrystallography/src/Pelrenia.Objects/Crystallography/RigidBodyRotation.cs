/*
 * Holds the rotation of a rigid body as one parameter group of three doubles, w1, w2 and w3. All
 * reading comes from RigidBodyVector, which uses these static tables through the overrides.
 */
using BaseLibrary;
using Pelrenia.Enumerators;

namespace Pelrenia.Objects.Crystallography;

public sealed class RigidBodyRotation : RigidBodyVector
{
    private static readonly PropertyType[][] _parametersType =
    [
        [PropertyType.Double, PropertyType.Double, PropertyType.Double]
    ];

    private static readonly string[][] _parameterIdentifier =
    [
        ["w1", "w2", "w3"]
    ];

    protected override PropertyType[][] ParametersType => _parametersType;

    protected override string[][] ParametersIdentifier => _parameterIdentifier;

    public RigidBodyRotation(ObjectFields fields) : base(fields) { }
}
