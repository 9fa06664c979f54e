using Pelrenia;
using Pelrenia.Math;

namespace Pelrenia.Objects.Diffraction;

/// <summary>
/// Preferred orientation with the ellipsoidal distribution around the direction uvw (same parameters as MarchDollase:
/// uvw, tau, k).
/// </summary>
public class Ellipsoidal : MarchDollase
{
    public Ellipsoidal(ObjectFields fields) : base(fields) { }

    protected override double Average(double[] cosPhis, double tau) => DiffractionMethods.Ellipsoidal(cosPhis, tau);

    protected override double Equation(double cosPhi, double tau) => DiffractionMethods.EllipsoidalEquation(cosPhi, tau);
}
