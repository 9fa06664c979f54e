using System.Collections.Generic;
using Pelrenia.Math.Polyhedra;

namespace Pelrenia.Results;

/// <summary>
/// Coordination polyhedron around an atom,
/// including distortion metrics.
/// </summary>
public sealed class ResultsCoordinationPolyhedron
{
    /// <summary>Count of coordination neighbours lying inside the polyhedron.</summary>
    public int InsideNeighborCount { get; set; }

    /// <summary>Regular reference polyhedron the distortion metrics refer to.</summary>
    public RegularReference RegularReference { get; set; }

    /// <summary>
    /// Get-only lists; callers fill them in place.
    /// </summary>
    public List<ResultsPolyhedronVertex> Vertices { get; } = new();
    public List<ResultsPolyhedronFace> Faces { get; } = new();
    /// <summary>
    /// NaN marks a metric that has not been set. It stays NaN when it cannot be computed.
    /// </summary>
    public double Volume { get; set; } = double.NaN;
    public double QuadraticElongation { get; set; } = double.NaN;
    public double BondAngleVariance { get; set; } = double.NaN;
    public double CentralShift { get; set; } = double.NaN;
}

/// <summary>One coordination vertex of a polyhedron, with its fractional and Cartesian position.</summary>
public sealed record ResultsPolyhedronVertex(
    string Label,
    double[] Fractional,
    double[] Cartesian,
    double Distance,
    int NeighborIndex);
