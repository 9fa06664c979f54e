/*
 * Cubic lattice with a single constant a, evaluated from the first parameter, with changes flagged
 * for the base class. D-spacings follow from h²+k²+l². Reflection lists are built by splitting h
 * across parallel tasks and filtering each triple by the d window and space-group absences. The
 * partial lists are then merged back into insertion order. The Laue method lists the cubic
 * equivalents of one index triple.
 */
using BaseLibrary.Collections;
using BaseLibrary.Math;
using Pelrenia.Crystallography.Symbols;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.ObjectsBase;

namespace Pelrenia.Objects.Crystallography;

// Cubic lattice. Lattice constant a only; α=β=γ=90°.
public class Cubic : LatticeBase
{
    public override int TotalParameters => 1;

    public Cubic(Pelrenia.IPools pools, int lineCell)
        : base(pools, lineCell)
    {
    }

    public override void CalculeLatticeParameters()
    {
        A = pools.EvaluateNode(Parameters[0], carrierCalc: null, carrierRef: null, carrierAlias: null);

        // On cancellation this returns before change tracking and the base step, so aOld keeps its
        // previous value.
        if (pools.IsCancel) return;

        if (double.IsNaN(aOld) || A != aOld)
        {
            ParametersChanged = true;
            aOld = A;
        }

        base.CalculeLatticeParameters();
    }

    protected override double CalculeD(int[] hkl)
    {
        // For example, (1, 1, 0) gives a sum of 2, so d = 1/(AS·√2) for a positive AS.
        return 1 / System.Math.Sqrt((MathMethods.IntPow(hkl[0], 2) + MathMethods.IntPow(hkl[1], 2) + MathMethods.IntPow(hkl[2], 2)) * MathMethods.IntPow(AS, 2));
    }

    protected override double CalculeDS(int[] hkl)
    {
        return 1 / System.Math.Sqrt((MathMethods.IntPow(hkl[0], 2) + MathMethods.IntPow(hkl[1], 2) + MathMethods.IntPow(hkl[2], 2)) * MathMethods.IntPow(A, 2));
    }

    protected override void CalculeVolume()
    {
        Volume = MathMethods.IntPow(A, 3);
    }

    public override void CalculeMaxOrdem(double dMin)
    {
        // hMax is the truncated a/dMin, and hOrdem ends at the power of ten after the one covering
        // hMax. With a=10 and dMin=0.8, hMax is 12 and log 1.079 gives 1, bumped to 2, then 3, so
        // 1000. With hMax 10 the log is exactly 1, giving 2, so 100.
        hMax = (int)(A / dMin);
        hOrdem = (int)System.Math.Log10(hMax);
        if (System.Math.Log10(hMax) - hOrdem > 1e-12) hOrdem++;
        hOrdem++;
        hOrdem = (int)System.Math.Pow(10, hOrdem);
        kOrdem = hOrdem;
        lOrdem = hOrdem;
    }

    public override void CalculeListReflection(OrderedRefMap<ReflectionHKL> reflections, CarrierToCalcule carrierCalc)
    {
        CalculeMaxOrdem(carrierCalc.dMin);

        // h-slice parallelism. Each partial list holds {insertionIndex, reflection};
        // one sort by that index rebuilds the sequential insertion order.
        var partials = new System.Collections.Concurrent.ConcurrentBag<List<KeyValuePair<int, ReflectionHKL>>>();

        try
        {
            // Each body call gets one h from 1 to hMax plus its task-local list. k and l run over
            // 0..hMax only, so no negative indices are generated.
            System.Threading.Tasks.Parallel.For(
                fromInclusive: 1,
                toExclusive: hMax + 1,
                parallelOptions: Pelrenia.EngineParallel.Options(pools),
                localInit: () => new List<KeyValuePair<int, ReflectionHKL>>(),
                body: (h, _state, local) =>
                {
                    for (int k = 0; k <= hMax; k++)
                    {
                        for (int l = 0; l <= hMax; l++)
                        {
                            if (h == 0 && k == 0 && l == 0) continue;

                            var hkl = new int[3] { h, k, l };
                            var D = CalculeD(hkl);

                            // For fixed h and k the spacing falls as l grows. Small l can still
                            // exceed dMax and is skipped, while the first l below dMin ends the l
                            // loop because every larger l is smaller still.
                            if (D > carrierCalc.dMax) continue;
                            if (D < carrierCalc.dMin)
                            {
                                if (l >= 0) break;
                            }
                            else if (!IsAbsentBySpaceGroup(hkl))
                            {
                                var reflection = new ReflectionHKL(hkl, Line);
                                reflection.D = D;
                                local.Add(new(CalculeReflectionIndex(hkl), reflection));
                            }
                        }
                    }
                    return local;
                },
                localFinally: local => partials.Add(local));

            FillOrderedReflections(reflections, partials);
        }
        catch (OperationCanceledException)
        {
            // When Parallel.For is cancelled, FillOrderedReflections is not reached.
            return;
        }
    }

    protected override List<int[]> LaueMultiplicity(Laue? laue, int h, int k, int l)
    {
        // The first twelve entries are the cyclic permutations of (h, k, l), each also with one
        // index negated.
        List<int[]> set =
        [
            [h, k, l],      [-h, k, l],     [h, -k, l],     [h, k, -l],
            [k, l, h],      [-k, l, h],     [k, -l, h],     [k, l, -h],
            [l, h, k],      [-l, h, k],     [l, -h, k],     [l, h, -k]
        ];

        // m3m, or no Laue class, adds the swapped-order permutations with the same sign changes,
        // giving 24 entries before verification. The result is sorted descending by h, then k,
        // then l.
        if (laue == Laue.m3m || laue == null)
        {
            set.Add([k, h, l]);     set.Add([-k, h, l]);    set.Add([k, -h, l]);    set.Add([k, h, -l]);
            set.Add([l, k, h]);     set.Add([-l, k, h]);    set.Add([l, -k, h]);    set.Add([l, k, -h]);
            set.Add([h, l, k]);     set.Add([-h, l, k]);    set.Add([h, -l, k]);    set.Add([h, l, -k]);
        }

        VerifyAfterLaueMultiplicity(set);

        return set
            .OrderByDescending(x => x[0])
            .ThenByDescending(x => x[1])
            .ThenByDescending(x => x[2])
            .ToList();
    }
}
