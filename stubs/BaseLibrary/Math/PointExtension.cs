// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary.Math;

public static class PointExtension
{
    /// <summary>Euclidean norm.</summary>
    public static double Length(this Point3D p) => System.Math.Sqrt(p.X * p.X + p.Y * p.Y + p.Z * p.Z);
}
