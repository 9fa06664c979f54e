/*
 * Models a monoclinic lattice from four refined parameters: three axis lengths and one angle,
 * chosen by AxisChoice. CalculeLatticeParameters evaluates the parameters and flags a change
 * against the stored previous values. It then lets the base class finish. CalculeListReflection
 * sizes the index ranges through CalculeMaxOrdem and scans h, k and l in parallel. It keeps
 * reflections whose spacing lies between dMin and dMax and that the space group allows.
 * LaueMultiplicity adds the partner index for the twofold axis picked by AxisChoice.
 */
using BaseLibrary.Math;
using BaseLibrary.Collections;
using Pelrenia.Crystallography.Symbols;
using System.Collections.Concurrent;

namespace Pelrenia.Objects.Crystallography;
/// <summary>
/// Classe que representa uma malha monoclinica
/// </summary>
public class Monoclinic : LatticeBase
{
    /// <summary>
    /// Parameters[0] to [2] feed A, B and C, and Parameters[3] feeds the single free angle.
    /// </summary>
    public override int TotalParameters => 4;

    public Monoclinic(IPools pools, int lineCell) : base(pools, lineCell) { }

    /// <summary>
    /// Calcula os parâmetros de uma malha monoclinica
    /// </summary>
    public override void CalculeLatticeParameters()
    {
        A = pools.EvaluateNode(this.Parameters[0]);
        B = pools.EvaluateNode(this.Parameters[1]);
        C = pools.EvaluateNode(this.Parameters[2]);
        // AxisChoice picks the free angle: 0 drives Beta, 1 Gamma and 2 Alpha. Any other value
        // throws after A, B and C are set but before the change check.
        if (AxisChoice == 0)
        {
            Beta = pools.EvaluateNode(this.Parameters[3]);
        }
        else if (AxisChoice == 1)
        {
            Gamma = pools.EvaluateNode(this.Parameters[3]);
        }
        else if (AxisChoice == 2)
        {
            Alpha = pools.EvaluateNode(this.Parameters[3]);
        }
        else
        {
            throw new Exception("Internal error, AxisChoice must be 0, 1 or 2 for monoclinic lattice");
        }
        // Unless IsCancel is false, the method returns here, leaving the old values and
        // ParametersChanged untouched and skipping the base calculation.
        if (pools.IsCancel != false)
        {
            return;
        }
        // The free angle is copied into one value so that the single betaOld slot can track it
        // whatever AxisChoice is.
        double checkBeta = 0;
        if (AxisChoice == 0)
        {
            checkBeta = Beta;
        }
        else if (AxisChoice == 1)
        {
            checkBeta = Gamma;
        }
        else
        {
            checkBeta = Alpha;
        }
        /// Se mudou as variáveis que afetam o se o cristal está ativo, zero as posições das reflexões
        if (double.IsNaN(aOld) || A != aOld || double.IsNaN(bOld) || B != bOld || double.IsNaN(cOld) || C != cOld || double.IsNaN(betaOld) || checkBeta != betaOld)
        {
            // A NaN old value always counts as a change. ParametersChanged is only raised here and
            // never cleared in this method.
            ParametersChanged = true;
            aOld = A;
            bOld = B;
            cOld = C;
            betaOld = checkBeta;
        }
        base.CalculeLatticeParameters();
    }

    public override void CalculeMaxOrdem(double dMin)
    {
        // Each maximum index is the axis length over dMin, truncated: A = 10 and dMin = 1.5 give
        // hMax = 6.
        hMax = (int)(A / dMin);
        kMax = (int)(B / dMin);
        lMax = (int)(C / dMin);
        // hOrdem becomes ten to the power of the rounded-up log10 of hMax plus one. For hMax = 6,
        // log10 is 0.78, which rounds up to 1, and adding one gives 100. For hMax = 10, log10 is
        // exactly 1 and is kept, giving 100 too. For hMax = 11 the result is 1000. The 1e-12
        // margin stops an exact power of ten from rounding up through float error.
        hOrdem = (int)System.Math.Log10((double)hMax);
        if (System.Math.Log10((double)hMax) - hOrdem > 1e-12)
        {
            hOrdem += 1;
        }
        hOrdem += 1;
        hOrdem = (int)System.Math.Pow(10, hOrdem);
        // kOrdem and lOrdem follow the same steps for kMax and lMax.
        kOrdem = (int)System.Math.Log10((double)kMax);
        if (System.Math.Log10((double)kMax) - kOrdem > 1e-12)
        {
            kOrdem += 1;
        }
        kOrdem += 1;
        kOrdem = (int)System.Math.Pow(10, kOrdem);
        lOrdem = (int)System.Math.Log10((double)lMax);
        if (System.Math.Log10(lMax) - lOrdem > 1e-12)
        {
            lOrdem += 1;
        }

        lOrdem += 1;
        lOrdem = (int)System.Math.Pow(10, lOrdem);
    }

    public override void CalculeListReflection(OrderedRefMap<ReflectionHKL> reflections, CarrierToCalcule carrierCalc)
    {
        // The ranges must be set before the loops read hMax, kMax and lMax.
        CalculeMaxOrdem(carrierCalc.dMin);
        // acumula resultados locais de cada thread sem lock
        var partials = new ConcurrentBag<List<KeyValuePair<int, ReflectionHKL>>>();

        try
        {
            // h runs from -hMax to hMax. Each worker fills a private list, and that list goes into
            // partials only when the worker finishes.
            Parallel.For(-hMax, (hMax + 1), Pelrenia.EngineParallel.Options(pools),
                () => new List<KeyValuePair<int, ReflectionHKL>>(),
                (h, state, local) =>
                {
                    for (int k = kMax; k >= -kMax; k--)
                    {
                        for (int l = lMax; l >= -lMax; l--)
                        {
                            if (h != 0 || k != 0 || l != 0)
                            {
                                // The stored index negates h, so the pass for h produces
                                // reflections whose first index is -h.
                                int[] hkl = new int[] { -h, k, l };
                                double d = CalculeD(hkl);
                                // Spacings above dMax are skipped, and the scan moves on to the
                                // next l.
                                if (d <= carrierCalc.dMax)
                                {
                                    if (d < carrierCalc.dMin)
                                    {
                                        // A spacing below dMin at l zero or below ends the rest of
                                        // this descending l run. On the positive side such a
                                        // spacing is only skipped.
                                        if (l <= 0)
                                            break;
                                    }
                                    else
                                    {
                                        // Kept reflections carry their spacing and are keyed by
                                        // CalculeReflectionIndex, so FillOrderedReflections can
                                        // place them.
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
        // The laue argument is not read. The set is the identity plus the twofold partner for the
        // unique axis: with AxisChoice 0, (1,2,3) yields (1,2,3) and (-1,2,-3).
        List<int[]> list = new List<int[]> { new[] { h, k, l } };
        if (AxisChoice == 0)
        {
            list.Add(new[] { -h, k, -l });
        }
        else if (AxisChoice == 1)
        {
            list.Add(new[] { -h, -k, l });
        }
        else
        {
            list.Add(new[] { h, -k, -l });
        }

        VerifyAfterLaueMultiplicity(list);
        // The list is sorted descending by h, then k, then l, so (1,2,3) comes before (-1,2,-3).
        return list.OrderByDescending(x => x[0]).ThenByDescending(x => x[1]).ThenByDescending(x => x[2]).ToList();
    }
}
