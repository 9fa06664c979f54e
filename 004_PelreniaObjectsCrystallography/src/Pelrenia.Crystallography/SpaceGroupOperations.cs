using System.Collections.Concurrent;
using Pelrenia.Math.Matrix;

namespace Pelrenia.Crystallography;

/// <summary>
/// The operations of a space group (all of them, lattice centring included) and what they
/// say about points and reflections.
/// </summary>
public sealed class SpaceGroupOperations
{
    private static readonly ConcurrentDictionary<string, SpaceGroupOperations> Cache = new();
    private static readonly int[,] Identity = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
    private IReadOnlyList<ReflectionCondition> reflectionConditions;

    public IReadOnlyList<SymmetryOperation> Operations { get; }
    public IReadOnlyList<double[]> CenteringTranslations { get; }
    public int GeneralMultiplicity => this.Operations.Count;
    public bool IsCentrosymmetric { get; }

    public SpaceGroupOperations(IReadOnlyList<SymmetryOperation> operations, IReadOnlyList<double[]> centeringTranslations)
    {
        this.Operations = operations;
        this.CenteringTranslations = centeringTranslations;
        foreach (var op in operations)
            if (op.Determinant == -1 && op.Trace == -3) this.IsCentrosymmetric = true;
    }

    /// <summary>The operations generated from the setting's Hall symbol; only the identity without a space group.</summary>
    public static SpaceGroupOperations FromSpaceGroup(SpaceGroupInfo sg)
    {
        if (string.IsNullOrWhiteSpace(sg.Hall))
            return new SpaceGroupOperations([new SymmetryOperation(Identity, new double[3])], [new double[3]]);
        return Cache.GetOrAdd(sg.Hall, hall =>
        {
            HallOperation h = HallConstructor.Process(hall);
            return new SpaceGroupOperations(h.Operations, h.CenteringTranslations);
        });
    }

    /// <summary>The operations that leave (x,y,z) in place, modulo lattice translations.</summary>
    public SiteSymmetry GetSiteSymmetry(double x, double y, double z)
    {
        var ops = new List<SymmetryOperation>();
        foreach (var op in this.Operations)
        {
            var (px, py, pz) = op.ApplyToPointRaw(x, y, z);
            if (IsLattice(px - x) && IsLattice(py - y) && IsLattice(pz - z)) ops.Add(op);
        }
        return new SiteSymmetry(ops);
    }

    private static bool IsLattice(double d) => System.Math.Abs(d - System.Math.Round(d)) < 1e-4;

    /// <summary>The general reflection conditions: one for each operation with a translation left once its rotation fixes h.</summary>
    public IReadOnlyList<ReflectionCondition> GetReflectionConditions()
        => this.reflectionConditions ??= this.Operations.Where(o => !o.HasZeroTranslation)
            .Select(o => new ReflectionCondition(o)).ToList();

    public bool IsSystematicallyAbsent(int h, int k, int l)
    {
        foreach (var c in this.GetReflectionConditions())
            if (c.MakesAbsent(h, k, l)) return true;
        return false;
    }

    /// <summary>The positions of the orbit of (x,y,z) in the cell, rounded to <paramref name="digits"/> decimals.</summary>
    public List<double[]> Orbit(double x, double y, double z, int digits)
    {
        var orbit = new List<double[]>();
        var seen = new HashSet<(double, double, double)>();
        foreach (var op in this.Operations)
        {
            var (px, py, pz) = op.ApplyToPointRaw(x, y, z);
            var p = (Cell(px, digits), Cell(py, digits), Cell(pz, digits));
            if (seen.Add(p)) orbit.Add([p.Item1, p.Item2, p.Item3]);
        }
        return orbit;
    }

    private static double Cell(double v, int digits)
    {
        v = System.Math.Round(v - System.Math.Floor(v), digits);
        return v >= 1 ? 0 : v;
    }

    /// <summary>The reflection condition the site (x,y,z) adds: the reflections its orbit does not scatter into.</summary>
    public IReadOnlyList<ReflectionCondition> GetSiteReflectionConditions(double x, double y, double z, int digits)
        => [new ReflectionCondition(this.Orbit(x, y, z, digits))];

    /// <summary>Every image of <paramref name="point"/> by the operations and the lattice translations of the neighbouring cells, with its distance to <paramref name="origin"/>.</summary>
    private IEnumerable<((double, double, double), double)> Images((double X, double Y, double Z) origin, (double X, double Y, double Z) point, iMatrix g)
    {
        foreach (var op in this.Operations)
        {
            var (px, py, pz) = op.ApplyToPointRaw(point.X, point.Y, point.Z);
            px -= System.Math.Round(px - origin.X);
            py -= System.Math.Round(py - origin.Y);
            pz -= System.Math.Round(pz - origin.Z);
            for (int i = -1; i <= 1; i++)
                for (int j = -1; j <= 1; j++)
                    for (int k = -1; k <= 1; k++)
                    {
                        double dx = px + i - origin.X, dy = py + j - origin.Y, dz = pz + k - origin.Z;
                        double d2 = dx * dx * g[0, 0] + dy * dy * g[1, 1] + dz * dz * g[2, 2]
                                  + 2 * (dx * dy * g[0, 1] + dx * dz * g[0, 2] + dy * dz * g[1, 2]);
                        yield return ((px + i, py + j, pz + k), System.Math.Sqrt(System.Math.Max(d2, 0)));
                    }
        }
    }

    /// <summary>The symmetry image of <paramref name="point"/> nearest to <paramref name="origin"/> (metric <paramref name="g"/>).</summary>
    public (double Distance, (double X, double Y, double Z) Position) NearestImageDistance(
        (double X, double Y, double Z) origin, (double X, double Y, double Z) point, iMatrix g)
    {
        var best = (double.MaxValue, (0.0, 0.0, 0.0));
        foreach (var (position, distance) in this.Images(origin, point, g))
            if (distance < best.Item1) best = (distance, position);
        return best;
    }

    /// <summary>The distinct symmetry images of <paramref name="point"/> within <paramref name="maxDistance"/> of <paramref name="origin"/>, nearest first.</summary>
    public List<((double X, double Y, double Z) Position, double Distance)> GetNeighbors(
        (double X, double Y, double Z) origin, (double X, double Y, double Z) point, iMatrix g, double maxDistance)
    {
        var list = new List<((double, double, double), double)>();
        foreach (var (position, distance) in this.Images(origin, point, g))
        {
            if (distance > maxDistance) continue;
            if (list.Exists(n => System.Math.Abs(n.Item1.Item1 - position.Item1) < 1e-6
                && System.Math.Abs(n.Item1.Item2 - position.Item2) < 1e-6
                && System.Math.Abs(n.Item1.Item3 - position.Item3) < 1e-6)) continue;
            list.Add((position, distance));
        }
        list.Sort((a, b) => a.Item2.CompareTo(b.Item2));
        return list;
    }

    /// <summary>An integer basis of the null space of the 3×3 matrix <paramref name="m"/>.</summary>
    public static List<int[]> IntegerNullSpace(int[,] m)
    {
        var a = new double[3, 3];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++) a[i, j] = m[i, j];
        var pivotOf = new int[3] { -1, -1, -1 };
        int row = 0;
        for (int col = 0; col < 3 && row < 3; col++)
        {
            int p = -1;
            for (int r = row; r < 3; r++)
                if (System.Math.Abs(a[r, col]) > 1e-9 && (p < 0 || System.Math.Abs(a[r, col]) > System.Math.Abs(a[p, col]))) p = r;
            if (p < 0) continue;
            for (int c = 0; c < 3; c++) (a[row, c], a[p, c]) = (a[p, c], a[row, c]);
            double pv = a[row, col];
            for (int c = 0; c < 3; c++) a[row, c] /= pv;
            for (int r = 0; r < 3; r++)
            {
                if (r == row || a[r, col] == 0) continue;
                double f = a[r, col];
                for (int c = 0; c < 3; c++) a[r, c] -= f * a[row, c];
            }
            pivotOf[col] = row++;
        }

        var basis = new List<int[]>();
        for (int free = 0; free < 3; free++)
        {
            if (pivotOf[free] >= 0) continue;
            var v = new double[3];
            v[free] = 1;
            for (int col = 0; col < 3; col++)
                if (pivotOf[col] >= 0) v[col] = -a[pivotOf[col], free];
            basis.Add(ToIntegers(v));
        }
        return basis;
    }

    private static int[] ToIntegers(double[] v)
    {
        for (int d = 1; d <= 12; d++)
        {
            if (v.All(x => System.Math.Abs(x * d - System.Math.Round(x * d)) < 1e-6))
            {
                var n = v.Select(x => (int)System.Math.Round(x * d)).ToArray();
                int g = n.Aggregate(0, (s, x) => Gcd(s, System.Math.Abs(x)));
                return g > 1 ? n.Select(x => x / g).ToArray() : n;
            }
        }
        return v.Select(x => (int)System.Math.Round(x)).ToArray();
    }

    private static int Gcd(int a, int b) => b == 0 ? a : Gcd(b, a % b);

    /// <summary>
    /// Searches an origin shift v (on a grid of 1/24) that carries the operations <paramref name="from"/>,
    /// as (W, w + W·v - v), onto the set <paramref name="to"/>.
    /// </summary>
    public static bool TryFindOriginShift(List<SymmetryOperation> from, IReadOnlyList<SymmetryOperation> to, out double[] shift)
    {
        shift = null;
        if (from.Count != to.Count) return false;
        var target = new HashSet<SymmetryOperation>(to);
        for (int i = 0; i < 24; i++)
            for (int j = 0; j < 24; j++)
                for (int k = 0; k < 24; k++)
                {
                    double[] v = [i / 24.0, j / 24.0, k / 24.0];
                    bool all = true;
                    foreach (var op in from)
                    {
                        var t = op.GetTranslation();
                        for (int r = 0; r < 3; r++)
                            t[r] += op.R(r, 0) * v[0] + op.R(r, 1) * v[1] + op.R(r, 2) * v[2] - v[r];
                        if (!target.Contains(new SymmetryOperation(op.GetRotation(), t))) { all = false; break; }
                    }
                    if (all) { shift = v; return true; }
                }
        return false;
    }
}
