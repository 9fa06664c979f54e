/*
 * Computes the widths of a Voigt peak from one of three parameter layouts, chosen by how many
 * parameters are given. With two parameters they are the Gaussian and Lorentzian widths directly.
 * With six, a Caglioti-style Gaussian term and a tan/cos Lorentzian term are combined by
 * VoigtianMethods.CalculeInfoCaglioti into H and eta. With seven, H comes from the Caglioti form
 * and eta from a quadratic in θ, and CalculeVoigtInfo then splits H into the two widths. CalculeH
 * uses the precomputed dParameters when CanCalculateBefore holds, and otherwise evaluates each
 * parameter node for the current reflection.
 */
using Pelrenia;
using Pelrenia.Enumerators;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles;

public class Voigt : VoigtBase
{
    protected override PropertyType[][] ParametersType => _parametersType;
    protected override string[][] ParametersIdentifier => _parameterIdentifier;
    protected override (int, object, bool)[][] ParameterMin => _parameterMin;

    public Voigt(ObjectFields fields, ProfileLevel level) : base(fields, level)
    {
    }

    protected sealed override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
    {
        // HPartial is allocated once with two slots and zeroed on reuse, so a branch that does not
        // write it, such as the NaN branch, leaves no stale widths.
        if (info.HPartial == null)
            info.HPartial = new double[2];
        else
        {
            info.HPartial[0] = 0;
            info.HPartial[1] = 0;
        }

        if (CanCalculateBefore)
        {
            // Only HPartial is written in this branch. H and eta are not touched here.
            if (dParameters.Length == 2)
            {
                info.HPartial[0] = dParameters[0];
                info.HPartial[1] = dParameters[1];
            }
            else if (dParameters.Length == 6)
                VoigtianMethods.CalculeInfoCaglioti(info, dParameters);
            else if (dParameters.Length == 7)
            {
                // θ is half of xPeak, converted to radians. For xPeak = 90, tanθ = 1 and cos²θ =
                // 0.5, so H = sqrt(U + V + W + 2P).
                double tanT = System.Math.Tan(BaseLibrary.Math.MathMethods.Radians(info.xPeak / 2));
                double cosT = System.Math.Cos(BaseLibrary.Math.MathMethods.Radians(info.xPeak / 2));
                info.H = System.Math.Sqrt(dParameters[0] * tanT * tanT + dParameters[1] * tanT + dParameters[2] + dParameters[3] / (cosT * cosT));
                double theta = info.xPeak / 2;
                // Here θ is xPeak/2 in its own units, without the radian conversion used for the
                // trigonometric terms.
                info.eta = dParameters[4] + dParameters[5] * theta + dParameters[6] * theta * theta;
                VoigtianMethods.CalculeVoigtInfo(info);
            }
            else
                info.H = double.NaN;
        }
        else
        {
            // Same three layouts as the cached branch, but each value is evaluated here, so it may
            // differ per reflection.
            if (Parameters.Count == 2)
            {
                double gparam = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                double lparam = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                info.HPartial[0] = gparam;
                info.HPartial[1] = lparam;
            }
            else if (Parameters.Count == 6)
            {
                double u = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                double v = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                double w = pools.EvaluateNode(Parameters[2].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                double p = pools.EvaluateNode(Parameters[3].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                double x = pools.EvaluateNode(Parameters[4].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                double y = pools.EvaluateNode(Parameters[5].ValueDecimal, carrierExp.carrierCalc, carrierRef);

                VoigtianMethods.CalculeInfoCaglioti(info, new double[] { u, v, w, p, x, y });
            }
            // Pseudo-Voigt: Gaussian parameters → H (Caglioti), Lorentzian parameters → η (quadratic).
            else if (Parameters.Count == 7)
            {
                double g0 = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                double g1 = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                double g2 = pools.EvaluateNode(Parameters[2].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                double g3 = pools.EvaluateNode(Parameters[3].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                double l0 = pools.EvaluateNode(Parameters[4].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                double l1 = pools.EvaluateNode(Parameters[5].ValueDecimal, carrierExp.carrierCalc, carrierRef);
                double l2 = pools.EvaluateNode(Parameters[6].ValueDecimal, carrierExp.carrierCalc, carrierRef);

                double tanT = System.Math.Tan(BaseLibrary.Math.MathMethods.Radians(info.xPeak / 2));
                double cosT = System.Math.Cos(BaseLibrary.Math.MathMethods.Radians(info.xPeak / 2));
                info.H = System.Math.Sqrt(g0 * tanT * tanT + g1 * tanT + g2 + g3 / (cosT * cosT));
                double theta = info.xPeak / 2;
                info.eta = l0 + l1 * theta + l2 * theta * theta;
                VoigtianMethods.CalculeVoigtInfo(info);
            }
            else
                info.H = double.NaN;
        }
    }
    /// <summary>
    /// Layouts in the order 2, 6, 7 parameters, each made entirely of decimals. The index matches
    /// _parameterIdentifier and _parameterMin.
    /// </summary>
    private static readonly PropertyType[][] _parametersType = new PropertyType[][] {
            new PropertyType[] {
                PropertyType.Decimal,
                PropertyType.Decimal
            },
            new PropertyType[] {
                PropertyType.Decimal,
                PropertyType.Decimal,
                PropertyType.Decimal,
                PropertyType.Decimal,
                PropertyType.Decimal,
                PropertyType.Decimal
            },
            new PropertyType[] {
                PropertyType.Decimal,
                PropertyType.Decimal,
                PropertyType.Decimal,
                PropertyType.Decimal,
                PropertyType.Decimal,
                PropertyType.Decimal,
                PropertyType.Decimal
            }
        };

    /// <summary>
    /// The position of each name must match the index CalculeH reads: for example "eta0" is
    /// Parameters[4] in the seven-parameter layout.
    /// </summary>
    private static string[][] _parameterIdentifier = new string[][] {
        new string[] {
            "fwhmG",
            "fwhmL"
        },
        new string[] {
            "gU",
            "gV",
            "gW",
            "gP",
            "lX",
            "lY",
        },
        new string[] {
            "vU",
            "vV",
            "vW",
            "vP",
            "eta0",
            "eta1",
            "eta2",
        },
    };

    /// <summary>
    /// Only the two-parameter layout declares minimums, pairing parameter indices 0 and 1 with a
    /// value of 0 and a flag. The other layouts have none.
    /// </summary>
    private static (int, object, bool)[][] _parameterMin =
    [
        [(0, 0, true), (1, 0, true)],
        null,
        null
    ];
}
