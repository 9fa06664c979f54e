/*
 * Computes the width H of a divergence response from either one angle, alphadiv, or an angle plus
 * a sample length, lsample. With one angle, H = -1 / Degrees(2·tan(xPeak/2) / alpha²), which is
 * negative for peaks below 180. With two parameters, H comes from
 * DiffractionMethods.FlatSpecimenLimitDeg. The diffractometer's dEquatorialDivergence supplies the
 * angle only when no parameter is given or the first one is zero; a nonzero alphadiv takes
 * precedence. With neither source, error 4120 is written and H is not assigned.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using BaseLibrary.Math;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using Pelrenia.Enumerators;
using Pelrenia.Objects.ObjectsBase;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles;

internal class EquatorialDivergence : InverseBase
{
    // What kind of parameters supports this object
    private static PropertyType[][] _parametersType = [[PropertyType.DecimalOrNoneOrCloseParenthesis], [PropertyType.DecimalOrNoneOrCloseParenthesis, PropertyType.DecimalOrNoneOrCloseParenthesis]];

    // How to identify each parameter
    private static string[][] _parameterIdentifier = [["alphadiv"], ["alphadiv", "lsample"]];
    /// <summary>
    /// Both parameters have a lower bound of 0. _parameterMax below also caps lsample at 2.0 with
    /// canBeEqual false, while the single-parameter layout has no cap (null).
    /// </summary>
    private static (int, object, bool)[][] _parameterMin = [[(0, 0, false)], [(0, 0.0, false), (1, 0.0, false)]];
    private static (int position, object max, bool canBeEqual)[][] _parameterMax = { null, [(1, 2.0, false)] };

    // What kind to parameters supports this object
    protected override PropertyType[][] ParametersType => _parametersType;

    // How to identify each parameter
    protected override string[][] ParametersIdentifier => _parameterIdentifier;
    protected override (int, object, bool)[][] ParameterMin => _parameterMin;
    protected override (int, object, bool)[][] ParameterMax => _parameterMax;

    public EquatorialDivergence(ObjectFields fields, ProfileLevel level)
        : base(fields, level)
    {

    }

    protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {

        if (CanCalculateBefore)
        {
            if (!double.IsNaN(carrierExp.dEquatorialDivergence) && carrierExp.dEquatorialDivergence != 0)
            {
                // A zero alphadiv counts as not given, so the diffractometer angle fills in.
                // Example: angle 1 and xPeak 90 give tan 45° = 1, then 2 / 1 = 2, Degrees(2) ≈
                // 114.59, and H ≈ -0.00873.
                if (dParameters == null || dParameters.Length == 0 || dParameters[0] == 0)
                {
                    info.H = -1 / MathMethods.Degrees(2 * System.Math.Tan(MathMethods.Radians(info.xPeak / 2)) / MathMethods.IntPow(carrierExp.dEquatorialDivergence, 2));
                }
                else if (dParameters != null && dParameters.Length > 1)
                {
                    // With two parameters the sample-length form is used, even though the
                    // diffractometer also gives an angle.
                    info.H = DiffractionMethods.FlatSpecimenLimitDeg(info.xPeak, dParameters[0], dParameters[1]);
                }
                else if (dParameters != null && dParameters.Length != 0)
                {
                    info.H = -1 / MathMethods.Degrees(2 * System.Math.Tan(MathMethods.Radians(info.xPeak / 2)) / MathMethods.IntPow(dParameters[0], 2));
                }
                else pools.ErrorsWrite(Line, 4120, ObjectClass, string.Format(CultureInfo.InvariantCulture, "EquatorialDivergence object only can have none parameter if Equatorial Divergence angle is informated in Diffractometer object"));

            }
            else if (dParameters != null && dParameters.Length > 1)
            {
                info.H = DiffractionMethods.FlatSpecimenLimitDeg(info.xPeak, dParameters[0], dParameters[1]);
            }
            else if (dParameters != null && dParameters.Length != 0)
            {
                // Same one-angle formula, driven only by alphadiv because the diffractometer gives
                // no usable angle.
                info.H = -1 / MathMethods.Degrees(2 * System.Math.Tan(MathMethods.Radians(info.xPeak / 2)) / MathMethods.IntPow(dParameters[0], 2));
            }
            else pools.ErrorsWrite(Line, 4120, ObjectClass, string.Format(CultureInfo.InvariantCulture, "EquatorialDivergence object only can have none parameter if Equatorial Divergence angle is informated in Diffractometer object"));

        }
        else
        {
            // value1 stays 0 when there is no parameter, which the checks below treat like a zero
            // alphadiv.
            double value1 = 0;

            if (Parameters?.Count != 0)
            {
                value1 = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef);
            }
            if (!double.IsNaN(carrierExp.dEquatorialDivergence) && carrierExp.dEquatorialDivergence != 0)
            {
                // An alphadiv that evaluates to exactly 0 for this reflection also switches to the
                // diffractometer angle, so a refined parameter reaching 0 changes the source.
                if (Parameters == null || Parameters.Count == 0 || value1 == 0)
                {
                    info.H = -1 / MathMethods.Degrees(2 * System.Math.Tan(MathMethods.Radians(info.xPeak / 2)) / MathMethods.IntPow(carrierExp.dEquatorialDivergence, 2));
                }
                else if (Parameters?.Count > 1)
                {
                    // lsample is evaluated only on the two-parameter path, so its node is read
                    // only when it is used.
                    double value2 = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                    info.H = DiffractionMethods.FlatSpecimenLimitDeg(info.xPeak, value1, value2);
                }
                else if (Parameters?.Count != 0)
                {
                    info.H = -1 / MathMethods.Degrees(2 * System.Math.Tan(MathMethods.Radians(info.xPeak / 2)) / MathMethods.IntPow(value1, 2));
                }
                else pools.ErrorsWrite(Line, 4120, ObjectClass, string.Format(CultureInfo.InvariantCulture, "EquatorialDivergence object only can have none parameter if Equatorial Divergence angle is informated in Diffractometer object"));


            }
            else if (Parameters?.Count > 1)
            {
                double value2 = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                info.H = DiffractionMethods.FlatSpecimenLimitDeg(info.xPeak, value1, value2);
            }
            else if (Parameters?.Count != 0)
            {
                info.H = -1 / MathMethods.Degrees(2 * System.Math.Tan(MathMethods.Radians(info.xPeak / 2)) / MathMethods.IntPow(value1, 2));
            }
            else pools.ErrorsWrite(Line, 4120, ObjectClass, string.Format(CultureInfo.InvariantCulture, "EquatorialDivergence object only can have none parameter if Equatorial Divergence angle is informated in Diffractometer object"));

        }
    }
}
