/*
 * Models a rhombohedral lattice from one axis length and one angle shared by all three axes.
 * CalculeLatticeParameters evaluates A and Alpha, copies Alpha into Beta and Gamma, flags a change
 * and sets AxisChoice before the base class runs. CalculeD, CalculeDS and CalculeVolume work from
 * that single length and angle. CalculeListReflection scans all three indices over the one range
 * set by hMax. LaueMultiplicity expands an index by cyclic permutation, adding the swapped orders
 * for the n3m Laue class.
 */
using BaseLibrary.Collections;
using Pelrenia.Crystallography.Symbols;
using System.Collections.Concurrent;
using BaseLibrary.Math;

namespace Pelrenia.Objects.Crystallography;
/// <summary>
/// Classe que representa uma malha romboédrica
/// </summary>
public class Rhombohedral : LatticeBase
{
    public override int TotalParameters => 2;

    public Rhombohedral(IPools pools, int lineCell) : base(pools, lineCell) { }

    /// <summary>
    /// Calcula os parâmetros de uma malha romboédrica
    /// </summary>
    public override void CalculeLatticeParameters()
    {
        A = pools.EvaluateNode(this.Parameters[0]);
        Alpha = pools.EvaluateNode(this.Parameters[1]);
        // Beta and Gamma mirror Alpha and are set before the cancel check, so they change even
        // when the method returns early.
        Beta = Alpha;
        Gamma = Alpha;
        // Unless IsCancel is false, the method returns here, skipping the change check, the
        // AxisChoice assignment and the base calculation.
        if (pools.IsCancel != false)
        {
            return;
        }
        /// Se mudou as variáveis que afetam o se o cristal está ativo, zero as posições das reflexões
        if (double.IsNaN(aOld) || A != aOld || double.IsNaN(alphaOld) || Alpha != alphaOld)
        {
            // Only A and Alpha are tracked, since every other length and angle follows from them.
            // A NaN old value always counts as a change.
            ParametersChanged = true;
            aOld = A;
            alphaOld = Alpha;
        }
        //Definido em testes e alterado depois se o padrão for diferente
        AxisChoice = 2;
        // AxisChoice has just been set to 2 on every call that gets this far, whatever it held
        // before.
        base.CalculeLatticeParameters();
    }

    protected override double CalculeD(int[] hkl)
    {
        // 1/d² = (h²+k²+l²)·AS² + 2(hk+hl+kl)·AS²·CosAlphaS. With CosAlphaS = 0 this reduces to
        // the cubic form: (1,1,0) and AS = 0.1 give 1/d² = 0.02, so d ≈ 7.07.
        return 1 / System.Math.Sqrt((MathMethods.IntPow(hkl[0], 2) + MathMethods.IntPow(hkl[1], 2) + MathMethods.IntPow(hkl[2], 2)) * MathMethods.IntPow(AS, 2) +
                        2 * (hkl[0] * hkl[1] + hkl[0] * hkl[2] + hkl[1] * hkl[2]) * MathMethods.IntPow(AS, 2) * CosAlphaS);
    }

    protected override double CalculeDS(int[] hkl)
    {
        // Same expression, with A and the cosine of Alpha (converted from degrees) in place of AS
        // and CosAlphaS.
        return 1 / System.Math.Sqrt((MathMethods.IntPow(hkl[0], 2) + MathMethods.IntPow(hkl[1], 2) + MathMethods.IntPow(hkl[2], 2)) * MathMethods.IntPow(A, 2) +
                        2 * (hkl[0] * hkl[1] + hkl[0] * hkl[2] + hkl[1] * hkl[2]) * MathMethods.IntPow(A, 2) * System.Math.Cos(MathMethods.Radians(Alpha)));
    }
    protected override void CalculeVolume()
    {
        // V = 2a³·√(sin(3α/2)·sin³(α/2)). At α = 90° this is 2a³·√(0.7071·0.3536) = 2a³·0.5 = a³.
        Volume = 2 * MathMethods.IntPow(A, 3) * System.Math.Sqrt(System.Math.Sin(1.5 * MathMethods.Radians(Alpha)) * MathMethods.IntPow(System.Math.Sin(MathMethods.Radians(Alpha / 2)), 3));
    }

    public override void CalculeMaxOrdem(double dMin)
    {
        // A single maximum index serves all three axes. hOrdem is ten to the power of the
        // rounded-up log10 of hMax plus one (hMax = 6 gives 100, and hMax = 11 gives 1000), and it
        // is copied to kOrdem and lOrdem.
        hMax = (int)(A / dMin);
        hOrdem = (int)System.Math.Log10((double)hMax);
        if (System.Math.Log10((double)hMax) - hOrdem > 1e-12)
        {
            hOrdem += 1;
        }
        hOrdem += 1;
        hOrdem = (int)System.Math.Pow(10, hOrdem);
        kOrdem = hOrdem;
        lOrdem = hOrdem;
    }

    public override void CalculeListReflection(OrderedRefMap<ReflectionHKL> reflections, CarrierToCalcule carrierCalc)
    {
        CalculeMaxOrdem(carrierCalc.dMin);
        // acumula resultados locais de cada thread sem lock
        var partials = new ConcurrentBag<List<KeyValuePair<int, ReflectionHKL>>>();

        try
        {
            // All three indices run from -hMax to hMax, and the stored index negates h.
            Parallel.For(-hMax, (hMax + 1), Pelrenia.EngineParallel.Options(pools),
                () => new List<KeyValuePair<int, ReflectionHKL>>(),
                (h, state, local) =>
                {
                    for (int k = hMax; k >= -hMax; k--)
                    {
                        for (int l = hMax; l >= -hMax; l--)
                        {
                            if (h != 0 || k != 0 || l != 0)
                            {
                                int[] hkl = new int[] { -h, k, l };
                                double d = CalculeD(hkl);
                                if (d <= carrierCalc.dMax)
                                {
                                    if (d < carrierCalc.dMin)
                                    {
                                        // In the descending l run, a spacing below dMin at l zero
                                        // or below ends the run for this k. Above zero it is only
                                        // skipped.
                                        if (l <= 0)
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
        // Cyclic shifts give the threefold set: (1,2,3) adds (3,1,2) and (2,3,1).
        list.Add(new[] { l, h, k });
        list.Add(new[] { k, l, h });
        if (laue == Laue.n3m)
        {
            // For n3m the three swapped orders are added as well, making six entries.
            list.Add(new[] { k, h, l });
            list.Add(new[] { h, l, k });
            list.Add(new[] { l, k, h });
        }
        VerifyAfterLaueMultiplicity(list);
        // A descending sort on h, k, l orders the threefold set above as (3,1,2), (2,3,1),
        // (1,2,3).
        return list.OrderByDescending(x => x[0]).ThenByDescending(x => x[1]).ThenByDescending(x => x[2]).ToList();
    }
}
