// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary.Math;

/// <summary>
/// The <see cref="MathMethods"/> functions callers write as extension methods (x.Radians()); MathMethods keeps plain
/// static ones, since callers also import it with <c>using static</c>, which does not bring extension methods in by name.
/// </summary>
public static class MathExtensions
{
    public static double Radians(this double degrees) => MathMethods.Radians(degrees);

    public static double Degrees(this double radians) => MathMethods.Degrees(radians);

    public static double IntPow(this double x, int n) => MathMethods.IntPow(x, n);

    public static double[] ToDouble(this int[] values) => Array.ConvertAll(values, v => (double)v);
}
