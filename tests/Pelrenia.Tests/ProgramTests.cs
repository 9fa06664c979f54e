/*
 * Drives the command line through ProgramRun.Run, which captures what Program.Main prints, and
 * checks the printed text and the files written beside the script. Each script test works on a
 * fresh copy of the bundled test script from CopyTestScript, so rewriting one copy cannot affect
 * the next test. The -t test rewrites the bundled script itself and puts the text back in a
 * finally block. Output names a side file from the script path plus a suffix such as " -
 * Errors.txt" or " - Chart.txt".
 */
using Pelrenia.Execution;
using Pelrenia.Execution.Helpers;
using Xunit;
using static Pelrenia.Tests.ProgramRun;

namespace Pelrenia.Tests;

/// <summary>
/// The jobs of the command line, each through the program's entry point
/// (bootstrapper + PelreniaClass.Run), on copies of the bundled test script in temp folders.
/// </summary>
public class ProgramTests
{
    /// <summary>
    /// InlineData with no arguments passes an empty args array, which is the no-argument case.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("-h")]
    [InlineData("--help")]
    public void HelpAndNoArgumentPrintTheUsage(params string[] args)
    {
        var output = Run(args);
        Assert.Contains("Usage:", output);
        Assert.Contains("--marathon", output);
        Assert.Contains("--norewrite", output);
    }

    [Fact]
    public void VersionPrintsTheVersion()
    {
        Assert.Matches(@"Pelrenia version \d+\.\d+", Run("-v"));
    }

    [Fact]
    public void TestRunsTheBundledScriptWithResultsAndCharts()
    {
        var test = Path.Combine(AppContext.BaseDirectory, "Test");
        var script = File.ReadAllText(Path.Combine(test, "test.sin"));
        try
        {
            var output = Run("-t");
            Assert.Contains("MARATHON", output);
            Assert.False(File.Exists(Path.Combine(test, "test - Errors.txt")), output);
            Assert.True(File.Exists(Path.Combine(test, "test - Results.txt")), output);
            Assert.True(File.Exists(Path.Combine(test, "test - Chart.txt")), output);
            // -t refines the bundled script in place, so its @5.641 start is rewritten to a
            // refined value beginning 5.640.
            Assert.Contains("Cell \"F m -3 m\" @5.640", File.ReadAllText(Path.Combine(test, "test.sin")));
        }
        finally
        {
            // The other tests copy the bundled script as shipped.
            File.WriteAllText(Path.Combine(test, "test.sin"), script);
        }
    }

    [Theory]
    [InlineData("-S")]
    [InlineData("-W")]
    [InlineData("-M")]
    public void RefinementModesRewriteTheScriptWithRefinedValues(string mode)
    {
        var sin = CopyTestScript();
        var before = File.ReadAllText(sin);
        var output = Run(sin, mode);
        Assert.False(File.Exists(Output(sin, " - Errors.txt")), output);
        var after = File.ReadAllText(sin);
        Assert.NotEqual(before, after);
        Assert.Contains("{±", after);
        // The starting cell value must no longer appear, neither alone before a line break nor
        // directly before an esd.
        Assert.DoesNotContain("@5.641\n", after);
        Assert.DoesNotContain("@5.641{", after);
    }

    [Fact]
    public void InterpretComputesOnceWithoutRefining()
    {
        var sin = CopyTestScript();
        var output = Run(sin, "-I", "-c");
        Assert.Contains("INTERPRET", output);
        Assert.False(File.Exists(Output(sin, " - Errors.txt")), output);
        Assert.Contains("@5.641", File.ReadAllText(sin));
        var chart = File.ReadAllLines(Output(sin, " - Chart.txt"));
        // The first line must be exactly this tab-separated header, followed by more than 1000
        // data rows.
        Assert.Equal("x\ty\tyc\tyb\tre", chart[0]);
        Assert.True(chart.Length > 1000);
    }

    [Fact]
    public void ResultsWritesTheResultsText()
    {
        var sin = CopyTestScript();
        Run(sin, "-S", "-r");
        Assert.Contains("Chi", ResultsText(sin));
    }

    [Fact]
    public void CodeWritesTheJson5ChartFromTheTemplate()
    {
        var sin = CopyTestScript();
        Run(sin, "-I", "-c", "--code");
        var json = File.ReadAllText(Output(sin, " - Chart.chart.json5"));
        // No ##exp placeholder may remain once the template is filled, and points are written as
        // {x: …, y: …} with four decimals in x.
        Assert.DoesNotContain("##exp", json);
        Assert.Contains("{x: 25.0000, y: ", json);
    }

    [Fact]
    public void NoRewriteLeavesTheScriptAsItWas()
    {
        var sin = CopyTestScript();
        var before = File.ReadAllText(sin);
        Run(sin, "-S", "-n");
        Assert.Equal(before, File.ReadAllText(sin));
    }

    [Fact]
    public void FormatAdjustsTheIndentationOfTheRewrittenScript()
    {
        var sin = CopyTestScript();
        // Indents with spaces instead of tabs, so -f has something to turn back into tab
        // indentation.
        File.WriteAllText(sin, File.ReadAllText(sin).Replace("\t", "    "));
        Run(sin, "-I", "-f");
        Assert.Contains("\tChebyshev", File.ReadAllText(sin));
    }

    [Fact]
    public void AllWritesResultsChartsAndTheScript()
    {
        var sin = CopyTestScript();
        var before = File.ReadAllText(sin);
        Run(sin, "-S", "-z");
        Assert.True(File.Exists(Output(sin, " - Results.txt")));
        Assert.True(File.Exists(Output(sin, " - Chart.txt")));
        Assert.NotEqual(before, File.ReadAllText(sin));
    }

    [Fact]
    public void ScriptErrorsGoToTheErrorsFile()
    {
        var sin = CopyTestScript();
        // An unknown paragraph name must be reported in the Errors file with a line reference.
        File.AppendAllText(sin, "\nNoSuchParagraph 1\n");
        Run(sin, "-I");
        Assert.Contains("Line ", File.ReadAllText(Output(sin, " - Errors.txt")));
    }

    [Fact]
    public void UpdateGoesThroughTheUpdaterStandIn()
    {
        // With the manifest setting unset, the update check reports nothing newer.
        Assert.Contains("Pelrenia is up to date", Run("-u"));

        var manifest = Path.Combine(Directory.CreateTempSubdirectory("pelrenia").FullName, "manifest.txt");
        File.WriteAllText(manifest, "999.0.0\n");
        // Points the update service at a manifest announcing 999.0.0. The variable is
        // process-wide, so it is cleared in finally to keep later tests on the unset path.
        Environment.SetEnvironmentVariable(PelreniaUpdateService.ManifestSetting, manifest);
        try
        {
            Assert.Contains("replaces no files", Run("-u"));
            Assert.Contains("replaces no files", Run("-u", "--code"));
            Assert.Contains("A new version of Pelrenia (999.0.0) is available", Run("-v"));
        }
        finally
        {
            Environment.SetEnvironmentVariable(PelreniaUpdateService.ManifestSetting, null);
        }
    }

    [Fact]
    public void ManualNamesTheBundledManual()
    {
        var output = Run("-m");
        // The printed path is the manual file name inside the program folder.
        Assert.Contains("Manual: " + Path.Combine(AppContext.BaseDirectory, PelreniaManualOpener.ManualFileName), output);
    }

    [Fact]
    public void BadArgumentsGiveTheirMessagesAndTheUsage()
    {
        var folder = Directory.CreateTempSubdirectory("pelrenia").FullName;
        var missing = Run(Path.Combine(folder, "missing.sin"));
        Assert.Contains("File not found", missing);
        Assert.Contains("Usage:", missing);

        var txt = Path.Combine(folder, "script.txt");
        File.WriteAllText(txt, "Calculation\n");
        // The message prints the rejected extension upper-cased.
        Assert.Contains("Incorrect file extension : \".TXT\"", Run(txt));

        // An unknown flag after a valid script still gives its message and the usage.
        var wrong = Run(CopyTestScript(), "-I", "-Q");
        Assert.Contains("Invalid argument: -Q", wrong);
        Assert.Contains("Usage:", wrong);
    }

    [Fact]
    public void TerminalDetailPrintsTheStagesOfTheRun()
    {
        // TerminalDetail at the top of the script makes -I print the stages of the run, such as
        // the cell.
        var sin = CopyTestScript("detail", s => "TerminalDetail\n" + s);
        Assert.Contains("Cell: ", Run(sin, "-I"));
    }
}
