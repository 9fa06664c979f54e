using System;
using System.Collections.Generic;
using System.Linq;
using Pelrenia.Math;
using Pelrenia.Results;
using Pelrenia.Results.Microstructure;

namespace Pelrenia.Objects.Crystallography.Defects;

using Math = System.Math;

/// <summary>
/// A unit cell as the defect model sees it: the lattice constants, the
/// Cartesian basis, and the atoms — one <see cref="DefectSite"/> per
/// independent atom of the asymmetric unit, each carrying the orbit of its
/// positions over the whole cell.
///
/// A cell without atoms cannot be used — there is nothing to remove or to
/// substitute.
/// </summary>
internal sealed partial class DefectLattice
{
    /// <summary>
    /// How close two positions must be, in fractional coordinates, to be the
    /// same position.
    /// </summary>
    private const double SamePosition = 1e-06;

    /// <summary>
    /// How far a lattice point may lie outside a box and still be drawn.
    ///
    /// A point sitting on the boundary by accident of floating point must not
    /// flicker in and out between one draw and the next.
    /// </summary>
    private const double BoxTolerance = 1e-06;

    /// <summary>The Cartesian vectors of the cell edges a, b, c.</summary>
    private readonly DefectVector[] basis;

    /// <summary>Inverse of the Cartesian basis: fractional coordinates recovered from a Cartesian point.</summary>
    private readonly double[,] inverse;

    public double A { get; }
    public double B { get; }
    public double C { get; }
    public double Alpha { get; }
    public double Beta { get; }
    public double Gamma { get; }
    /// <summary>
    /// In the cube of the edge unit. TryCreate rejects any lattice whose volume is not above 1e-9.
    /// </summary>
    public double Volume { get; }

    /// <summary>The Jarvinen code the Cartesian basis of this lattice is built with.</summary>
    public byte Code { get; }

    /// <summary>
    /// The independent sites of the asymmetric unit, in the order the atoms
    /// were reported. The index of a site is its identity: an orbit point
    /// produced by a defect keeps the index of the site it came from.
    /// </summary>
    public IReadOnlyList<DefectSite> Sites { get; }

    /// <summary>All listed fractional positions in one cell.</summary>
    public int PositionsPerCell => Sites.Sum(s => s.Positions.Count);

    /// <summary>
    /// The cell, built from the same parameters the defect lattice was built
    /// from.
    /// </summary>
    public DefectCrystalCell Cell => new(A, B, C, Alpha, Beta, Gamma);

    private DefectLattice(double a, double b, double c, double alpha, double beta, double gamma, string latticeName, IReadOnlyList<DefectSite> sites)
    {
        A = a; B = b; C = c; Alpha = alpha; Beta = beta; Gamma = gamma; Sites = sites;

        double[] cell = { a, b, c, alpha, beta, gamma };
        // The code comes from the lattice name; a cubic metric may be moved
        // to code 6 first.
        Code = CodeForTheModels(
            MicrostructureCrystalFrame.JarvinenCode(cell, latticeName),
            HasCubicCellParameters(a, b, c, alpha, beta, gamma));

        // Code has to be settled before this point. The basis and its inverse are both built with
        // it, and ToFractional undoes ToCartesian only while the two agree.
        Pelrenia.Math.Matrix.iMatrix metric = CrystallographyMethods.Metric(a, b, c, alpha, beta, gamma);
        double[,] basisMatrix = CrystallographyMethods.CartesianBasis(metric, Code);

        // Column j of the basis matrix is the Cartesian vector of edge j.
        basis = new[]
        {
            new DefectVector(basisMatrix[0, 0], basisMatrix[1, 0], basisMatrix[2, 0]),
            new DefectVector(basisMatrix[0, 1], basisMatrix[1, 1], basisMatrix[2, 1]),
            new DefectVector(basisMatrix[0, 2], basisMatrix[1, 2], basisMatrix[2, 2])
        };

        // The triple product a · (b × c). For a cubic cell with a = 4 it is 64.
        Volume = basis[0].Dot(basis[1].Cross(basis[2]));
        inverse = CrystallographyMethods.CartesianBasisInverse(metric, Code);
    }

    /// <summary>
    /// Whether the cell parameters are a cubic metric: all three edges equal
    /// and all three angles right, within a small tolerance.
    /// </summary>
    internal static bool HasCubicCellParameters(double a, double b, double c, double alpha, double beta, double gamma)
        => Math.Abs(b - a) < BoxTolerance * a &&
           Math.Abs(c - a) < BoxTolerance * a &&
           Math.Abs(alpha - 90.0) < BoxTolerance &&
           Math.Abs(beta - 90.0) < BoxTolerance &&
           Math.Abs(gamma - 90.0) < BoxTolerance;

    /// <summary>
    /// The Jarvinen code the Cartesian basis is built with.
    ///
    /// A cubic metric whose code is not 0, 2, 3 or 6 is given code 6; every
    /// other code is kept as it is.
    /// </summary>
    private static byte CodeForTheModels(byte code, bool cubicMetric)
        => cubicMetric && code is not (0 or 2 or 3 or 6) ? (byte)6 : code;

    /// <summary>
    /// Reads the cell into a defect lattice, or reports why the cell cannot
    /// be used.
    /// </summary>
    public static DefectLattice TryCreate(ResultsCell cell, out string? problem)
    {
        double[] p =
        {
            Value(cell.A), Value(cell.B), Value(cell.C),
            Value(cell.Alpha), Value(cell.Beta), Value(cell.Gamma)
        };

        // Every edge and angle must be positive, and the three angles, in degrees, must also stay
        // below 180.
        if (p.Any(v => !double.IsFinite(v) || v <= 0.0) || p[3] >= 180.0 || p[4] >= 180.0 || p[5] >= 180.0)
        {
            problem = "The cell parameters are not valid.";
            return null;
        }

        List<DefectSite> sites = ReadSites(cell.Atoms);
        if (sites.Count == 0)
        {
            problem = "The cell has no atoms.";
            return null;
        }

        DefectLattice lattice = new(p[0], p[1], p[2], p[3], p[4], p[5], cell.Lattice, sites);
        // Written as a negated comparison so that a NaN volume fails along with zero and negative
        // ones.
        if (!(lattice.Volume > 1e-9))
        {
            problem = "The cell parameters are not valid.";
            return null;
        }

        problem = null;
        return lattice;
    }

    /// <summary>
    /// The independent sites of the asymmetric unit, in the order the atoms
    /// were reported.
    ///
    /// An atom with no site number stands for a site of its own, so it is
    /// read on its own.
    ///
    /// Atoms that do carry a site number are grouped by it, and one listing
    /// per site is kept: the one with the highest site fraction.
    /// </summary>
    private static List<DefectSite> ReadSites(IReadOnlyList<ResultsAtom>? atoms)
    {
        List<DefectSite> sites = new();
        // No atom list gives no sites, which TryCreate reports as a cell without atoms.
        if (atoms is null)
            return sites;

        // The kept listing of each numbered site and its site fraction; a
        // missing fraction counts as 1.
        Dictionary<int, (ResultsAtom atom, double rank)> generators = new();
        List<ResultsAtom> representatives = new();

        foreach (ResultsAtom atom in atoms)
        {
            if (atom.SiteIndex < 0)
            {
                // No site number: the atom stands for a site of its own.
                representatives.Add(atom);
                continue;
            }

            // A fraction that is not finite also counts as 1.
            double rank = atom.SiteFraction.Value is double f && double.IsFinite(f) ? f : 1.0;
            if (!generators.TryGetValue(atom.SiteIndex, out var best))
            {
                generators[atom.SiteIndex] = (atom, rank);
                // The first listing of each numbered site fixes where that site falls in the
                // order. A later listing with a larger fraction replaces it at the same place.
                representatives.Add(atom);
            }
            else if (rank > best.rank)
            {
                // Only a greater fraction replaces the kept listing; on a tie
                // the first listing stays.
                representatives[representatives.IndexOf(best.atom)] = atom;
                generators[atom.SiteIndex] = (atom, rank);
            }
        }

        foreach (ResultsAtom atom in representatives)
        {
            string element = ElementOf(atom.Type);
            List<double[]> positions = Reduced(atom);
            // Atoms with no element or no usable position are dropped before an index is given, so
            // indices run from 0 to n - 1 without gaps.
            if (element.Length == 0 || positions.Count == 0)
                continue;

            // The index names the site across the protocol; sites are read in
            // the order the atoms are reported.
            sites.Add(new DefectSite(sites.Count, element, positions) { Label = atom.Label ?? string.Empty, Type = atom.Type ?? string.Empty });
        }

        return sites;
    }

    /// <summary>How many equivalent positions one atom stands for in one cell.</summary>
    public static int PositionCount(ResultsAtom atom)
        => Reduced(atom).Count;

    /// <summary>
    /// The reduced positions of one atom — its full site orbit when it has one,
    /// otherwise the single position it was read at.
    /// </summary>
    private static List<double[]> Reduced(ResultsAtom atom)
    {
        // A listed orbit is used instead of X, Y and Z, and entries that are not three coordinates
        // are skipped. Without an orbit, X, Y and Z are all needed to give a position.
        IEnumerable<double[]> raw = atom.AllPositions is { Length: > 0 } all
            ? all.Where(q => q is { Length: 3 })
            : atom.X is { } x && atom.Y is { } y && atom.Z is { } z
                ? new[] { new double[] { x, y, z } }
                : Array.Empty<double[]>();

        return Reduced(raw);
    }

    /// <summary>Positions wrapped into [0, 1) with coincident ones discarded.</summary>
    private static List<double[]> Reduced(IEnumerable<double[]> raw)
    {
        List<double[]> positions = new();
        foreach (double[] q in raw)
        {
            // Wrapping comes before the comparison so that copies of one position listed in
            // different cells collapse to one.
            double[] r = { Wrap(q[0]), Wrap(q[1]), Wrap(q[2]) };

            // Wrapping can make a position that sat just inside the far face
            // equal the one at the near face. They are the same lattice
            // position, and keeping both counts its atom twice.
            if (!positions.Any(o => SameModuloLattice(o, r)))
                positions.Add(r);
        }
        return positions;
    }

    /// <summary>
    /// A coordinate into [0, 1).
    ///
    /// A coordinate a rounding error short of 1 is taken as 0: without that
    /// the same lattice position appears twice, once on each face.
    /// </summary>
    private static double Wrap(double v)
    {
        double w = v - Math.Floor(v);
        // A position a hair below a whole cell wraps to 0: v = -1e-9 gives w = 1 - 1e-9, which is
        // returned as 0, while v = 2.25 gives 0.25.
        return w >= 1.0 - BoxTolerance ? 0.0 : w;
    }

    /// <summary>
    /// Whether two fractional positions are the same position modulo the
    /// lattice: every component differs by an integer within the tolerance.
    /// </summary>
    public static bool SameModuloLattice(double[] p, double[] q, double tolerance = SamePosition)
    {
        for (int i = 0; i < 3; i++)
        {
            double d = p[i] - q[i];
            // Each difference is compared with its nearest integer. At the default 1e-6, 0.9999995
            // and 0 match, while 0.5 and 0 never do.
            if (Math.Abs(d - Math.Round(d)) > tolerance)
                return false;
        }
        return true;
    }

    /// <summary>
    /// A missing value becomes NaN, which the finite check in TryCreate rejects along with other
    /// invalid parameters.
    /// </summary>
    private static double Value(BaseLibrary.Numbers.NumberESD n) => n.HasValue ? n.Value : double.NaN;

    /// <summary>A Cartesian point from fractional coordinates, under this basis.</summary>
    public DefectVector ToCartesian(double[] f)
        => f[0] * basis[0] + f[1] * basis[1] + f[2] * basis[2];

    public DefectVector ToCartesian(double x, double y, double z) => ToCartesian(new[] { x, y, z });

    /// <summary>The fractional coordinates of a Cartesian point.</summary>
    public double[] ToFractional(DefectVector r)
        => new[]
        {
            inverse[0, 0] * r.X + inverse[0, 1] * r.Y + inverse[0, 2] * r.Z,
            inverse[1, 0] * r.X + inverse[1, 1] * r.Y + inverse[1, 2] * r.Z,
            inverse[2, 0] * r.X + inverse[2, 1] * r.Y + inverse[2, 2] * r.Z
        };

    /// <summary>
    /// The coordinates of a point relative to the origin, as its dot products
    /// with the three vectors of a frame.
    /// </summary>
    public static DefectVector ToFrame(DefectVector cartesian, DefectVector origin, IReadOnlyList<DefectVector> frame)
    {
        // FromFrame undoes this only for an orthonormal frame. For any other frame the results are
        // projections onto the frame vectors.
        DefectVector v = cartesian - origin;
        return new DefectVector(v.Dot(frame[0]), v.Dot(frame[1]), v.Dot(frame[2]));
    }

    /// <summary>The Cartesian point at given coordinates along a frame's three vectors.</summary>
    public static DefectVector FromFrame(DefectVector local, DefectVector origin, IReadOnlyList<DefectVector> frame)
        => origin + local.X * frame[0] + local.Y * frame[1] + local.Z * frame[2];

    /// <summary>
    /// The lattice points whose frame coordinates lie in the box from min to
    /// max: each site's fractional positions translated by every cell the box
    /// touches, widened by one cell on each side.
    ///
    /// Returns how many points lie in the box. When that is more than the
    /// limit, no point is returned.
    /// </summary>
    public int Enumerate(DefectVector origin, IReadOnlyList<DefectVector> frame, DefectVector min, DefectVector max, int limit, out List<LatticePoint> points)
    {
        // The box corners, converted to fractional space of THIS cell, give
        // the cell range to enumerate.
        double[] lo = { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };
        double[] hi = { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
        // FromFrame is affine, so the box maps to a parallelepiped in fractional space and its
        // extremes lie at the vertices. The eight corners bound the fractional range exactly. Bit
        // 0 of i picks max on X, bit 1 on Y, bit 2 on Z.
        for (int i = 0; i < 8; i++)
        {
            DefectVector corner = new((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z);
            double[] f = ToFractional(FromFrame(corner, origin, frame));
            for (int d = 0; d < 3; d++)
            {
                lo[d] = Math.Min(lo[d], f[d]);
                hi[d] = Math.Max(hi[d], f[d]);
            }
        }

        List<LatticePoint> all = new();
        int count = 0;

        // Site positions lie in [0, 1), so shift a covers the span [a, a + 1).
        for (int a = (int)Math.Floor(lo[0]) - 1; a <= (int)Math.Ceiling(hi[0]) + 1; a++)
        for (int b = (int)Math.Floor(lo[1]) - 1; b <= (int)Math.Ceiling(hi[1]) + 1; b++)
        for (int c = (int)Math.Floor(lo[2]) - 1; c <= (int)Math.Ceiling(hi[2]) + 1; c++)
        {
            foreach (DefectSite site in Sites)
            foreach (double[] q in site.Positions)
            {
                double[] f = { q[0] + a, q[1] + b, q[2] + c };
                DefectVector local = ToFrame(ToCartesian(f), origin, frame);

                if (!Inside(local, min, max))
                    continue;

                count++;
                // Past the limit the count still grows, but no point is kept:
                // the caller reads the count and moves on.
                if (count <= limit)
                    all.Add(new LatticePoint(site.Index, site.Element, f, local));
            }
        }

        // Over the limit the list is left empty rather than trimmed, so a caller never receives
        // part of a box.
        if (count > limit)
        {
            points = new List<LatticePoint>();
            return count;
        }

        // Keys are rounded to six decimals so coordinates that differ only by floating noise
        // compare equal and the next key decides. The order is Y, then Z, then X. OrderBy is
        // stable, so ties keep enumeration order.
        points = all.OrderBy(p => Math.Round(p.Position.Y, 6)).ThenBy(p => Math.Round(p.Position.Z, 6)).ThenBy(p => Math.Round(p.Position.X, 6)).ToList();
        return count;
    }

    /// <summary>
    /// The orbit of the given fractional positions in the frame's coordinates:
    /// the reduced positions translated by every cell the box touches, widened
    /// by one cell on each side, keeping those inside the box.
    /// </summary>
    public List<DefectVector> EnumerateOrbit(IEnumerable<double[]> positions, DefectVector origin, IReadOnlyList<DefectVector> frame, DefectVector min, DefectVector max)
    {
        // Positions equal modulo the lattice are merged first, so each orbit point is produced
        // once.
        List<double[]> ps = Reduced(positions.Where(q => q is { Length: 3 }));

        double[] lo = { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };
        double[] hi = { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
        for (int i = 0; i < 8; i++)
        {
            DefectVector corner = new((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z);
            double[] f = ToFractional(FromFrame(corner, origin, frame));
            for (int d = 0; d < 3; d++)
            {
                lo[d] = Math.Min(lo[d], f[d]);
                hi[d] = Math.Max(hi[d], f[d]);
            }
        }

        List<DefectVector> points = new();
        for (int a = (int)Math.Floor(lo[0]) - 1; a <= (int)Math.Ceiling(hi[0]) + 1; a++)
        for (int b = (int)Math.Floor(lo[1]) - 1; b <= (int)Math.Ceiling(hi[1]) + 1; b++)
        for (int c = (int)Math.Floor(lo[2]) - 1; c <= (int)Math.Ceiling(hi[2]) + 1; c++)
        foreach (double[] q in ps)
        {
            DefectVector local = ToFrame(ToCartesian(new[] { q[0] + a, q[1] + b, q[2] + c }), origin, frame);
            if (Inside(local, min, max))
                points.Add(local);
        }

        return points.OrderBy(p => Math.Round(p.Y, 6)).ThenBy(p => Math.Round(p.Z, 6)).ThenBy(p => Math.Round(p.X, 6)).ToList();
    }

    /// <summary>
    /// Both faces are moved down by the same tolerance, so the box is half-open: a point on the min
    /// face is kept and one on the max face is not. Two boxes that share a face therefore never
    /// both draw the point lying on it.
    /// </summary>
    private static bool Inside(DefectVector p, DefectVector min, DefectVector max)
        => p.X >= min.X - BoxTolerance && p.X < max.X - BoxTolerance &&
           p.Y >= min.Y - BoxTolerance && p.Y < max.Y - BoxTolerance &&
           p.Z >= min.Z - BoxTolerance && p.Z < max.Z - BoxTolerance;

    /// <summary>
    /// Every position of every site translated over the cells of the block,
    /// each carrying the index of the site it came from.
    /// </summary>
    /// <param name="limit">
    /// The most points that will be returned. When the block holds more, no
    /// point is built and the total is returned.
    /// </param>
    public int Enumerate(DefectCellDomain domain, int limit, out List<LatticePoint> points)
    {
        // The total across the block is known before anything is translated,
        // so an oversized request stops here rather than being built and then
        // thrown away.
        long sites = (long)domain.Cells.A * domain.Cells.B * domain.Cells.C * PositionsPerCell;
        points = new List<LatticePoint>();
        // The product is taken in long so a large block cannot overflow: 2000 × 2000 × 2000 cells
        // is already 8e9, past int.MaxValue, before positions are counted. The total handed back
        // is clamped to int.MaxValue.
        if (sites > limit)
            return (int)Math.Min(int.MaxValue, sites);

        foreach (DefectSite site in Sites)
        foreach (double[] q in site.Positions)
        foreach (double[] f in DomainOrbit(new[] { q }, domain))
            points.Add(new LatticePoint(site.Index, site.Element, f, domain.ToLocal(ToCartesian(f))));

        points = points
            .OrderBy(p => Math.Round(p.Position.Y, 6))
            .ThenBy(p => Math.Round(p.Position.Z, 6))
            .ThenBy(p => Math.Round(p.Position.X, 6))
            .ToList();

        // Never more than limit here, since larger blocks return before anything is built.
        return points.Count;
    }

    /// <summary>The positions of one site over the whole block: the site's
    /// fractional positions translated by every cell the block touches.</summary>
    public List<DefectVector> EnumerateOrbit(IEnumerable<double[]> positions, DefectCellDomain domain)
        => DomainOrbit(Reduced(positions), domain)
            .Select(f => domain.ToLocal(ToCartesian(f)))
            .OrderBy(p => Math.Round(p.Y, 6))
            .ThenBy(p => Math.Round(p.Z, 6))
            .ThenBy(p => Math.Round(p.X, 6))
            .ToList();

    private static IEnumerable<double[]> DomainOrbit(IEnumerable<double[]> positions, DefectCellDomain domain)
    {
        foreach (double[] q in positions)
        {
            // The smallest whole shift that puts the position at or above the low face: Low.X =
            // -1.5 and q[0] = 0.25 give ceil(-1.75) = -1, so the first copy sits at -0.75. The
            // 1e-10 keeps a position lying on the low face from being pushed a whole cell up by
            // rounding.
            int first = (int)Math.Ceiling(domain.Low.X - q[0] - 1e-10);
            int second = (int)Math.Ceiling(domain.Low.Y - q[1] - 1e-10);
            int third = (int)Math.Ceiling(domain.Low.Z - q[2] - 1e-10);
            // From that first copy, Cells.A, Cells.B and Cells.C consecutive shifts follow. Every
            // position therefore yields exactly A * B * C points, which is the total Enumerate
            // checks against the limit before building any.
            for (int a = 0; a < domain.Cells.A; a++)
            for (int b = 0; b < domain.Cells.B; b++)
            for (int c = 0; c < domain.Cells.C; c++)
                yield return new[] { q[0] + first + a, q[1] + second + b, q[2] + third + c };
        }
    }

    /// <summary>
    /// The element of the atom at a fractional position, if the cell has one
    /// there.
    ///
    /// A site position matches when it equals the given one modulo the
    /// lattice, within the tolerance.
    /// </summary>
    public string? ElementAt(double[] fractional, double tolerance = 1e-4)
    {
        // Sites are searched in order and the first match wins. When two sites lie closer than the
        // tolerance, the element of the earlier one is reported.
        foreach (DefectSite site in Sites)
        foreach (double[] p in site.Positions)
            if (SameModuloLattice(p, fractional, tolerance))
                return site.Element;
        return null;
    }

    /// <summary>The element of an atom type: its leading letters, as Fe of Fe3+; empty when it has none.</summary>
    public static string ElementOf(string? type) => Pelrenia.Objects.Atoms.BondValenceParameters.Normalize(type ?? string.Empty);
}
