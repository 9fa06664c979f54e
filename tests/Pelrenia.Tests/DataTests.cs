/*
 * Runs scripts through the Interpreter in a new temporary folder and checks the pattern data that
 * comes out: the file a Simulation writes for each Interval, the points, intensities and esds an
 * Experimental reads from .xye files, the range ExcludeRegion removes, how overlapping files are
 * joined, and the errors for a one-point interval or a bad row. Run and Simulate are also the
 * helpers the other test classes use to interpret scripts. Xye builds data files from a function
 * of x.
 */
using System.Globalization;
using Xunit;

namespace Pelrenia.Tests;

/// <summary>
/// The measured and simulated patterns through the Interpreter: the Interval file a Simulation writes, the .xye file an
/// Experimental reads (with and without an esd column), ExcludeRegion and the error of a bad data row.
/// </summary>
public class DataTests
{
    /// <summary>
    /// A static constructor runs once, before the first use of the class, so the bootstrapper
    /// exists before any Interpreter is created here, even when another test class calls Run or
    /// Simulate first.
    /// </summary>
    static DataTests() => _ = new InterpretBootstrapper();

    /// <summary>
    /// Each call gets its own temporary subdirectory, so scripts naming the same file do not
    /// overwrite each other. The given files are written there before the interpreter is pointed at
    /// it, and the folder is returned so callers can read the outputs.
    /// </summary>
    internal static (Interpreter interpreter, string folder) Run(string sin, char mode, params (string name, string text)[] files)
    {
        var folder = Directory.CreateTempSubdirectory("pelrenia").FullName;
        foreach (var (name, text) in files)
            File.WriteAllText(Path.Combine(folder, name), text);
        var interpreter = new Interpreter();
        interpreter.SetWorkFolder(folder, "test");
        // Wait blocks until the task ends and rethrows any failure inside an AggregateException.
        interpreter.ExecuteTaskAsync(mode, sin).Wait();
        return (interpreter, folder);
    }

    /// <summary>Interprets a simulation without errors and reads the pattern it wrote to file.</summary>
    internal static double[][] Simulate(string sin, string file)
    {
        var (interpreter, folder) = Run(sin, 'I');
        Assert.Empty(interpreter.GetErrors());
        return ReadColumns(Path.Combine(folder, file));
    }

    /// <summary>
    /// Splits each non-blank line on spaces and parses it with the invariant culture, so a decimal
    /// point reads the same on every machine.
    /// </summary>
    internal static double[][] ReadColumns(string path) =>
        File.ReadAllLines(path).Where(l => l.Trim().Length > 0)
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray())
            .ToArray();

    /// <summary>
    /// The 1e-9 slack keeps the last point despite rounding in from + i·step, so 10 to 20 by 0.05
    /// gives 201 rows. With esd on, a third column cycles 0.5, 1.5, 2.5 by row index.
    /// </summary>
    private static string Xye(bool esd, Func<double, double> y, double from = 10, double to = 20, double step = 0.05)
    {
        var text = new System.Text.StringBuilder();
        for (int i = 0; from + i * step <= to + 1e-9; i++)
        {
            double x = from + i * step;
            text.Append(FormattableString.Invariant($"{x} {y(x)}"));
            if (esd)
                text.Append(FormattableString.Invariant($" {0.5 + i % 3}"));
            text.Append('\n');
        }
        return text.ToString();
    }

    [Fact]
    public void SimulationIntervalWithFileNameWritesThePattern()
    {
        // The script has no phase, so the constant Chebyshev 100 is the whole pattern. 10 to 30 by
        // 0.02 gives 1000 or 1001 rows, depending on whether 30 itself is written.
        double[][] rows = Simulate("Simulation\n\tInterval 10 30 0.02 \"sim.xye\"\n\tRadiation 1.5406 1\n\tChebyshev 100\n", "sim.xye");
        Assert.InRange(rows.Length, 1000, 1001);
        Assert.Equal(10, rows[0][0], 9);
        Assert.Equal(0.02, rows[1][0] - rows[0][0], 9);
        Assert.InRange(rows[^1][0], 29.97, 30);
        Assert.All(rows, r => Assert.Equal(100, r[1], 6));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ExperimentalReadsTheXyeFile(bool esd)
    {
        // 100 + x makes each intensity distinct, so Y can be matched row for row. The expected
        // rows are parsed back from the same text, so the doubles compare exactly.
        string data = Xye(esd, x => 100 + x);
        var (interpreter, _) = Run("Experimental \"d\" \"d.xye\"\n\tRadiation 1.5406 1\n\tChebyshev 50\n", 'I', ("d.xye", data));

        Assert.Empty(interpreter.GetErrors());
        double[][] rows = data.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();
        var chart = interpreter.GetChartData();
        // The first index picks the pattern and the second a piece of it, which later tests join
        // with SelectMany; one file fills piece 0.
        Assert.Equal(rows.Select(r => r[0]), chart.X[0][0]);
        Assert.Equal(rows.Select(r => r[1]), chart.Y[0][0]);
        // Without an esd column the errors array is null, not filled with estimates.
        double[] e = interpreter.GetExperimentalErrors()[0][0];
        if (esd)
            Assert.Equal(rows.Select(r => r[2]), e);
        else
            Assert.Null(e);
    }

    [Fact]
    public void ExcludeRegionTakesItsRangeOut()
    {
        // Points run from 10 to 20 in steps of 0.05, and ExcludeRegion [12 14] removes them
        // inclusively, 12.00 and 14.00 included. Points on both sides must remain.
        var (interpreter, _) = Run("Experimental \"d\" \"d.xye\"\n\tExcludeRegion [12 14]\n\tRadiation 1.5406 1\n\tChebyshev 50\n", 'I', ("d.xye", Xye(true, x => 100)));

        Assert.Empty(interpreter.GetErrors());
        double[] x = interpreter.GetChartData().X[0].SelectMany(s => s).ToArray();
        Assert.DoesNotContain(x, v => v >= 12 && v <= 14);
        Assert.Contains(x, v => v < 12);
        Assert.Contains(x, v => v > 14);
    }

    [Fact]
    public void SimulationIntervalsOutOfOrderWriteEachFileWithItsRangeAndStep()
    {
        // The intervals are written high range first; each file must still start at its own lower
        // limit with its own step, and the low file must end between 14.97 and 15.
        var (interpreter, folder) = Run("Simulation\n\tInterval 20 30 0.05 \"hi.xye\"\n\tInterval 10 15 0.02 \"lo.xye\"\n" +
            "\tRadiation 1.5406 1\n\tChebyshev 100\n", 'I');

        Assert.Empty(interpreter.GetErrors());
        double[][] hi = ReadColumns(Path.Combine(folder, "hi.xye")), lo = ReadColumns(Path.Combine(folder, "lo.xye"));
        Assert.Equal(20, hi[0][0], 9);
        Assert.Equal(0.05, hi[1][0] - hi[0][0], 9);
        Assert.Equal(10, lo[0][0], 9);
        Assert.Equal(0.02, lo[1][0] - lo[0][0], 9);
        Assert.InRange(lo[^1][0], 14.97, 15);
    }

    [Fact]
    public void SimulationIntervalOfOnePointGivesTheLimitError()
    {
        // An interval one step wide must give exactly one error, code 2220, the
        // value-outside-limits code.
        var (interpreter, _) = Run("Simulation\n\tInterval 10 10.5 0.5 \"one.xye\"\n\tRadiation 1.5406 1\n\tChebyshev 100\n", 'I');

        Assert.Equal(new[] { 2220 }, interpreter.GetErrors().Select(e => e.Code));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void OverlappingFilesAreCutToOneRisingPattern(bool esd)
    {
        // a covers 10–20, b 10–30 and c 25–40, so b overlaps all of a and part of c. The joined x
        // must rise strictly from 10 to 40 with no repeat, both with and without esds.
        var (interpreter, _) = Run("Experimental \"d\" \"a.xye\" \"b.xye\" \"c.xye\"\n\tRadiation 1.5406 1\n\tChebyshev 50\n", 'I',
            ("a.xye", Xye(esd, x => 100, 10, 20)), ("b.xye", Xye(esd, x => 100, 10, 30)), ("c.xye", Xye(esd, x => 100, 25, 40)));

        Assert.Empty(interpreter.GetErrors());
        double[] x = interpreter.GetChartData().X[0].SelectMany(s => s).ToArray();
        Assert.True(x.Zip(x.Skip(1)).All(p => p.First < p.Second));
        Assert.Equal(10, x[0], 9);
        Assert.Equal(40, x[^1], 9);
    }

    [Fact]
    public void ExcludeRegionOverAWholeEsdFileLeavesTheNextFileWithoutEsd()
    {
        // The excluded range 9–20.02 covers every point of ea.xye, which runs 10 to 20, so only
        // nb.xye remains, starting at 20.05 with no esd column; the esd array must then be null
        // rather than partly filled.
        var (interpreter, _) = Run("Experimental \"d\" \"ea.xye\" \"nb.xye\"\n\tExcludeRegion [9 20.02]\n\tRadiation 1.5406 1\n\tChebyshev 50\n", 'I',
            ("ea.xye", Xye(true, x => 100, 10, 20)), ("nb.xye", Xye(false, x => 100, 20.05, 30)));

        Assert.Empty(interpreter.GetErrors());
        Assert.Null(interpreter.GetExperimentalErrors()[0][0]);
    }

    [Fact]
    public void BadDataRowGivesTheDataFileError()
    {
        // The second row holds abc where a number belongs. Exactly one error with code 140 must
        // name Row 2, counting rows from 1; other errors are not checked.
        string data = "10 100\n10.05 abc\n10.1 100\n";
        var (interpreter, _) = Run("Experimental \"d\" \"d.xye\"\n\tRadiation 1.5406 1\n\tChebyshev 50\n", 'I', ("d.xye", data));

        Error error = Assert.Single(interpreter.GetErrors(), e => e.Code == 140);
        Assert.Contains("Row 2", error.MessageObject);
    }
}
