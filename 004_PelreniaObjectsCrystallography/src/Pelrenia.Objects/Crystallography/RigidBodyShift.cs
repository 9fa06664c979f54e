/*
 * Holds the shift of a rigid body as one parameter group of three doubles, t1, t2 and t3. All
 * reading comes from RigidBodyVector, which uses these static tables through the overrides.
 */
using BaseLibrary;
using Pelrenia.Enumerators;

namespace Pelrenia.Objects.Crystallography;

public sealed class RigidBodyShift : RigidBodyVector
{
    private static readonly PropertyType[][] _parametersType =
    [
        [PropertyType.Double, PropertyType.Double, PropertyType.Double]
    ];

    private static readonly string[][] _parameterIdentifier =
    [
        ["t1", "t2", "t3"]
    ];

    protected override PropertyType[][] ParametersType => _parametersType;

    protected override string[][] ParametersIdentifier => _parameterIdentifier;

    public RigidBodyShift(ObjectFields fields) : base(fields) { }
}
