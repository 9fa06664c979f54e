/*
 * Checks that a path names an existing .sin file, reads it, and records its text, folder, bare
 * name and full path on the context. LoadTextFromContext later re-reads that full path just before
 * interpretation.
 */
namespace Pelrenia.Execution.Helpers
{
    using System;
    using System.IO;
    using BaseLibrary;

    /// <summary>
    /// Validates Pelrenia (.sin) files and loads their content into the
    /// execution context.
    /// </summary>
    public class PelreniaFileLoader
    {
        public virtual GOSResult ValidateFilePath(string file, PelreniaExecutionContext context)
        {
            try
            {
                if (!File.Exists(file))
                {
                    context.IsError = true;
                    return new GOSResult(false, "File not found: \"" + file + "\"");
                }

                // The comparison ignores case, so 'Model.Sin' is accepted; a path without an
                // extension gives an empty string and fails.
                var extension = Path.GetExtension(file).ToUpperInvariant();
                if (extension != ".SIN")
                {
                    context.IsError = true;
                    return new GOSResult(false, "Incorrect file extension : \"" + extension + "\"");
                }

                var text = FileMethods.ReadTXT(file);
                var folder = Path.GetDirectoryName(file);
                // A bare name such as 'model.sin' has an empty directory part, so outputs go to
                // the current directory instead.
                if (string.IsNullOrWhiteSpace(folder))
                {
                    folder = Environment.CurrentDirectory;
                }

                context.SinText = text;
                context.FolderPath = folder;
                context.FileName = Path.GetFileNameWithoutExtension(file);
                context.FileFullPath = file;
                return new GOSResult(true);
            }
            catch (Exception exception)
            {
                context.IsError = true;
                return new GOSResult(false, exception, "Failed to read Pelrenia file \"" + file + "\"");
            }
        }

        public virtual GOSResult LoadTextFromContext(PelreniaExecutionContext context)
        {
            // FileName is filled by ValidateFilePath, so this fails when parsing never validated a
            // file.
            if (string.IsNullOrWhiteSpace(context.FileName))
            {
                context.IsError = true;
                return new GOSResult(false, "No filename found in arguments");
            }

            try
            {
                var watcher = FileMethods.ReadTXTAsync(context.FileFullPath);
                // Blocks on the async read; whitespace-only content counts as blank and is an
                // error.
                var sinText = watcher.Result;
                if (string.IsNullOrWhiteSpace(sinText))
                {
                    context.IsError = true;
                    return new GOSResult(false, "Pelrenia file is blank");
                }

                context.SinText = sinText;
                return new GOSResult(true);
            }
            catch (Exception exception)
            {
                context.IsError = true;
                return new GOSResult(false, exception, "Failed to read Pelrenia text");
            }
        }
    }
}
