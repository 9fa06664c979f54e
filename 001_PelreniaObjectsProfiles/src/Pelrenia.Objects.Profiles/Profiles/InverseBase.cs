/*
 * Computes an inverse-square-root profile cut off at |H|, together with the coefficient hooks its
 * base class uses.
 */
using Pelrenia.Enumerators;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles;

public class InverseBase : CircleInverseBase
{
    public InverseBase( ObjectFields fields, ProfileLevel level) : base(fields, level)
    {
        
    }

    protected override double CalculeProfileNC(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info,
        double x)
    {
        // The profile is non-zero only on the side matching the sign of H, up to |H|. Both x = 0
        // and the opposite side give 0.
        if (info.H < 0 && x < 0 || info.H > 0 && x > 0)
        {
            if (System.Math.Abs(x) <= System.Math.Abs(info.H))
            {
                // 1/(2√(Hx)) integrates to one over the kept range. For example, H = 0.04 and x =
                // 0.01 give 1/(2·0.02) = 25.
                return 1 / (2 * System.Math.Sqrt(info.H * x));
            }
        }
        else
        {
            return 0;
        }
        return 0;
    }

    /// <summary>
    /// Returns q/3·(2·an0 + an1). j1p computes the same value, and j3p delegates to j3n.
    /// </summary>
    protected override double j1n(in double an0, in double an1, in double q)
    {
        return q / 3 * (2 * an0 + an1);
    }

    protected override double j3n(in double dn0, in double an2, in double an3, in double[] eta)
    {
        return an2 * (eta[0] * dn0 + eta[1]) + an3 * (eta[2] * dn0 + eta[3]);
    }

    protected override double j1p(in double an0, in double an1, in double q)
    {
        return q/3*(an1 + 2*an0);
    }

    protected override double j3p(in double dn0, in double an2, in double an3, in double[] eta)
    {
        return j3n(dn0, an2, an3, eta);
    }
}
