using Pelrenia.Execution;
using Xunit;

// Program.Main redirects the console and -t rewrites the bundled script beside the program: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelrenia.Tests;

/// <summary>Runs the program as the command line does, on copies of the bundled test script in temp folders.</summary>
internal static class ProgramRun
{
    /// <summary>Program.Main with these arguments; returns what it printed.</summary>
    public static string Run(params string[] args)
    {
        var output = new StringWriter();
        // Kept so the finally can put the console back even when Main throws; otherwise later
        // tests would print into this writer.
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            Program.Main(args);
        }
        finally
        {
            Console.SetOut(console);
        }

        // Read only after the console is restored, so the text holds everything Main printed.
        return output.ToString();
    }

    /// <summary>A temp folder with the bundled test script (changed by edit) and its data; returns the script's path.</summary>
    public static string CopyTestScript(string name = "nacl", Func<string, string>? edit = null)
    {
        // A new folder on each call, so outputs such as " - Errors.txt" from one test are never
        // seen by another.
        var folder = Directory.CreateTempSubdirectory("pelrenia").FullName;
        var test = Path.Combine(AppContext.BaseDirectory, "Test");
        File.Copy(Path.Combine(test, "test.xye"), Path.Combine(folder, "test.xye"));
        // The name sets the stem of every output file, e.g. "nacl - Results.txt".
        var sin = Path.Combine(folder, name + ".sin");
        var script = File.ReadAllText(Path.Combine(test, "test.sin"));
        // edit gets the script as shipped, not any copy changed by an earlier call.
        File.WriteAllText(sin, edit == null ? script : edit(script));
        return sin;
    }

    /// <summary>The path of an output the program writes beside the script.</summary>
    public static string Output(string sin, string suffix) =>
        Path.Combine(Path.GetDirectoryName(sin)!, Path.GetFileNameWithoutExtension(sin) + suffix);

    /// <summary>The results text the program wrote for the script (-r).</summary>
    public static string ResultsText(string sin) => File.ReadAllText(Output(sin, " - Results.txt"));
}
