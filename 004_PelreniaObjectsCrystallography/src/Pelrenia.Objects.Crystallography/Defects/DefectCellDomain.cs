/*
 * Models a block of lattice cells centred on an origin point and seen through a local frame. The
 * constructor converts the origin to fractional coordinates, builds the Low/High box of Cells
 * repeats around it, and maps the box's eight corners into the local frame to get the per-axis
 * extents in Half. SectionPoints and PlanePolygon slice the corner box with a plane of constant
 * local y. Contains and LineRange map local input back to world and then to fractional
 * coordinates, and test it against Low/High.
 */
using System.Linq;

namespace Pelrenia.Objects.Crystallography.Defects;

public sealed class DefectCellDomain
{
    private readonly DefectLattice lattice;
    private readonly DefectVector[] frame;
    private readonly double[] center;
    private readonly DefectVector[] corners;

    internal DefectCellDomain(DefectLattice lattice, DefectCellCounts cells, DefectVector origin, System.Collections.Generic.IReadOnlyList<DefectVector> frame)
    {
        this.lattice = lattice;
        this.frame = frame.ToArray();
        Cells = cells;
        Origin = origin;

        center = lattice.ToFractional(origin);
        // The box is centred on the origin's fractional position: a centre of (0.5, 0.5, 0.5) with
        // counts 4, 2, 2 gives Low (-1.5, -0.5, -0.5) and High (2.5, 1.5, 1.5).
        Low = new DefectVector(center[0] - cells.A / 2d, center[1] - cells.B / 2d, center[2] - cells.C / 2d);
        High = Low + new DefectVector(cells.A, cells.B, cells.C);
        // Bit 1 of k picks the X bound, bit 2 the Y bound and bit 4 the Z bound, so corners k and
        // k|bit differ along one lattice axis only. SectionPoints depends on this ordering to walk
        // the box edges.
        corners = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, 8), k => ToLocal(lattice.ToCartesian((k & 1) == 0 ? Low.X : High.X, (k & 2) == 0 ? Low.Y : High.Y, (k & 4) == 0 ? Low.Z : High.Z))));
        // For each local axis, Half is the largest absolute coordinate reached by any of the eight
        // corners.
        Half = new DefectVector(System.Linq.Enumerable.Max(corners, p => System.Math.Abs(p.X)), System.Linq.Enumerable.Max(corners, p => System.Math.Abs(p.Y)), System.Linq.Enumerable.Max(corners, p => System.Math.Abs(p.Z)));
    }

    public DefectCellCounts Cells { get; }
    public DefectVector Origin { get; }
    public DefectVector Low { get; }
    public DefectVector High { get; }
    public DefectVector Half { get; }

    internal DefectVector ToLocal(DefectVector world)
    {
        return DefectLattice.ToFrame(world, Origin, frame);
    }

    public DefectVector ToWorld(DefectVector local)
    {
        return DefectLattice.FromFrame(local, Origin, frame);
    }

    /// <summary>
    /// Section of the cell domain by the plane of constant y. Empty when the
    /// section has fewer than three points.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<DefectVector> PlanePolygon(double height)
    {
        System.Collections.Generic.IReadOnlyList<DefectVector> section = SectionPoints(height);
        return section.Count >= 3 ? section : System.Array.Empty<DefectVector>();
    }

    /// <summary>Crossings of the plane y = height with the 12 edges of the domain, ordered by angle around their mean.</summary>
    internal System.Collections.Generic.IReadOnlyList<DefectVector> SectionPoints(double height)
    {
        var found = new System.Collections.Generic.List<DefectVector>();

        void Add(DefectVector p)
        {
            // A corner lying on the plane is reached from three edges, so points closer than 1e-8
            // to one already found are dropped.
            if (!found.Any(q => p.DistanceTo(q) < 1e-8))
            {
                found.Add(p);
            }
        }

        // Each edge is visited once, from the corner with the bit clear to the corner with it set:
        // 8 corners times 3 bits, halved, gives the 12 edges.
        for (var index = 0; index < 8; index++)
        {
            for (var bit = 1; bit <= 4; bit *= 2)
            {
                if ((index & bit) != 0)
                {
                    continue;
                }

                DefectVector a = corners[index];
                DefectVector b = corners[index | bit];
                if (System.Math.Abs(a.Y - height) < 1e-9)
                {
                    Add(a);
                }

                if (System.Math.Abs(b.Y - height) < 1e-9)
                {
                    Add(b);
                }

                // Only strict crossings are interpolated. For example, a.Y = 0, b.Y = 2 and height
                // 0.5 gives a + 0.25 (b - a).
                if ((a.Y < height && b.Y > height) || (a.Y > height && b.Y < height))
                {
                    Add(a + (height - a.Y) / (b.Y - a.Y) * (b - a));
                }
            }
        }

        if (found.Count == 0)
        {
            return System.Array.Empty<DefectVector>();
        }

        // Sorting by angle around the mean in the x-z plane puts the crossings in boundary order,
        // because a plane section of a parallelepiped is convex.
        double x = found.Average(p => p.X), z = found.Average(p => p.Z);
        var ordered = new System.Collections.Generic.List<DefectVector>();
        ordered.AddRange(found.OrderBy(p => System.Math.Atan2(p.Z - z, p.X - x)));
        return ordered;
    }

    public bool Contains(DefectVector local)
    {
        var fractional = lattice.ToFractional(ToWorld(local));
        const double tolerance = 1e-10;
        // Each axis is half-open, with Low included and High excluded. Both bounds are shifted
        // down by the tolerance.
        return fractional[0] >= Low.X - tolerance && fractional[0] < High.X - tolerance
            && fractional[1] >= Low.Y - tolerance && fractional[1] < High.Y - tolerance
            && fractional[2] >= Low.Z - tolerance && fractional[2] < High.Z - tolerance;
    }

    /// <summary>Per-axis repeats needed to span twice the reach along the direction, never fewer than the current counts.</summary>
    internal DefectCellCounts Needed(DefectVector direction, double reach)
    {
        var normal = direction.Normalized();
        var fractional = lattice.ToFractional(normal.X * frame[0] + normal.Y * frame[1] + normal.Z * frame[2]);

        int Axis(int k, int current)
        {
            // With reach 3 and a fractional component of 0.5, this gives ceil(3 - 1e-9) = 3. The
            // small offset keeps exact integers from rounding up to the next count.
            return System.Math.Max(current, (int)System.Math.Ceiling(2d * reach * System.Math.Abs(fractional[k]) - 1e-9));
        }

        return new DefectCellCounts(Axis(0, Cells.A), Axis(1, Cells.B), Axis(2, Cells.C));
    }

    public bool LineRange(DefectVector point, DefectVector direction, out double low, out double high)
    {
        var origin = lattice.ToFractional(ToWorld(point));
        var gradient = lattice.ToFractional(direction.X * frame[0] + direction.Y * frame[1] + direction.Z * frame[2]);
        var lows = new[] { Low.X, Low.Y, Low.Z };
        var highs = new[] { High.X, High.Y, High.Z };
        low = double.NegativeInfinity;
        high = double.PositiveInfinity;
        for (var axis = 0; axis < 3; axis++)
        {
            // When the line runs parallel to this axis's slab, it lies inside for every parameter
            // or for none. So only the start point is checked.
            if (System.Math.Abs(gradient[axis]) < 1e-14)
            {
                if (origin[axis] < lows[axis] || origin[axis] > highs[axis])
                {
                    return false;
                }

                continue;
            }

            // These are the parameters where the line meets the two bounding planes. The intervals
            // are intersected across the axes.
            var a = (lows[axis] - origin[axis]) / gradient[axis];
            var b = (highs[axis] - origin[axis]) / gradient[axis];
            low = System.Math.Max(low, System.Math.Min(a, b));
            high = System.Math.Min(high, System.Math.Max(a, b));
        }

        // Returns false when the intervals do not overlap, or when every axis is parallel and the
        // range stays infinite.
        return double.IsFinite(low) && double.IsFinite(high) && low <= high;
    }
}
