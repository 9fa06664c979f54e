/*
 * Checks the results text of a refinement in two ways. Some tests run a script through the program
 * with command-line flags, read the results text it writes, and match it with regular expressions.
 * Others call the results classes directly: size distributions, subfamily averages, thermal bond
 * analysis and the post-interpret processor. Several tests first simulate a pattern with
 * DataTests.Run and then refine a second script against the file it wrote. So the simulation has
 * to finish before the experimental script that reads its data is run.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Pelrenia.Execution;
using Pelrenia.Objects.Diffraction;
using Pelrenia.Objects.Profiles;
using Pelrenia.Results;
using Xunit;
using static Pelrenia.Tests.ProgramRun;
using EnumeratorProperty = Pelrenia.Enumerators.EnumeratorProperty;

namespace Pelrenia.Tests;

/// <summary>
/// The results text of a refinement, through the program (interpreter → Report → Results.Text), and the
/// rules of the results classes it rests on.
/// </summary>
public class ResultsTests
{
    /// <summary>
    /// The edit receives the text of the nacl test script and returns the text to use;
    /// CopyTestScript gives back the path that the tests run and read results from.
    /// </summary>
    private static string Script(Func<string, string> edit) => CopyTestScript("nacl", edit);

    [Fact]
    public void RefinementResultsListTheFitVariablesExperimentalPhaseCellAndAtoms()
    {
        // The cell length becomes the named variable a_NaCl, declared with @ ahead of the script,
        // so the results list it by name as fitted.
        var sin = Script(s => "a_NaCl = @5.641\n" + s.Replace("Cell \"F m -3 m\" @5.641", "Cell \"F m -3 m\" a_NaCl"));
        Run(sin, "-M", "-r");
        var text = ResultsText(sin);

        Assert.Matches(@"Chi²: \d", text);
        Assert.Matches(@"Rwp: \d", text);
        Assert.Matches(@"""a_NaCl"" \(fitted\) line \d+: 5\.6\d*\(\d+\)", text);
        Assert.Matches(@"Implicit Variables: [1-9]", text);
        Assert.Matches(@"line \d+: 0\.0\d*\(\d+\)", text);
        Assert.Contains("Label Experimental: NaCl", text);
        Assert.Contains("Label Phase: NaCl", text);
        Assert.Contains("SpaceGroup (Hermann Mauguin):", text);
        Assert.Matches(@"Parameters / Å and °: 5\.6\d*\(\d+\)", text);
        Assert.Matches(@"\tNa1\t\d+\t", text);
        Assert.Matches(@"\tCl1\t\d+\t", text);
        // F m -3 m has 48 point operations times 4 centring translations, giving 192.
        Assert.Contains("Symmetry operations (International Tables order; n of the n_pqr codes): 192", text);
    }

    [Fact]
    public void TwoPhasesGiveTheirWeightFractions()
    {
        // A second phase with its own scale and cell makes the results report one amount for each
        // phase.
        var sin = Script(s => s + "\n\tPhase \"KCl\"\n\t\tScale 0.0002\n\t\tCell \"F m -3 m\" 6.29\n\t\t\tK \"K1\" 0 0 0 1 0.02\n\t\t\tCl \"Cl2\" 0.5 0.5 0.5 1 0.02\n");
        Run(sin, "-M", "-r");
        var text = ResultsText(sin);

        Assert.Contains("Label Phase: KCl", text);
        // An amount is an optional sign and a number, optionally followed by an error in round
        // brackets and a bracketed value, then %; exactly one match for each of the two phases.
        Assert.Equal(2, Regex.Matches(text, @"Amount: -?[\d.]+(\(\d+\)(\[\d+\])?)?%").Count);
    }

    [Theory]
    [InlineData("\tVoigt 0.05 0.02\n", "")]
    [InlineData("\tpsVoigt 0.05 0.5\n", "\t\tFault 0.02 0.0001\n")]
    public void ReflectionHeightsAreThoseOfTheChart(string profiles, string phase)
    {
        // Fourier-space profiles and the shifted, split peaks of Fault: Y is the height the chart draws above the background.
        const string frame = "\tRadiation 1.540598 1\n\tChebyshev 50\n";
        // The {0} slot puts lines inside the phase before its cell: empty for the simulation, the
        // phase argument for the refinement.
        const string nacl = "\tPhase \"NaCl\"\n\t\tScale 0.001\n{0}\t\tCell \"F m -3 m\" 5.6402\n\t\t\tNa \"Na1\" 0 0 0 1 0.012\n\t\t\tCl \"Cl1\" 0.5 0.5 0.5 1 0.010\n";
        // The simulation writes n.xye into the folder; f.sin is then written beside it so the
        // refined script finds that file by name.
        var (_, folder) = DataTests.Run("Simulation\n\tInterval 25 60 0.005 \"n.xye\"\n" + frame + "\tpsVoigt 0.05 0.5\n" + string.Format(nacl, ""), 'I');
        var sin = Path.Combine(folder, "f.sin");
        File.WriteAllText(sin, "Experimental \"NaCl\" \"n.xye\"\n" + frame + profiles + string.Format(nacl, phase));
        // -c makes the run write the chart file that Output reads below.
        Run(sin, "-I", "-r", "-c");

        // The header row is skipped, and every other row is split on tabs and parsed with the
        // invariant culture so that decimal points read the same on any locale.
        var chart = File.ReadAllLines(Output(sin, " - Chart.txt")).Skip(1).Select(l => l.Split('\t').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();
        // The captures are h, k, l, the 2θ column and the Y column of reflection rows that start
        // with tab, 0, tab, space, tab; five such rows are expected between 25° and 60°.
        var rows = Regex.Matches(ResultsText(sin), @"^\t0\t \t(\d)\t(\d)\t(\d)\t(?:[^\t]*\t){5}([\d.]+)\t(?:[^\t]*\t){5}([\d.E+]+)\t", RegexOptions.Multiline);
        Assert.Equal(5, rows.Count);
        foreach (Match row in rows)
        {
            double twoTheta = double.Parse(row.Groups[4].Value, CultureInfo.InvariantCulture), y = double.Parse(row.Groups[5].Value, CultureInfo.InvariantCulture);
            // The height is the largest value of column 2 minus column 3 among chart points within
            // 0.5° of the reflection, which is the height above the background described in the
            // comment above.
            double height = chart.Where(p => System.Math.Abs(p[0] - twoTheta) < 0.5).Max(p => p[2] - p[3]);
            // The ratio must be within 2 %: Y 1000 against a chart height of 985 gives 1.0152,
            // which passes.
            Assert.True(System.Math.Abs(y / height - 1) < 0.02, $"{row.Groups[1]}{row.Groups[2]}{row.Groups[3]}: Y {y}, chart {height}");
        }
    }

    [Fact]
    public void SimulationAloneHasNoResults()
    {
        var folder = Directory.CreateTempSubdirectory("pelrenia").FullName;
        var sin = Path.Combine(folder, "sim.sin");
        File.WriteAllText(sin, "Simulation\n\tInterval 20 60 0.02 \"sim.xye\"\n\tRadiation 1.540598 1\n\tChebyshev 50\n\tpsVoigt 0.0001 -0.0001 0.0001 0 0.001 0\n\tPhase \"NaCl\"\n\t\tScale 0.001\n\t\tCell \"F m -3 m\" 5.6402\n\t\t\tNa \"Na1\" 0 0 0 1 0.012\n\t\t\tCl \"Cl1\" 0.5 0.5 0.5 1 0.010\n");

        // Run returns the program's output text; with no experimental data there is nothing to
        // report.
        Assert.Contains("No results (nothing was refined against observed data)", Run(sin, "-I", "-r"));
        // No results file is written either.
        Assert.False(File.Exists(Path.Combine(folder, "sim - Results.txt")));
    }

    [Fact]
    public void SizeDistributionFromMeanAndSdKeepsThemAndReweightsTheGammaShape()
    {
        // A lognormal built from mean 100 and sd 30 must give back both values to 9 decimals; a
        // Gaussian gives null here.
        var lognormal = SizeDistributionDensity.FromMeanSd(EnumeratorProperty.Lognormal, 100, 30);
        Assert.Equal(100, lognormal.Mean, 9);
        Assert.Equal(30, lognormal.Sd, 9);
        Assert.Null(SizeDistributionDensity.FromMeanSd(EnumeratorProperty.Gaussian, 100, 30));

        // Gamma k = (mean/sd)²: the number form of a volume-weighted k = 4 has k = 1, of k = 1 none.
        var gamma = SizeDistributionDensity.FromMeanSd(EnumeratorProperty.Gamma, 100, 50);
        // k = (100/50)² = 4, and the volume-to-number reweighting must give 1.
        Assert.Equal(1, gamma.Reweighted(SizeWeighting.Volume, SizeWeighting.Number).A, 9);
        // Here k = (100/100)² = 1, and the reweighting gives null.
        Assert.Null(SizeDistributionDensity.FromMeanSd(EnumeratorProperty.Gamma, 100, 100).Reweighted(SizeWeighting.Volume, SizeWeighting.Number));
    }

    [Fact]
    public void SubfamilyAverageSkipsAnEntryWithoutTheMetric()
    {
        // Two sub-reflections of equal intensity, one without a size: the mean is the other's 10, not 5.
        var subs = new List<ResultsReflection> { new() { I = new(1, double.NaN, "G4"), Size = new(10, double.NaN, "G4") },
                                                  new() { I = new(1, double.NaN, "G4"), Size = new(double.NaN, double.NaN, "G4") } };

        // The NaN size is skipped, so the weights sum over the first entry only.
        Assert.Equal(10, SubfamilyConsolidation.IntensityWeightedAverage(subs, s => s.Size.Value));
    }

    [Fact]
    public void ThermalAnalysisRidesTheLighterAtomAndHasNoDifferentialShiftAtRoomTemperature()
    {
        // A cubic 10 Å cell with O at x 0.16 puts O 1.6 Å from Si.
        ResultsThermalInput input = new()
        {
            Cell = [10, 10, 10, 90, 90, 90],
            Atoms =
            [
                new ThermalAtom { Label = "Si1", X = [0, 0, 0], Uiso = 0.01, Mass = 28.086 },
                new ThermalAtom { Label = "O1", X = [0.16, 0, 0], Uiso = 0.02, Mass = 15.999 },
            ],
            Sites =
            [
                new ThermalValenceSite { Atom = 0, Label = "Si1", Ion = "Si4+", Nox = 4, Mass = 28.086, Shell = [new ThermalContact(1, 0, 0, 0, 0, true, 1.624, 0.37, "Si4+-O2-", "O1", null)] },
                new ThermalValenceSite { Atom = 1, Label = "O1", Ion = "O2-", Nox = -2, Mass = 15.999, Shell = [new ThermalContact(0, 0, 0, 0, 0, true, 1.624, 0.37, "Si4+-O2-", "Si1", null)] },
            ],
        };

        // The analysis runs at 295 K.
        var deltas = new ThermalBondAnalyzer().DifferentialContactDeltas(input, new ThermalAnalysisOptions(295, "inscription", null));
        var bond = Assert.Single(deltas.Analysis.Bonds);

        // d + (U⊥O - U⊥Si)/(2d) with U⊥ = 2U for isotropic atoms.
        Assert.Equal(1.6, bond.Distance.Value, 9);
        // U⊥O = 0.04 and U⊥Si = 0.02, so the correction is 0.02/(2·1.6) = 0.00625, which equals
        // 0.01/1.6.
        Assert.Equal(1.6 + 0.01 / 1.6, bond.RidingCorrected.Value, 9);
        Assert.Equal("O1", bond.RiderLabel);
        Assert.Equal(1.6, bond.CorrectedDifferential.Value, 9);
        Assert.Equal(0, deltas.Delta[0][0], 9);
        Assert.Equal(0, deltas.Delta[1][0], 9);
    }

    [Fact]
    public void ErrorsLeftAtTheResultsStageAreWritten()
    {
        var (interpreter, folder) = DataTests.Run("Experimental \"d\" \"none.xye\"\n\tRadiation 1.5406 1\n\tChebyshev 50\n", 'I');
        // The context asks for results to be written and the script not to be rewritten; its file
        // name "e" names the errors file checked below.
        var context = new Pelrenia.Execution.Helpers.PelreniaExecutionContext { FolderPath = folder, FileName = "e", IsWriteResult = true, IsNoRewritePelrenia = true };

        // Processing has to report failure, and the error still has to reach disk.
        Assert.False(new Pelrenia.Execution.Helpers.PelreniaPostInterpretProcessor(new(), TextWriter.Null).Process(context, interpreter).Success);
        Assert.Contains("Code 110", File.ReadAllText(Path.Combine(folder, "e - Errors.txt")));
    }

    [Fact]
    public void MeasurementTemperaturesOfTwoExperimentalsGiveTheDebyeTemperature()
    {
        // Uiso of the Debye model with theta_D 296 K at 100 K and 300 K.
        var folder = Directory.CreateTempSubdirectory("pelrenia").FullName;
        string Phase(string na, string cl) => "\tPhase \"NaCl\"\n\t\tScale 0.001\n\t\tCell \"F m -3 m\" 5.6402\n" +
            $"\t\t\tNa \"Na1\" 0 0 0 1 {na}\n\t\t\t\tNox 1\n\t\t\tCl \"Cl1\" 0.5 0.5 0.5 1 {cl}\n\t\t\t\tNox -1\n";
        const string frame = "\tRadiation 1.540598 1\n\tChebyshev 10\n\tpsVoigt 0.08 0.5\n";
        // Each tuple holds a temperature and the Na and Cl Uiso values used to simulate its
        // pattern.
        foreach (var (t, na, cl) in new[] { (100, "0.008849", "0.005738"), (300, "0.022255", "0.014432") })
        {
            var (simulation, simulated) = DataTests.Run($"Simulation\n\tInterval 20 120 0.02 \"t.xye\"\n" + frame + Phase(na, cl), 'I');
            Assert.Empty(simulation.GetErrors());
            File.Copy(Path.Combine(simulated, "t.xye"), Path.Combine(folder, $"t{t}.xye"));
        }
        var sin = Path.Combine(folder, "mt.sin");
        // Two experimentals, at 100 K and 300 K, each with a temperature line and Uiso values that
        // start at 0.01 and are refined (@).
        File.WriteAllText(sin, "Calculation\n\tCycles 20\n" + string.Concat(new[] { 100, 300 }.Select(t =>
            $"Experimental \"T{t}\" \"t{t}.xye\"\n\tTemperature {t}\n" + frame + Phase("@0.01", "@0.01"))));
        Run(sin, "-M", "-r");

        // The captures are the atom label and the value that follows the tab-2-tab column, up to
        // its error bracket.
        var theta = Regex.Matches(ResultsText(sin), @"\t(Na1|Cl1)\t[\d.]+\t2\t([\d.]+)\(");
        Assert.Equal(2, theta.Count);
        // A precision of 0 compares the values rounded to whole kelvin.
        Assert.All(theta, m => Assert.Equal(296, double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), 0));
    }
}
