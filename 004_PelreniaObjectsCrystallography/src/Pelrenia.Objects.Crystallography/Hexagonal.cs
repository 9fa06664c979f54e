/*
 * Models a hexagonal lattice whose only free parameters are a and c, with gamma defaulting to 120
 * degrees. CalculeLatticeParameters evaluates the two parameter nodes through the shared pools,
 * flags a change, derives AxisChoice from gamma and then runs the base calculation.
 * CalculeListReflection sets index bounds through CalculeMaxOrdem, scans hkl in parallel for
 * reflections inside the d window that the space group allows, and merges the per-thread results.
 * LaueMultiplicity lists the indices equivalent to one hkl under a Laue class.
 */
using BaseLibrary.Collections;
using Pelrenia.Crystallography.Symbols;
using Pelrenia.Math.Nodes;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BaseLibrary;
using BaseLibrary.Math;
using System;

namespace Pelrenia.Objects.Crystallography
{
    public class Hexagonal : LatticeBase
    {
      
        public override int TotalParameters
        {
            get { return 2; }           
        }

        public override double Gamma
        {
            get
            {
                // NaN marks gamma as unset, so the getter falls back to 120.
                if (double.IsNaN(gamma)) return 120;
                else return gamma;
            }
            protected set
            {
                gamma = value;
            }
        }

        public Hexagonal(IPools pools, int lineCell) : base(pools, lineCell)
        {
        }

    

        public override void CalculeLatticeParameters()
        {
            A = this.pools.EvaluateNode(this.Parameters[0], null, null, null);
            C = this.pools.EvaluateNode(this.Parameters[1], null, null, null);

            // Returning here skips the comparison below, so aOld and cOld are not updated on a
            // cancelled evaluation.
            if (((INodeContext)this.pools).IsCancel)
            {
                return;
            }

            // NaN old values mean the first call, which always sets ParametersChanged; this method
            // only sets the flag and never clears it.
            if (double.IsNaN(aOld) || A != aOld || double.IsNaN(cOld) || C != cOld)
            {
                ParametersChanged = true;
                aOld = A;
                cOld = C;
            }

            // Gamma 120 turns AxisChoice 10 into 11 and anything else into 0; gamma 60 turns 20
            // into 21 and anything else into 1; any other gamma leaves AxisChoice unchanged.
            if (Gamma == 120)
            {
                if (AxisChoice == 10)
                    AxisChoice = 11;
                else
                    AxisChoice = 0;
            }
            else if (Gamma == 60)
            {
                if (AxisChoice == 20)
                    AxisChoice = 21;
                else
                    AxisChoice = 1;
            }

            base.CalculeLatticeParameters();
        }

        protected override double CalculeD(int[] hkl)
        {
            // Takes reciprocal-cell values AS, CS and CosGammaS and returns 1/sqrt((h²+k²)a*² +
            // l²c*² + 2hk a*² cosγ*).
            return 1 / System.Math.Sqrt((MathMethods.IntPow((double)hkl[0], 2) + MathMethods.IntPow((double)hkl[1], 2)) * MathMethods.IntPow(AS, 2) + MathMethods.IntPow(hkl[2] * CS, 2) + 2 * hkl[0] * hkl[1] * MathMethods.IntPow(AS, 2) * CosGammaS);
        }


        protected override double CalculeDS(int[] hkl)
        {
            // Uses the same form with the direct a, c and the cosine of Gamma converted to
            // radians.
            return 1 / System.Math.Sqrt((MathMethods.IntPow((double)hkl[0], 2) + MathMethods.IntPow((double)hkl[1], 2)) * MathMethods.IntPow(a, 2) + MathMethods.IntPow(hkl[2] * c, 2) + 2 * hkl[0] * hkl[1] * MathMethods.IntPow(a, 2) * System.Math.Cos(MathMethods.Radians(Gamma)));
        }


        protected override void CalculeVolume()
        {
            // Equals a²c·sin120°; for a = 1 and c = 2 this gives √3 ≈ 1.732.
            Volume = System.Math.Sqrt(3) * MathMethods.IntPow(A, 2) * C / 2;
        }

        public override void CalculeMaxOrdem(double dMin)
        {
            // Truncates, so A = 5 and dMin = 1.2 give hMax = 4.
            hMax = (int)(A / dMin);
            lMax = (int)(C / dMin);

            // Turns hMax into a power of ten: 4 gives 100, 10 gives 100, 11 gives 1000.
            hOrdem = (int)System.Math.Log10(hMax);
            if (System.Math.Log10(hMax) - hOrdem > 1e-12)
                hOrdem += 1;
            hOrdem += 1;
            hOrdem = (int)System.Math.Pow(10, hOrdem);

            lOrdem = (int)System.Math.Log10(lMax);
            if (System.Math.Log10(lMax) - lOrdem > 1e-12)
                lOrdem += 1;
            lOrdem += 1;
            lOrdem = (int)System.Math.Pow(10, lOrdem);

            // k uses the same scale as h because the hexagonal cell has a equal to b.
            kOrdem = hOrdem;

        }

        public override void CalculeListReflection(OrderedRefMap<ReflectionHKL> reflections, CarrierToCalcule carrierCalc)
        {
            this.CalculeMaxOrdem(carrierCalc.dMin);

            var partials = new ConcurrentBag<List<KeyValuePair<int, ReflectionHKL>>>();

            // A cancelled loop is swallowed and FillOrderedReflections is then skipped, which
            // leaves reflections unfilled.
            try
            {
                System.Threading.Tasks.Parallel.For(
                    0, this.hMax + 1,
                    Pelrenia.EngineParallel.Options(this.pools),
                    () => new List<KeyValuePair<int, ReflectionHKL>>(),
                    (h, state, local) =>
                    {
                        // Only h ≥ 0 is scanned, with k from h down to -h and l from lMax down to
                        // -lMax.
                        for (int k = h; k >= -h; k--)
                            for (int l = lMax; l >= -lMax; l--)
                            {
                                // The origin is skipped because its d would be infinite.
                                if (h != 0 || k != 0 || l != 0)
                                {
                                    int[] hkl = { h, k, l };
                                    double d = this.CalculeD(hkl);
                                    if (d > carrierCalc.dMax)
                                        continue;
                                    if (d < carrierCalc.dMin)
                                    {
                                        // For l ≤ 0, stepping l further down only raises l², so d
                                        // keeps shrinking and the rest of this l loop can be
                                        // dropped.
                                        if (l <= 0)
                                            break;
                                    }
                                    else if (!this.IsAbsentBySpaceGroup(hkl))
                                    {
                                        var reflex = new ReflectionHKL(hkl, this.Line);
                                        reflex.D = d;
                                        // Each reflection is keyed by CalculeReflectionIndex for
                                        // the ordered merge.
                                        local.Add(new KeyValuePair<int, ReflectionHKL>(this.CalculeReflectionIndex(hkl), reflex));
                                    }
                                }
                            }
                        return local;
                    },
                    local => partials.Add(local));

                FillOrderedReflections(reflections, partials);
            }
            catch (OperationCanceledException)
            {
            }
        }

        protected override List<int[]> LaueMultiplicity(Pelrenia.Crystallography.Symbols.Laue? laue, int h, int k, int l)
        {
            var equiv = new List<int[]>();
            // The first three entries are the threefold rotations, and every Laue class keeps
            // them.
            equiv.Add(new int[] { h, k, l });
            equiv.Add(new int[] { -(h + k), h, l });
            equiv.Add(new int[] { k, -(h + k), l });

            // n3m adds three twofold partners that also reverse l.
            if (laue == Laue.n3m)
            {
                equiv.Add(new int[] { k, h, -l });
                equiv.Add(new int[] { -(h + k), k, -l });
                equiv.Add(new int[] { h, -(h + k), -l });
            }
            else if (laue == null || laue == Laue.p6m || laue == Laue.p6mmm)
            {
                // p6m, p6mmm and null add the inversions in h and k.
                equiv.Add(new int[] { -h, -k, l });
                equiv.Add(new int[] { -k, h + k, l });
                equiv.Add(new int[] { h + k, -h, l });
            }

        // p6mmm and null add six mirror partners, which makes twelve entries in all.
        if (laue == Laue.p6mmm || laue == null)
            {
                equiv.Add(new int[] { k, h, l });
                equiv.Add(new int[] { h + k, -k, l });
                equiv.Add(new int[] { h, -(h + k), l });
                equiv.Add(new int[] { -k, -h, l });
                equiv.Add(new int[] { -(h + k), k, l });
                equiv.Add(new int[] { -h, h + k, l });
            }

            VerifyAfterLaueMultiplicity(equiv);

            // Sorts by h, then k, then l, all descending.
            return equiv.OrderByDescending(x => x[0]).ThenByDescending(x => x[1]).ThenByDescending(x => x[2]).ToList();
        }



    }
}
