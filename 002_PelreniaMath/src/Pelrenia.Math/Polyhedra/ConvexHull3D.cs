using BaseLibrary.Math;

namespace Pelrenia.Math.Polyhedra;

/// <summary>
/// Topology of the convex hull of a 3D point cloud.
///
/// For a finite point set the hull is a finite convex polyhedron or a lower-dimensional set. Points
/// that coincide within tolerance, or that all lie on one plane, give no polyhedron.
///
/// Each computed face is the <i>maximal</i> run of coplanar hull points along its supporting plane.
/// A point that is a vertex of no face is reported as not on the hull.
/// </summary>
public static class ConvexHull3D
{
    /// <summary>
    /// The tolerance as a fraction of the cloud's largest distance from its centroid.
    /// </summary>
    public const double RelativeTolerance = 0.001;

    /// <summary>Computes the convex hull of a point cloud.</summary>
    public static ConvexHull3DResult Build(IReadOnlyList<double[]> points)
    {
        // A null list counts as zero points. Fewer than four points can never span a volume, so
        // every index is reported as not on the hull and the tolerance is NaN because no scale was
        // measured.
        int size = points?.Count ?? 0;
        if (size < 4)
        {
            return ConvexHull3DResult.NotAPolyhedron(size, double.NaN, [.. Enumerable.Range(0, size)]);
        }

        // A shape's own vertices live within its circumradius of its centroid, so the centroid
        // scale separates genuine near-degeneracy from real size.
        var centroid = new double[3];
        for (int i = 0; i < size; i++)
        {
            for (int k = 0; k < 3; k++) { centroid[k] += points[i][k]; }
        }

        for (int k = 0; k < 3; k++) { centroid[k] /= size; }

        double scale = 0;
        for (int i = 0; i < size; i++)
        {
            scale = System.Math.Max(scale, Norm(Sub(points[i], centroid)));
        }

        // The negated comparison also catches NaN coordinates, as well as all-coincident clouds
        // (scale zero) and infinite spread, before any tolerance is derived from the scale.
        if (!(scale > 0) || double.IsInfinity(scale))
        {
            return ConvexHull3DResult.NotAPolyhedron(size, double.NaN, [.. Enumerable.Range(0, size)]);
        }

        // Example: a cloud whose farthest point is 2.0 from the centroid gets a tolerance of
        // 0.002. That value serves as a distance bound and, multiplied by scale again, as an area
        // bound.
        double tolerance = RelativeTolerance * scale;

        // Keep the first representative of each near-equal run; every collapsed point is by then
        // represented within tolerance.
        var unique = new List<int>(size);
        var duplicates = new SortedSet<int>();
        // Each point is compared only against representatives already kept. With spacing of 0.6
        // tolerance along a line, the second point collapses but the third survives, so the result
        // depends on input order.
        for (int i = 0; i < size; i++)
        {
            bool duplicate = false;
            foreach (int j in unique)
            {
                if (Norm(Sub(points[i], points[j])) <= tolerance)
                {
                    duplicate = true;
                    break;
                }
            }

            if (duplicate)
            {
                duplicates.Add(i);
            }
            else
            {
                unique.Add(i);
            }
        }

        if (unique.Count < 4 || AllCoplanar(points, unique, tolerance))
        {
            return ConvexHull3DResult.NotAPolyhedron(size, tolerance, [.. Enumerable.Range(0, size)]);
        }

        // Candidate faces: for each plane spanned by three representatives, the set lying on it,
        // oriented so the hull is on its negative side. Candidates are kept keyed by their set; a
        // larger set replaces its proper subsets, while a set already covered by a superset is ignored.
        var candidates = new List<(SortedSet<int> Set, double[] Normal, double Offset, double Area)>();
        int uniqueCount = unique.Count;
        for (int a = 0; a < uniqueCount; a++)
        {
            for (int b = a + 1; b < uniqueCount; b++)
            {
                for (int c = b + 1; c < uniqueCount; c++)
                {
                    double[] pa = points[unique[a]];
                    double[] normal = GeometryMethods.Cross(Sub(points[unique[b]], pa), Sub(points[unique[c]], pa));
                    double area = Norm(normal);
                    // The cross product's length is twice the triangle's area. Comparing it
                    // against tolerance times scale skips nearly collinear triples whose normal
                    // would be dominated by rounding.
                    if (area <= tolerance * scale)
                    {
                        continue;
                    }

                    normal = [normal[0] / area, normal[1] / area, normal[2] / area];
                    double offset = GeometryMethods.Dot(normal, pa);

                    bool above = false, below = false;
                    foreach (int p in unique)
                    {
                        double excess = GeometryMethods.Dot(normal, points[p]) - offset;
                        if (excess > tolerance)
                        {
                            above = true;
                        }
                        else if (excess < -tolerance)
                        {
                            below = true;
                        }
                    }

                    // Points strictly on both sides mean the plane cuts through the cloud and
                    // cannot support a face.
                    if (above && below)
                    {
                        continue;
                    }

                    // Flipped so every kept normal points away from the cloud; afterwards each
                    // representative satisfies n·p − offset ≤ tolerance.
                    if (above)
                    {
                        normal = [-normal[0], -normal[1], -normal[2]];
                        offset = -offset;
                    }
                    else if (!below)
                    {
                        continue;
                    }

                    var set = new SortedSet<int>();
                    foreach (int p in unique)
                    {
                        // Membership uses the same tolerance band as the side test, so a set holds
                        // every representative near the plane, not only the three spanning points.
                        if (System.Math.Abs(GeometryMethods.Dot(normal, points[p]) - offset) <= tolerance)
                        {
                            set.Add(p);
                        }
                    }

                    // Many triples span the same face; merging here leaves each supporting plane
                    // once.
                    AddCandidate(candidates, set, normal, offset, area);
                }
            }
        }

        // Hull faces: the maximal runs of each supporting plane.
        var faces = new List<int[]>();
        var faceNormals = new List<double[]>();
        var faceOffsets = new List<double>();
        bool[] isVertex = new bool[size];
        foreach (var (set, normal, offset, _) in candidates)
        {
            // Points of the set lying inside or along the face polygon are dropped; only its
            // corners become vertices.
            int[] polygon = Polygon2D(points, set, normal, tolerance);
            if (polygon.Length < 3)
            {
                continue;
            }

            faces.Add(polygon);
            faceNormals.Add(normal);
            faceOffsets.Add(offset);
            foreach (int v in polygon)
            {
                isVertex[v] = true;
            }
        }

        int[] vertices = [.. Enumerable.Range(0, size).Where(i => isVertex[i])];

        // Fewer than four faces or vertices cannot enclose volume, so near-flat clouds that pass
        // the coplanarity test still give a non-polyhedron.
        if (faces.Count < 4 || vertices.Length < 4)
        {
            return ConvexHull3DResult.NotAPolyhedron(size, tolerance, [.. Enumerable.Range(0, size)]);
        }

        // Every point that is a vertex of no face is reported as not on the hull.
        foreach (int i in Enumerable.Range(0, size))
        {
            if (!isVertex[i])
            {
                duplicates.Add(i);
            }
        }

        // Edges as unordered vertex pairs: each face boundary edge counted once.
        var edgeSet = new SortedSet<(int A, int B)>();
        foreach (int[] face in faces)
        {
            for (int i = 0; i < face.Length; i++)
            {
                int a = face[i], b = face[(i + 1) % face.Length];
                // Storing each pair smaller-first makes both faces sharing an edge insert the same
                // tuple.
                edgeSet.Add(a < b ? (a, b) : (b, a));
            }
        }

        // Volume: fan of signed tetrahedra about the vertex centroid (outward faces, vertex
        // centroid interior), exact for a polyhedron.
        double[] hullCentroid = [0, 0, 0];
        foreach (int v in vertices)
        {
            for (int k = 0; k < 3; k++) { hullCentroid[k] += points[v][k]; }
        }

        for (int k = 0; k < 3; k++) { hullCentroid[k] /= vertices.Length; }
        // Each face is fanned from its first corner. Polygon2D orders corners anticlockwise about
        // the outward normal and the apex lies inside, so every tetrahedron's signed volume is
        // positive.
        double volume = 0;
        foreach (int[] face in faces)
        {
            var ab = Sub(points[face[0]], hullCentroid);
            for (int i = 1; i + 1 < face.Length; i++)
            {
                volume += GeometryMethods.Dot(ab, GeometryMethods.Cross(
                    Sub(points[face[i]], hullCentroid), Sub(points[face[i + 1]], hullCentroid))) / 6;
            }
        }

        return new ConvexHull3DResult(
            isPolyhedron: true,
            pointCount: size,
            vertices: vertices,
            faces: faces,
            outwardNormals: faceNormals,
            offsets: faceOffsets,
            edges: [.. edgeSet],
            notOnHull: [.. duplicates],
            volume: volume,
            tolerance: tolerance);
    }

    private static void AddCandidate(
        List<(SortedSet<int> Set, double[] Normal, double Offset, double Area)> candidates,
        SortedSet<int> set,
        double[] normal,
        double offset,
        double area)
    {
        for (int i = 0; i < candidates.Count; i++)
        {
            var (existing, exnormal, exoffset, exarea) = candidates[i];
            // For an equal set, the triple with the larger spanning triangle supplies the normal
            // and offset.
            if (existing.IsSupersetOf(set))
            {
                if (existing.SetEquals(set) && area > exarea)
                {
                    candidates[i] = (set, normal, offset, area);
                }

                return;
            }

            // A superset replaces the first subset in place and removes later subsets. Earlier
            // entries were already found unrelated, so the list never holds one set inside
            // another.
            if (set.IsSupersetOf(existing))
            {
                candidates[i] = (set, normal, offset, area);
                for (int j = candidates.Count - 1; j > i; j--)
                {
                    if (set.IsSupersetOf(candidates[j].Set))
                    {
                        candidates.RemoveAt(j);
                    }
                }

                return;
            }
        }

        candidates.Add((set, normal, offset, area));
    }

    private static bool AllCoplanar(IReadOnlyList<double[]> points, List<int> unique, double delta)
    {
        double area = 0;
        double[]? normal = null, basePoint = null;
        int uniqueCount = unique.Count;
        // The triple with the largest cross product gives the reference plane.
        for (int i = 0; i < uniqueCount; i++)
        {
            for (int j = i + 1; j < uniqueCount; j++)
            {
                for (int k = j + 1; k < uniqueCount; k++)
                {
                    double[] basePt = points[unique[i]];
                    double[] n = GeometryMethods.Cross(Sub(points[unique[j]], basePt), Sub(points[unique[k]], basePt));
                    double a = Norm(n);
                    if (a > area)
                    {
                        area = a;
                        normal = n;
                        basePoint = basePt;
                    }
                }
            }
        }

        // Still null means no triple had a nonzero cross product, so all points are collinear.
        if (normal is null)
        {
            return true;
        }

        normal = [normal[0] / area, normal[1] / area, normal[2] / area];
        foreach (int p in unique)
        {
            if (System.Math.Abs(GeometryMethods.Dot(normal, Sub(points[p], basePoint!))) > delta)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The convex hull, in order, of the points of the given set lying on a plane,
    /// returned by index.</summary>
    private static int[] Polygon2D(IReadOnlyList<double[]> points, SortedSet<int> set, double[] normal, double delta)
    {
        // Smallest and largest index fix a repeatable first axis. Representatives are more than
        // tolerance apart, so the length is positive whenever the set has two members.
        int first = set.Min;
        var u = Sub(points[set.Max], points[first]);
        double length = Norm(u);
        if (!(length > 0))
        {
            return [];
        }

        u = [u[0] / length, u[1] / length, u[2] / length];
        // Project out the normal and renormalize, so the in-plane axes are orthonormal.
        double along = GeometryMethods.Dot(u, normal);
        u = [u[0] - along * normal[0], u[1] - along * normal[1], u[2] - along * normal[2]];
        length = Norm(u);
        u = [u[0] / length, u[1] / length, u[2] / length];
        var v = GeometryMethods.Cross(normal, u);

        // Sorting by U, then V, then index gives a total order, so equal projections still give a
        // repeatable chain.
        var records = set
            .Select(i => (Index: i,
                U: GeometryMethods.Dot(Sub(points[i], points[first]), u),
                V: GeometryMethods.Dot(Sub(points[i], points[first]), v)))
            .OrderBy(p => p.U)
            .ThenBy(p => p.V)
            .ThenBy(p => p.Index)
            .ToList();

        if (records.Count < 3)
        {
            return [];
        }

        // Andrew monotone chain in the plane, anticlockwise, with the near-degenerate threshold
        // scaled by the edge length.
        static bool AntiClockwise(
            (int Index, double U, double V) o,
            (int Index, double U, double V) a,
            (int Index, double U, double V) b,
            double delta2)
        {
            double cross = (a.U - o.U) * (b.V - o.V) - (a.V - o.V) * (b.U - o.U);
            double thickness = System.Math.Sqrt((b.U - o.U) * (b.U - o.U) + (b.V - o.V) * (b.V - o.V));
            // Example: with delta 0.002 and an o-to-b length of 5, the cross product must exceed
            // 0.01. Nearly collinear points are popped, so only corners remain.
            return cross > delta2 * thickness;
        }

        var chain = new List<(int Index, double U, double V)>();
        foreach (var record in records)
        {
            while (chain.Count >= 2 && !AntiClockwise(chain[^2], chain[^1], record, delta))
            {
                chain.RemoveAt(chain.Count - 1);
            }

            chain.Add(record);
        }

        // Setting the floor at Count + 1 keeps the return pass from popping the rightmost point,
        // where the first pass ended.
        int lowerStart = chain.Count + 1;
        // Starts at Count − 2 because the rightmost record already ends the chain.
        for (int i = records.Count - 2; i >= 0; i--)
        {
            while (chain.Count >= lowerStart && !AntiClockwise(chain[^2], chain[^1], records[i], delta))
            {
                chain.RemoveAt(chain.Count - 1);
            }

            chain.Add(records[i]);
        }

        // The return pass ends on the leftmost record, which already opens the chain.
        chain.RemoveAt(chain.Count - 1);

        int[] hull = chain.Select(p => p.Index).ToArray();
        if (hull.Length < 3)
        {
            return [];
        }

        // Rotated so it starts at the smallest vertex index — the hull's unique representation.
        int start = Array.IndexOf(hull, hull.Min());
        return [.. hull.Skip(start), .. hull.Take(start)];
    }

    internal static double[] Sub(double[] a, double[] b) => [a[0] - b[0], a[1] - b[1], a[2] - b[2]];

    internal static double Norm(double[] a) => System.Math.Sqrt(GeometryMethods.Dot(a, a));
}

/// <summary>
/// The convex hull of a 3D point cloud. When <see cref="IsPolyhedron"/> is true, the faces are the
/// hull's polyhedral faces, each a maximal coplanar run of hull points oriented so the hull is on
/// its negative side, and <see cref="NotOnHull"/> lists the points that are not hull vertices.
/// Otherwise the hull is not a polyhedron and <see cref="NotOnHull"/> lists every point.
/// </summary>
public sealed class ConvexHull3DResult
{
    internal ConvexHull3DResult(
        bool isPolyhedron,
        int pointCount,
        int[] vertices,
        IReadOnlyList<int[]> faces,
        IReadOnlyList<double[]> outwardNormals,
        IReadOnlyList<double> offsets,
        (int A, int B)[] edges,
        int[] notOnHull,
        double volume,
        double tolerance)
    {
        IsPolyhedron = isPolyhedron;
        PointCount = pointCount;
        Vertices = vertices;
        Faces = faces;
        OutwardNormals = outwardNormals;
        Offsets = offsets;
        Edges = edges;
        NotOnHull = notOnHull;
        Volume = volume;
        Tolerance = tolerance;
    }

    /// <summary>
    /// A degenerate result carries NaN volume and empty topology rather than a zero volume.
    /// </summary>
    internal static ConvexHull3DResult NotAPolyhedron(int pointCount, double tolerance, int[] notOnHull)
        => new(false, pointCount, [], [], [], [], [], notOnHull, double.NaN, tolerance);

    /// <summary>True when the hull is a polyhedron.</summary>
    public bool IsPolyhedron { get; }

    /// <summary>The stated point count.</summary>
    public int PointCount { get; }

    /// <summary>The hull's representative vertices, ascending; empty when not a polyhedron.</summary>
    public int[] Vertices { get; }

    /// <summary>The polyhedral faces, each a vertex cycle.</summary>
    public IReadOnlyList<int[]> Faces { get; }

    /// <summary>The faces' outward unit normals.</summary>
    public IReadOnlyList<double[]> OutwardNormals { get; }

    /// <summary>The faces' offsets, so that face <c>i</c> is the plane <c>OutwardNormals[i]·p = Offsets[i]</c>.</summary>
    public IReadOnlyList<double> Offsets { get; }

    /// <summary>The edges, each once as an unordered vertex pair.</summary>
    public (int A, int B)[] Edges { get; }

    /// <summary>The points that are not hull vertices (every point when not a polyhedron), ascending.</summary>
    public int[] NotOnHull { get; }

    /// <summary>The hull's volume (NaN when not a polyhedron).</summary>
    public double Volume { get; }

    /// <summary>The tolerance in effect.</summary>
    public double Tolerance { get; }

    /// <summary>The largest signed distance from <paramref name="p"/> to the face planes —
    /// non-positive for any point inside the hull.</summary>
    public double SignedDistanceMax(double[] p)
    {
        // With no faces, as for a non-polyhedron, the result stays negative infinity.
        double maximum = double.NegativeInfinity;
        for (int i = 0; i < Faces.Count; i++)
        {
            maximum = System.Math.Max(maximum, GeometryMethods.Dot(OutwardNormals[i], p) - Offsets[i]);
        }

        return maximum;
    }
}
