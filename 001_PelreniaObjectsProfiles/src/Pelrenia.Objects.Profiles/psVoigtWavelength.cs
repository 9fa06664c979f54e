/*
 * Sets a pseudo-Voigt peak's width from a wavelength and a wavelength-width parameter, using the
 * same formula as LorentzWavelength, and takes eta as a third parameter held between 0 and 1.
 * Values come from dParameters when CanCalculateBefore is set, or else from evaluating the nodes
 * for each reflection.
 */
using Pelrenia.Enumerators;
using BaseLibrary.Math;
using static BaseLibrary.Math.MathMethods;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles;

using Math = System.Math;

public class psVoigtWavelength : psVoigtBase
{
    private static readonly bool[] _dependences = {false, false, false, false, false, false, true, true, true};
    private static PropertyType[][] _parametersType = {
        [PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal]
    };
    private static string[][] _parameterIdentifier = { ["lambda", "fwhmLambda", "eta"]};
    private static (int, object, bool)[][] _parameterMin = 
    { 
        [ (0, 0, false), (1,0,false), (2,0,true) ]
    };
    
    private static (int, object, bool)[][] _parameterMax = { [(2,1, true)] };
    
    protected override bool[] Dependences => _dependences;
    protected override PropertyType[][] ParametersType => _parametersType;
    protected override string[][] ParametersIdentifier => _parameterIdentifier;

    protected override (int, object, bool)[][] ParameterMin => _parameterMin;
    protected override (int, object, bool)[][] ParameterMax => _parameterMax;

    public psVoigtWavelength(ObjectFields fields, ProfileLevel level) : base(fields, level)
    {
    }

    protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        // HPartial is allocated or reset to zeros. LorentzWavelength, by contrast, stores H in the
        // second slot.
        if (info.HPartial == null)
            info.HPartial = new double[2];
        else
        {
            info.HPartial[0] = 0;
            info.HPartial[1] = 0;
        }
        if (CanCalculateBefore)
        {
            // Example: xPeak = 60 gives tan 30° ≈ 0.577, so a ratio of 0.002 yields 0.00231 rad,
            // about 0.132 degrees.
            info.H = Degrees(2 * (dParameters[1] / dParameters[0]) * Math.Tan(Radians(info.xPeak / 2)));
            info.eta = dParameters[2];
        }
        else
        {
            var lambda = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
            var fwhmL = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
            var eta = pools.EvaluateNode(Parameters[2].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
            info.H = Degrees(2 * (fwhmL / lambda) * Math.Tan(Radians(info.xPeak / 2)));
            info.eta = eta;
        }
        // Runs after either branch, so the derived peak info reflects the H and eta just set.
        VoigtianMethods.CalculePsVoigtInfo(info);
    }
}
