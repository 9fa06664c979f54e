/*
 * Describes each void of a results cell by the host atoms around it. The public Analyze builds the
 * metric and lattice code from the cell parameters, collects host positions once per site, and
 * sums host atoms weighted by occupancy. The private Analyze takes periodic host images near the
 * void and cuts the sorted list at its largest distance ratio to get the shell. It passes the
 * shell to the polyhedra analyzer for a shape, then derives radii, their ratio and counts. Missing
 * or invalid cell data yields an empty list.
 */
using Pelrenia.Math.Matrix;
using Pelrenia.Results;
using Pelrenia.Results.Microstructure;

namespace Pelrenia.Objects.Crystallography;

public sealed record VoidAnalysis(
    string Label,
    string Kind,
    string ShapeName,
    double ShapeMeasure,
    int CoordinationNumber,
    IReadOnlyList<double> Distances,
    ResultsCoordinationPolyhedron Polyhedron,
    double RadiusVoid,
    double RadiusHost,
    double Ratio,
    int PerCell,
    double PerHostAtom);

public sealed class VoidAnalysisService : IVoidAnalysisService
{
    /// <summary>
    /// Caps the neighbours gathered before ShellSize cuts the shell, and so also caps the
    /// coordination number.
    /// </summary>
    public const int ShellCandidates = 14;
    /// <summary>
    /// A closest-shape measure above this makes the name read as "Distorted" plus the lowercased
    /// shape.
    /// </summary>
    public const double DistortedShapeMeasure = 0.1;
    /// <summary>
    /// Images nearer than this are dropped, so a host sitting on the void centre, or the reference
    /// atom itself in the host-radius search, is not counted.
    /// </summary>
    private const double MinDistance = 0.4;
    /// <summary>
    /// Each host position is replicated over −2..2 lattice translations per axis, giving 5×5×5 =
    /// 125 images.
    /// </summary>
    private const int ImageShift = 2;
    private readonly ICoordinationPolyhedraAnalyzer polyhedraAnalyzer;

    public VoidAnalysisService(ICoordinationPolyhedraAnalyzer? polyhedraAnalyzer = null) =>
        this.polyhedraAnalyzer = polyhedraAnalyzer ?? CoordinationPolyhedraAnalyzer.Default;

    public IReadOnlyList<VoidAnalysis> Analyze(ResultsCell cell)
    {
        ArgumentNullException.ThrowIfNull(cell);
        if (cell.Voids is not { Count: > 0 } || cell.Atoms is not { Count: > 0 })
            return [];
        var parameters = new[] { cell.A.Value, cell.B.Value, cell.C.Value,
                                 cell.Alpha.Value, cell.Beta.Value, cell.Gamma.Value };
        // Every length and angle must be finite and positive, otherwise no metric is built.
        if (parameters.Any(p => !double.IsFinite(p) || p <= 0))
            return [];
        var g = Pelrenia.Math.CrystallographyMethods.BuildMetric(parameters);
        var lattice = MicrostructureCrystalFrame.JarvinenCode(parameters, cell.Lattice);

        var hosts = new List<(string Label, double[][] Positions)>();
        // Atoms sharing a non-negative SiteIndex give positions only once. Every atom still adds
        // to hostAtoms, and negative indices are never merged.
        var taken = new HashSet<int>();
        double hostAtoms = 0;
        foreach (var atom in cell.Atoms)
        {
            // A missing or non-finite occupation counts as 1, so multiplicity 4 at occupation 0.5
            // adds 2 host atoms.
            double occ = atom.Occupation is { } q && double.IsFinite(q) ? q : 1;
            hostAtoms += atom.Multiplicity * occ;
            if (atom.SiteIndex >= 0 && !taken.Add(atom.SiteIndex))
                continue;
            var positions = PositionsOf(atom);
            if (positions.Length > 0)
                hosts.Add((atom.DisplayLabel, positions));
        }
        if (hosts.Count == 0)
            return [];
        var result = new List<VoidAnalysis>(cell.Voids.Count);
        foreach (var vac in cell.Voids)
            result.Add(Analyze(vac, hosts, hostAtoms, g, lattice));
        return result;
    }

    private VoidAnalysis Analyze(ResultsAtom vacancy,
        List<(string Label, double[][] Positions)> hosts,
        double hostAtoms, iMatrix g, byte lattice)
    {
        var positions = PositionsOf(vacancy);
        // Falls back to the vacancy's single X/Y/Z when it lists no 3-component positions.
        double[] center = positions.Length > 0
            ? positions[0]
            : new[] { vacancy.X!.Value, vacancy.Y!.Value, vacancy.Z!.Value };

        var near = Nearest(center, hosts, g, ShellCandidates);
        int nc = ShellSize(near);
        var shell = near.Take(nc).ToList();
        var siteValence = new ResultsSiteValence();
        if (shell.Count > 0)
            polyhedraAnalyzer.Fill(siteValence, center, shell, g, lattice);
        var closest = siteValence.ClosestShape;
        string? shape = closest is null ? null :
            closest.Measure > DistortedShapeMeasure ? "Distorted " + closest.Name.ToLowerInvariant() : closest.Name;

        double radiusHost = double.NaN, radiusVoid = double.NaN;
        if (shell.Count > 0)
        {
            // The host radius is half the gap from the nearest shell atom to its nearest other
            // host, and the void radius is what remains of the void–shell distance. For example,
            // 2.0 to the shell and 2.8 host–host give 1.4 and 0.6, a ratio of about 0.43.
            var host = Nearest(shell[0].Fractional, hosts, g, take: 1);
            if (host.Count > 0)
            {
                radiusHost = host[0].Distance / 2;
                radiusVoid = shell[0].Distance - radiusHost;
            }
        }

        // Counts listed void positions, or uses the multiplicity when none are listed. PerHostAtom
        // divides this by the weighted host count.
        int perCell = vacancy.AllPositions is { Length: > 0 } ap ? ap.Length : vacancy.Multiplicity;
        return new VoidAnalysis(
            vacancy.DisplayLabel,
            KindOf(shell.Count),
            shape!,
            closest?.Measure ?? double.NaN,
            shell.Count,
            shell.Select(n => n.Distance).ToList(),
            siteValence.Polyhedron!,
            radiusVoid,
            radiusHost,
            radiusVoid / radiusHost,
            perCell,
            hostAtoms > 0 ? perCell / hostAtoms : double.NaN);
    }

    /// <summary>The displayed polyhedron, named by its coordination number.</summary>
    public static string KindOf(int coordinationNumber) => coordinationNumber switch
    {
        8 => "cubic",
        6 => "octahedral",
        4 => "tetrahedral",
        _ => "NC " + coordinationNumber.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// The neighbour shell: the nearest neighbours up to the largest gap, at most
    /// <see cref="ShellCandidates"/> of them.
    /// </summary>
    public static int ShellSize(IReadOnlyList<PolyhedronNeighbor> sorted)
    {
        if (sorted.Count <= 1)
            return sorted.Count;
        // Starting at the full count means a list with no gap keeps every neighbour.
        int size = sorted.Count;
        double gap = 1.0;
        for (int i = 0; i + 1 < sorted.Count; i++)
        {
            double ratio = sorted[i + 1].Distance / sorted[i].Distance;
            // Only a strictly larger ratio moves the cut, so ties keep the earlier gap and equal
            // distances (ratio 1) never count. For distances 2.0, 2.0, 2.1, 2.9, 3.0 the ratios
            // are 1, 1.05, 1.38 and 1.03, giving a shell of 3.
            if (ratio > gap + 1e-9)
            {
                gap = ratio;
                size = i + 1;
            }
        }
        return size;
    }

    private static List<PolyhedronNeighbor> Nearest(double[] center,
        List<(string Label, double[][] Positions)> hosts, iMatrix g, int take)
    {
        var all = new List<PolyhedronNeighbor>();
        foreach (var (label, positions) in hosts)
        {
            foreach (var point in positions)
                for (int a = -ImageShift; a <= ImageShift; a++)
                    for (int b = -ImageShift; b <= ImageShift; b++)
                        for (int c = -ImageShift; c <= ImageShift; c++)
                        {
                            var image = new[] { point[0] + a, point[1] + b, point[2] + c };
                            // The distance is the square root of the metric quadratic form of the
                            // fractional difference, so it is in the cell's length units.
                            double d = System.Math.Sqrt(Pelrenia.Math.CrystallographyMethods.QuadraticForm(
                                new[] { image[0] - center[0], image[1] - center[1], image[2] - center[2] }, g));
                            if (d >= MinDistance)
                                all.Add(new PolyhedronNeighbor(label, image, d, -1));
                        }
        }
        // The result is sorted ascending by distance before truncation, and ShellSize relies on
        // that order.
        return all.OrderBy(n => n.Distance).Take(take).ToList();
    }

    private static double[][] PositionsOf(ResultsAtom atom)
    {
        if (atom.AllPositions is { Length: > 0 } all)
            return all.Where(p => p is { Length: 3 }).ToArray();
        return atom.X is { } x && atom.Y is { } y && atom.Z is { } z
            ? new[] { new double[] { x, y, z } }
            : [];
    }
}
