/*
 * Integer and coefficient helpers for the fault profile: the index sum l0, its class σ modulo 3,
 * the squared index norm, and two coefficients from alpha and beta. GetSubcomponents uses l0 and σ
 * to group equivalent reflections.
 */
using System;
using System.Collections.Generic;
using BaseLibrary.Math;
using Pelrenia.Math;

namespace Pelrenia.Objects.Profiles;
internal static class FaultMethods
{
    #region subcomponents
    /// <summary>
    /// Makes two passes over the reflections, the first using each hkl and the second its negated
    /// hkl. Each reflection joins the first group with a matching l0·σ product, or starts a new
    /// group.
    /// </summary>
    internal static IList<ReflectionToSubcomponent> GetSubcomponents(IList<int[]> equivalentRelfections)
    {
        var list = new List<ReflectionToSubcomponent>();
        Process(equivalentRelfections, list, false);
        Process(equivalentRelfections, list, true);
        return list;

        void Process(IList<int[]> equivalentRelfections, List<ReflectionToSubcomponent> values, bool isNegative)
        {
            for (int i = 0; i < equivalentRelfections.Count; i++)
            {
                int l0 = CalculeL0(isNegative? DiffractionMethods.NegativeHKL(equivalentRelfections[i]) : equivalentRelfections[i]);
                int sigma0 = FaultMethods.CalculeSigmaL0(l0);

                bool exist = false;
                for (int j = 0; j < values.Count; j++)
                {
                    // The key is the product l0·σ; for example, (1,1,1) gives 3·0 = 0 and (2,0,0)
                    // gives 2·(-1) = -2.
                    if (values[j].L0 * values[j].Sigma0 == l0 * sigma0)
                    {
                        values[j].EquivalentReflections.Add(equivalentRelfections[i]);
                        exist = true;
                        break;
                    }
                }
                if (!exist)
                {
                    // Even in the negated pass, the group stores the reflection as given, not its
                    // negation.
                    var item = new ReflectionToSubcomponent(equivalentRelfections[i], l0, sigma0);
                    item.EquivalentReflections.Add(equivalentRelfections[i]);
                    values.Add(item);
                }
            }
        }
    } 

    #endregion

    #region maths

    /// <summary>
    /// For example, (2,0,0) gives 2 and (-1,-1,-1) gives -3.
    /// </summary>
    internal static int CalculeL0(int[] hkl) => hkl[0] + hkl[1] + hkl[2];

    /// <summary>
    /// For example, (2,0,0) gives 4 and (1,1,1) gives 3.
    /// </summary>
    internal static int Calculeh02(int[] hkl) => (int)(MathMethods.IntPow((double)hkl[0], 2) + MathMethods.IntPow((double)hkl[1], 2) + MathMethods.IntPow((double)hkl[2], 2));

    /// <summary>
    /// Maps l0 by its C# remainder so that residues in the same class modulo 3 agree: 4 gives
    /// remainder 1 and -2 gives remainder -2, and both return 1; 2 and -1 both return -1; multiples
    /// of 3 return 0.
    /// </summary>
    internal static int CalculeSigmaL0(int l0)
    {
        switch (l0 % 3)
        {
            case 1:
                return 1;
            case 2:
                return -1;
            case -1:
                return -1;
            case -2:
                return 1;
            case 0 :
            default:
                return 0;
        }
    }

    /// <summary>
    /// With alpha = 0 and beta = 0 the result is N1 = 1 and N2 = √3 ≈ 1.732.
    /// </summary>
    internal static (double N1, double N2) Coefficients(double alpha, double beta)
    {
        double n1 = 1 - 2 * beta - 3 * alpha * (1 - alpha) * (1 - 2 * beta);
        double n2 = System.Math.Sqrt(3 - 12 * alpha - 6 * beta + 12 * System.Math.Pow(alpha, 2) - System.Math.Pow(beta, 2) + 24 * alpha * beta * (1 - alpha));
        return (n1, n2);
    }

    #endregion
}
