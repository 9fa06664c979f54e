/*
 * Describes a refined rigid body: its origin, rotation, shift and distortion with refinable flags,
 * and its member atoms. It also records interatomic distances and angles, both as refined and as
 * computed in a reference cell. The four classes only store data, with ResultsRigidBody owning
 * lists of the other three. String constants name where the reference cell and each member image
 * came from, and collections start empty rather than null.
 */
using BaseLibrary.Numbers;
using System;
using System.Collections.Generic;

namespace Pelrenia.Results;

public sealed class ResultsRigidBody
{
    // Provenance of the reference cell behind the distances below.
    public const string FromReferenceCell = "reference cell";
    public const string FromWrittenCell = "phase cell as written";

    public string Name { get; set; } = string.Empty;
    public string Origin { get; set; } = string.Empty;
    /// <summary>
    /// Nothing here keeps each value array the same length as its matching Refinable array; all six
    /// start empty.
    /// </summary>
    public BaseLibrary.Numbers.NumberESD[] Rotation { get; set; } = Array.Empty<BaseLibrary.Numbers.NumberESD>();
    public BaseLibrary.Numbers.NumberESD[] Shift { get; set; } = Array.Empty<BaseLibrary.Numbers.NumberESD>();
    public BaseLibrary.Numbers.NumberESD[] Distortion { get; set; } = Array.Empty<BaseLibrary.Numbers.NumberESD>();
    public bool[] RotationRefinable { get; set; } = Array.Empty<bool>();
    public bool[] ShiftRefinable { get; set; } = Array.Empty<bool>();
    public bool[] DistortionRefinable { get; set; } = Array.Empty<bool>();
    public List<ResultsRigidBodyMember> Members { get; set; } = new();
    public List<ResultsRigidBodyDistance> Distances { get; set; } = new();
    public List<ResultsRigidBodyAngle> Angles { get; set; } = new();

    // Reference cell the body was built against, and the
    // distances and angles computed in it.
    public string ReferenceCellSource { get; set; } = FromWrittenCell;
    /// <summary>
    /// Empty until set; its length is neither fixed nor checked by this class.
    /// </summary>
    public double[] ReferenceCell { get; set; } = Array.Empty<double>();
    public List<ResultsRigidBodyDistance> ReferenceDistances { get; set; } = new();
    public List<ResultsRigidBodyAngle> ReferenceAngles { get; set; } = new();
}

public sealed class ResultsRigidBodyMember
{
    // How the member position image was resolved.
    public const string FromMemberImage = "MemberImage";
    public const string FromNearestImage = "Nearest";

    public bool IsOrigin { get; set; }
    public string Label { get; set; } = string.Empty;
    public bool IsImage { get; set; }
    public string Symmetry { get; set; } = string.Empty;
    /// <summary>
    /// A free string starting empty; the FromMemberImage and FromNearestImage constants give its
    /// named values, so compare against them rather than literals.
    /// </summary>
    public string ImageSource { get; set; } = string.Empty;
    public BaseLibrary.Numbers.NumberESD X { get; set; }
    public BaseLibrary.Numbers.NumberESD Y { get; set; }
    public BaseLibrary.Numbers.NumberESD Z { get; set; }
    /// <summary>
    /// No initializer, unlike the reference value below, which starts built from two NaN arguments.
    /// </summary>
    public BaseLibrary.Numbers.NumberESD DistanceToOrigin { get; set; }

    // Reference distance of this member atom from the body origin.
    public BaseLibrary.Numbers.NumberESD ReferenceDistanceToOrigin { get; set; } = new BaseLibrary.Numbers.NumberESD(double.NaN, double.NaN);
}

public sealed class ResultsRigidBodyDistance
{
    public string Label1 { get; set; } = string.Empty;
    public string Label2 { get; set; } = string.Empty;
    /// <summary>
    /// No initializer here or in ResultsRigidBodyAngle, so these hold the NumberESD default until
    /// assigned.
    /// </summary>
    public BaseLibrary.Numbers.NumberESD Distance { get; set; }
}

public sealed class ResultsRigidBodyAngle
{
    public string Label1 { get; set; } = string.Empty;
    public string Label2 { get; set; } = string.Empty;
    public BaseLibrary.Numbers.NumberESD Angle { get; set; }
}
