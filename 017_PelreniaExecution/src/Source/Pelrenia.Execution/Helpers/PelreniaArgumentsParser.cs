/*
 * Turns the command-line array into flags on a PelreniaExecutionContext and returns a GOSResult
 * saying whether the run may go on. Parse works by position: index 0 is either a standalone
 * command (help, test, update, manual, version) that ends parsing, or a .sin path that
 * PelreniaFileLoader validates and loads into the context. Index 1 may pick an interpreter mode,
 * and every later index must be an option flag. Failures print a message through the writer, set
 * context.IsError and return an unsuccessful result; help also returns unsuccessful, which makes
 * PelreniaClass print usage.
 */
namespace Pelrenia.Execution.Helpers
{
    using System;
    using System.IO;
    using System.Reflection;
    using BaseLibrary;

    /// <summary>
    /// Parses and validates the command-line arguments into the execution
    /// context.
    /// </summary>
    public class PelreniaArgumentsParser
    {
        private readonly PelreniaFileLoader fileLoader;
        private readonly TextWriter writer;

        public PelreniaArgumentsParser()
            : this(new PelreniaFileLoader(), Console.Out)
        {
        }

        /// <summary>
        /// The writer receives every user-facing message from this parser, so a StringWriter can be
        /// passed to capture them.
        /// </summary>
        public PelreniaArgumentsParser(PelreniaFileLoader fileLoader, TextWriter writer)
        {
            this.fileLoader = fileLoader;
            this.writer = writer;
        }

        public GOSResult Parse(string[] args, PelreniaExecutionContext context)
        {
            try
            {
                // A null or empty array counts as an error rather than a help request.
                if (args == null || args.Length == 0)
                {
                    this.writer.WriteLine("no argument");
                    context.IsError = true;
                    return new GOSResult(false, "no argument");
                }

                for (int i = 0; i < args.Length; i++)
                {
                    // Checked before each argument, so a context already flagged by earlier code
                    // stops parsing at once with a generic message.
                    if (context.IsError)
                    {
                        return new GOSResult(false, "Errors in arguments");
                    }

                    var arg = args[i];

                    // TryHandleFirstArgument returns true when its result is final, meaning a
                    // command or a failed file check. For a valid .sin path it returns false, and
                    // the continue below moves on to index 1.
                    if (i == 0 && TryHandleFirstArgument(args, arg, context, out var firstHandled))
                    {
                        return firstHandled;
                    }

                    if (i == 0)
                    {
                        continue;
                    }

                    // Modes are recognised only at index 1: 'model.sin -S -r' selects step mode
                    // with results, but 'model.sin -r -S' fails because -S at index 2 is not an
                    // option.
                    if (i == 1 && TryHandleInterpreterMode(arg, context))
                    {
                        continue;
                    }

                    if (TryHandleOption(arg, context))
                    {
                        continue;
                    }

                    // Anything unmatched ends parsing with an error, including a mode flag past
                    // index 1 or a second file path.
                    this.writer.WriteLine("Invalid argument: " + arg);
                    context.IsError = true;
                    return new GOSResult(false, "Invalid argument: " + arg);
                }

                return new GOSResult(true);
            }
            catch (Exception exception)
            {
                context.IsError = true;
                // Exceptions are turned into a failed result that carries the exception instead of
                // being rethrown.
                return new GOSResult(false, exception, "Failed to parse arguments");
            }
        }

        private bool TryHandleFirstArgument(string[] args, string arg, PelreniaExecutionContext context, out GOSResult result)
        {
            switch (arg)
            {
                case "-h":
                case "--help":
                    context.IsHelpRequested = true;
                    if (!EnsureOnlyOneArg(args, context, out result))
                    {
                        return true;
                    }
                    // Returning failure makes PelreniaClass print usage, which is how help gets
                    // shown.
                    result = new GOSResult(false, "help requested");
                    return true;
                case "-t":
                case "--test":
                    // Test preset: marathon mode with results and charts, no formatting and
                    // rewriting allowed, run on Test/test.sin under PelreniaFolder.
                    context.Mode = 'M';
                    context.IsWriteResult = true;
                    context.IsWriteCharts = true;
                    context.IsAdjustSyntax = false;
                    context.IsNoRewritePelrenia = false;
                    context.IsInterpret = true;
                    var testFile = Path.Combine(context.PelreniaFolder ?? string.Empty, "Test", "test.sin");
                    // The file is validated and loaded before the argument count is checked, so
                    // '-t extra' fills the context from test.sin and then fails.
                    var fileResult = this.fileLoader.ValidateFilePath(testFile, context);
                    if (!fileResult.Success)
                    {
                        this.ReportArgumentError(fileResult.Message);
                        result = fileResult;
                        return true;
                    }

                    if (!EnsureOnlyOneArg(args, context, out result))
                    {
                        return true;
                    }

                    result = new GOSResult(true);
                    return true;
                case "-u":
                case "--update":
                    context.IsUpdate = true;
                    // Only args[1] is inspected. '-u --code' enables code output together with the
                    // update, any other second argument fails, and arguments beyond index 1 are
                    // not examined.
                    if (args.Length > 1)
                    {
                        if (args[1] == "--code")
                        {
                            context.IsCode = true;
                            result = new GOSResult(true);
                            return true;
                        }

                        this.writer.WriteLine("Errors in arguments");
                        context.IsError = true;
                        result = new GOSResult(false, "Errors in arguments");
                        return true;
                    }

                    result = new GOSResult(true);
                    return true;
                case "-m":
                case "--manual":
                    context.IsManual = true;
                    if (!EnsureOnlyOneArg(args, context, out result))
                    {
                        return true;
                    }
                    result = new GOSResult(true);
                    return true;
                case "-v":
                case "--version":
                    // Uses the executing assembly when GetEntryAssembly returns null. The version
                    // is printed before the count check, so '-v x' prints it and then fails.
                    var entryVersion = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
                    this.writer.WriteLine($"Pelrenia version {entryVersion}");
                    if (!EnsureOnlyOneArg(args, context, out result))
                    {
                        return true;
                    }
                    result = new GOSResult(true);
                    return true;
                default:
                    var validation = this.fileLoader.ValidateFilePath(arg, context);
                    if (!validation.Success)
                    {
                        this.ReportArgumentError(validation.Message);
                        result = validation;
                        return true;
                    }

                    // A success result paired with a false return lets Parse go on with the
                    // remaining arguments for this file.
                    context.IsInterpret = true;
                    result = new GOSResult(true);
                    return false;
            }
        }

        /// <summary>
        /// Each mode stores a single character in context.Mode; when no mode flag is given, the
        /// context default 'I' stays.
        /// </summary>
        private static bool TryHandleInterpreterMode(string arg, PelreniaExecutionContext context)
        {
            switch (arg)
            {
                case "-I":
                case "--interpret":
                    context.Mode = 'I';
                    return true;
                case "-S":
                case "--step":
                    context.Mode = 'S';
                    return true;
                case "-W":
                case "--walk":
                    context.Mode = 'W';
                    return true;
                case "-M":
                case "--marathon":
                    context.Mode = 'M';
                    return true;
                default:
                    return false;
            }
        }

        private static bool TryHandleOption(string arg, PelreniaExecutionContext context)
        {
            switch (arg)
            {
                case "-r":
                case "--results":
                    context.IsWriteResult = true;
                    return true;
                case "-c":
                case "--charts":
                    context.IsWriteCharts = true;
                    return true;
                // --code has no short form and is also accepted directly after -u in
                // TryHandleFirstArgument.
                case "--code":
                    context.IsCode = true;
                    return true;
                case "-f":
                case "--format":
                    context.IsAdjustSyntax = true;
                    return true;
                case "-n":
                case "--norewrite":
                    context.IsNoRewritePelrenia = true;
                    return true;
                case "-z":
                // Order matters here: -z clears IsNoRewritePelrenia, so '-n -z' ends with
                // rewriting allowed while '-z -n' ends with it disabled.
                case "--all":
                    context.IsWriteResult = true;
                    context.IsWriteCharts = true;
                    context.IsAdjustSyntax = true;
                    context.IsNoRewritePelrenia = false;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Used by standalone commands that must be the only argument; any extra argument fails the
        /// whole parse.
        /// </summary>
        private bool EnsureOnlyOneArg(string[] args, PelreniaExecutionContext context, out GOSResult result)
        {
            if (args.Length > 1)
            {
                this.writer.WriteLine("Errors in arguments");
                context.IsError = true;
                result = new GOSResult(false, "Errors in arguments");
                return false;
            }

            result = new GOSResult(true);
            return true;
        }

        private void ReportArgumentError(string message)
        {
            // Empty messages are skipped, so a failed validation without a message prints nothing.
            if (!string.IsNullOrEmpty(message))
            {
                this.writer.WriteLine("Invalid argument:  " + message);
            }
        }
    }
}
