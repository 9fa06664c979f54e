using BaseLibrary.Numbers;
using Pelrenia.Basic;

namespace Pelrenia.Results.Microstructure;

/// <summary>One level of a plane projection: its height and the segments drawn at it.</summary>
public sealed record MicrostructureProjectionLevel(
    double Height,
    MicrostructureCurve[] Segments)
{
}

/// <summary>One explicit sphere-projection sheet: a lattice plane, its basis, and level sets.</summary>
public sealed record MicrostructurePlaneProjection(
    double[] HKL,
    bool? PositiveSide,
    double[] Normal,
    double[] AxisX,
    double[] AxisY,
    double[] AxisXLattice,
    double[] AxisYLattice,
    MicrostructureProjectionLevel[] Levels)
{
}
