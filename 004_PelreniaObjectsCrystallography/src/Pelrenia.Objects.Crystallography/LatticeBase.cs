using System.Collections.Concurrent;
using BaseLibrary.Collections;
using Pelrenia.Crystallography;
using Pelrenia.Crystallography.Symbols;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;

namespace Pelrenia.Objects.Crystallography
{
    /// <summary>
    /// Base of the seven lattice systems: the lattice constants (as nodes), the direct and
    /// reciprocal metric, the volume, and the list of reflections with their multiplicities.
    /// </summary>
    public abstract class LatticeBase
    {
        protected IPools pools;
        public int Line;
        public List<Node> Parameters { get; } = new List<Node>();
        public abstract int TotalParameters { get; }

        /// <summary>Monoclinic: 0 unique axis b, 1 c, 2 a; hexagonal/rhombohedral settings 0, 1, 2, 11, 21.</summary>
        public byte AxisChoice { get; protected set; }
        public bool ParametersChanged { get; set; }
        public SpaceGroupOperations SpaceGroupOperations { get; set; }

        protected double a = double.NaN, b = double.NaN, c = double.NaN;
        protected double alpha = double.NaN, beta = double.NaN, gamma = double.NaN;
        protected double aOld = double.NaN, bOld = double.NaN, cOld = double.NaN;
        protected double alphaOld = double.NaN, betaOld = double.NaN, gammaOld = double.NaN;

        public double A { get => a; protected set => a = value; }
        public double B { get => double.IsNaN(b) ? a : b; protected set => b = value; }
        public double C { get => double.IsNaN(c) ? a : c; protected set => c = value; }
        public virtual double Alpha { get => double.IsNaN(alpha) ? 90 : alpha; protected set => alpha = value; }
        public virtual double Beta { get => double.IsNaN(beta) ? 90 : beta; protected set => beta = value; }
        public virtual double Gamma { get => double.IsNaN(gamma) ? 90 : gamma; protected set => gamma = value; }

        public double CosAlpha { get; private set; }
        public double CosBeta { get; private set; }
        public double CosGamma { get; private set; }
        public double AS { get; private set; }
        public double BS { get; private set; }
        public double CS { get; private set; }
        public double CosAlphaS { get; private set; }
        public double CosBetaS { get; private set; }
        public double CosGammaS { get; private set; }
        public double Volume { get; protected set; }

        /// <summary>Direct metric tensor.</summary>
        public iMatrix G { get; private set; } = new MatrixArrays(3, 3);

        protected int hMax, kMax, lMax;
        protected int hOrdem, kOrdem, lOrdem;

        private Laue? laue;

        protected LatticeBase(IPools pools, int lineCell)
        {
            this.pools = pools;
            this.Line = lineCell;
        }

        /// <summary>The lattice class of a lattice-system name (as in SpaceGroupInfo.Lattice or a Cell without space group); null when unknown.</summary>
        public static LatticeBase LatticeConstruct(string lattice, IPools pools, int line, byte axisChoice = 0)
        {
            LatticeBase l = lattice?.Trim().ToUpperInvariant() switch
            {
                "TRICLINIC" => new Triclinic(pools, line),
                "MONOCLINIC" => new Monoclinic(pools, line),
                "ORTHORHOMBIC" => new Orthorhombic(pools, line),
                "TETRAGONAL" => new Tetragonal(pools, line),
                "RHOMBOHEDRAL" => new Rhombohedral(pools, line),
                "HEXAGONAL" => new Hexagonal(pools, line),
                "CUBIC" => new Cubic(pools, line),
                _ => null,
            };
            if (l != null) l.AxisChoice = axisChoice;
            return l;
        }

        /// <summary>Cosines, reciprocal constants, metric tensor and volume from the current constants.</summary>
        public virtual void CalculeLatticeParameters()
        {
            double ca = System.Math.Cos(Alpha * System.Math.PI / 180), cb = System.Math.Cos(Beta * System.Math.PI / 180), cg = System.Math.Cos(Gamma * System.Math.PI / 180);
            double sa = System.Math.Sin(Alpha * System.Math.PI / 180), sb = System.Math.Sin(Beta * System.Math.PI / 180), sg = System.Math.Sin(Gamma * System.Math.PI / 180);
            CosAlpha = ca; CosBeta = cb; CosGamma = cg;
            CalculeVolume();
            AS = B * C * sa / Volume;
            BS = A * C * sb / Volume;
            CS = A * B * sg / Volume;
            CosAlphaS = (cb * cg - ca) / (sb * sg);
            CosBetaS = (ca * cg - cb) / (sa * sg);
            CosGammaS = (ca * cb - cg) / (sa * sb);
            G = Pelrenia.Math.CrystallographyMethods.Metric(A, B, C, Alpha, Beta, Gamma);
        }

        protected virtual void CalculeVolume()
        {
            Volume = A * B * C * System.Math.Sqrt(1 - CosAlpha * CosAlpha - CosBeta * CosBeta - CosGamma * CosGamma + 2 * CosAlpha * CosBeta * CosGamma);
        }

        /// <summary>d-spacing of (h,k,l) from the reciprocal constants.</summary>
        protected virtual double CalculeD(int[] hkl)
        {
            double h = hkl[0], k = hkl[1], l = hkl[2];
            return 1 / System.Math.Sqrt(h * h * AS * AS + k * k * BS * BS + l * l * CS * CS
                + 2 * (h * k * AS * BS * CosGammaS + h * l * AS * CS * CosBetaS + k * l * BS * CS * CosAlphaS));
        }

        /// <summary>The same form with the direct constants: the spacing of the reciprocal-lattice planes [uvw].</summary>
        protected virtual double CalculeDS(int[] hkl)
        {
            double h = hkl[0], k = hkl[1], l = hkl[2];
            return 1 / System.Math.Sqrt(h * h * A * A + k * k * B * B + l * l * C * C
                + 2 * (h * k * A * B * CosGamma + h * l * A * C * CosBeta + k * l * B * C * CosAlpha));
        }

        public void CalculeD(ReflectionHKL reflection) => reflection.D = CalculeD(reflection.HKL);

        public abstract void CalculeMaxOrdem(double dMin);

        public abstract void CalculeListReflection(OrderedRefMap<ReflectionHKL> reflections, CarrierToCalcule carrierCalc);

        /// <summary>The equivalents of (h,k,l) under the Laue class (null: the full lattice symmetry), one of each Friedel pair, in descending order.</summary>
        protected abstract List<int[]> LaueMultiplicity(Laue? laue, int h, int k, int l);

        /// <summary>Removes repeated indices and the Friedel mates (-h,-k,-l) of earlier ones.</summary>
        protected void VerifyAfterLaueMultiplicity(List<int[]> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
                for (int j = 0; j < i; j++)
                    if ((list[i][0] == list[j][0] && list[i][1] == list[j][1] && list[i][2] == list[j][2])
                        || (list[i][0] == -list[j][0] && list[i][1] == -list[j][1] && list[i][2] == -list[j][2]))
                    {
                        list.RemoveAt(i);
                        break;
                    }
        }

        /// <summary>True when the space group's reflection conditions forbid (h,k,l).</summary>
        protected bool IsAbsentBySpaceGroup(int[] hkl)
            => SpaceGroupOperations?.IsSystematicallyAbsent(hkl[0], hkl[1], hkl[2]) ?? false;

        /// <summary>The key of (h,k,l) in the ordered reflection list.</summary>
        public int CalculeReflectionIndex(int[] hkl) => hkl[0] * kOrdem * lOrdem + hkl[1] * lOrdem + hkl[2];

        protected void FillOrderedReflections(OrderedRefMap<ReflectionHKL> reflections, ConcurrentBag<List<KeyValuePair<int, ReflectionHKL>>> partials)
        {
            foreach (var pair in partials.SelectMany(p => p).OrderBy(p => p.Key))
                reflections.TryAdd(pair.Key, pair.Value);
        }

        // the family key: the largest index triplet among the equivalents and their Friedel mates
        private static (int, int, int) FamilyKey(IList<int[]> equivalents)
        {
            var best = (int.MinValue, int.MinValue, int.MinValue);
            foreach (var e in equivalents)
                foreach (var s in new[] { 1, -1 })
                {
                    var t = (s * e[0], s * e[1], s * e[2]);
                    if (t.CompareTo(best) > 0) best = t;
                }
            return best;
        }

        public void CalculeReflectionMultiplicity(ReflectionHKL reflection, Laue? laue)
        {
            this.laue = laue;
            var eq = LaueMultiplicity(laue, reflection.HKL[0], reflection.HKL[1], reflection.HKL[2]);
            reflection.EquivalentRelfections = eq;
            if (!(reflection.GetReflectionUser()?.Multiplicity > 0)) reflection.Multiplicity = 2 * eq.Count; // the user's Multiplicity stands
        }

        /// <summary>
        /// Multiplicities of the list: one reflection is kept for each family of equivalents
        /// (the one with the family's largest indices when present); the others are marked to remove.
        /// </summary>
        public void CalculeReflectionMultiplicity(OrderedRefMap<ReflectionHKL> reflections, Laue? laue)
        {
            this.laue = laue;
            var families = new Dictionary<(int, int, int), List<ReflectionHKL>>();
            foreach (var pair in reflections)
            {
                var r = pair.Value;
                if (r == null || r.IsToRemove) continue;
                CalculeReflectionMultiplicity(r, laue);
                var key = FamilyKey(r.EquivalentRelfections);
                if (!families.TryGetValue(key, out var members)) families[key] = members = new List<ReflectionHKL>();
                members.Add(r);
            }
            foreach (var (key, members) in families)
            {
                var kept = members.FirstOrDefault(m => m.IsUserCreated)
                    ?? members.FirstOrDefault(m => (m.HKL[0], m.HKL[1], m.HKL[2]) == key) ?? members[0];
                foreach (var m in members)
                    if (m != kept && !m.IsUserCreated) m.IsToRemove = true;
            }
        }

        /// <summary>True when the two reflections are equivalent under the last Laue class used (Friedel mates included).</summary>
        public bool IsSameFamily(int[] hkl1, int[] hkl2)
            => FamilyKey(LaueMultiplicity(laue, hkl1[0], hkl1[1], hkl1[2])) == FamilyKey(LaueMultiplicity(laue, hkl2[0], hkl2[1], hkl2[2]));

        /// <summary>True when the index ranges cannot be packed in the reflection keys (a diverged or invalid lattice).</summary>
        public bool IsReflectionRangeDegenerate()
            => hMax < 0 || kMax < 0 || lMax < 0 || hOrdem <= 0 || kOrdem <= 0 || lOrdem <= 0
               || (long)(System.Math.Max(hMax, System.Math.Max(kMax, lMax)) + 1) * kOrdem * lOrdem > int.MaxValue / 2;

        /// <summary>a, b, c, α, β, γ.</summary>
        public double[] GetLatticeParameters() => [A, B, C, Alpha, Beta, Gamma];

        /// <summary>a, b, c, α, β, γ from the written parameters, evaluated or given by <paramref name="parameter"/> (by index).</summary>
        public void EvaluateCellParameters(double[] cell, Func<int, double> parameter = null)
        {
            var p = GetLatticeParameters();
            var map = ParameterCellMap();
            for (int i = 0; i < Parameters.Count && i < map.Length; i++)
            {
                double v = parameter != null ? parameter(i) : pools.EvaluateNode(Parameters[i]);
                foreach (int k in map[i]) p[k] = v;
            }
            for (int i = 0; i < cell.Length && i < 6; i++) cell[i] = p[i];
        }

        // which of a, b, c, α, β, γ each written parameter sets
        private int[][] ParameterCellMap() => GetType().Name switch
        {
            "Cubic" => [[0, 1, 2]],
            "Tetragonal" or "Hexagonal" => [[0, 1], [2]],
            "Rhombohedral" => [[0, 1, 2], [3, 4, 5]],
            "Orthorhombic" => [[0], [1], [2]],
            "Monoclinic" => [[0], [1], [2], [AxisChoice == 1 ? 5 : AxisChoice == 2 ? 3 : 4]],
            _ => [[0], [1], [2], [3], [4], [5]],
        };

        private static double VolumeOf(double[] p)
        {
            double ca = System.Math.Cos(p[3] * System.Math.PI / 180), cb = System.Math.Cos(p[4] * System.Math.PI / 180), cg = System.Math.Cos(p[5] * System.Math.PI / 180);
            return p[0] * p[1] * p[2] * System.Math.Sqrt(1 - ca * ca - cb * cb - cg * cg + 2 * ca * cb * cg);
        }

        /// <summary>Esd of the volume from the esds of the written parameters (numerical derivatives).</summary>
        public double CalculeVolumeEsd(CarrierToCalcule carrierCalc)
        {
            var map = ParameterCellMap();
            double variance = 0;
            for (int i = 0; i < Parameters.Count && i < map.Length; i++)
            {
                Parameters[i].CalculeESD(carrierCalc, null, null);
                double esd = Parameters[i].ESD;
                if (double.IsNaN(esd) || esd == 0) continue;
                var plus = GetLatticeParameters();
                var minus = GetLatticeParameters();
                double step = System.Math.Max(1e-6, System.Math.Abs(plus[map[i][0]]) * 1e-6);
                foreach (int k in map[i]) { plus[k] += step; minus[k] -= step; }
                double dv = (VolumeOf(plus) - VolumeOf(minus)) / (2 * step);
                variance += dv * dv * esd * esd;
            }
            return System.Math.Sqrt(variance);
        }

        /// <summary>Checks the written parameters once the Cell is read.</summary>
        public void VerifyProcess()
        {
            if (Parameters.Count != TotalParameters)
                pools.ErrorsWrite(Line, 1132, "Cell", $"The {GetType().Name} lattice system must have {TotalParameters} decimal parameter(s)");
        }

        /// <summary>Checks the evaluated constants: lengths positive, angles between 0 and 180 degrees, a real volume.</summary>
        public void VerifyPreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias)
        {
            if (!(A > 0) || !(B > 0) || !(C > 0))
                pools.ErrorsWrite(Line, 2410, "Cell", "The cell lengths must be positive");
            else if (!(Alpha > 0 && Alpha < 180) || !(Beta > 0 && Beta < 180) || !(Gamma > 0 && Gamma < 180))
                pools.ErrorsWrite(Line, 2410, "Cell", "The cell angles must be between 0 and 180 degrees");
            else if (!(Volume > 0))
                pools.ErrorsWrite(Line, 2410, "Cell", "The cell angles do not form a cell (no real volume)");
        }
    }
}
