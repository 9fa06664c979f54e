// Stand-in for the maker's BaseLibrary (not available from any registry): hands on to MathNet.Numerics.
using MathNetSF = MathNet.Numerics.SpecialFunctions;

namespace BaseLibrary.Math;

/// <summary>Special functions (MathNet.Numerics).</summary>
public static class SpecialFunctions
{
    public static double Erf(double x) => MathNetSF.Erf(x);

    public static double Erfc(double x) => MathNetSF.Erfc(x);

    public static double Gamma(double x) => MathNetSF.Gamma(x);

    /// <summary>Upper incomplete gamma function Gamma(a, x) (not regularised).</summary>
    public static double GammaUpperIncomplete(double a, double x) => MathNetSF.GammaUpperIncomplete(a, x);

    public static double BesselI0(double x) => MathNetSF.BesselI0(x);

    public static double BesselI1(double x) => MathNetSF.BesselI1(x);

    public static double StruveL0(double x) => MathNetSF.StruveL0(x);

    public static double StruveL1(double x) => MathNetSF.StruveL1(x);
}
