/*
 * Computes the width H of a circle-shaped instrumental response for each reflection from one,
 * three or four user parameters. The static tables declare the accepted parameter layouts and the
 * AngularDependency property, which defaults to SINLIKE and picks the formula used with three or
 * four parameters. AfterProcess rejects that property when the parameter count cannot use it.
 * CalculeH writes info.H, which CircleBase's CalculeProfileNC reads. When CanCalculateBefore is
 * set, CalculeH takes numbers from dParameters; otherwise it evaluates each parameter node against
 * the carriers for the current reflection.
 */
using System;
using System.Runtime.CompilerServices;
using BaseLibrary.Math;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using Pelrenia.Enumerators;
using Pelrenia.Objects.ObjectsBase;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles;

/// <summary>
/// Defines a circular instrumental response used in X-ray diffraction profile calculations.
/// 
/// The width H is given either directly by one parameter, or by three parameters combined through
/// the angular dependency property (sine-like, quadratic-like or FPA-like). An optional fourth
/// parameter gives the angle above which the contribution is zero.
/// </summary>
public class Circle : CircleBase
{
    // What kind of parameters supports this object
    private static PropertyType[][] _parametersType = { [PropertyType.Decimal], [PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal], [PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal] };

    // how to name such parameters
    private static string[][] _parameterIdentifier = { ["H"], ["B", "D", "E"], ["B", "D", "E", "XPABOUNDARY"] };
    private static double[] decimalDeny = { double.NaN, 0 };
    /// <summary>
    /// Matched to _parametersType by index. The single-parameter layout has no entry, and both
    /// multi-parameter layouts pair position 1 with the value 0.
    /// </summary>
    private static (int position, object deny)[][] _parameterDeny = { null, [(1, 0)], [(1, 0)] };

    private static PropertyType[] _propertyTypes = [PropertyType.Integer, PropertyType.Enumerator];  // What kind of properties supports this object
    private static string[] _propertyNames = ["ID", "AngularDependency"]; // how to name such properties
    /// <summary>
    /// AngularDependency at property position 1 defaults to SINLIKE, so the three- and
    /// four-parameter layouts have a formula even when the property is not written.
    /// </summary>
    private static (int, object)[] _propertyDefault = [(1, EnumeratorProperty.SINLIKE)];
    private static EnumeratorProperty[] enumAngularDep = { EnumeratorProperty.SINLIKE, EnumeratorProperty.QUADRATICLIKE, EnumeratorProperty.FPALIKE };

    /// <summary>
    /// Limits position 1 to the three formulas handled in CalculeH; any other value reaches the
    /// default case there and throws.
    /// </summary>
    private static (int position, object value)[] _propertyPossibilities = [(1, enumAngularDep)];

    // What kind to parameters supports this object
    protected override PropertyType[][] ParametersType => _parametersType;

    // How to identify each parameter
    protected override string[][] ParametersIdentifier => _parameterIdentifier;
    protected override (int, object)[][] ParameterDeny => _parameterDeny;

    // What kind to properties supports this object
    protected override PropertyType[] PropertiesType => _propertyTypes;
    protected override string[] PropertyNames => _propertyNames;
    protected override (int, object)[] PropertyDefault => _propertyDefault;
    protected override (int, object)[] PropertyPossibilities => _propertyPossibilities;

    public Circle(ObjectFields fields, ProfileLevel level)
        : base(fields, level)
    {

    }

    protected override void AfterProcess()
    {
        // Fires when the count at property position 1 is nonzero and the parameter count is
        // neither 3 nor 4, because the single-parameter layout has no formula to apply. The Length
        // check keeps the index in range when nothing was counted.
        if (CountProperties.Length != 0 && CountProperties[1] != 0 && Parameters.Count != 3 && Parameters.Count != 4)
        {
            pools.ErrorsWrite(Line, 1144, ObjectClass, "The " + PropertyNames[1] + " property can only be assigned when there are three or four object parameters");
            return;
        }
    }

    protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {

        // With CanCalculateBefore set, values come from dParameters with no node evaluation per
        // reflection; the else branch evaluates the nodes on every call.
        if (CanCalculateBefore)
        {
            switch (dParameters.Length)
            {
                case 1: info.H = dParameters[0]; break;
                case 3 or 4:
                    // The fourth value is an upper angle limit. Past it, H is 0 and the break
                    // leaves the outer switch, so no formula runs. Example: limit 120 with xPeak
                    // 130 gives H = 0, while xPeak 120 still uses the formula.
                    if (dParameters.Length == 4 && info.xPeak > dParameters[3])
                    {
                        info.H = 0;
                        break;
                    }
                    switch (Properties[1].ValueEnumerator)
                    {
                        case EnumeratorProperty.SINLIKE:
                            // Uses theta = xPeak/2 in degrees, converted to radians. Example:
                            // xPeak 60 gives sin 30° = 0.5, so B 0.1, D 0.01 and E 0.001 give 0.1
                            // + 0.02 + 0.004 = 0.124.
                            info.H = (dParameters[0]) + (dParameters[1] / (System.Math.Sin(MathMethods.Radians(info.xPeak / 2)))) +
                                 (dParameters[2] / MathMethods.IntPow(System.Math.Sin(MathMethods.Radians(info.xPeak / 2)), 2)); break;
                        case EnumeratorProperty.QUADRATICLIKE:
                            // A parabola with its minimum B at xPeak = 90 + E. Example: B 0.05, D
                            // 1e-5, E 0 and xPeak 110 give 0.05 + 1e-5 × 400 = 0.054.
                            info.H = (dParameters[0]) + ((dParameters[1] * MathMethods.IntPow(info.xPeak - (90 + dParameters[2]), 2))); break;
                        case EnumeratorProperty.FPALIKE:
                            // Has no constant term, and the first value is divided by sin of the
                            // full xPeak. Example: xPeak 60 with B 0.01, D 0.01 and E 0.001 gives
                            // 0.011547 + 0.007598 + 0.001732 ≈ 0.02088.
                            info.H = (dParameters[0] / (System.Math.Sin(MathMethods.Radians(info.xPeak)))) + (dParameters[1] * System.Math.Sqrt(System.Math.Tan(MathMethods.Radians(info.xPeak / 2)))) +
                                (dParameters[2] * System.Math.Tan(MathMethods.Radians(info.xPeak))); break;
                        default: throw new ArgumentOutOfRangeException("AngularDependency must be SinLike, QuadraticLike or FPALike");
                    }
                    break;
                default: throw new ArgumentOutOfRangeException("Circle profile must have 1, 3 or 4 parameters");
            }
        }
        else
        {
            switch (Parameters.Count)
            {
                case 1:
                    // Each node gets PreCalcule with the same carriers right before EvaluateNode
                    // reads its ValueDecimal, and that pair is repeated for every parameter used.
                    Parameters[0].PreCalcule(carrierExp.carrierCalc, carrierRef);
                    info.H = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef); break;
                case 3 or 4:
                    Parameters[0].PreCalcule(carrierExp.carrierCalc, carrierRef);
                    double value1 = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                    Parameters[1].PreCalcule(carrierExp.carrierCalc, carrierRef);
                    double value2 = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                    Parameters[2].PreCalcule(carrierExp.carrierCalc, carrierRef);
                    double value3 = pools.EvaluateNode(Parameters[2].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                    // The fourth node is evaluated only in the four-parameter layout. It is
                    // checked before the formula, so a peak past the limit skips the formula
                    // entirely.
                    if (Parameters.Count == 4)
                    {
                        Parameters[3].PreCalcule(carrierExp.carrierCalc, carrierRef);
                        double value4 = pools.EvaluateNode(Parameters[3].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                        if (info.xPeak > value4)
                        {
                            info.H = 0;
                            break;
                        }
                    }
                    // Same three formulas as the dParameters branch, with value1..value3 in place
                    // of dParameters[0..2]; a change to one copy must be made to both.
                    switch (Properties[1].ValueEnumerator)
                    {
                        case EnumeratorProperty.SINLIKE:
                            info.H = (value1) + (value2 / (System.Math.Sin(MathMethods.Radians(info.xPeak / 2)))) +
                            (value3 / MathMethods.IntPow(System.Math.Sin(MathMethods.Radians(info.xPeak / 2)), 2)); break;
                        case EnumeratorProperty.QUADRATICLIKE:
                            info.H = (value1) + ((value2 * MathMethods.IntPow(info.xPeak - (90 + value3), 2))); break;
                        case EnumeratorProperty.FPALIKE:
                            info.H = (value1 / (System.Math.Sin(MathMethods.Radians(info.xPeak)))) + (value2 * System.Math.Sqrt(System.Math.Tan(MathMethods.Radians(info.xPeak / 2)))) +
                            (value3 * System.Math.Tan(MathMethods.Radians(info.xPeak))); break;
                        default: throw new ArgumentOutOfRangeException("AngularDependency must be SinLike, QuadraticLike or FPALike");
                    }
                    break;
                default: throw new ArgumentOutOfRangeException("Circle profile must have 1, 3 or 4 parameters");
            }
        }
    }
}
