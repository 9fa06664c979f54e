// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary.Math;

/// <summary>Vector geometry.</summary>
public static class GeometryMethods
{
    /// <summary>Length of the vector hkl with the metric g: sqrt(h' g h). g is any matrix with an [i, j] indexer.</summary>
    public static double Length(int[] hkl, dynamic g)
    {
        double sum = 0;
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                sum += hkl[i] * (double)g[i, j] * hkl[j];
        return System.Math.Sqrt(sum);
    }

    /// <summary>The angle (radians) brought into [0, 2 pi).</summary>
    public static double PositiveAngle(double angle)
    {
        angle %= 2 * System.Math.PI;
        return angle < 0 ? angle + 2 * System.Math.PI : angle;
    }

    public static double Dot(double[] a, double[] b)
    {
        double sum = 0;
        for (int i = 0; i < a.Length; i++)
            sum += a[i] * b[i];
        return sum;
    }

    public static double Dot(Point3D a, Point3D b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static double[] Cross(double[] a, double[] b) => [a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0]];

    public static Point3D Cross(Point3D a, Point3D b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
}
