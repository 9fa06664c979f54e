/*
 * Sets the width H and mixing fraction eta of a pseudo-Voigt peak from one of three parameter
 * sets, chosen by how many parameters there are. Two parameters give H and eta directly. Six are
 * handed to VoigtianMethods.CalculeInfoCaglioti. Seven give H and eta as functions of the peak
 * position. Values come from dParameters when CanCalculateBefore is set, or else from evaluating
 * each node against the experimental and reflection carriers; both paths use the same formulas.
 */
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects;
using Pelrenia.Objects.AllCarriers;
using static BaseLibrary.Math.MathMethods;

namespace Pelrenia.Objects.Profiles;

using Math = System.Math;

public class psVoigt : psVoigtBase
{
    private static PropertyType[][] _parametersType = {
        [PropertyType.Decimal, PropertyType.Decimal],
        [PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal,PropertyType.Decimal, PropertyType.Decimal],
        [PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal,PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal]
    };
    private static string[][] _parameterIdentifier = {
        ["fwhmCon", "eta"],
        ["gU", "gV", "gW", "gP", "lX", "lY"],
        ["psU", "psV", "psW", "psP", "eta0", "eta1", "eta2"]
    };
    /// <summary>
    /// Each tuple holds a parameter index, a bound and a flag. Only the two-parameter set is
    /// bounded, and together with the maximum this holds eta (index 1) between 0 and 1.
    /// </summary>
    private static (int, object, bool)[][] _parameterMin =
        { [(0, 0, false), (1,0,true)], null, null };
    
    private static (int, object, bool)[][] _parameterMax =
        { [(1, 1, true)], null, null };
    protected override PropertyType[][] ParametersType => _parametersType;
    protected override string[][] ParametersIdentifier => _parameterIdentifier;
    protected override (int, object, bool)[][] ParameterMin => _parameterMin;
    protected override (int, object, bool)[][] ParameterMax => _parameterMax;
    public psVoigt(ObjectFields fields, ProfileLevel level) : base(fields, level)
    {
    }
    
    protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {    
        // HPartial is allocated or cleared to zeros on every call. This also lets
        // psVoigtBase.CalculeHS proceed, since that method returns early while HPartial is null.
        if (info.HPartial == null)
            info.HPartial = new double[2];
        else
        {
            info.HPartial[0] = 0;
            info.HPartial[1] = 0;
        }
        if (CanCalculateBefore)
        {
            // The branch follows the array length, so a set of any other size ends with H = NaN
            // instead of throwing.
            if (dParameters.Length == 2)
            {
                info.H = dParameters[0];
                info.eta = dParameters[1];
                VoigtianMethods.CalculePsVoigtInfo(info);
            }
            else  if (dParameters.Length == 6)
            {
                VoigtianMethods.CalculeInfoCaglioti(info, dParameters);
            }
            else if (dParameters.Length == 7)
            {
                // With θ = xPeak/2 in radians, H = sqrt(U·tan²θ + V·tanθ + W + P/cos²θ). For xPeak
                // = 90, tanθ = 1 and cos²θ = 0.5. Then U = 0.01, V = -0.005, W = 0.003 and P = 0
                // give H = sqrt(0.008) ≈ 0.089.
                info.H = Math.Sqrt(dParameters[0] * IntPow(Math.Tan(Radians(info.xPeak / 2)), 2) + dParameters[1] * Math.Tan(Radians(info.xPeak / 2)) + dParameters[2] + dParameters[3] / IntPow(Math.Cos(Radians(info.xPeak / 2)), 2));
                // eta is a quadratic in xPeak/2 taken in degrees, not radians. For example, eta0 =
                // 0.5, eta1 = 0.001, eta2 = 0 and xPeak = 90 give 0.545.
                info.eta = dParameters[4] + dParameters[5] * info.xPeak / 2 + dParameters[6] * IntPow(info.xPeak / 2, 2);
                VoigtianMethods.CalculePsVoigtInfo(info);
            }
            else
            {
                info.H = double.NaN;
            }
        }
        else
        {
            // Each node is evaluated separately for the current reflection, in the order the
            // identifiers list them.
            if (Parameters.Count == 2)
            {
                var fwhmCon = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
                var eta = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
                info.H = fwhmCon;
                info.eta = eta;
                VoigtianMethods.CalculePsVoigtInfo(info);
            }
            else  if (Parameters.Count == 6)
            {
                var gU = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
                var gV = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
                var gW = pools.EvaluateNode(Parameters[2].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
                var gP = pools.EvaluateNode(Parameters[3].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
                var lX = pools.EvaluateNode(Parameters[4].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
                var lY = pools.EvaluateNode(Parameters[5].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
                // The six values go in as a new array in identifier order, matching the
                // precomputed branch above.
                VoigtianMethods.CalculeInfoCaglioti(info, [gU, gV, gW, gP, lX, lY]);
            }
            else if (Parameters.Count == 7)
            {
                var psU = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
                var psV = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
                var psW = pools.EvaluateNode(Parameters[2].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
                var psP = pools.EvaluateNode(Parameters[3].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
                var eta0 = pools.EvaluateNode(Parameters[4].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
                var eta1 = pools.EvaluateNode(Parameters[5].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);
                var eta2 = pools.EvaluateNode(Parameters[6].ValueDecimal, carrierExp.carrierCalc, carrierRef, null);

                // Same width and eta formulas as the precomputed seven-parameter branch, applied
                // to freshly evaluated values.
                info.H = Math.Sqrt(psU * IntPow(Math.Tan(Radians(info.xPeak / 2)), 2) + psV * Math.Tan(Radians(info.xPeak / 2)) + psW + psP / IntPow(Math.Cos(Radians(info.xPeak / 2)), 2));
                info.eta = eta0 + eta1 * info.xPeak / 2 + eta2 * IntPow(info.xPeak / 2, 2);
                VoigtianMethods.CalculePsVoigtInfo(info);
            }
            else
            {
                info.H = double.NaN;
            }
        }
    }
}
