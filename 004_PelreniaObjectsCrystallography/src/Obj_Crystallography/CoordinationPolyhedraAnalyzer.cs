/*
 * Fills a site's coordination results from its neighbour list. The effective coordination number
 * comes from the distances alone. With at least four neighbours and a usable metric, a convex hull
 * is built over neighbour positions taken relative to the centre, which puts the centre at the
 * Cartesian origin. A hull with volume becomes the reported polyhedron. The catalog's ideal shapes
 * for the neighbour count are scored when there are at most eight neighbours. Each condition met
 * adds a note, and the notes are joined with single spaces.
 */
using System.Globalization;
using Pelrenia.Math;
using Pelrenia.Math.Polyhedra;
using Pelrenia.Results;

namespace Pelrenia.Objects.Crystallography;

// For one site it fills the coordination polyhedron (the hull over the neighbours'
// Cartesian positions, with its descriptive indices), the ideal shape measures
// and the effective coordination number.
public sealed class CoordinationPolyhedraAnalyzer : ICoordinationPolyhedraAnalyzer
{
    public const string FewerThanFourNote = "No polyhedron: fewer than 4 neighbors.";
    public const string CoplanarNote     = "No polyhedron: the neighbors are coplanar.";
    public const string CenterOutsideNote = "The central atom lies outside the polyhedron.";
    public const string ShapeMeasureLimitNote = "Shape measures are computed up to 8 neighbors.";

    /// <summary>
    /// Shared instance, created on first use of Default, with the built-in catalog and shape
    /// measure.
    /// </summary>
    private static readonly Lazy<CoordinationPolyhedraAnalyzer> DefaultInstance = new(() => new CoordinationPolyhedraAnalyzer());

    private readonly IIdealShapeCatalog catalog;
    private readonly IContinuousShapeMeasure shapeMeasure;

    public static CoordinationPolyhedraAnalyzer Default => DefaultInstance.Value;

    public CoordinationPolyhedraAnalyzer(IIdealShapeCatalog? catalog = null, IContinuousShapeMeasure? shapeMeasure = null)
    {
        this.catalog = catalog ?? new IdealShapeCatalog();
        this.shapeMeasure = shapeMeasure ?? new ContinuousShapeMeasure();
    }

    // Note for neighbours inside the hull of the rest; the text stays
    // locale-independent.
    public static string InsideNote(int count)
        => count.ToString(CultureInfo.InvariantCulture) + " neighbor(s) inside the hull: the polyhedron is the hull of the others.";

    public static string NoIdealShapeNote(int count)
        => "No ideal shape for " + count.ToString(CultureInfo.InvariantCulture) + " neighbors.";

    public void Fill(ResultsSiteValence entry, double[] centerFractional, IReadOnlyList<PolyhedronNeighbor> neighbors, Pelrenia.Math.Matrix.iMatrix? g, byte lattice = 0)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(centerFractional);
        ArgumentNullException.ThrowIfNull(neighbors);

        // This is set before the four-neighbour cut because it needs only the distances; an empty
        // list leaves it untouched.
        if (neighbors.Count > 0)
            entry.EffectiveCoordinationNumber = PolyhedronIndices.EffectiveCoordinationNumber(neighbors.Select(n => n.Distance).ToList());

        if (neighbors.Count < 4)
        {
            entry.PolyhedronNote = FewerThanFourNote;
            return;
        }

        // If there is no metric tensor, or AdpFrame builds no frame from it, the method returns
        // with no polyhedron, no shape measures and no note.
        var metric = g == null ? null : AdpFrame.FromMetric(g, lattice);
        if (metric == null)
            return;

        // Each neighbour is placed by its fractional offset from the centre, so (0.6, 0.5, 0.5)
        // against a centre at (0.5, 0.5, 0.5) becomes (0.1, 0, 0) before conversion. The list
        // keeps neighbour order, which BuildPolyhedron relies on.
        var cartesian = new List<double[]>(neighbors.Count);
        foreach (var neighbor in neighbors)
        {
            var f = neighbor.Fractional;
            cartesian.Add(metric.ToCartesian([f[0] - centerFractional[0], f[1] - centerFractional[1], f[2] - centerFractional[2]]));
        }

        var center = new double[] { 0.0, 0.0, 0.0 };
        var notes = new List<string>();
        var hull = ConvexHull3D.Build(cartesian);
        if (!hull.IsPolyhedron)
        {
            notes.Add(CoplanarNote);
        }
        else
        {
            entry.Polyhedron = BuildPolyhedron(neighbors, cartesian, hull, center);
            if (hull.NotOnHull.Length > 0)
                notes.Add(InsideNote(hull.NotOnHull.Length));
            // The centre counts as outside when its largest signed distance to the faces exceeds
            // the hull's own tolerance.
            if (hull.SignedDistanceMax(center) > hull.Tolerance)
                notes.Add(CenterOutsideNote);
        }

        // Shapes are looked up by the full neighbour count, interior neighbours included. With 9
        // neighbours and catalog entries, only the limit note is added. With no entries, the
        // no-shape note is added. Otherwise every shape is measured and listed lowest measure
        // first.
        var shapes = this.catalog.ForVertexCount(neighbors.Count);
        if (shapes.Count > 0 && neighbors.Count > 8)
        {
            notes.Add(ShapeMeasureLimitNote);
        }
        else if (shapes.Count == 0)
        {
            notes.Add(NoIdealShapeNote(neighbors.Count));
        }
        else
        {
            entry.ShapeMeasures.AddRange(shapes
                .Select(s => new ResultsShapeMeasure(s.Label, s.Name, shapeMeasure.Measure(center, cartesian, s)))
                .OrderBy(m => m.Measure));
        }

        // PolyhedronNote is written only when a note arose, so an earlier value survives a run
        // with no notes.
        if (notes.Count > 0)
            entry.PolyhedronNote = string.Join(" ", notes);
    }

    private static ResultsCoordinationPolyhedron BuildPolyhedron(IReadOnlyList<PolyhedronNeighbor> neighbors, List<double[]> cartesian, ConvexHull3DResult hull, double[] center)
    {
        var regular = PolyhedronIndices.Classify(hull);
        var polyhedron = new ResultsCoordinationPolyhedron
        {
            InsideNeighborCount = hull.NotOnHull.Length,
            Volume = hull.Volume,
            QuadraticElongation = PolyhedronIndices.QuadraticElongation(center, cartesian, hull, regular),
            BondAngleVariance = PolyhedronIndices.BondAngleVariance(center, cartesian, hull, regular),
            CentralShift = PolyhedronIndices.CentralShift(center, cartesian, hull),
            RegularReference = regular,
        };

        // Neighbour index → hull vertex index (-1 for neighbours interior to the
        // hull); the normals are parallel to the faces.
        var vertexOf = new int[cartesian.Count];
        Array.Fill(vertexOf, -1);

        // Hull vertices are taken in ascending neighbour order, so vertex numbers keep that order.
        // For example, with neighbours 0 to 5 and neighbour 3 interior, neighbour 4 maps to vertex
        // 3 and neighbour 5 to vertex 4; face index lists are then rewritten through this map.
        foreach (var index in hull.Vertices.Order())
        {
            vertexOf[index] = polyhedron.Vertices.Count;
            var n = neighbors[index];
            polyhedron.Vertices.Add(new ResultsPolyhedronVertex(n.Label, n.Fractional, cartesian[index], n.Distance, n.NeighborIndex));
        }

        for (var f = 0; f < hull.Faces.Count; f++)
        {
            polyhedron.Faces.Add(new ResultsPolyhedronFace(hull.Faces[f].Select(k => vertexOf[k]).ToArray(), hull.OutwardNormals[f]));
        }

        return polyhedron;
    }
}
