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
/// Circle-shaped response. CalculeProfileNC is non-zero only between 0 and H on H's side, and the
/// j1/j3 overrides give the end terms used by the numerical convolution in CircleInverseBase.
/// </summary>
public class CircleBase : CircleInverseBase
{
    public CircleBase(ObjectFields fields, ProfileLevel level)
        : base(fields, level)
    {

    }

    #region Numerical Convolution Calculation
    /// <summary>
    /// Calculates the profile value at a specified position using parameters from the ProfileInfo object.
    /// </summary>
    /// <param name="info">Profile information object containing the no-convolur profile parameters.</param>
    /// <param name="x">Position to calculate the profile value.</param>
    /// <returns>The calculated profile value.</returns>
    /// <remarks>
    /// The calculation differs based on the sign of the H parameter and the size relationship between x and H.
    /// For circle-based profiles, the profile is non-zero only within the interval [H, 0) when H is negative,
    /// or (0, H] when H is positive.
    /// </remarks>
    protected override double CalculeProfileNC(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double x)
    {

        // x must share H's sign. When x = 0 or H = 0 the method returns 0, which also keeps H/x
        // from dividing by zero.
        if ((info.H < 0 && x < 0) || (info.H > 0 && x > 0))
        {
            if (System.Math.Abs(x) <= System.Math.Abs(info.H))
            {
                if (info.H < 0)
                {
                    // For |x| ≤ |H|, H/x ≥ 1, so the bracket is ≤ 0 and dividing by a negative H
                    // gives a value ≥ 0. The value falls to 0 at x = H. For H = −2 and x = −0.5:
                    // (1/−2)(1 − 2) = 0.5.
                    return 1 / (info.H) * (1 - (System.Math.Sqrt(info.H / x)));
                }
                else
                {
                    return -(1 / (info.H)) * (1 - ((System.Math.Sqrt(info.H / x))));
                }
            }
        }
        else
        {
            return 0.0;
        }
        return 0.0;
    }

    // Constants for Circle base
    private static readonly double constJ10 = 4 / 3.0;  // 1.333...
    private static readonly double constJ11 = 1 / 2.0;  
    private static readonly double constJ12 = 2 / 3.0;
    /// <summary>
    /// j1n and j1p are the same sum, while j3n and j3p differ only in which coefficient takes
    /// eta[0]. For q = 1, j1 = 5/6·an0 + 1/6·an1.
    /// </summary>
    protected override double j1n(in double an0, in double an1, in double q) => an0 * q * (constJ10 - constJ11 * q) + an1 * q * (constJ12 - constJ11 * q);
    protected override double j3n(in double dn0, in double an2, in double an3, in double[] eta) => dn0 * (an2 * eta[0] + an3 * eta[1]);

    protected override double j1p(in double an0, in double an1, in double q) => an1 * q * (constJ12 - constJ11 * q) + an0 * q * (constJ10 - constJ11 * q); 
    protected override double j3p(in double dn0, in double an2, in double an3, in double[] eta) => dn0 * (an3 * eta[0] + an2 * eta[1]);
    #endregion
}
