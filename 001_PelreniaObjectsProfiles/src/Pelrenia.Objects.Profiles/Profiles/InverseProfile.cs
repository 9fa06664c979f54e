/*
 * Defines the single-parameter inverse profile, which stores its cutoff cutInv directly as info.H
 * for the inverse base profile.
 */
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles;

public class InverseProfile : InverseBase
{
    protected override PropertyType[][] ParametersType => _parametersType;
    protected override (int, object)[][] ParameterDeny => _parameterDeny;
    protected override string[][] ParametersIdentifier => _parameterIdentifier;
    
    private static PropertyType[][] _parametersType =
    [
        [PropertyType.Decimal]
    ];

    private static double[] floatDeny = new double[1];
    private static (int index, object value)[][] _parameterDeny = [[(0, floatDeny)]];

    private static string[][] _parameterIdentifier =
    [
        ["cutInv"]
    ];

    public InverseProfile(ObjectFields fields, ProfileLevel level) : base(fields, level)
    {
    }

    /// <summary>
    /// H is the cutoff and also sets which side of the peak is kept, through its sign. It comes
    /// from the constant parameter when one is available, and otherwise from the node evaluated for
    /// the current reflection.
    /// </summary>
    protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        if (CanCalculateBefore)
        {
            info.H = dParameters[0];
        }
        else
        {
            var d0 = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef);
            info.H = d0;
        }
    }
}
