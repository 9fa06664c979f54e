/*
 * Describes an exponential profile with one of three parameter layouts and turns its parameters
 * into the width/cutoff pair in info.HPartial, which the base class uses for the profile shape and
 * its convolution. CalculeH fills HPartial[0] with the width and HPartial[1] with a signed cutoff.
 * Values come either from constant parameters or from nodes evaluated per reflection. VerifyInfo
 * then reports a zero width as error 2230, and that check relies on CalculeH having run first.
 */
using System.Globalization;
using BaseLibrary;
using BaseLibrary.Math;
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles;

public class Exponential : ExponentialBase
{
    protected override  PropertyType[][] ParametersType => _parametersType;
    protected override string[][] ParametersIdentifier => _parameterIdentifier;
    protected override (int, object)[][] ParameterDeny => _parameterDeny;


    
    /// <summary>
    /// The three rows are the accepted layouts. The first takes a width only, the second a width
    /// and a cutoff, and the third is a width that varies quadratically with peak position.
    /// dParameters.Length picks which row applies.
    /// </summary>
    private static PropertyType[][] _parametersType = 
    [
        [PropertyType.Decimal],[PropertyType.Decimal, PropertyType.Decimal], [PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal]
    ];
    
    private static string[][] _parameterIdentifier =
    [
        ["wexp"],["wexp", "cutexp"], ["mu0", "mu1", "mu2"]
    ];

    private static double[] decimalDeny = new double[1];
    
    /// <summary>
    /// Deny entries pair a parameter index with a value. The three-parameter layout has no entry.
    /// </summary>
    private static (int index, object value)[][] _parameterDeny = 
    [
        [(0, decimalDeny)], [(0, decimalDeny), (1,decimalDeny)],null!
    ];

    public Exponential(ObjectFields fields, ProfileLevel level) : base(fields, level)
    {
        
    }
    
    public override void CalculeYc(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef,
        ProfileInfo info)
    {
        return;
    }

    protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef,
        ProfileInfo info)
    {
        // The array is reused across calls and replaced only when it is missing or not exactly two
        // long, so later code can always write both slots.
        if (info.HPartial == null || info.HPartial.Length != 2) info.HPartial = new double[2];

        // H is not used by this profile and is forced to NaN; the shape lives entirely in
        // HPartial.
        if (!double.IsNaN(info.H)) info.H = double.NaN;

        // When the parameters are constants, the precomputed dParameters are used. Otherwise each
        // parameter node is evaluated against the current reflection.
        if (CanCalculateBefore) 
        {
            switch (dParameters.Length)
            {
                case 1:
                    info.HPartial[0] = dParameters[0];
                    // With one parameter the cutoff is nine widths with the opposite sign. For
                    // example, wexp = 0.02 gives HPartial = [0.02, -0.18].
                    info.HPartial[1] = -info.HPartial[0] * 9;
                    break;
                case 2:
                    info.HPartial[0] = dParameters[0];
                    info.HPartial[1] = -dParameters[1];
                    break;
                case 3:
                    // Width = mu0 + mu1·(xPeak − (90 + mu2))². For example, mu0 = 0.01, mu1 =
                    // 0.0001, mu2 = 0 and xPeak = 100 give 0.01 + 0.0001·100 = 0.02, with a cutoff
                    // of −0.18.
                    info.HPartial[0] = dParameters[0] + dParameters[1] * MathMethods.IntPow(carrierRef.xPeak-(90+ dParameters[2]),2);
                    info.HPartial[1] = -info.HPartial[0] * 9;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Exponential profile must have 1, 2 or 3 parameters");
            }
        }
        else
        {
            var d0 = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef);
            // The case is still chosen by dParameters.Length, while the values come from the
            // evaluated Parameters nodes.
            switch (dParameters.Length)
            {
                case 1:
                    info.HPartial[0] = d0;
                    info.HPartial[1] = -info.HPartial[0] * 9;
                    break;
                case 2:
                    var d1 = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                    info.HPartial[0] = d0;
                    info.HPartial[1] = -d1;
                    break;
                case 3:
                    var d11 = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierExp.carrierCalc, carrierRef);

                    var d2 = pools.EvaluateNode(Parameters[2].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                    info.HPartial[0] = d0 + d11 * MathMethods.IntPow(carrierRef.xPeak-(90+ d2),2);
                    info.HPartial[1] = -info.HPartial[0] * 9;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Exponential profile must have 1, 2 or 3 parameters");
            }
        }
    }

    protected override void VerifyInfo(ProfileInfo info)
    {
        // A width of zero would divide by zero in the profile formulas. With three parameters the
        // error is attached to all parameter nodes, because the width is derived from all of them.
        if (info.HPartial[0] == 0 && dParameters.Length < 3)
        {
            pools.AddErrorNode(TerminalLevel, Line, 2230, ObjectClass,
                String.Format(CultureInfo.InvariantCulture, "wExp can not be 0"), Parameters[0].ValueDecimal);
        }
        else if (info.HPartial[0] == 0 && dParameters.Length == 3)
        {
            pools.AddErrorNode(TerminalLevel, Line, 2230, ObjectClass,
                String.Format(CultureInfo.InvariantCulture, "wExpcan not be 0"), GetNodesFromParameters());
        }
    }
}
