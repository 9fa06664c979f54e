/*
 * Derives Wyckoff position descriptions from a form made of a constant point plus integer
 * direction rows. IntegerEchelon brings the rows to a reduced form with unit pivots.
 * OrbitSignature maps that subspace through every operation and keeps the ordinal-smallest
 * SubspaceSignature as a key. BuildOperators turns the reduced rows and constant into WyckPosOper
 * token lists, one per coordinate. CandidatePoints yields a fixed trial grid, EmitInitializer
 * prints WyckoffInfo entries as C# initializer text, and Frac is the shared wrap into [0,1).
 */
using System.Collections.Generic;
using Pelrenia.Objects.Atoms;

namespace Pelrenia.Crystallography;

public static class WyckoffDerivation
{
    private const double G0 = 0.137, G1 = 0.241;

    /// <summary>
    /// Twelve values in [0,1); each nonzero one has a FractionToOper entry, and 0 is written as
    /// zero.
    /// </summary>
    private static readonly double[] FixedRationals =
    [
        0, 1 / 8.0, 1 / 6.0, .25, 1 / 3.0, 3 / 8.0, .5, 5 / 8.0, 2 / 3.0, .75, 5 / 6.0, 7 / 8.0
    ];

    private sealed class DerivedPosition
    {
        public int Multiplicity { get; }
        public string Symmetry { get; }
        public WyckoffInfo.WyckPosOper[] X { get; }
        public WyckoffInfo.WyckPosOper[] Y { get; }
        public WyckoffInfo.WyckPosOper[] Z { get; }
        public int Freedom { get; }
        public DerivedPosition(int mult, string sym, WyckoffInfo.WyckPosOper[] x,
            WyckoffInfo.WyckPosOper[] y, WyckoffInfo.WyckPosOper[] z, int freedom)
        {
            Multiplicity = mult; Symmetry = sym; X = x; Y = y; Z = z; Freedom = freedom;
        }
    }

    /// <summary>
    /// Writes one line per entry, indented twelve spaces, with letter, multiplicity, quoted
    /// symmetry and three arrays of WyckPosOper names. Every line but the last ends in a comma,
    /// numbers use the invariant culture, and an empty array yields an empty string.
    /// </summary>
    public static string EmitInitializer(WyckoffInfo[] infos)
    {
        static string Ops(WyckoffInfo.WyckPosOper[] ops)
            => "[" + string.Join(", ", System.Linq.Enumerable.Select(ops,
                o => "WyckPosOper." + o.ToString())) + "]";
        var g = new System.Text.StringBuilder();
        for (int i = 0; i < infos.Length; i++)
        {
            var w = infos[i];
            g.Append(System.Globalization.CultureInfo.InvariantCulture, $"            new('{w.Letter}', {w.Multiplicity}, \"{w.Symmetry}\", {Ops(w.X)}, {Ops(w.Y)}, {Ops(w.Z)})");
            g.Append(i < infos.Length - 1 ? ",\n" : "\n");
        }
        return g.ToString();
    }

    /// <summary>
    /// Twenty coordinate values on each of three axes give 20³ = 8000 points, produced lazily with
    /// x varying slowest.
    /// </summary>
    private static IEnumerable<double[]> CandidatePoints()
    {
        double[] disc = { G0, Frac(.863), Frac(.274), Frac(.637), G1, Frac(.759), Frac(.482), Frac(.741) };
        double[] all = new double[FixedRationals.Length + disc.Length];
        System.Array.Copy(FixedRationals, all, FixedRationals.Length);
        System.Array.Copy(disc, 0, all, FixedRationals.Length, disc.Length);
        foreach (double x in all)
            foreach (double y in all)
                foreach (double z in all)
                    yield return [x, y, z];
    }

    /// <summary>
    /// Works on copies, giving each row a pivot equal to 1 and zero in that column of every other
    /// row. Rows with a -1 pivot are negated, and the call fails when a row has no ±1 in an unused
    /// column. Example: [1,1,0],[0,1,0] becomes [1,0,0],[0,1,0] with pivots [0,1].
    /// </summary>
    private static bool IntegerEchelon(int[][] dirs, out int[][] reduced, out int[] pivots)
    {
        var rows = new int[dirs.Length][];
        for (int i = 0; i < dirs.Length; i++) rows[i] = (int[])dirs[i].Clone();
        var piv = new List<int>();
        var used = new bool[3];
        for (int r = 0; r < rows.Length; r++)
        {
            int p = -1;
            for (int c = 0; c < 3; c++)
                if (!used[c] && System.Math.Abs(rows[r][c]) == 1) { p = c; break; }
            if (p < 0)
                for (int c = 0; c < 3; c++)
                    if (!used[c] && rows[r][c] != 0) { p = c; break; }
            if (p < 0) { reduced = []; pivots = []; return false; }
            if (rows[r][p] != 1)
            {
                if (rows[r][p] == -1)
                {
                    for (int c = 0; c < 3; c++) rows[r][c] = -rows[r][c];
                }
                else
                {
                    reduced = [];
                    pivots = [];
                    return false;
                }
            }
            used[p] = true;
            piv.Add(p);
            // Earlier rows are cleared as well, giving the fully reduced form that
            // OrbitSignature's constant shift depends on.
            for (int other = 0; other < rows.Length; other++)
            {
                if (other == r) continue;
                int f = rows[other][p];
                if (f != 0)
                    for (int c = 0; c < 3; c++) rows[other][c] -= f * rows[r][c];
            }
        }
        reduced = rows;
        pivots = piv.ToArray();
        return true;
    }

    private static string OrbitSignature(SpaceGroupOperations ops, double[] constant, int[][] reduced, int[] pivots)
    {
        string best = SubspaceSignature(constant, reduced);
        // Directions are mapped by W alone and the point by W·x + w; images whose rows cannot be
        // reduced are skipped.
        foreach (var op in ops.Operations)
        {
            var linear = new int[reduced.Length][];
            for (int r = 0; r < reduced.Length; r++)
            {
                int[] v = reduced[r];
                linear[r] = [
                    op.R(0,0)*v[0]+op.R(0,1)*v[1]+op.R(0,2)*v[2],
                    op.R(1,0)*v[0]+op.R(1,1)*v[1]+op.R(1,2)*v[2],
                    op.R(2,0)*v[0]+op.R(2,1)*v[1]+op.R(2,2)*v[2]];
            }
            var transformed = op.ApplyToPointRaw(constant[0], constant[1], constant[2]);
            var point = new[] { transformed.Item1, transformed.Item2, transformed.Item3 };
            if (!IntegerEchelon(linear, out var echelon, out var echelonPivots)) continue;
            var newConst = new double[3];
            // Subtracting each pivot coordinate along its row moves the point, inside the
            // subspace, to where every pivot coordinate is 0, so any point of the subspace gives
            // one constant. Example: row [1,0,0] and point (0.3,0.5,0.25) give (0,0.5,0.25).
            for (int c = 0; c < 3; c++)
            {
                double s = point[c];
                for (int r = 0; r < echelon.Length; r++) s -= echelon[r][c] * point[echelonPivots[r]];
                newConst[c] = Frac(s);
            }
            string sig = SubspaceSignature(newConst, echelon);
            if (string.CompareOrdinal(sig, best) < 0) best = sig;
        }
        return best;
    }

    /// <summary>
    /// Rows are sorted as strings so their order does not matter, and constants are written as 1/24
    /// steps: row [1,0,0] with constant (0,0.5,0.25) gives "D[1,0,0]C[0,12,6]".
    /// </summary>
    private static string SubspaceSignature(double[] constant, int[][] dirs)
    {
        var ds = new List<string>();
        foreach (int[] v in dirs) ds.Add($"{v[0]},{v[1]},{v[2]}");
        ds.Sort(System.StringComparer.Ordinal);
        string c = $"{RoundFrac(constant[0])},{RoundFrac(constant[1])},{RoundFrac(constant[2])}";
        return $"D[{string.Join("|", ds)}]C[{c}]";
    }

    private static int RoundFrac(double v) => (int)System.Math.Round(Frac(v) * 24.0) % 24;

    /// <summary>
    /// Coordinate j is the sum of reduced[r][j] times the parameter of row r's pivot axis, followed
    /// by the constant. A first term is signed only when negative, later terms always are, and
    /// magnitude 2 becomes two, product, axis. Example: row [1,-1,0], pivot 0, constant (0,0,0.25)
    /// gives [x], [minus, x], [quart].
    /// </summary>
    private static (WyckoffInfo.WyckPosOper[], WyckoffInfo.WyckPosOper[], WyckoffInfo.WyckPosOper[]) BuildOperators(
        double[] constant, int[][] reduced, int[] pivots)
    {
        static WyckoffInfo.WyckPosOper Axis(int p) => p == 0 ? WyckoffInfo.WyckPosOper.x : p == 1 ? WyckoffInfo.WyckPosOper.y : WyckoffInfo.WyckPosOper.z;
        WyckoffInfo.WyckPosOper[] Build(int j)
        {
            var l = new List<WyckoffInfo.WyckPosOper>();
            bool first = true;
            for (int r = 0; r < reduced.Length; r++)
            {
                int coefficient = reduced[r][j];
                if (coefficient == 0) continue;
                var axis = Axis(pivots[r]);
                int magnitude = System.Math.Abs(coefficient);
                if (first)
                {
                    if (coefficient < 0) l.Add(WyckoffInfo.WyckPosOper.minus);
                }
                else
                {
                    l.Add(coefficient < 0 ? WyckoffInfo.WyckPosOper.minus : WyckoffInfo.WyckPosOper.plus);
                }
                if (magnitude == 1)
                {
                    l.Add(axis);
                }
                else
                {
                    l.Add(IntegerToOper(magnitude));
                    l.Add(WyckoffInfo.WyckPosOper.product);
                    l.Add(axis);
                }
                first = false;
            }
            double c = Frac(constant[j]);
            if (!IsZero(c)) { if (!first) l.Add(WyckoffInfo.WyckPosOper.plus); l.Add(FractionToOper(c)); first = false; }
            if (first) l.Add(WyckoffInfo.WyckPosOper.zero);
            return l.ToArray();
        }
        return (Build(0), Build(1), Build(2));
    }

    /// <summary>
    /// Only magnitude 2 has a token; other coefficients throw NotSupportedException.
    /// </summary>
    private static WyckoffInfo.WyckPosOper IntegerToOper(int v) => v switch
    {
        2 => WyckoffInfo.WyckPosOper.two,
        _ => throw new System.NotSupportedException($"Coeficiente de variável não suportado: {v}"),
    };

    private static WyckoffInfo.WyckPosOper FractionToOper(double v)
    {
        v = Frac(v);
        var table = new[] { (0.5, WyckoffInfo.WyckPosOper.half), (1/3.0, WyckoffInfo.WyckPosOper.third),
            (2/3.0, WyckoffInfo.WyckPosOper.twothird), (1/4.0, WyckoffInfo.WyckPosOper.quart),
            (3/4.0, WyckoffInfo.WyckPosOper.threequart), (1/6.0, WyckoffInfo.WyckPosOper.sixth),
            (5/6.0, WyckoffInfo.WyckPosOper.fivesixth), (1/8.0, WyckoffInfo.WyckPosOper.oneeighth),
            (3/8.0, WyckoffInfo.WyckPosOper.threeeighth), (5/8.0, WyckoffInfo.WyckPosOper.fiveeighth),
            (7/8.0, WyckoffInfo.WyckPosOper.seveneighth) };
        // Matches within 1e-6 against eleven fractions; 0 is absent, so Build tests IsZero first,
        // and unmatched values throw.
        foreach (var t in table) if (System.Math.Abs(v - t.Item1) < 1e-6) return t.Item2;
        throw new System.NotSupportedException($"Constante fracionária não suportada: {v}");
    }

    /// <summary>
    /// Wraps into [0,1) and sets results within 1e-9 of 0, or at least 0.999999999, to exactly 0:
    /// -0.25 gives 0.75 and 1.0000000001 gives 0.
    /// </summary>
    private static double Frac(double v) { v -= System.Math.Floor(v); if (v >= .999999999 || v < 1e-9) v = 0; return v; }
    private static bool IsZero(double v) => System.Math.Abs(Frac(v)) < 1e-6;
}
