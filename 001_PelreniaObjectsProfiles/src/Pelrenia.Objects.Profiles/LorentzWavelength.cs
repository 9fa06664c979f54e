/*
 * Derives a Lorentzian width from a wavelength and a wavelength-width parameter. It takes values
 * precomputed in dParameters when CanCalculateBefore is set, and otherwise evaluates the nodes for
 * each reflection.
 */
using Pelrenia.Enumerators;
using BaseLibrary.Math;
using static BaseLibrary.Math.MathMethods;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles;

using Math = System.Math;

public class LorentzWavelength : LorentzBase
{
    private static readonly bool[] _dependences = {false, false, false, false, false, false, true, true, true};
    private static PropertyType[][] _parametersType = {
        [PropertyType.Decimal, PropertyType.Decimal]
    };
    private static string[][] _parameterIdentifier = { ["lambda", "fwhmLambda"]};
    private static (int, object, bool)[][] _parameterMin = 
    { 
        [ (0, 0, false), (1,0,false) ]
    };
    protected override bool[] Dependences => _dependences;
    protected override PropertyType[][] ParametersType => _parametersType;
    protected override string[][] ParametersIdentifier => _parameterIdentifier;

    protected override (int, object, bool)[][] ParameterMin => _parameterMin;
    public LorentzWavelength(ObjectFields fields, ProfileLevel level) : base(fields, level)
    {
    }

    protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        if (CanCalculateBefore)
        {
            // H = 2·(fwhmLambda/lambda)·tan(xPeak/2), converted to degrees. For xPeak = 90 the
            // tangent is 1, so a ratio of 0.001 gives 0.002 rad, about 0.115 degrees.
            info.H = Degrees(2 * (dParameters[1] / dParameters[0]) * Math.Tan(Radians(info.xPeak / 2)));
        }
        else
        {
            var lambda = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
            var fwhmL = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
            info.H = Degrees(2 * (fwhmL / lambda) * Math.Tan(Radians(info.xPeak / 2)));
        }
        
        // HPartial ends as [0, H], with the whole width in the second slot. eta is zeroed to match
        // the pure Lorentzian shape.
        if(info.HPartial == null)
            info.HPartial = new double[2];
        info.HPartial[1] = info.H;
        if(info.HPartial[0] != 0)
            info.HPartial[0] = 0;
        info.eta = 0;
    }
}
