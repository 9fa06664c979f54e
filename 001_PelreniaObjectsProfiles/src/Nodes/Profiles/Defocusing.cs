/*
 * Computes the width H for a BoxBase response from one parameter, delr, multiplied by the
 * diffractometer's equatorial divergence and divided by its radius. Each instrument value is
 * dropped from the formula when it is NaN or zero. The result then reduces to delr times
 * divergence, delr over radius, or delr alone. The parameter value comes from dParameters when
 * CanCalculateBefore is set, otherwise from evaluating its node for the current reflection.
 */
using System.Runtime.CompilerServices;
using BaseLibrary.Math;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using Pelrenia.Enumerators;
using Pelrenia.Objects.ObjectsBase;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles;

public class Defocusing : BoxBase
{
    // What kind of parameters supports this object
    private static PropertyType[][] _parametersType = [[PropertyType.DecimalOrNoneOrCloseParenthesis]];

    // How to identify each parameter
    private static string[][] _parameterIdentifier = [["delr"]];
    /// <summary>
    /// delr at position 0 has a lower bound of 0, with the flag false.
    /// </summary>
    private static (int, object, bool)[][] _parameterMin = [[(0, 0, false)]];

    // What kind to parameters supports this object
    protected override PropertyType[][] ParametersType => _parametersType;

    // How to identify each parameter
    protected override string[][] ParametersIdentifier => _parameterIdentifier;
    protected override (int, object, bool)[][] ParameterMin => _parameterMin;

    public Defocusing(ObjectFields fields, ProfileLevel level)
        : base(fields, level)
    {

    }

    protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        if (CanCalculateBefore)
        {
            // Example: delr 0.2, divergence 1 and radius 200 give H = 1 × 0.2 / 200 = 0.001. With
            // the radius NaN, the same inputs give 0.2.
            if (!double.IsNaN(carrierExp.DiffractometerRadius) && carrierExp.DiffractometerRadius != 0 && !double.IsNaN(carrierExp.dEquatorialDivergence) && carrierExp.dEquatorialDivergence != 0)
                info.H = carrierExp.dEquatorialDivergence * dParameters[0] / carrierExp.DiffractometerRadius;
            else if (!double.IsNaN(carrierExp.DiffractometerRadius) && carrierExp.DiffractometerRadius != 0)
                info.H = dParameters[0] / carrierExp.DiffractometerRadius;
            else if (!double.IsNaN(carrierExp.dEquatorialDivergence) && carrierExp.dEquatorialDivergence != 0)
                info.H = carrierExp.dEquatorialDivergence * dParameters[0];
            else info.H = dParameters[0];
        }
        else
        {
            // The node is evaluated per reflection, then passed through the same four-way choice
            // as the branch above.
            double value = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef);
            if (!double.IsNaN(carrierExp.DiffractometerRadius) && carrierExp.DiffractometerRadius != 0 && !double.IsNaN(carrierExp.dEquatorialDivergence) && carrierExp.dEquatorialDivergence != 0)
                info.H = carrierExp.dEquatorialDivergence * value / carrierExp.DiffractometerRadius;
            else if (!double.IsNaN(carrierExp.DiffractometerRadius) && carrierExp.DiffractometerRadius != 0)
                info.H = value / carrierExp.DiffractometerRadius;
            else if (!double.IsNaN(carrierExp.dEquatorialDivergence) && carrierExp.dEquatorialDivergence != 0)
                info.H = carrierExp.dEquatorialDivergence * value;
            else info.H = value;
        }
    }
}
