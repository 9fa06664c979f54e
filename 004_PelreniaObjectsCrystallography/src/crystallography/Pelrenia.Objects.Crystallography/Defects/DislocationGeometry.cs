/*
 * Builds the slip-frame geometry of a straight edge or screw dislocation for a cubic lattice,
 * choosing a face-centered or body-centered recipe from the lattice's sites. TryCreate classifies
 * the lattice, then a per-case factory makes a right-handed orthonormal frame with Axes. Each
 * factory places the core and Burgers vector in local coordinates. Local converts the cycle and
 * neighbor shifts, given in multiples of the lattice parameter, into that frame, so every vector
 * in one result shares the frame's axes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>
/// The local geometry of a straight dislocation in a face or body centered
/// cubic structure: the slip frame, the core position within the unit cell,
/// the Burgers vector in local coordinates, and the local-coordinate cycle
/// displacements used to measure Burgers circuits around the core.
/// </summary>
internal sealed class DislocationGeometry
{
    /// <summary>
    /// Rows are the local x, y and z axes in Cartesian coordinates; Local projects onto them in
    /// that order.
    /// </summary>
    public required IReadOnlyList<DefectVector> Frame { get; init; }
    public required DefectVector Core { get; init; }
    public required DefectVector Burgers { get; init; }
    public required string BurgersText { get; init; }
    public required double NearestNeighbor { get; init; }
    /// <summary>
    /// Lattice steps along local x used by Burgers circuits; for the face-centered edge case the
    /// single step a/2[1-10] becomes (NearestNeighbor, 0, 0).
    /// </summary>
    public required IReadOnlyList<DefectVector> XCycle { get; init; }
    public required IReadOnlyList<DefectVector> YCycle { get; init; }
    /// <summary>
    /// Every neighbor shift of the structure in local coordinates: 12 for face-centered and 14 for
    /// body-centered lattices.
    /// </summary>
    public required IReadOnlyList<DefectVector> ClosingSteps { get; init; }

    /// <summary>The magnitude of the Burgers vector.</summary>
    public double BurgersLength => Burgers.Length;

    /// <summary>A synthetic lattice step from core to core across the glide
    /// plane: twice the core offset in the slip plane.</summary>
    public DefectVector ChannelStep => new(2.0 * Core.X, 2.0 * Core.Y, 0.0);

    /// <summary>
    /// Returns null for a lattice that passes neither cubic test; isCubic is only forwarded to
    /// those tests.
    /// </summary>
    public static DislocationGeometry? TryCreate(DefectLattice lattice, bool edge, Func<DefectLattice, bool> isCubic)
    {
        double a = lattice.A;

        // The face-centered test runs first, so a lattice matching both tests gets face-centered
        // geometry.
        if (CloseStacking.IsFaceCenteredCubic(lattice, isCubic))
        {
            return edge ? FaceCenteredEdge(a) : FaceCenteredScrew(a);
        }

        if (IsBodyCenteredCubic(lattice, isCubic))
        {
            return edge ? BodyCenteredEdge(a) : BodyCenteredScrew(a);
        }

        return null;
    }

    public static bool IsBodyCenteredCubic(DefectLattice lattice, Func<DefectLattice, bool> isCubic)
    {
        // Requires exactly one site with two positions per cell in a cubic cell.
        if (lattice.Sites.Count != 1 || lattice.PositionsPerCell != 2 || !isCubic(lattice))
        {
            return false;
        }

        double[] first = lattice.Sites[0].Positions[0], second = lattice.Sites[0].Positions[1];

        // The second position must sit at (½,½,½) from the first modulo lattice translations,
        // within 0.0001.
        return DefectLattice.SameModuloLattice(
            [second[0] - first[0], second[1] - first[1], second[2] - first[2]], [0.5, 0.5, 0.5], 0.0001);
    }

    private static DislocationGeometry FaceCenteredEdge(double a)
    {
        // The x axis is the Burgers direction [1-10] and the y axis is the (111) normal, so the
        // Burgers vector is purely along local x.
        var frame = Axes((1, -1, 0), (1, 1, 1));
        double neighbor = a / System.Math.Sqrt(2.0);
        // For a = 4, neighbor = 2.828, so the core sits at x = 0.707 and y = 4/(2·1.732) = 1.155.
        double coreX = neighbor / 4.0;
        double coreY = a / (2.0 * System.Math.Sqrt(3.0));

        return new()
        {
            Frame = frame,
            Core = new(coreX, coreY, 0),
            Burgers = new(neighbor, 0, 0),
            BurgersText = "a/2[1-10]",
            NearestNeighbor = neighbor,
            XCycle = Local(frame, a, (0.5, -0.5, 0)),
            YCycle = Local(frame, a, (0.5, 0, 0.5), (0, 0.5, 0.5), (0.5, 0.5, 0)),
            ClosingSteps = Local(frame, a, FaceCenteredNeighbors())
        };
    }

    private static DislocationGeometry FaceCenteredScrew(double a)
    {
        // The line direction is ex × ey, which is proportional to (3,-3,0), so the Burgers vector
        // along local z is [1-10] and the dislocation is screw.
        var frame = Axes((1, 1, -2), (1, 1, 1));
        double neighbor = a / System.Math.Sqrt(2.0);
        double coreX = a / (4.0 * System.Math.Sqrt(6.0));
        double coreY = a / (2.0 * System.Math.Sqrt(3.0));

        return new()
        {
            Frame = frame,
            Core = new(coreX, coreY, 0),
            Burgers = new(0, 0, neighbor),
            BurgersText = "a/2[1-10]",
            NearestNeighbor = neighbor,
            XCycle = Local(frame, a, (0.5, 0, -0.5), (0, 0.5, -0.5)),
            YCycle = Local(frame, a, (0.5, 0, 0.5), (0, 0.5, 0.5), (0.5, 0.5, 0)),
            ClosingSteps = Local(frame, a, FaceCenteredNeighbors())
        };
    }

    private static DislocationGeometry BodyCenteredEdge(double a)
    {
        // Here x is [111] and the glide-plane normal [1-10] is y; for a = 2, neighbor = 1.732,
        // coreX = 0.289 and coreY = 0.707.
        var frame = Axes((1, 1, 1), (1, -1, 0));
        double neighbor = a * System.Math.Sqrt(3.0) / 2.0;
        double coreX = neighbor / 6.0;
        double coreY = a / (2.0 * System.Math.Sqrt(2.0));

        return new()
        {
            Frame = frame,
            Core = new(coreX, coreY, 0),
            Burgers = new(neighbor, 0, 0),
            BurgersText = "a/2[111]",
            NearestNeighbor = neighbor,
            XCycle = Local(frame, a, (0.5, 0.5, 0.5)),
            YCycle = Local(frame, a, (0.5, -0.5, 0.5), (0.5, -0.5, -0.5)),
            ClosingSteps = Local(frame, a, BodyCenteredSteps())
        };
    }

    private static DislocationGeometry BodyCenteredScrew(double a)
    {
        // The cross product of (-1,-1,2) and (1,-1,0) is (2,2,2), so local z runs along [111] and
        // the Burgers vector is screw.
        var frame = Axes((-1, -1, 2), (1, -1, 0));
        double neighbor = a * System.Math.Sqrt(3.0) / 2.0;
        double coreX = a / (2.0 * System.Math.Sqrt(6.0));
        double coreY = a / (2.0 * System.Math.Sqrt(2.0));

        return new()
        {
            Frame = frame,
            Core = new(coreX, coreY, 0),
            Burgers = new(0, 0, neighbor),
            BurgersText = "a/2[111]",
            NearestNeighbor = neighbor,
            XCycle = Local(frame, a,
                (-0.5, -0.5, 0.5), (-0.5, -0.5, 0.5), (0, 0, 1)),
            YCycle = Local(frame, a, (0.5, -0.5, 0.5), (0.5, -0.5, -0.5)),
            ClosingSteps = Local(frame, a, BodyCenteredSteps())
        };
    }

    /// <summary>
    /// The local frame for directions <paramref name="x"/> and
    /// <paramref name="y"/>, both normalized, completed by their cross product.
    /// </summary>
    private static IReadOnlyList<DefectVector> Axes((double X, double Y, double Z) x, (double X, double Y, double Z) y)
    {
        // Axes only normalizes and does not orthogonalize, so callers must pass perpendicular
        // directions; each call here does, which makes the third axis a unit vector.
        var ex = new DefectVector(x.X, x.Y, x.Z).Normalized();
        var ey = new DefectVector(y.X, y.Y, y.Z).Normalized();

        return [ex, ey, ex.Cross(ey)];
    }

    /// <summary>Cartesian lattice directions, given as multiples of the
    /// lattice parameter, carried into the local frame.</summary>
    private static IReadOnlyList<DefectVector> Local(IReadOnlyList<DefectVector> frame, double a,
        params (double X, double Y, double Z)[] directions)
        => [.. directions.Select(d => new DefectVector(a * d.X, a * d.Y, a * d.Z))
            .Select(c => new DefectVector(c.Dot(frame[0]), c.Dot(frame[1]), c.Dot(frame[2])))];

    /// <summary>The twelve nearest-neighbor shifts of an fcc site.</summary>
    private static (double X, double Y, double Z)[] FaceCenteredNeighbors()
    {
        var neighbors = new List<(double, double, double)>();

        // Four sign pairs times three zero placements give the 12 shifts of type ½⟨110⟩.
        foreach (double s1 in new[] { 0.5, -0.5 })
        foreach (double s2 in new[] { 0.5, -0.5 })
        {
            neighbors.Add((s1, s2, 0));
            neighbors.Add((s1, 0, s2));
            neighbors.Add((0, s1, s2));
        }

        return [.. neighbors];
    }

    /// <summary>The bcc site neighborhood: the eight body-diagonal shifts and
    /// the six cube-edge shifts.</summary>
    private static (double X, double Y, double Z)[] BodyCenteredSteps()
    {
        var neighbors = new List<(double, double, double)>();

        // Eight sign triples give the ½⟨111⟩ shifts to the nearest neighbors.
        foreach (double sx in new[] { 0.5, -0.5 })
        foreach (double sy in new[] { 0.5, -0.5 })
        foreach (double sz in new[] { 0.5, -0.5 })
        {
            neighbors.Add((sx, sy, sz));
        }

        // The six ⟨100⟩ shifts are whole cell edges, the second-neighbor steps.
        neighbors.AddRange([(1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1)]);

        return [.. neighbors];
    }
}
