// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary.Math;

public static class Point3DMaxDistance
{
    /// <summary>
    /// Largest extent of the points from the origin, measured along <paramref name="directions"/> directions spread
    /// evenly over the sphere (Fibonacci lattice); non-finite points are skipped.
    /// </summary>
    public static double MaxDistanceByProjection(Point3D[][] data, int directions)
    {
        double max = 0, golden = System.Math.PI * (3 - System.Math.Sqrt(5));
        for (int i = 0; i < directions; i++)
        {
            double z = 1 - (2 * i + 1.0) / directions, r = System.Math.Sqrt(1 - z * z);
            var dir = new Point3D(r * System.Math.Cos(golden * i), r * System.Math.Sin(golden * i), z);
            foreach (var row in data)
                foreach (var p in row)
                {
                    double projection = System.Math.Abs(GeometryMethods.Dot(p, dir));
                    if (double.IsFinite(projection) && projection > max)
                        max = projection;
                }
        }
        return max;
    }
}
