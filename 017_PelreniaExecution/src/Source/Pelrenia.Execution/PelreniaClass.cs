/*
 * Drives one command-line run of Pelrenia: it owns the execution context and wires the helper
 * services together in a fixed order. Run calls Execute, reports failures that carry an exception,
 * and then always deletes the running flag. Execute creates the flag, stops if an update is in
 * progress, detects the platform, hooks progress output to the interpreter and parses the
 * arguments. It then runs the interpret or manual flow and finishes with update checks, returning
 * early when a step fails.
 */
namespace Pelrenia.Execution
{
    using System;
    using System.IO;
    using BaseLibrary;
    using Pelrenia.Basic;
    using Pelrenia.Execution.Helpers;
    using Pelrenia.Objects;

    public class PelreniaClass
    {
        private readonly PelreniaExecutionContext context;
        private readonly IInterpreter interpreter;
        private readonly Pelrenia.Objects.PelreniaTextServices textServices;
        private readonly PelreniaPlatformDetector platformDetector;
        private readonly PelreniaArgumentsParser argumentsParser;
        private readonly PelreniaHelpWriter helpWriter;
        private readonly PelreniaFileLoader fileLoader;
        private readonly PelreniaManualOpener manualOpener;
        private readonly PelreniaInterpreterRunner interpreterRunner;
        private readonly PelreniaPostInterpretProcessor postProcessor;
        private readonly PelreniaUpdateService updateService;
        private readonly PelreniaRunningFlag runningFlag;
        private readonly PelreniaExceptionReporter exceptionReporter;
        private readonly TextWriter writer = Console.Out;
        private Progress<PelreniaProgressArgument> pelreniaNotifier;

        public PelreniaClass()
          : this(null)
        {
        }

        public PelreniaClass(PelreniaExecutionContext context)
        {
            // A passed-in context lets callers preset values; otherwise a fresh one with default
            // values is used.
            this.context = context ?? new PelreniaExecutionContext();
            this.interpreter = new Interpreter();
            this.textServices = new Pelrenia.Objects.PelreniaTextServices();
            this.platformDetector = new PelreniaPlatformDetector();
            this.helpWriter = new PelreniaHelpWriter();
            this.fileLoader = new PelreniaFileLoader();
            // The parser gets the same loader instance, and both work on this.context, so the file
            // validated during parsing is the one RunInterpretFlow reloads.
            this.argumentsParser = new PelreniaArgumentsParser(this.fileLoader, Console.Out);
            this.manualOpener = new PelreniaManualOpener();
            this.interpreterRunner = new PelreniaInterpreterRunner();
            this.postProcessor = new PelreniaPostInterpretProcessor();
            this.updateService = new PelreniaUpdateService();
            this.runningFlag = new PelreniaRunningFlag();
            this.exceptionReporter = new PelreniaExceptionReporter();
        }

        public void Run(string[] args)
        {
            var result = Execute(args);
            // Only failures that carry an exception are printed and sent to the reporter; plain
            // failures are left to the step that produced them.
            if (!result.Success && result.Exception != null)
            {
                this.writer.WriteLine("Internal Error");
                this.writer.WriteLine(result.Exception.Message);
                this.exceptionReporter.Report(this.context, result.Exception);
            }

            // Runs after every outcome of Execute, because Execute catches all exceptions itself.
            this.runningFlag.Delete(this.context);
        }

        private GOSResult Execute(string[] args)
        {
            try
            {
                // Set first, because interpreter setup and the -t test path both read
                // PelreniaFolder.
                this.context.PelreniaFolder = ResolvePelreniaFolder();
                var runningFlagResult = this.runningFlag.Create(this.context);
                if (!runningFlagResult.Success)
                {
                    return runningFlagResult;
                }

                // An update in progress ends the run with success, so no further work is done.
                if (this.runningFlag.IsUpdating(this.context))
                {
                    return new GOSResult(true, "Pelrenia is updating, aborting run");
                }

                var platform = this.platformDetector.Detect(this.context);
                if (!platform.Success)
                {
                    return platform;
                }

                this.ConfigureInterpreter();

                // A failed parse, help included, prints usage and still runs the update checks;
                // the parse result and any exception it carries are dropped.
                var parseResult = this.argumentsParser.Parse(args, this.context);
                if (!parseResult.Success)
                {
                    this.helpWriter.WriteHelp();
                    return this.RunUpdateChecks();
                }

                var mainResult = this.ExecuteMainFlow();
                if (!mainResult.Success)
                {
                    return mainResult;
                }

                // Update checks run only after a successful main flow or a failed parse.
                return this.RunUpdateChecks();
            }
            catch (Exception exception)
            {
                return new GOSResult(false, exception, "Unhandled exception during Pelrenia run");
            }
        }

        private void ConfigureInterpreter()
        {
            // Progress<T> posts each report to the synchronization context captured here, or to
            // the thread pool when there is none, as in a plain console app.
            this.pelreniaNotifier = new Progress<PelreniaProgressArgument>(this.TerminalUpdate);
            this.interpreter.SetProgressNotification(this.pelreniaNotifier);
            this.interpreter.SetPelreniaFolder(this.context.PelreniaFolder);
        }

        private GOSResult ExecuteMainFlow()
        {
            // Interpretation takes precedence over the manual. A run with neither, such as -u or
            // -v, only records the elapsed time.
            if (this.context.IsInterpret)
            {
                var runResult = this.RunInterpretFlow();
                if (!runResult.Success)
                {
                    return runResult;
                }
            }
            else if (this.context.IsManual)
            {
                var manualResult = this.manualOpener.OpenManual(this.context);
                if (!manualResult.Success)
                {
                    return manualResult;
                }
            }

            this.context.ElapsedAtFinish = PelreniaStatic.SW.Elapsed;
            return new GOSResult(true);
        }

        private GOSResult RunInterpretFlow()
        {
            var readResult = this.fileLoader.LoadTextFromContext(this.context);
            if (!readResult.Success)
            {
                this.helpWriter.WriteHelp();
                return readResult;
            }

            // Formatting changes only the in-memory text that is about to be interpreted.
            if (this.context.IsAdjustSyntax && !string.IsNullOrEmpty(this.context.SinText))
            {
                this.context.SinText = this.textServices.AdjustFormatting(this.context.SinText, false);
            }

            // Removes the previous '{FileName} - Errors.txt' before interpreting, so an errors
            // file present afterwards belongs to this run; failed deletes are ignored.
            this.DeleteStaleErrorsFile();
            var interpretResult = this.interpreterRunner.Run(this.context, this.interpreter);
            if (!interpretResult.Success)
            {
                return interpretResult;
            }

            return this.postProcessor.Process(this.context, this.interpreter);
        }

        private void DeleteStaleErrorsFile()
        {
            var errorsPath = this.context.ResolveOutputPath(" - Errors.txt");
            try
            {
                if (!string.IsNullOrWhiteSpace(errorsPath) && File.Exists(errorsPath))
                {
                    File.Delete(errorsPath);
                }
            }
            catch
            {
            }
        }

        private GOSResult RunUpdateChecks()
        {
            var checkResult = this.updateService.CheckUpdate(this.context);
            if (!checkResult.Success)
            {
                return checkResult;
            }

            // With -u the update is applied after the check; otherwise the user is only told about
            // a pending version.
            if (this.context.IsUpdate)
            {
                return this.updateService.Update(this.context);
            }

            return this.updateService.NotifyPendingUpdate(this.context);
        }

        private static string ResolvePelreniaFolder()
        {
            // The application's base directory, where the Test folder and the chart template are
            // looked up.
            return AppContext.BaseDirectory;
        }

        private void TerminalUpdate(PelreniaProgressArgument arg)
        {
            // Uses Write rather than WriteLine, so the interpreter's own text decides the line
            // breaks.
            this.writer.Write(arg.Terminal.Substring(0));
        }
    }
}
