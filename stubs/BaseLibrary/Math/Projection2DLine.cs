// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary.Math;

/// <summary>One level line of a plane projection (NaN points separate its pieces).</summary>
public class Projection2DLine(double level, Point2D[] points)
{
    public double Level { get; } = level;
    public Point2D[] Points { get; } = points;
}
