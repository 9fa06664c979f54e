/*
 * Evaluates the six cell parameters (a, b, c, alpha, beta and gamma), flags a change when any of
 * them differs from the last stored set, and lists the hkl reflections whose spacing lies between
 * dMin and dMax. CalculeListReflection calls CalculeMaxOrdem first, so A, B and C must be
 * evaluated before it runs. The scan runs in parallel over h, gathers per-thread lists in a bag
 * and merges them through FillOrderedReflections.
 */
using BaseLibrary.Collections;
using Pelrenia.Crystallography.Symbols;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Pelrenia.Objects.Crystallography
{
    /// <summary>
    /// Triclinic lattice, in which a ≠ b ≠ c and α ≠ β ≠ γ ≠ 90 degrees. This lattice has the lowest symmetry of 
    /// the crystal lattice, and it has only one point group.
    /// </summary>
    public class Triclinic : LatticeBase
    {
        public override int TotalParameters => 6;

        public Triclinic(IPools pools, int lineCell) : base(pools, lineCell)
        {
        }

        public override void CalculeLatticeParameters()
        {
            A = pools.EvaluateNode(Parameters[0], null, null, null);
            B = pools.EvaluateNode(Parameters[1], null, null, null);
            C = pools.EvaluateNode(Parameters[2], null, null, null);
            Alpha = pools.EvaluateNode(Parameters[3], null, null, null);
            Beta = pools.EvaluateNode(Parameters[4], null, null, null);
            Gamma = pools.EvaluateNode(Parameters[5], null, null, null);

            // On cancellation, the stored old values, the change flag and the base calculation are
            // all left untouched.
            if (pools.IsCancel)
            {
                return;
            }
            // A NaN in any stored old value forces a change, as does any difference; the flag is
            // only ever set true here.
            if (double.IsNaN(aOld) || A != aOld ||
              double.IsNaN(bOld) || B != bOld ||
              double.IsNaN(cOld) || C != cOld ||
              double.IsNaN(alphaOld) || Alpha != alphaOld ||
              double.IsNaN(betaOld) || Beta != betaOld ||
              double.IsNaN(gammaOld) || Gamma != gammaOld)
            {
                ParametersChanged = true;
                aOld = A;
                bOld = B;
                cOld = C;
                alphaOld = Alpha;
                betaOld = Beta;
                gammaOld = Gamma;
            }
            base.CalculeLatticeParameters();
        }

        public override void CalculeMaxOrdem(double dMin)
        {
            // Integer conversion truncates, so A = 7.5 and dMin = 1 give hMax = 7.
            hMax = (int)(A / dMin);
            kMax = (int)(B / dMin);
            lMax = (int)(C / dMin);

            // For hMax ≥ 1 this gives ten times the smallest power of ten not below hMax: 7 goes
            // log 0.85 → 0 → 1 → 2 → 100, and 10 goes log exactly 1 → 2 → 100. The 1E-12 tolerance
            // keeps exact powers from being rounded up.
            hOrdem = (int)System.Math.Log10(hMax);
            if (System.Math.Log10(hMax) - hOrdem > 1E-12)
            {
                hOrdem += 1;
            }
            hOrdem += 1;
            hOrdem = (int)System.Math.Pow(10, hOrdem);

            kOrdem = (int)System.Math.Log10(kMax);
            if (System.Math.Log10(kMax) - kOrdem > 1E-12)
            {
                kOrdem += 1;
            }
            kOrdem += 1;
            kOrdem = (int)System.Math.Pow(10, kOrdem);

            lOrdem = (int)System.Math.Log10(lMax);
            if (System.Math.Log10(lMax) - lOrdem > 1E-12)
            {
                lOrdem += 1;
            }
            lOrdem += 1;
            lOrdem = (int)System.Math.Pow(10, lOrdem);
        }


        public override void CalculeListReflection(OrderedRefMap<ReflectionHKL> reflections, CarrierToCalcule carrierCalc)
        {
            CalculeMaxOrdem(carrierCalc.dMin);
            ConcurrentBag<List<KeyValuePair<int, ReflectionHKL>>> partials = new ConcurrentBag<List<KeyValuePair<int, ReflectionHKL>>>();

            try
            {
                // Each thread fills its own list from the local-init lambda and adds it to the bag
                // in the final lambda, so no list is shared between threads.
                Parallel.For(-hMax, hMax + 1, EngineParallel.Options(pools), () => new List<KeyValuePair<int, ReflectionHKL>>(), (h, state, local) =>
                {
                    for (int k = kMax; k >= -kMax; k--)
                    {
                        for (int l = lMax; l >= -lMax; l--)
                        {
                            if (h == 0 && k == 0 && l == 0)
                            {
                                continue;
                            }

                            // The first index is negated, so as h rises from -hMax the stored h
                            // falls from hMax.
                            int[] hkl = new int[3] { -h, k, l };
                            double D = CalculeD(hkl);
                            if (D > carrierCalc.dMax)
                            {
                                continue;
                            }
                            // For l ≤ 0 the next values of l are more negative, and the scan over
                            // l stops at the first one below dMin. For positive l it keeps going,
                            // because l is still moving toward zero.
                            if (D < carrierCalc.dMin)
                            {
                                if (l <= 0)
                                {
                                    break;
                                }
                                continue;
                            }
                            if (IsAbsentBySpaceGroup(hkl))
                            {
                                continue;
                            }
                            var reflection = new ReflectionHKL(hkl, Line);
                            reflection.D = D;
                            local.Add(new KeyValuePair<int, ReflectionHKL>(CalculeReflectionIndex(hkl), reflection));
                        }
                    }
                    return local;
                }, local =>
                {
                    partials.Add(local);
                });

                // This runs only when the loop completes; on cancellation the reflections map is
                // not filled.
                FillOrderedReflections(reflections, partials);
            }
            catch (OperationCanceledException)
            {
                // in the parallels operations (Parallel), an
                // internal exception may occur if any other thread 
                // aborts the F5 key or the like. It is necessary 
                // to make sure that this exception is captured.
            }
        }

        protected override List<int[]> LaueMultiplicity(Laue? laue, int h, int k, int l)
        {
            // The laue argument is ignored: the list starts with only the given hkl, and whatever
            // VerifyAfterLaueMultiplicity leaves in it is sorted descending by h, then k, then l.
            List<int[]> vet = new List<int[]> { new int[3] { h, k, l } };
            VerifyAfterLaueMultiplicity(vet);
            return vet
                .OrderByDescending(x => x[0])
                .ThenByDescending(x => x[1])
                .ThenByDescending(x => x[2])
                .ToList();
        }
    }
}
