// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary.Math;

/// <summary>A 2-D point, compared by value.</summary>
public record Point2D(double X, double Y)
{
    public static double DistanceBetweenPoints(Point2D a, Point2D b) => System.Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
