namespace Pelrenia.Execution.Helpers
{
    using System;
    using System.IO;
    using System.Linq;
    using BaseLibrary;

    /// <summary>
    /// Runs the interpreter on the script of the context in the chosen mode
    /// and writes the errors found to "{FileName} - Errors.txt".
    /// </summary>
    public class PelreniaInterpreterRunner
    {
        private readonly TextWriter writer;

        public PelreniaInterpreterRunner()
            : this(Console.Out)
        {
        }

        public PelreniaInterpreterRunner(TextWriter writer)
        {
            this.writer = writer;
        }

        public virtual GOSResult Run(PelreniaExecutionContext context, IInterpreter interpreter)
        {
            interpreter.SetWorkFolder(context.FolderPath, context.FileName);
            interpreter.ExecuteTaskAsync(context.Mode, context.SinText).Wait();
            return this.WriteErrors(context, interpreter);
        }

        /// <summary>
        /// Writes the errors of the interpreter's last task to "{FileName} - Errors.txt"; fails on an error or exception.
        /// </summary>
        public GOSResult WriteErrors(PelreniaExecutionContext context, IInterpreter interpreter)
        {
            var errors = interpreter.GetErrors();
            if (errors.Count > 0)
            {
                context.IsError = true;
                var errorsPath = context.ResolveOutputPath(" - Errors.txt");
                var text = string.Join(Environment.NewLine, errors.Select(e => e.ErrorToString())) + Environment.NewLine;
                FileMethods.WriteTXT(errorsPath, ref text);
                this.writer.WriteLine("Errors written in \"" + errorsPath + "\"");
            }

            var exceptions = interpreter.GetExceptions();
            if (exceptions != null && exceptions.Count > 0)
            {
                return new GOSResult(false, exceptions.Peek(), "Exception during the interpretation");
            }

            return errors.Count > 0 ? new GOSResult(false, errors.Count + " errors found") : new GOSResult(true);
        }
    }
}
