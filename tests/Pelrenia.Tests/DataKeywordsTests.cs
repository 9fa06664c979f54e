/*
 * Tests that run short input scripts and check what comes back: the interpreter's errors, the
 * rewritten script text, the chart data or the simulated pattern files. Most tests build their
 * input from the Xy and NaCl helpers below and pass it to DataTests.Run. The refinement tests
 * instead edit a copied test script and check the console output of ProgramRun.Run.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace Pelrenia.Tests;

/// <summary>
/// Keywords of Calculation, of the Experimental/Simulation/Data paragraphs and of the background functions as ClassList
/// writes them: the one-side derivatives, the property tables, the functions, ExcludeRegion, a profile under Radiation
/// and the instrument corrections.
/// </summary>
public class DataKeywordsTests
{
    /// <summary>
    /// Phase block appended after the lines a test passes to Simulate. The Scale line is the anchor
    /// where later tests insert phase keywords with Replace.
    /// </summary>
    private const string NaCl = "\tChebyshev 0\n\tPhase \"NaCl\"\n\t\tScale 0.001\n\t\tCell \"F m -3 m\" 5.6402\n" +
        "\t\t\tNa 0 0 0 1 0.012\n\t\t\tCl 0.5 0.5 0.5 1 0.010\n";

    /// <summary>
    /// Builds an "x y" text file with invariant formatting. The point count is rounded so float
    /// error cannot drop the last point; for example, 10 to 20 in steps of 0.05 gives Round(200) +
    /// 1 = 201 rows.
    /// </summary>
    private static string Xy(Func<double, double> y, double from, double to, double step) =>
        string.Concat(Enumerable.Range(0, (int)System.Math.Round((to - from) / step) + 1)
            .Select(i => FormattableString.Invariant($"{from + i * step} {y(from + i * step)}\n")));

    /// <summary>
    /// Runs a simulation from 20 to 60 with the given lines placed before the NaCl phase, and
    /// returns the rows of the written s.xye file.
    /// </summary>
    private static double[][] Simulate(string lines) =>
        DataTests.Simulate("Simulation\n\tInterval 20 60 0.05 \"s.xye\"\n\tRadiation 1.540598 1\n" + lines + NaCl, "s.xye");

    [Fact]
    public void OneSideDerivativesRefineFromThePatternOfTheCycle()
    {
        // Logistic curve on a baseline of 10, with centre 50, height 100 and width 5. Refinement
        // should move the start values 45, 80 and 7 to those three numbers.
        string data = Xy(x => 10 + 100 / (1 + System.Math.Exp(-(x - 50) / 5)), 10, 90, 0.5);
        var (interpreter, _) = DataTests.Run("Calculation\n\tDerivationBothSide false\nData \"d\" \"d.xye\"\n\tPolynomial 10\n\tLogistic @45 @80 @7\n",
            'M', ("d.xye", data));

        Assert.Empty(interpreter.GetErrors());
        // The fixed Polynomial has no @, so the only @ values in the rewritten script are the
        // three Logistic parameters, in order.
        double[] refined = Regex.Matches(interpreter.GetSinText(), @"@([-0-9.Ee+]+)")
            .Select(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
        Assert.Equal(new double[] { 50, 100, 5 }, refined, (a, b) => System.Math.Abs(a - b) < 1e-4);
    }

    [Fact]
    public void OnlyTheVariableWhoseDerivativeFailsLeavesTheOptimization()
    {
        // At p = 1 the derivative of 100·(p-1)² is zero, so exactly one removal message is
        // expected.
        var sin = ProgramRun.CopyTestScript("goof", s => s.Replace("Experimental", "p = @1\nExperimental")
            .Replace("psVoigt @0.12 @0.4", "psVoigt @0.12 (1 + 100*(p-1)*(p-1))"));

        Assert.Single(Regex.Matches(ProgramRun.Run(sin, "-M", "-n"), "removed from the optimization routine"));
    }

    [Fact]
    public void DerivativeStepStaysBelowTheMaximum()
    {
        // A forward step from 0.99999 would pass the limit of 1. One cycle is enough to see
        // whether the message appears.
        var sin = ProgramRun.CopyTestScript("limit", s => s.Replace("Calculation\n", "eta = @0.99999 max 1\nCalculation\n")
            .Replace("psVoigt @0.12 @0.4", "psVoigt @0.12 (eta)").Replace("Cycles 20", "Cycles 1"));

        Assert.DoesNotContain("positive side of derivative", ProgramRun.Run(sin, "-S", "-n"));
    }

    [Fact]
    public void DampingGetsPastAFirstStepOutsideTheLimits()
    {
        var sin = ProgramRun.CopyTestScript("damping", s => s.Replace("\tCycles 20", "\tCycles 20\n\tStabilization Damping"));
        string output = ProgramRun.Run(sin, "-M");

        Assert.Contains("CONVERGED", output);
        // The refined cell is read back from the script file that the run rewrote.
        Match cell = Regex.Match(File.ReadAllText(sin), @"Cell ""F m -3 m"" @([0-9.]+)");
        Assert.Equal(5.6402, double.Parse(cell.Groups[1].Value, CultureInfo.InvariantCulture), 3);
    }

    [Theory]
    [InlineData("Calculation\n\tFinalPolish true\n\tCollinearityAnalysis Reactive\n", "", 0)]
    [InlineData("", "\tZero @0.01\n\tDisplacement @0.0001\n", 0)]
    [InlineData("", "\tPolarization 1.5\n", 2220)]
    public void PropertiesFollowTheirTables(string calculation, string experimental, int error)
    {
        var (interpreter, _) = DataTests.Run(calculation + "Experimental \"d\" \"d.xye\"\n\tRadiation 1.5406 1\n" + experimental + "\tChebyshev 50\n",
            'I', ("d.xye", Xy(x => 50, 10, 20, 0.05)));

        // An error of 0 means no errors are expected; otherwise exactly that one code must be
        // reported.
        Assert.Equal(error == 0 ? Array.Empty<int>() : new[] { error }, interpreter.GetErrors().Select(e => e.Code));
    }

    /// <summary>
    /// In the first row, 49.1 equals 50 + t + 0.1·t² at t = -1. In the second, 52.5 is the straight
    /// line from 50 to 60 at a quarter of the way from 10 to 50.
    /// </summary>
    [Theory]
    [InlineData("Polynomial 50 1 0.1\n\t\tCenteredInMiddle true", 10, 49.1)]
    [InlineData("Interpolation [10 50] [50 60] [90 70]", 20, 52.5)]
    [InlineData("Interpolation [10 50] [10.2 150] [10.4 50] [90 50]", 11, 50)]
    [InlineData("CosineFourier 50 10 5", 90, 45)]
    [InlineData("BackgroundFile \"b.xye\"", 45, 9)]
    [InlineData("BackgroundFile \"b.xye\" 2", 45, 11)]
    public void BackgroundFunctionsAddTheirCurve(string function, double x, double y)
    {
        // b.xye holds y = x/5 at every 10, so x = 45 lies between 8 and 10, which gives the first
        // expected value of 9.
        var (interpreter, folder) = DataTests.Run($"DataSimulation\n\tInterval 10 90 1 \"s.xye\"\n\t{function}\n", 'I',
            ("b.xye", Xy(v => v / 5, 0, 100, 10)));

        Assert.Empty(interpreter.GetErrors());
        double[][] rows = DataTests.ReadColumns(Path.Combine(folder, "s.xye"));
        Assert.Equal(y, rows.Single(r => r[0] == x)[1], 9);
    }

    [Fact]
    public void InterpolationStartsAgainOnEachInterval()
    {
        var (interpreter, folder) = DataTests.Run("DataSimulation\n\tInterval 50 90 1 \"a.xye\"\n\tInterval 10 40 1 \"b.xye\"\n" +
            "\tInterpolation [10 50] [50 60] [90 50]\n", 'I');

        Assert.Empty(interpreter.GetErrors());
        // Same points and line as the 52.5 case above, now checked on the second Interval's file.
        Assert.Equal(52.5, DataTests.ReadColumns(Path.Combine(folder, "b.xye")).Single(r => r[0] == 20)[1], 9);
    }

    [Fact]
    public void DebyeLikeWithoutRadiationAsksForOne()
    {
        var (interpreter, _) = DataTests.Run("Simulation\n\tInterval 10 90 1\n\tDebyeLike 2 100\n", 'I');

        // Exactly one error is expected, with this code.
        Assert.Equal(4110, Assert.Single(interpreter.GetErrors()).Code);
    }

    [Fact]
    public void ExcludeRegionFromTheFirstPoint()
    {
        var (interpreter, _) = DataTests.Run("Experimental \"d\" \"d.xye\"\n\tExcludeRegion [10 12]\n\tRadiation 1.5406 1\n\tChebyshev 50\n", 'I',
            ("d.xye", Xy(x => 100, 10, 20, 0.05)));

        Assert.Empty(interpreter.GetErrors());
        // The excluded range begins at the first data point, so the smallest charted x must lie
        // above 12.
        Assert.True(interpreter.GetChartData().X[0].SelectMany(s => s).Min() > 12);
    }

    [Fact]
    public void ProfileUnderRadiationIsTheProfileOfThatRadiation()
    {
        // Two tabs nest the profile under Radiation; one tab puts it at the paragraph level. Both
        // must give identical intensities.
        double[][] radiation = Simulate("\t\tpsVoigt 0.1 0.5\n");
        double[][] experimental = Simulate("\tpsVoigt 0.1 0.5\n");

        Assert.Equal(experimental.Select(r => r[1]), radiation.Select(r => r[1]));
    }

    [Theory]
    [InlineData("\tShiftPolynomialTan 0.01 0 0\n")]
    [InlineData("\tSurfaceRoughness 0.5 0.5\n\t\tCorrectionType Pitschke\n")]
    [InlineData("\tSpillOver 0.5 0.02\n\t\tSpillOverType Linear\n")]
    [InlineData("\tUseAnomalousScattering true\n\tScatteringFactor \"Na\" 3 2\n")]
    [InlineData("\tCapillary 1 0.001 0\n")]
    [InlineData("\tCapillary 1 0.01 0 0\n")]
    [InlineData("\tSpecimenThickness 0.001\n")]
    public void InstrumentCorrectionsChangeThePattern(string lines)
    {
        // For the anomalous case the baseline already has UseAnomalousScattering on, so only the
        // ScatteringFactor line differs.
        double[][] plain = Simulate(lines.Contains("UseAnomalous") ? "\tpsVoigt 0.1 0.5\n\tUseAnomalousScattering true\n" : "\tpsVoigt 0.1 0.5\n");
        double[][] corrected = Simulate("\tpsVoigt 0.1 0.5\n" + lines);

        Assert.NotEqual(plain.Select(r => r[1]), corrected.Select(r => r[1]));
    }

    [Theory]
    [InlineData("Calculation\n\tRestraint (1) 2.05 0\n", "", "", 2220)]
    [InlineData("", "\tCapillary -1\n", "", 2220)]
    [InlineData("", "", "\t\tInternalStandard 150\n", 2220)]
    [InlineData("", "", "\t\tMarchDollase [0 0] 0.8 1\n", 2310)]
    [InlineData("", "\tFunctionPsVoigt 50 100 2 1.5 0.2\n", "", 2220)]
    public void ValuesOutsideTheirLimitsGiveTheirError(string calculation, string experimental, string phase, int error)
    {
        // The phase lines are inserted right after the Scale line, inside the NaCl phase.
        var (interpreter, _) = DataTests.Run(calculation + "Simulation\n\tInterval 20 60 0.05 \"s.xye\"\n\tRadiation 1.540598 1\n\tpsVoigt 0.1 0.5\n" +
            experimental + NaCl.Replace("\t\tScale 0.001\n", "\t\tScale 0.001\n" + phase), 'I', ("b.xye", Xy(x => 5, 10, 90, 10)));

        Assert.Equal(new[] { error }, interpreter.GetErrors().Select(e => e.Code));
    }

    [Fact]
    public void ScriptFunctionsGiveTheLogNormalDensityAndThePseudoVoigtBreadth()
    {
        var (interpreter, folder) = DataTests.Run("a = PSVOIGTBETA(0.5 0.1)\nb = PSVOIGTHBETA(0.12690 0.5)\n" +
            "DataSimulation\n\tInterval 10 30 1 \"s.xye\"\n\tFunction (LOGDIST(x 3 0.2))\n", 'I');

        Assert.Empty(interpreter.GetErrors());
        // Worked value: (ln 20 - 3) / 0.2 ≈ -0.021, and 1/(20·0.2·√(2π)) ≈ 0.0997. Together they
        // give about 0.0997129.
        Assert.Equal(0.0997129, DataTests.ReadColumns(Path.Combine(folder, "s.xye")).Single(r => r[0] == 20)[1], 6);
        // Reads the number written in braces after a variable name in the rewritten script.
        double Value(string name) => double.Parse(Regex.Match(interpreter.GetSinText(), name + @"\{([0-9.]+)\}").Groups[1].Value, CultureInfo.InvariantCulture);
        // The two functions are checked as inverses: a breadth of 0.12690 maps back to 0.1.
        Assert.Equal(0.12690, Value("a"), 5);
        Assert.Equal(0.1, Value("b"), 5);
    }
}
