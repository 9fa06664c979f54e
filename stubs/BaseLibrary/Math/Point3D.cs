// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary.Math;

/// <summary>A 3-D point or vector, compared by value.</summary>
public readonly record struct Point3D(double X, double Y, double Z)
{
    public Point3D(double[] xyz) : this(xyz[0], xyz[1], xyz[2])
    {
    }

    public double[] PointToArray() => [this.X, this.Y, this.Z];

    public Point3D Normalize() => this / this.Length();

    /// <summary>Components within 1E-6 of an integer become that integer; a direction that is a multiple of an
    /// integer vector (up to 12 times its smallest component) becomes that integer vector.</summary>
    public Point3D TryInteger()
    {
        double[] v = this.PointToArray();
        double smallest = v.Where(c => System.Math.Abs(c) > 1E-9).Select(c => System.Math.Abs(c)).DefaultIfEmpty(1).Min();
        for (int multiple = 1; multiple <= 12; multiple++)
        {
            double[] scaled = v.Select(c => c / smallest * multiple).ToArray();
            if (scaled.All(c => System.Math.Abs(c - System.Math.Round(c)) < 1E-6))
                return new Point3D(scaled.Select(c => System.Math.Round(c)).ToArray());
        }
        return new Point3D(v.Select(c => System.Math.Abs(c - System.Math.Round(c)) < 1E-6 ? System.Math.Round(c) : c).ToArray());
    }

    /// <summary>-0 components become 0.</summary>
    public Point3D RemoveZeroNegative() => new(this.X == 0 ? 0 : this.X, this.Y == 0 ? 0 : this.Y, this.Z == 0 ? 0 : this.Z);

    /// <summary>Unit normal of the plane through three points.</summary>
    public static Point3D NormalFromAPlane3Points(Point3D a, Point3D b, Point3D c) => GeometryMethods.Cross(b - a, c - a).Normalize();

    /// <summary>Signed distance of p to the plane through planePoint with the given normal.</summary>
    public static double DistanceOfAPointToAPlane(Point3D p, Point3D planePoint, Point3D normal) => GeometryMethods.Dot(p - planePoint, normal) / normal.Length();

    /// <summary>
    /// The points where the level line z = level crosses the edges of the quad a-b-d-c (a, b one row; c, d the next),
    /// in the x-y plane, linearly interpolated along each edge.
    /// </summary>
    public static Point2D[] QuadratureForCurveLevel(Point3D a, Point3D b, Point3D c, Point3D d, double level)
    {
        var points = new List<Point2D>(4);
        foreach (var (p, q) in new[] { (a, b), (b, d), (d, c), (c, a) })
        {
            if ((p.Z <= level && q.Z > level) || (q.Z <= level && p.Z > level))
            {
                double t = (level - p.Z) / (q.Z - p.Z);
                points.Add(new Point2D(p.X + t * (q.X - p.X), p.Y + t * (q.Y - p.Y)));
            }
        }
        return points.ToArray();
    }

    public static Point3D operator +(Point3D a, Point3D b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static Point3D operator -(Point3D a, Point3D b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static Point3D operator *(Point3D a, double k) => new(a.X * k, a.Y * k, a.Z * k);

    public static Point3D operator *(double k, Point3D a) => a * k;

    public static Point3D operator /(Point3D a, double k) => new(a.X / k, a.Y / k, a.Z / k);
}
