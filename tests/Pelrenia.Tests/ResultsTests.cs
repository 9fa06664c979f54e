using System.Text.RegularExpressions;
using Pelrenia.Execution;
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
    private static string Script(Func<string, string> edit) => CopyTestScript("nacl", edit);

    [Fact]
    public void RefinementResultsListTheFitVariablesExperimentalPhaseCellAndAtoms()
    {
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
    }

    [Fact]
    public void TwoPhasesGiveTheirWeightFractions()
    {
        var sin = Script(s => s + "\n\tPhase \"KCl\"\n\t\tScale 0.0002\n\t\tCell \"F m -3 m\" 6.29\n\t\t\tK \"K1\" 0 0 0 1 0.02\n\t\t\tCl \"Cl2\" 0.5 0.5 0.5 1 0.02\n");
        Run(sin, "-M", "-r");
        var text = ResultsText(sin);

        Assert.Contains("Label Phase: KCl", text);
        Assert.Equal(2, Regex.Matches(text, @"Amount: -?[\d.]+(\(\d+\)(\[\d+\])?)?%").Count);
    }

    [Fact]
    public void SimulationAloneHasNoResults()
    {
        var folder = Directory.CreateTempSubdirectory("pelrenia").FullName;
        var sin = Path.Combine(folder, "sim.sin");
        File.WriteAllText(sin, "Simulation\n\tInterval 20 60 0.02 \"sim.xye\"\n\tRadiation 1.540598 1\n\tChebyshev 50\n\tpsVoigt 0.0001 -0.0001 0.0001 0 0.001 0\n\tPhase \"NaCl\"\n\t\tScale 0.001\n\t\tCell \"F m -3 m\" 5.6402\n\t\t\tNa \"Na1\" 0 0 0 1 0.012\n\t\t\tCl \"Cl1\" 0.5 0.5 0.5 1 0.010\n");

        Assert.Contains("No results (nothing was refined against observed data)", Run(sin, "-I", "-r"));
        Assert.False(File.Exists(Path.Combine(folder, "sim - Results.txt")));
    }

    [Fact]
    public void SizeDistributionFromMeanAndSdKeepsThemAndReweightsTheGammaShape()
    {
        var lognormal = SizeDistributionDensity.FromMeanSd(EnumeratorProperty.Lognormal, 100, 30);
        Assert.Equal(100, lognormal.Mean, 9);
        Assert.Equal(30, lognormal.Sd, 9);
        Assert.Null(SizeDistributionDensity.FromMeanSd(EnumeratorProperty.Gaussian, 100, 30));

        // Gamma k = (mean/sd)²: the number form of a volume-weighted k = 4 has k = 1, of k = 1 none.
        var gamma = SizeDistributionDensity.FromMeanSd(EnumeratorProperty.Gamma, 100, 50);
        Assert.Equal(1, gamma.Reweighted(SizeWeighting.Volume, SizeWeighting.Number).A, 9);
        Assert.Null(SizeDistributionDensity.FromMeanSd(EnumeratorProperty.Gamma, 100, 100).Reweighted(SizeWeighting.Volume, SizeWeighting.Number));
    }

    [Fact]
    public void ThermalAnalysisRidesTheLighterAtomAndHasNoDifferentialShiftAtRoomTemperature()
    {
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

        var deltas = new ThermalBondAnalyzer().DifferentialContactDeltas(input, new ThermalAnalysisOptions(295, "inscription", null));
        var bond = Assert.Single(deltas.Analysis.Bonds);

        // d + (U⊥O - U⊥Si)/(2d) with U⊥ = 2U for isotropic atoms.
        Assert.Equal(1.6, bond.Distance.Value, 9);
        Assert.Equal(1.6 + 0.01 / 1.6, bond.RidingCorrected.Value, 9);
        Assert.Equal("O1", bond.RiderLabel);
        Assert.Equal(1.6, bond.CorrectedDifferential.Value, 9);
        Assert.Equal(0, deltas.Delta[0][0], 9);
        Assert.Equal(0, deltas.Delta[1][0], 9);
    }
}
