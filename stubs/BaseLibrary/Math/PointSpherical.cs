// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary.Math;

/// <summary>A point (r, theta from the z axis, phi from the x axis).</summary>
public class PointSpherical(double r, double theta, double phi)
{
    public double R { get; } = r;
    public double Theta { get; } = theta;
    public double Phi { get; } = phi;

    public Point3D ToCartesian() => new(MathMethods.XFromPointSpherical(this.R, this.Theta, this.Phi),
        MathMethods.YFromPointSpherical(this.R, this.Theta, this.Phi), MathMethods.ZFromPointSpherical(this.R, this.Theta));
}
