namespace Pelrenia.Objects.Crystallography;
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrenia.Crystallography;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.Atoms;
using Pelrenia.Results;

    public sealed partial class CellGeometry
        {
    #region Thermal contribution

        /// <summary>The temperature source the thermal analysis is run with.</summary>
        public const string ThermalTemperatureSource = "Experimental Temperature";

        /// <summary>
        /// Refreshes the nodes the thermal contributions depend on: the roots of
        /// every atom, the displacement parameters, the `{temperature}` and the
        /// `{u^system}`.
        /// </summary>
        private void RefreshThermalRoots()
            {
            var atoms = cell.Atoms ?? [];
            foreach (var root in RootsFor(CellFunctionKind.InstabilityIndex, []))
                root.PreCalculeNode();
            foreach (var atom in atoms)
                {
                // An atom with anisotropic components refreshes only those, and its Uiso is
                // skipped. Individual components may be null.
                var components = atom.UanisComponentNodes;
                if (components is not null)
                    {
                    foreach (var component in components)
                        component?.PreCalculeNode();
                    continue;
                    }
                if (atom.HasUiso)
                    atom.nUiso.PreCalculeNode();
                }
            temperatureNode?.PreCalculeNode();
            uSystematicNode?.PreCalculeNode();
            }

        /// <summary>
        /// Computes the thermal contributions of the frozen shell at the current
        /// temperature; they stay null without a finite, positive temperature.
        /// </summary>
        private void ComputeThermal(double[][] x, iMatrix g, double[] parameters)
            {
            // The previous result is cleared first, so a missing or non-positive temperature
            // leaves no stale thermal contributions behind.
            thermal = null;
            thermalTemperature = double.NaN;
            if (temperatureNode is null)
                return;
            var temperature = pools.EvaluateNode(temperatureNode);
            // Zero, negative, infinite and NaN temperatures all return here.
            if (!double.IsFinite(temperature) || !(temperature > 0d))
                return;

            var sites = ValenceSites(x);
            // The shell, its first contacts and the mixed groups are built on the first call that
            // has a temperature, then reused even when x changes later. Freeze is given a 3.5
            // cutoff.
            frozenShell ??= BondValenceMethods.Freeze(cell.BondValence, sites, g, 3.5);
            frozenFirstPerSite ??= FirstContactPerSite(frozenShell, sites);
            mixedGroups ??= MixedGroups(sites);
            var input = cell.GeometryThermalInput(x, frozenPositions, parameters, sites, AtomOfLine(), frozenShell, uSystematicNode);
            thermal = thermalAnalyzer.DifferentialContactDeltas(input, new ThermalAnalysisOptions(temperature, ThermalTemperatureSource, input.Decomposition));
            // Recorded only after a successful analysis, so it stays NaN whenever thermal is null.
            thermalTemperature = temperature;
            }

        /// <summary>True when the two values have the same bits.</summary>
        private static bool SameBits(double a, double b)
            => BitConverter.DoubleToInt64Bits(a) == BitConverter.DoubleToInt64Bits(b);

        /// <summary>True when the two jagged arrays have the same shape and the same bits.</summary>
        private static bool SameBits(double[][] a, double[][] b)
            {
            // Unlike ==, a bit comparison tells 0 from -0 and matches a NaN that has the same
            // bits. The arrays match only if every row length and every value agree.
            if (a.Length != b.Length)
                return false;
            for (var i = 0; i < a.Length; i++)
                {
                if (a[i] is null || b[i] is null)
                    {
                    // A null row matches only another null row.
                    if (a[i] is not null || b[i] is not null)
                        return false;
                    continue;
                    }
                if (a[i].Length != b[i].Length)
                    return false;
                for (var j = 0; j < a[i].Length; j++)
                    if (!SameBits(a[i][j], b[i][j]))
                        return false;
                }
            return true;
            }

        /// <summary>The thermal correction of one contact of a line of the shell, NaN when it is not known.</summary>
        private double ThermalDelta(int line, int index)
            => thermal?.Delta is { } v && line < v.Length && v[line] is { } row && index < row.Length ? row[index] : double.NaN;

        /// <summary>The cell volume at the current refined geometry.</summary>
        private static double Volume(double[] p)
            => CrystallographyMethods.CalculeVolumeCell(
                p[0], p[1], p[2], p[3], p[4], p[5]);

        /// <summary>
        /// The density at the current refined geometry: the mass of every atom
        /// times its multiplicity, occupation and fraction, over the cell volume.
        /// </summary>
        private double Density(double[] parameters)
            {
            var atoms = cell.Atoms ?? [];
            // An empty cell has a density of 0 rather than a division by the volume.
            if (atoms.Count == 0)
                return 0d;

            // The number of distinct positions per atom is fixed at the first call and used as the
            // multiplicity from then on.
            frozenPositions ??= FreezePositions(Coordinates());
            var z = 0d;
            for (var a = 0; a < atoms.Count; a++)
                {
                if (atoms[a].IsSite)
                    {
                    foreach (var element in atoms[a].Elements)
                        z += element.AtomicMass * frozenPositions[a].Length * Occupation(a) * Fraction(element);
                    }
                else
                    z += atoms[a].AtomicMass * frozenPositions[a].Length * Occupation(a);
                }

            // g/cm3 from u and A3.
            return z * 10d / (Pelrenia.Math.Constants.NAvog23 * Volume(parameters));
            }

        /// <summary>The fractional coordinates of every atom of the Cell at the refined values.</summary>
        private double[][] Coordinates()
            => cell.EffectivePositions(cell.Atoms ?? [], null);

        /// <summary>The refined occupation of an atom.</summary>
        private double Occupation(int atom)
            => pools.EvaluateNode((cell.Atoms ?? [])[atom].nOccupation);

        /// <summary>The refined fraction of a site element.</summary>
        private double Fraction(SiteElement element)
            => pools.EvaluateNode(element.nFraction);

        /// <summary>The index of the atom every result line of the Cell belongs to.</summary>
        private int[] AtomOfLine()
            => cell.ResultLines().Select(l => l.Item2).ToArray();

        /// <summary>The first result line of an atom: one line per atom, one per element of a site.</summary>
        private int FirstLineOf(int atom)
            {
            var atoms = cell.Atoms ?? [];
            var line = 0;
            for (var i = 0; i < atom; i++)
                line += atoms[i].IsSite ? atoms[i].Elements.Count : 1;
            return line;
            }

        /// <summary>
        /// Freezes, once, every atom's distinct symmetry-generated positions as
        /// pairs of the generator and the integer translation that brings its
        /// image back into the cell.
        /// </summary>
        private (iMatrix Frame, double[] Offset)[][] FreezePositions(double[][] x)
            {
            var frames = cell.AllAtomPositionGenerator;
            var result = new (iMatrix, double[])[x.Length][];
            for (var a = 0; a < x.Length; a++)
                {
                if (frames is null)
                    {
                    // Without generators, an atom keeps one position with a null frame and a zero
                    // offset.
                    result[a] = [(null!, new double[3])];
                    continue;
                    }

                var list = new List<(iMatrix, double[])>();
                var seen = new List<double[]>();
                iMatrix xh = new MatrixArrays(new double[,] { { x[a][0] }, { x[a][1] }, { x[a][2] }, { 1.0 } });
                // A generator that repeats a position already seen is skipped.
                foreach (var f in frames)
                    {
                    if (f is null)
                        continue;
                    var position = MatrixMethods.Multiply(f, xh);
                    // Coordinates are read before and after RoundPosition. Their rounded
                    // difference is the integer translation back into the cell; for example, 1.25
                    // reduced to 0.25 gives -1.
                    var unreduced = new[] { position[0, 0], position[1, 0], position[2, 0] };
                    SGMethods.RoundPosition(in position);
                    var reduced = new[] { position[0, 0], position[1, 0], position[2, 0] };
                    if (seen.Any(p => System.Math.Abs(p[0] - reduced[0]) < 1e-12 && System.Math.Abs(p[1] - reduced[1]) < 1e-12 && System.Math.Abs(p[2] - reduced[2]) < 1e-12))
                        continue;
                    seen.Add(reduced);
                    list.Add((f, new[] { System.Math.Round(reduced[0] - unreduced[0]), System.Math.Round(reduced[1] - unreduced[1]), System.Math.Round(reduced[2] - unreduced[2]) }));
                    }
                result[a] = [.. list];
                }
            return result;
            }

        /// <summary>One of an atom's frozen positions, with the lattice translation added.</summary>
        private double[] PositionOf(int atom, int position, double[][] x, int[] shift)
            {
            var (frame, offset) = frozenPositions![atom][position];
            return BondGeometryEsd.Position(frame, x[atom], offset, shift);
            }

        /// <summary>Every frozen position of an atom at zero lattice translation — the candidates among which [NearestImage] picks.</summary>
        private double[][] PositionsOf(int atom, double[][] x)
            {
            var result = new double[frozenPositions![atom].Length][];
            for (var i = 0; i < result.Length; i++)
                result[i] = PositionOf(atom, i, x, new int[3]);
            return result;
            }

        /// <summary>
        /// The nearest image of an atom to a fractional point, over every frozen
        /// position and every lattice translation within two cells; images
        /// closer than [MinContactDistance] are skipped.
        /// </summary>
        private Image? NearestImage(double[] center, int atom, double[][] x, iMatrix g)
            {
            Image? nearest = null;
            var distance = double.PositiveInfinity;
            var positions = PositionsOf(atom, x);
            // Every frozen position is tried with (2 NearestShift + 1)^3 translations, which is
            // 125 when NearestShift is 2.
            for (var position = 0; position < positions.Length; position++)
                for (var a = -NearestShift; a <= NearestShift; a++)
                    for (var b = -NearestShift; b <= NearestShift; b++)
                        for (var c = -NearestShift; c <= NearestShift; c++)
                            {
                            var position1 = positions[position];
                            var r = System.Math.Sqrt(CrystallographyMethods.QuadraticForm(
                                [position1[0] + a - center[0], position1[1] + b - center[1], position1[2] + c - center[2]], g));
                            // Images closer than MinContactDistance are skipped, such as the atom
                            // itself when center is its own position. The strict < keeps the first
                            // image on a tie and also rejects NaN.
                            if (r < MinContactDistance || !(r < distance))
                                continue;
                            distance = r;
                            nearest = new Image(position, a, b, c);
                            }
            return nearest;
            }
        #endregion
        }
