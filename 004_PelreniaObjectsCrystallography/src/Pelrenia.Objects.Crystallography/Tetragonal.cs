/*
 * Models a tetragonal lattice from two equal axes of length A and a third of length C.
 * CalculeLatticeParameters evaluates A and C, flags a change and calls the base class. CalculeD,
 * CalculeDS and CalculeVolume apply the tetragonal forms. CalculeListReflection scans non-negative
 * h and k up to hMax and l up to lMax in parallel. LaueMultiplicity builds four fourfold-related
 * indices, doubled to eight for p4mmm or when no Laue class is given.
 */
using System.Collections.Concurrent;
using BaseLibrary.Collections;
using Pelrenia.Crystallography.Symbols;
using BaseLibrary.Math;


namespace Pelrenia.Objects.Crystallography;
/// <summary>
/// Classe que representa uma malha tetragonal
/// </summary>
public class Tetragonal : LatticeBase
{
    public override int TotalParameters => 2;

    public Tetragonal(IPools pools, int lineCell) : base(pools, lineCell) { }

    /// <summary>
    /// Calcula os parâmetros de uma malha tetragonal
    /// </summary>
    public override void CalculeLatticeParameters()
    {
        A = pools.EvaluateNode(this.Parameters[0]);
        C = pools.EvaluateNode(this.Parameters[1]);
        // Unless IsCancel is false, the method returns before the change check and the base
        // calculation.
        if (pools.IsCancel != false)
        {
            return;
        }
        /// Se mudou as variáveis que afetam o se o cristal está ativo, zero as posições das reflexões
        if (double.IsNaN(aOld) || A != aOld || double.IsNaN(cOld) || C != cOld)
        {
            // A NaN old value always counts as a change. ParametersChanged is only raised here and
            // never cleared in this method.
            ParametersChanged = true;
            aOld = A;
            cOld = C;
        }
        base.CalculeLatticeParameters();
    }

    protected override double CalculeD(int[] hkl)
    {
        // 1/d² = (h²+k²)·AS² + (l·CS)². With AS = 0.25, CS = 0.1 and (1,1,2), 1/d² = 0.125 + 0.04
        // = 0.165, so d ≈ 2.46.
        return 1 / System.Math.Sqrt((MathMethods.IntPow(hkl[0], 2) + MathMethods.IntPow(hkl[1], 2)) * MathMethods.IntPow(AS, 2) + MathMethods.IntPow(hkl[2] * CS, 2));
    }

    protected override double CalculeDS(int[] hkl)
    {
        // Same form, with a and c in place of AS and CS.
        return 1 / System.Math.Sqrt((MathMethods.IntPow(hkl[0], 2) + MathMethods.IntPow(hkl[1], 2)) * MathMethods.IntPow(a, 2) + MathMethods.IntPow(hkl[2] * c, 2));
    }

    protected override void CalculeVolume()
    {
        // V = A²·C, since the base is a square of side A.
        Volume = MathMethods.IntPow(A, 2) * C;
    }

    public override void CalculeMaxOrdem(double dMin)
    {
        // No kMax is computed: hMax bounds both h and k, and kOrdem copies hOrdem. Each width is
        // ten to the power of the rounded-up log10 of the maximum plus one. lMax = 6 gives 100,
        // and lMax = 10 also gives 100 because the 1e-12 margin keeps an exact power from rounding
        // up.
        hMax = (int)(A / dMin);
        lMax = (int)(C / dMin);
        hOrdem = (int)System.Math.Log10((double)hMax);
        if (System.Math.Log10((double)hMax) - hOrdem > 1e-12)
        {
            hOrdem += 1;
        }
        hOrdem += 1;
        hOrdem = (int)System.Math.Pow(10, hOrdem);
        lOrdem = (int)System.Math.Log10((double)lMax);
        if (System.Math.Log10(lMax) - lOrdem > 1e-12)
        {
            lOrdem += 1;
        }

        lOrdem += 1;
        lOrdem = (int)System.Math.Pow(10, lOrdem);
        kOrdem = hOrdem;
    }

    public override void CalculeListReflection(OrderedRefMap<ReflectionHKL> reflections, CarrierToCalcule carrierCalc)
    {
        CalculeMaxOrdem(carrierCalc.dMin);
        // acumula resultados locais de cada thread sem lock
        var partials = new ConcurrentBag<List<KeyValuePair<int, ReflectionHKL>>>();

        try
        {
            // Only h, k and l of zero or more are scanned, and each thread fills its own list
            // before handing it to partials.
            Parallel.For(0, (hMax + 1), Pelrenia.EngineParallel.Options(pools),
                () => new List<KeyValuePair<int, ReflectionHKL>>(),
                (h, state, local) =>
                {
                    for (int k = 0; k <= hMax; k++)
                    {
                        for (int l = 0; l <= lMax; l++)
                        {
                            if (h != 0 || k != 0 || l != 0)
                            {
                                int[] hkl = new int[] { h, k, l };
                                double d = CalculeD(hkl);
                                if (d <= carrierCalc.dMax)
                                {
                                    if (d < carrierCalc.dMin)
                                    {
                                        // l only increases, so once a spacing falls below dMin,
                                        // the remaining l values for this k are not tried.
                                        if (l >= 0)
                                            break;
                                    }
                                    else
                                    {
                                        if (IsAbsentBySpaceGroup(hkl) == false)
                                        {
                                            ReflectionHKL newR = new ReflectionHKL(hkl, this.Line);
                                            newR.D = d;
                                            local.Add(new KeyValuePair<int, ReflectionHKL>(CalculeReflectionIndex(hkl), newR));
                                        }
                                    }
                                }
                            }
                        }
                    }
                    return local;
                },
                local => { partials.Add(local); }
            );

            // A cancellation throws before this call is reached, so the map gets nothing from this
            // pass.
            FillOrderedReflections(reflections, partials);
        }
        catch (OperationCanceledException)
        {
            // Cancelado; retorna vazio
        }
    }

    protected override List<int[]> LaueMultiplicity(Laue? laue, int h, int k, int l)
    {
        List<int[]> list = new List<int[]> { new[] { h, k, l } };
        // The fourfold set: (1,2,3) gives (-1,-2,3), (-2,1,3) and (2,-1,3).
        list.Add(new[] { -h, -k, l });
        list.Add(new[] { -k, h, l });
        list.Add(new[] { k, -h, l });
        // A null Laue class is treated like p4mmm, which adds four partners with l negated.
        if (laue == Laue.p4mmm || laue == null)
        {
            list.Add(new[] { -h, k, -l });
            list.Add(new[] { h, -k, -l });
            list.Add(new[] { k, h, -l });
            list.Add(new[] { -k, -h, -l });
        }
        VerifyAfterLaueMultiplicity(list);
        // A descending sort on h, k, l orders the fourfold set above as (2,-1,3), (1,2,3),
        // (-1,-2,3), (-2,1,3).
        return list.OrderByDescending(x => x[0]).ThenByDescending(x => x[1]).ThenByDescending(x => x[2]).ToList();
    }
}
