/*
 * Drives one interpreter session over an inscription text and hands its results to a caller.
 * ExecuteTaskAsync maps a mode character to a mode and runs one pass on a background task. The
 * pass is either the read, build and calculate pipeline of ProcessFilePelrenia, the results
 * report, or one of four profile-data extractions that reuse the objects left by the last build.
 * All passes share the pools object (errors, terminal, cancel flags, settings) and the lazily
 * created reader, builder, writer and report, so a results or extraction pass only yields data
 * after a file pass has built objects. An exception raised after a completed calculation is set
 * aside while data is extracted and put back afterwards. Most public getters read the builder's
 * objects and return empty, zero, NaN or null before a build.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Pelrenia.Basic;
using Pelrenia.FileTools;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects;
using Pelrenia.Objects.Data;
using Pelrenia.ProcessCodeBasic;

namespace Pelrenia
{
    /// <summary>
    /// Holds a whole session. The pools, the reader, builder, writer and report, and the extracted
    /// profile data all persist between commands until ResetCommand clears them, so a results or
    /// data command works on what the last file command built.
    /// </summary>
    public class Interpreter: IInterpreter
    {
        /// <summary>
        /// Never assigned here, so it keeps the default 0. It is the nesting level of this class's
        /// terminal messages, and detail lines use terminalLevel+1.
        /// </summary>
        private readonly short terminalLevel;
        private Reader reader;
        private Builder builder;
        private Writer writer;
        private Report report;
        /// <summary>
        /// Marks taken from PelreniaStatic.SW. ti is restarted at the start of each timed stage for
        /// its End [..ms] message, tti marks the start of a whole command, and t holds the
        /// command's total time printed at the end.
        /// </summary>
        private TimeSpan ti;
        private TimeSpan tti;
        private TimeSpan t;
        /// <summary>
        /// Created on the first recorded exception, so GetExceptions returns null until then.
        /// IncludeException appends exceptions in the order they were caught.
        /// </summary>
        private Queue<Exception> exceptions;
        /// <summary>
        /// Volatile because the passes write these flags on a Task.Run worker while the caller
        /// reads them through LastCalculationCompleted and HasPostCalculationExceptionError.
        /// calculationCompleted is true when the last file pass reached its final block without
        /// errors. postCalculationExceptionError is true when the first recorded exception came
        /// after such a completion.
        /// </summary>
        private volatile bool calculationCompleted;
        private volatile bool postCalculationExceptionError;
        /// <summary>
        /// Source of the exception that set postCalculationExceptionError, kept so that
        /// RestorePostCalculationExceptionError can write the same error back.
        /// </summary>
        private string postCalculationExceptionSource;
        /// <summary>
        /// Set to true at the start of ExecuteTaskAsync and back to false on each of its return
        /// paths, including the early returns on pending errors.
        /// </summary>
        public bool IsRunning
        {
            get { return isRunning; }
            set { isRunning = value; }
        }

        private bool isRunning;
        /// <summary>
        /// Passed to the report when results are generated and echoed by SetWorkFolder; empty until
        /// a work folder is set.
        /// </summary>
        private string workName = string.Empty;

        /// <summary>
        /// Filled by ProcessPhasesData, one entry per Experimental in builder order. The entry of
        /// an object that is not an Experimental stays null. The whole field is null before
        /// extraction, after ClearPelreniaResults, or without built objects. phaLabel is indexed
        /// the same way.
        /// </summary>
        private double[][][][] phaData;

        private string[][] phaLabel;

        /// <summary>
        /// Background extraction, filled by ProcessBackgroundsData for every DataXYE and indexed by
        /// Experimental like phaData.
        /// </summary>
        private double[][][][] backData;

        private string[][] backLabel;

        /// <summary>
        /// Reflection extraction: refData, refMillers and refLabels are filled together by
        /// ProcessReflectionsData, one entry per Experimental.
        /// </summary>
        private double[][][][] refData;

        private int[][][][] refMillers;

        private string[][] refLabels;

        /// <summary>
        /// White radiation extraction, filled by ProcessWhiteData with the same indexing.
        /// </summary>
        private double[][][][] whiteData;

        private string[][] whiteLabel;

        /// <summary>
        /// The latest pass started by ExecuteTaskAsync. IsBusy and ExecuteCancel look only at this
        /// task, and an early return on pending errors leaves it on the previous pass.
        /// </summary>
        private Task ExecuteTask;

        /// <summary>
        /// Shared state of the whole session: errors, alerts, terminal text, cancel flags,
        /// variables and every setting forwarded by the setters below. Reader, Builder, Writer and
        /// Report are all created with this same instance.
        /// </summary>
        private readonly IPools pools=new Pools();

        /// <summary>
        /// Interpreter class constructor
        /// </summary>
        /// <remarks>
        /// sets the number threads and the application folder as well, based
        /// in the location this method resides.
        /// </remarks>
        public Interpreter()
        {
            // Starts with one thread per processor; SetMaxDegreeOfParallelism can change the count
            // later.
            pools.CountThreadsWrite(Environment.ProcessorCount);
            // AppContext.BaseDirectory is the folder the application was loaded from, so the
            // Pelrenia folder defaults to it.
            SetPelreniaFolder(AppContext.BaseDirectory);
        }

        public bool IsBusy
        {
            // False before the first command, and false again once the latest task has completed,
            // whether it ran to completion, faulted or was cancelled.
            get { return ExecuteTask != null && !ExecuteTask.IsCompleted;}
        }

        public void SetProgressNotification(Progress<PelreniaProgressArgument> progressNotifier)
        {
            pools.SetNotifierIfNull(progressNotifier);
        }

        public void ExecuteCancel()
        {
            // Only a task whose status is Running is cancelled. A task still waiting to be
            // scheduled, or already finished, is left alone. ExecuteTaskAsync checks
            // pools.CancelAsyncRead() after its await to finish the cancel.
            if (ExecuteTask?.Status == TaskStatus.Running)
            {
                pools.CancelAsyncWrite(true, true);
            }
        }

        /// <summary>
        /// Runs one command. The mode character picks either a file pass (the final else branch) or
        /// a pass that works on already built objects, and every pass except the file one refuses
        /// to start while pools holds errors. After the await it restores a set-aside error,
        /// finishes a user cancel, and prints the error count and total time. An exception thrown
        /// by the pass is not rethrown; IncludeException queues it.
        /// </summary>
        public async Task ExecuteTaskAsync(char mode, string pelreniaText)
        {
            // Start of the whole command; t at the end is measured from here.
            tti = PelreniaStatic.SW.Elapsed;
            IsRunning = true;
            Pelrenia.Objects.ExecutionMode eMode = Objects.ExecutionModeExtensions.ToExecutionMode(mode);
            // The pattern binds before &&, so HoldPostCalculationExceptionError runs only for the
            // four extraction modes. It must run here, before the error checks below: it removes
            // the single error left by a post-calculation exception, which would otherwise block
            // the extraction.
            bool preserveException = eMode is Objects.ExecutionMode.PhaseData
                or Objects.ExecutionMode.BackgroundData or Objects.ExecutionMode.ReflectionData
                or Objects.ExecutionMode.WhiteRadiationData
                && HoldPostCalculationExceptionError();
            // Results need an error-free state. With errors, the command stops without starting a
            // task.
            if (eMode == Objects.ExecutionMode.Results)
            {
                if (pools.ErrorsCount() != 0)
                {
                    pools.TerminalWrite(terminalLevel, $"There is(are) {pools.ErrorsCount()} error(s). Impossible to get results");
                    IsRunning = false;
                    return;
                }
                // calculeResults runs on the thread pool; the await below observes its exceptions.
                ExecuteTask = Task.Run(() => calculeResults());
            }
            else if (eMode == Objects.ExecutionMode.PhaseData)
            {
                // The same guard as for results. By this point a set-aside post-calculation error
                // has already been cleared, so it does not block the extraction.
                if (pools.ErrorsCount() != 0)
                {
                    pools.TerminalWrite(terminalLevel, $"There is(are) {pools.ErrorsCount()} error(s). Impossible to process phases profile data");
                    IsRunning = false;
                    return;
                }
                ExecuteTask = Task.Run(() => ProcessPhasesData());
            }
            else if (eMode == Objects.ExecutionMode.BackgroundData)
            {
                if (pools.ErrorsCount() != 0)
                {
                    pools.TerminalWrite(terminalLevel, $"There is(are) {pools.ErrorsCount()} error(s). Impossible to process background data");
                    IsRunning = false;
                    return;
                }
                ExecuteTask = Task.Run(() => ProcessBackgroundsData());
            }
            else if (eMode == Objects.ExecutionMode.ReflectionData)
            {
                if (pools.ErrorsCount() != 0)
                {
                    pools.TerminalWrite(terminalLevel, $"There is(are) {pools.ErrorsCount()} error(s). Impossible to process reflections data");
                    IsRunning = false;
                    return;
                }
                ExecuteTask = Task.Run(() => ProcessReflectionsData());
            }
            else if (eMode == Objects.ExecutionMode.WhiteRadiationData)
            {
                if (pools.ErrorsCount() != 0)
                {
                    pools.TerminalWrite(terminalLevel, $"There is(are) {pools.ErrorsCount()} error(s). Impossible to process white radiation data");
                    IsRunning = false;
                    return;
                }
                ExecuteTask = Task.Run(() => ProcessWhiteData());
            }

            else
            {
                // A file command starts from a clean state. Both flags are reset before the pass,
                // so a stale completion cannot mark a new exception as post-calculation.
                calculationCompleted = false;
                postCalculationExceptionError = false;
                // Pending errors never block a file command. They are cleared here by a full
                // reset, which also drops the built content, the writer text and the extracted
                // data.
                if (pools.ErrorsCount() != 0)
                {
                    ResetCommand();
                }
                ExecuteTask = Task.Run(() => ProcessFilePelrenia(in mode, pelreniaText));
            }
            // Any exception escaping the pass is queued. If it is the first error,
            // IncludeException also records an error with code 1 and, when calculationCompleted is
            // already true, marks it as a post-calculation error.
            try
            {
                await ExecuteTask;
            }
            catch (Exception e)
            {
                IncludeException(e);
            }

            // Puts the held error back only if the extraction produced no error of its own;
            // otherwise the extraction's errors are what the caller sees.
            if (preserveException)
            {
                RestorePostCalculationExceptionError();
            }
            IsRunning = false;

            t = PelreniaStatic.SW.Elapsed-tti;
            // Cancel finalization. It runs whenever the cancel flag is still set after the pass,
            // whatever ended the pass.
            if (pools.CancelAsyncRead())
            {
                // A user interruption replaces any errors the aborted pass produced with a single
                // INTERRUPTED error and drops the post-calculation mark. A results command gets
                // only the terminal message and no error.
                if (pools.InterrupByUser)
                {
                    if (pools.ErrorsCount() != 0)
                    {
                        pools.ErrorsClear();
                    }

                    postCalculationExceptionError = false;
                    if (eMode != Objects.ExecutionMode.Results)
                    {
                        pools.ErrorsWrite(0, 0, GetType().Name,
                            String.Format(CultureInfo.InvariantCulture,
                                "INTERRUPTED by user"));
                    }
                    pools.TerminalWrite(terminalLevel, String.Format(CultureInfo.InvariantCulture,
                        $"...{Environment.NewLine}INTERRUPTED by user"));
                }

                // The flag is lowered and a new CancellationTokenSource installed, since a
                // cancelled token source stays cancelled. Without this, the next command would see
                // a token that is already cancelled.
                pools.CancelAsyncWrite(false, true);
                pools.SetCancelParallel(new System.Threading.CancellationTokenSource());
            }

            if (pools.ErrorsCount() > 0)
            {
                pools.TerminalWrite(terminalLevel, $"{pools.ErrorsCount()} ERRORS found");
            }
            
            pools.TerminalWrite(terminalLevel, $"===========total time {t.TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)}ms===========");
        }

        /// <summary>
        /// The read, build and calculate pipeline. Cancel checks sit between stages, and from the
        /// Uiso↔Uanis pass on, each step needs an error-free pool. On success in an optimization or
        /// interpret mode it computes esd, writes the updated inscription into the writer and
        /// applies the rigid-member rewrites.
        /// </summary>
        private void ProcessFilePelrenia(in char mode, string pelreniaText)
        {
            // A null text or a pending cancel makes the pass a no-op; ExecuteTaskAsync finishes
            // the cancel flag itself.
            if (pools.IsCancel || pelreniaText==null)
            {
                return;
            }
            // Starts the shape fold bookkeeping of this command; GetShapeFoldDecision reports on
            // it afterwards.
            pools.ShapeFold.BeginCommand();
            ti = PelreniaStatic.SW.Elapsed;

            string _pelreniaText = pelreniaText[..];
            // Whether the inscription already carries corrected esd is recorded before reading.
            pools.InscriptionHasCorrectedEsd = pools.TextServices.HasCorrectedEsd(_pelreniaText);

            string executionMessage = string.Empty;
            Pelrenia.Objects.ExecutionMode eMode = Objects.ExecutionModeExtensions.ToExecutionMode(mode);
            // Only these six modes run the pipeline. Any other mode character returns silently
            // before anything is printed.
            switch (eMode)
            {
                case Objects.ExecutionMode.Marathon:
                    executionMessage = "MARATHON";
                    break;
                case Objects.ExecutionMode.Walking:
                    executionMessage = "WALKING";
                    break;
                case Objects.ExecutionMode.Step:
                    executionMessage = "STEP";
                    break;
                case Objects.ExecutionMode.Interpret:
                    executionMessage = "INTERPRET";
                    break;
                case Objects.ExecutionMode.Reset:
                    executionMessage = "RESET";
                    break;
                case Objects.ExecutionMode.Derivatives:
                    executionMessage = "DERIVATIVES";
                    break;
                default:
                    return;
            }
            pools.TerminalWrite(terminalLevel,
                string.Format(CultureInfo.InvariantCulture, "{0} ({1})", executionMessage, DateTime.Now));

            // RESET is announced like the other modes, then clears all session state instead of
            // reading.
            if (eMode == Objects.ExecutionMode.Reset)
            {
                ResetCommand();
                return;
            }

            // Without a work folder, the pass records error 121 and stops before reading.
            if (string.IsNullOrWhiteSpace(pools.Folder))
            {
                pools.ErrorsWrite(0, 121,
                    "Interpreter", "");
                return;
            }

            try
            {
                {
                    ti = PelreniaStatic.SW.Elapsed;
                    // The reader is created once and reused across commands; ResetCommand clears
                    // its content rather than discarding it.
                    pools.TerminalWrite(terminalLevel,
                        $"Reading...");
                    (reader ?? (reader = new Reader(pools))).Read(pelreniaText);

                    pools.TerminalWrite(terminalLevel,
                        $"End [{(PelreniaStatic.SW.Elapsed - ti).TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)}ms]");
                }
            }
            catch (Exception e)
            {
                // A reading exception is queued but does not return, so the build below still runs
                // on whatever tokens the reader holds.
                IncludeException(e);
            }

            // Checked between stages, so a cancel during reading skips the build.
            if (pools.CancelAsyncRead())
            {
                return;
            }

            // The builder, also reused, turns the reader's tokens into the object pool. A build
            // exception is queued and ends the pass.
            try
            {
                (builder ?? (builder = new Builder(pools))).Build(reader.GetPelreniaToken());
            }
            catch (Exception e)
            {
                IncludeException(e);
                return;
            }

            if (pools.CancelAsyncRead())
            {
                return;
            }

            // Null objects mean nothing was built, so there is nothing to calculate or write.
            var objects = builder?.GetObjects();
            if (objects == null)
            {
                return;
            }

            //Uiso↔Uanis correction pass: the cells to rewrite produce the line replacements
            //applied to the inscription, and the run stops here with the corrected
            //inscription in the writer.
            if (pools.ErrorsCount() == 0)
            {
                // Only an error-free build gets the Uiso↔Uanis pass. The cells returned here are
                // the ones the pools list for rewriting.
                var rewrites = pools.GetInscriptionRewriteCells();
                if (rewrites.Count > 0)
                {
                    // uisoLines and uanisLines collect (line, text) replacements for each
                    // direction, and omittedLines collects line numbers from both directions. The
                    // cells fill all three lists, and RewriteUisoUanisDirectives consumes them.
                    var uisoLines = new System.Collections.Generic.List<(int, string)>();
                    var uanisLines = new System.Collections.Generic.List<(int, string)>();
                    var omittedLines = new System.Collections.Generic.List<int>();
                    //One sequential reservation for the whole pass, in inscription order:
                    //every cell keeps a distinct identifier.
                    var uanisIds = new Pelrenia.Crystallography.UanisIdentifierRegistry();
                    // A working copy. Each listed cell met while walking the inscription is
                    // removed from it, so what remains afterwards are the listed cells not reached
                    // through an Experimental's phases.
                    var toCorrect = new List<Pelrenia.Objects.ObjectBase>(rewrites);
                    // The walk follows inscription order because the registry is shared. A listed
                    // cell draws identifiers from it, while every other cell reserves the bases it
                    // uses in the same registry before later cells draw. Remove takes out one
                    // occurrence, so a listed cell reached a second time only reserves.
                    foreach (var c in CellsInInscriptionOrder(objects))
                    {
                        if (toCorrect.Remove(c))
                        {
                            c.CollectUisoToUanisRewrites(uisoLines, omittedLines, uanisIds);
                        }
                        else
                        {
                            c.ReserveUanisIdentifierBases(uanisIds);
                        }
                    }
                    // Listed cells not reached in the walk are converted last, after all the
                    // reservations made during the walk.
                    foreach (var c in toCorrect)
                    {
                        (c as Pelrenia.Objects.Crystallography.Cell)?.CollectUisoToUanisRewrites(uisoLines, omittedLines, uanisIds);
                    }
                    // The opposite direction runs over the full list in its own order and uses no
                    // identifier registry.
                    for (int k = 0; k < rewrites.Count; k++)
                    {
                        (rewrites[k] as Pelrenia.Objects.Crystallography.Cell)?.CollectUanisToUisoRewrites(uanisLines, omittedLines);
                    }

                    // When no cell produced any replacement, the pass falls through to the normal
                    // calculation.
                    if (uisoLines.Count > 0 || uanisLines.Count > 0 || omittedLines.Count > 0)
                    {
                        (writer ?? (writer = new Writer(pools))).Write(reader.GetPelreniaImplicitVariables());
                        // The writer renders the inscription from the reader's implicit variables.
                        // If it yields no text, the original inscription is corrected instead.
                        string writtenText = writer.GetText() ?? _pelreniaText;
                        string corrected = pools.PelreniaTextServices.RewriteUisoUanisDirectives(
                            writtenText, uisoLines, uanisLines, omittedLines);
                        writer.SetText(corrected);
                        pools.TerminalWrite(terminalLevel,
                            "Inscription modified (Uiso ↔ Uanis). Run the command again to interpret/optimize.");
                        // Returning here skips the whole calculation. The caller gets the
                        // corrected text through GetSinText and must run the command again.
                        return;
                    }
                }
            }

            if (pools.ErrorsCount() == 0)
            {
                // A declared restraint without any Experimental has no data to be fitted with. The
                // error is reported at the first declared restraint's line, and the pass stops.
                if (objects.Experimentals.Count == 0 && objects.Calculation.DeclaredRestraints.Count > 0)
                {
                    pools.ErrorsWrite(objects.Calculation.DeclaredRestraints[0].Line, 4110, "Restraint",
                        "A restraint needs observed data: add an Experimental or Data paragraph with a data file.");
                    return;
                }
                //The same rule for a bond-valence restraint declared in a cell.
                if (objects.Experimentals.Count == 0)
                {
                    // Bond-valence restraints live in cells, so they are searched through every
                    // phase cell, Simulation ones included.
                    var bondValenceRestraint = FirstBondValenceRestraint(objects);
                    if (bondValenceRestraint != null)
                    {
                        pools.ErrorsWrite(bondValenceRestraint.Line, 4110,
                            bondValenceRestraint is Pelrenia.Objects.Crystallography.BondValenceRestraintThermal
                                ? "BondValenceRestraintThermal"
                                : "BondValenceRestraint",
                            "A restraint needs observed data: add an Experimental or Data paragraph with a data file.");
                        return;
                    }
                }
                // The data stage runs only when there are Experimentals and the run is not
                // restricted to simulation. Otherwise control goes straight to the completion
                // block below, which still computes esd and writes the text in the optimization
                // and interpret modes.
                if (!pools.IsOnlyCalculeSimulation && objects.Experimentals.Count > 0)
                {
                    ti = PelreniaStatic.SW.Elapsed;
                    pools.TerminalWrite(terminalLevel,
                        $"Experimentals Processing...");

                    // Data files are prepared for every Experimental before anything is
                    // calculated. Each Experimental is cast directly to DataXYE, and a failing
                    // cast is queued like any other exception here, ending the pass.
                    for (int i = 0; i < objects.Experimentals.Count; i++)
                    {
                        try
                        {
                            ((DataXYE)objects.Experimentals[i]).ProcessDataFilesBeforeCalcule();

                            if (pools.IsCancel)
                            {
                                return;
                            }
                        }
                        catch (Exception e)
                        {
                            IncludeException(e);
                            return;
                        }
                    }

                    // The Experimentals are split in two groups. Interval models are computed on
                    // their own below; the rest go to the calculation together with the restraint
                    // block.
                    var toProcess = new List<ICalculeYc>();
                    var interval = new List<DataXYE>();
                    for (int i = 0; i < objects.Experimentals.Count; i++)
                    {
                        if (((DataXYE)objects.Experimentals[i]).IsIntervalModel)
                        {
                            interval.Add((DataXYE)objects.Experimentals[i]);
                        }
                        else
                        {
                            toProcess.Add(objects.Experimentals[i]);
                        }
                    }

                    //Restraints are terms of the single cost function, composed here.
                    var restraints = restraintProvider?.Invoke(pools) ?? ComposeRestraints(objects);
                    // Composing restraints can write errors (see BondValenceTerms) but does not
                    // stop the pass. Those errors only keep calculationCompleted false later and
                    // skip the esd and writer block.
                    if (pools.IsCancel)
                    {
                        return;
                    }
                    // The block, possibly null, is set on the calculation even when it has no
                    // points. SetCycleHooks then registers each thermal geometry once, because
                    // Distinct removes a geometry shared by several cells.
                    objects.Calculation.SetRestraints(restraints);

                    //The thermal cell geometries take part in the refinement cycle, each once.
                    objects.Calculation.SetCycleHooks(
                        PhaseCells(objects)
                            .Select(c => c.Geometry)
                            .Where(g => g.HasThermal)
                            .Distinct()
                            .Cast<Pelrenia.Math.Nodes.IRefinementCycleHook>()
                            .ToList());

                    //Restraints need observed data to be fitted with; with data, the
                    //restraint block joins the calculation when it has points.
                    if (restraints != null && restraints.Count > 0)
                    {
                        // With restraints but only interval-model data, nothing would be fitted,
                        // so the restraint error is raised at the first term's line.
                        if (toProcess.Count == 0)
                        {
                            pools.ErrorsWrite(restraints.Terms[0].Line, 4110, "Restraint",
                                "A restraint needs observed data: add an Experimental or Data paragraph with a data file.");
                            return;
                        }
                        // The restraint block joins toProcess as one more data set only when it
                        // contributes points. With zero points it is still set on the calculation
                        // above.
                        if (restraints.NPoints > 0)
                        {
                            toProcess.Add(restraints);
                        }
                    }

                    try
                    {
                        // Interval models are computed before the main calculation, each followed
                        // by a cancel check.
                        for (int i = 0; i < interval.Count; i++)
                        {
                            interval[i].CalculeIntervalModel();
                            if (pools.IsCancel)
                            {
                                return;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        IncludeException(e);
                        return;
                    }

                    // Nothing is calculated when every Experimental is an interval model and no
                    // restraint point exists.
                    if (toProcess.Count > 0)
                    {
                        try
                        {
                            // Calcule receives the raw mode character; false means the run failed.
                            if (!objects.Calculation.Calcule(toProcess, mode))
                            {
                                // An async cancel suppresses all the failure handling below;
                                // ExecuteTaskAsync finishes the cancel.
                                if (!pools.IsCancelAsync)
                                {
                                    if (eMode == Objects.ExecutionMode.Marathon ||
                                        eMode == Objects.ExecutionMode.Walking ||
                                        eMode == Objects.ExecutionMode.Step)
                                    {
                                        // Statistics are reset only when Chi2 is a number; a NaN
                                        // Chi2 is left as it is.
                                        if (!BaseLibrary.Numbers.NumbersMethods.IsNaN(objects.Calculation.Chi2))
                                        {
                                            objects.Calculation.ResetStatistics();
                                        }

                                        pools.TerminalWrite(terminalLevel,
                                            "Problems were encountered when trying to process the objects again.");
                                        // Error 4210 is added only when the failure left no error
                                        // of its own, so a specific error is not hidden behind the
                                        // generic one.
                                        if (pools.ErrorsCount() == 0)
                                        {
                                            pools.ErrorsWrite(0, 4210, string.Empty,
                                                "Errors was found when running otimization routine");
                                        }

                                        // Even after a failed optimization, when LastRun reports
                                        // that the best cycle was not recomputed, the inscription
                                        // is still written and the rigid members rewritten.
                                        if (objects.Calculation.LastRun.BestCycleNotRecomputed)
                                        {
                                            (writer ?? (writer = new Writer(pools)))
                                                .Write(reader.GetPelreniaImplicitVariables());
                                            ApplyRigidMemberRewrites();
                                        }
                                    }
                                    else if (eMode == Objects.ExecutionMode.Interpret)
                                    {
                                        // A failed interpret that left no error clears the whole
                                        // session, then adds error 4210 if the reset itself left
                                        // none.
                                        pools.TerminalWrite(terminalLevel,
                                            "Problems were encountered running the Interpret routine.");
                                        if (pools.ErrorsCount() == 0)
                                        {
                                            ResetCommand();
                                            if (pools.ErrorsCount() == 0)
                                            {
                                                pools.ErrorsWrite(0, 4210, string.Empty,
                                                    "Errors was found when running Interpret routine");
                                            }
                                        }
                                    }
                                }
                                // After any failure the pass ends here, skipping the esd and
                                // writer block.
                                return;
                            }

                            if (pools.IsCancel)
                            {
                                return;
                            }
                        }
                        catch (Exception e)
                        {
                            IncludeException(e);
                            return;
                        }
                        finally
                        {
                            // Runs whether Calcule succeeded, failed or threw, so the optimize
                            // flag is always lowered.
                            if (pools.IsOptimize)
                            {
                                pools.SetIsOptimize(false);
                            }
                        }
                    }

                    {
                        // Total time of the data stage, followed by the last cancel check before
                        // completion.
                        pools.TerminalWrite(terminalLevel,
                            $"End [{(PelreniaStatic.SW.Elapsed-ti).TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)}ms]");
                        if (pools.CancelAsyncRead())
                        {
                            return;
                        }
                    }
                }

                {
                    // Reached both after a calculation and when no data stage ran. The flag is set
                    // before the hook, so an exception thrown by AfterCalculationFault escapes the
                    // pass and is recorded by ExecuteTaskAsync as a post-calculation exception.
                    calculationCompleted = pools.ErrorsCount() == 0;
                    pools.AfterCalculationFault?.Invoke();
                    if (pools.TerminalDetail)
                    {
                        ti = PelreniaStatic.SW.Elapsed;
                    }

                    if (pools.ErrorsCount() == 0)
                    {
                        // Esd and text writing happen only in the four modes listed here.
                        // DERIVATIVES stops after setting the flag.
                        if (eMode == Objects.ExecutionMode.Marathon ||
                            eMode == Objects.ExecutionMode.Walking ||
                            eMode == Objects.ExecutionMode.Step ||
                            eMode == Objects.ExecutionMode.Interpret)
                        {
                            ti = PelreniaStatic.SW.Elapsed;
                            objects.Calculation.CalculeESD();
                            if (pools.TerminalDetail)
                            {
                                pools.TerminalWrite(terminalLevel+1,
                                    $"Calcula o ESD de cada variável dependente[{(PelreniaStatic.SW.Elapsed-ti).TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)}ms]");
                            }
                            // Corrected esd are stamped before the writer renders the text.
                            // afterRefinement is false for INTERPRET, so fitted variables keep
                            // their corrected esd there, and only equation variables are cleared
                            // and recomputed.
                            StampCorrectedEsd(objects, eMode != Objects.ExecutionMode.Interpret);
                            (writer ?? (writer = new Writer(pools)))
                                .Write(reader.GetPelreniaImplicitVariables());
                            // The rigid-member rewrites edit the writer's text, so they must
                            // follow Write.
                            ApplyRigidMemberRewrites();
                            if (pools.TerminalDetail)
                            {
                                pools.TerminalWrite(terminalLevel,
                                    $"{GetType().Name}: Escrevendo no texto pelrenia [{(PelreniaStatic.SW.Elapsed-ti).TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)}ms]");
                            }

                        }
                    }
                }
            }
        }

        //Clears the corrected esd of the dependent variables (and of the fitted ones
        //after a refinement); when the robust esd is written to the inscription, the
        //fitted leaves get their corrected esd and the dependent variables the one
        //propagated from them.
        private void StampCorrectedEsd(PoolObjects objects, bool afterRefinement)
        {
            // Collects the equation-driven variables whose esd will be propagated. Fitted
            // variables are never collected here.
            var withEquation = new List<Variable>();
            foreach (var variable in pools.VariablesRead().Values)
            {
                if (variable == null)
                {
                    continue;
                }

                // After a refinement, the fitted variables' corrected esd are cleared so that a
                // value from an earlier run cannot survive. After INTERPRET they are kept.
                if (variable.IsFit)
                {
                    if (afterRefinement)
                    {
                        variable.SetCorrectedEsd(double.NaN);
                    }
                    continue;
                }
                // A variable that is neither fitted nor equation-driven keeps its corrected esd
                // untouched.
                if (string.IsNullOrWhiteSpace(variable.Fields.Equation))
                {
                    continue;
                }

                // Cleared before propagation, so a skipped or failed propagation leaves NaN rather
                // than a stale value.
                variable.SetCorrectedEsd(double.NaN);
                withEquation.Add(variable);
            }

            // Each early return from here on leaves the NaN values set above in place.
            if (!pools.WriteRobustEsdToInscription || pools.DisableRobustEsdShadow ||
                pools.IsCancel)
            {
                return;
            }

            var pass = new CorrectedEsdPass(pools);
            var robust = objects.Calculation.GetRobustCovariance();
            // Without a correction, the plain esd stand and the corrected ones stay NaN.
            if (!pass.HasCorrection(robust))
            {
                return;
            }

            // A null leaf list carries the reason in correctionMessage.
            var leaves = pass.Leaves(robust, out var correctionMessage);
            if (leaves == null)
            {
                pools.TerminalWrite(terminalLevel,
                    $"Corrected esd not written to the inscription: {correctionMessage}");
                return;
            }

            // Fitted leaves get the corrected value only after a refinement and only with a robust
            // covariance; leaves of non-fitted variables are skipped.
            if (afterRefinement && robust != null)
            {
                foreach (var leaf in leaves)
                {
                    if (leaf.Variable.IsFit)
                    {
                        leaf.Variable.SetCorrectedEsd(leaf.Corrected);
                    }
                }
            }

            if (withEquation.Count == 0)
            {
                return;
            }

            // The dual track fills propagated in withEquation order. The values are applied only
            // after the whole propagation succeeded, so a failure leaves every equation variable
            // at NaN.
            var propagated = new double[withEquation.Count];
            string error = PropagateCorrectedEsd(objects, pass, leaves, robust, withEquation,
                propagated, false);
            if (error != null)
            {
                pools.TerminalWrite(terminalLevel,
                    $"Corrected esd not written to the inscription: {error}");
                return;
            }
            for (int i = 0; i < withEquation.Count; i++)
            {
                withEquation[i].SetCorrectedEsd(propagated[i]);
            }
        }

        /// <summary>
        /// Propagates the corrected esd of the leaves to the variables written with an
        /// equation: through the dual track, or through the parameter covariance when
        /// shadow is set. Returns the reason of a failure, or null on success with
        /// 'propagated' filled in withEquation order.
        /// </summary>
        private string PropagateCorrectedEsd(PoolObjects objects, CorrectedEsdPass pass,
            IReadOnlyList<CorrectedEsdPass.Leaf> leaves, RobustCovarianceResult robust,
            List<Variable> withEquation, double[] propagated, bool shadow)
        {
            // The combination name passed to the pass: "corrected" without a robust covariance,
            // "robust" with one.
            string combination = robust == null ? "corrected" : "robust";
            if (!shadow)
            {
                // The callback copies each variable's DualCorrectedEsd into propagated. The method
                // returns the pass's failure reason, or null.
                return pass.RunDual(objects, leaves, combination, () =>
                {
                    for (int i = 0; i < withEquation.Count; i++)
                    {
                        propagated[i] = withEquation[i].DualCorrectedEsd;
                    }
                    return true;
                });
            }

            // Shadow track. The parameter covariance is corrected with the leaves, and during the
            // run each variable's ordinary ESD is read as its propagated value.
            var covariance = objects.Calculation.GetParameterCovariance();
            return pass.Run(objects, leaves,
                CorrectedEsdPass.CorrectedCovariance(robust, covariance, leaves),
                pools.ParameterCovarianceRead(), combination, () =>
                {
                    for (int i = 0; i < withEquation.Count; i++)
                    {
                        propagated[i] = withEquation[i].ESD;
                    }
                    return true;
                });
        }

        //The shadow and dual propagated esd of every equation-driven variable, for the
        //tests. Null when there is no correction or a propagation fails.
        internal IReadOnlyList<(string Identifier, double Shadow, double Dual)> CorrectedEsdOracle()
        {
            // Repeats the leaf selection of StampCorrectedEsd and runs both tracks, but calls no
            // SetCorrectedEsd, so the stamped values are left as they are.
            var objects = builder?.GetObjects();
            if (objects == null)
            {
                return null;
            }
            var pass = new CorrectedEsdPass(pools);
            var robust = objects.Calculation.GetRobustCovariance();
            if (!pass.HasCorrection(robust))
            {
                return null;
            }
            var leaves = pass.Leaves(robust, out _);
            if (leaves == null)
            {
                return null;
            }
            var withEquation = pools.VariablesRead().Values
                .Where(v => v != null && !v.IsFit && !string.IsNullOrWhiteSpace(v.Fields.Equation))
                .ToList();
            var shadow = new double[withEquation.Count];
            var dual = new double[withEquation.Count];
            // The || short-circuits: a failed shadow run skips the dual run, and either failure
            // yields null.
            if (PropagateCorrectedEsd(objects, pass, leaves, robust, withEquation, shadow, true) != null
                || PropagateCorrectedEsd(objects, pass, leaves, robust, withEquation, dual, false) != null)
            {
                return null;
            }
            return withEquation.Select((v, i) => (v.Identifier, shadow[i], dual[i])).ToList();
        }

        /// <summary>
        /// Phases of all Experimentals come first, then those of Simulations; objects that are not
        /// ExperimentalBase are skipped by OfType.
        /// </summary>
        internal IReadOnlyList<Pelrenia.Objects.Diffraction.Phase> PhasesForTests()
        {
            var objects = builder?.GetObjects();
            if (objects == null)
            {
                return Array.Empty<Pelrenia.Objects.Diffraction.Phase>();
            }

            var list = new List<Pelrenia.Objects.Diffraction.Phase>();
            foreach (var experimental in
                objects.Experimentals.Concat(objects.Simulation).OfType<ExperimentalBase>())
            {
                list.AddRange(experimental.Phases);
            }
            return list;
        }

        //The Experimentals and Simulations in the inscription's own order.
        internal IReadOnlyList<ExperimentalBase> ExperimentalsForTests()
        {
            var objects = builder?.GetObjects();
            if (objects == null)
            {
                return Array.Empty<ExperimentalBase>();
            }

            var list = new List<ExperimentalBase>();
            list.AddRange(objects.Experimentals.Concat(objects.Simulation).OfType<ExperimentalBase>());
            return list;
        }

        /// <summary>
        /// The reader and builder instances survive and are reused by the next command; only their
        /// content is cleared, and pools.Clear comes last.
        /// </summary>
        private void ResetCommand()
        {
            ClearPelreniaResults();
            reader?.Clear();
            builder?.Clear();
            pools.Clear();
        }

        /// <summary>
        /// Clears the report, the writer's text and the extracted profile data.
        /// </summary>
        private void ClearPelreniaResults()
        {
            report?.Clear();
            writer?.Clear();

            phaData = null;
            phaLabel = null;
            backData = null;
            backLabel = null;
            refData = null;
            refMillers = null;
            refLabels = null;
            whiteData = null;
            whiteLabel = null;
        }

        /// <summary>
        /// The reset happens before the folder changes, so nothing built for the previous work
        /// remains.
        /// </summary>
        public void SetWorkFolder(string folder, string name)
        {
            ResetCommand();
            pools.SetFolder(folder);
            workName = name;
            pools.TerminalWrite(terminalLevel,
                $"Set new work \"{workName}\"");
        }

        public void SetPelreniaFolder(string path)
        {
            pools.PelreniaFolder = path;
        }

        /// <summary>
        /// sets the flag to do not calculate the simulation
        /// </summary>
        /// <param name="value">new boolean value</param>
        public void SetIsNoSimulationCalcule(bool value)
        {
            pools.SetIsNoCalculeSimulation(value);
        }

        public void SetIsOnlySimulationCalcule(bool value)
        {
            pools.SetIsOnlyCalculeSimulation(value);
        }

        /// <summary>
        /// returns all terminal messages written, all detailed information
        /// about the data file reading and general processing will be available.
        /// </summary>
        /// <returns>All terminal messages</returns>
        public string GetTerminal()
        {
            return pools.TerminalRead();
        }

        public IReadOnlyList<Error> GetErrors()
        {
            return pools.ErrorsRead();
        }

        public IReadOnlyList<Error> GetAlerts()
        {
            // ToArray returns a new array, so alerts added later do not change what the caller
            // holds.
            return pools.AlertsRead().ToArray();
        }

        public void ClearAlerts()
        {
            pools.AlertsClear();
        }

        /// <summary>
        /// returns the corrected Pelrenia text after read and build successfully
        /// </summary>
        /// <returns>Pelrenia with suficiente information to build it</returns>
        public string GetSinText()
        {
            // Null until a pass writes text, and emptied by ClearPelreniaResults.
            return writer?.GetText();
        }

        //Rewrites the rigid member coordinates of the text in the writer.
        private void ApplyRigidMemberRewrites()
        {
            // Works on the writer's current text. Nothing happens without text or without
            // rewrites.
            string current = writer?.GetText();
            if (current == null || current.Length == 0)
            {
                return;
            }

            // No edited-number lookup is given, so no numbers are read from a text.
            var rewrites = CollectRigidMemberRewrites(null);
            if (rewrites.Count == 0)
            {
                return;
            }

            string rewritten = RewriteRigidMembers(current, rewrites);
            // RewriteRigidMembers returns the same string instance when it changes nothing, so
            // this reference check skips a needless SetText.
            if (!ReferenceEquals(rewritten, current))
            {
                writer.SetText(rewritten);
            }
        }

        /// <summary>
        /// Applies the rigid member coordinate rewrite to an edited inscription text,
        /// using the numbers entered in its parameters. Returns the text unchanged
        /// when nothing applies.
        /// </summary>
        public string RewriteRigidMembersForEditedText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            //The entered literal of each parameter, read off the inscription being edited.
            var tokens = new Dictionary<(int line, int order), double>();
            // EnumerateParameterSpans takes the text by ref. Only Expression, Fit and Number spans
            // are read for a literal here.
            foreach (var span in pools.PelreniaTextServices.EnumerateParameterSpans(ref text))
            {
                switch (span.Type)
                {
                    case ProcessTextServices.NodeType.Expression:
                    case ProcessTextServices.NodeType.Fit:
                    case ProcessTextServices.NodeType.Number:
                        if (TryReadParameterNumber(text.AsSpan(span.Offset, span.Length), out double literal))
                        {
                            // TryAdd keeps the first literal when two spans share a (line, order)
                            // key.
                            tokens.TryAdd((span.Line, span.Order), literal);
                        }
                        break;
                }
            }

            // The lookup answers null for any position that had no readable number.
            var rewrites = CollectRigidMemberRewrites(
                (line, order) => tokens.TryGetValue((line, order), out double value) ? value : null);
            return rewrites.Count == 0 ? text : RewriteRigidMembers(text, rewrites);
        }

        /// <summary>
        /// The rigid member rewrites of every Experimental composed into one list.
        /// </summary>
        private System.Collections.Generic.List<Pelrenia.Objects.Crystallography.RigidMemberRewrite> CollectRigidMemberRewrites(
            Func<int, int, double?> editedNumber)
        {
            // Returns an empty list without built objects. Experimentals that are not
            // ExperimentalBase add nothing.
            var rewrites = new System.Collections.Generic.List<Pelrenia.Objects.Crystallography.RigidMemberRewrite>();
            var objects = builder?.GetObjects();
            if (objects == null)
            {
                return rewrites;
            }

            foreach (var experimental in objects.Experimentals)
            {
                (experimental as ExperimentalBase)?.CollectRigidMemberRewrites(rewrites, editedNumber);
            }
            return rewrites;
        }

        //The spans are enumerated from the text being rewritten, keyed by (line, order).
        private string RewriteRigidMembers(string text, System.Collections.Generic.List<Pelrenia.Objects.Crystallography.RigidMemberRewrite> rewrites)
        {
            // Spans are taken from the text being rewritten, so the (line, order) positions match
            // this text; the first span per key wins.
            var spanAt = new System.Collections.Generic.Dictionary<(int line, int order), Pelrenia.Objects.ParameterSpan>();
            foreach (var span in pools.PelreniaTextServices.EnumerateParameterSpans(ref text))
            {
                spanAt.TryAdd((span.Line, span.Order), span);
            }

            // applied remembers the value given to each coordinate, so a coordinate shared by two
            // RigidBody entries is set once. changes gathers the replacements, which are applied
            // in one call at the end.
            var applied = new System.Collections.Generic.Dictionary<(int, int), double>();
            var warnedBodies = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            var changes = new System.Collections.Generic.List<(int line, int order, string text)>();
            foreach (var rewrite in rewrites)
            {
                // Non-finite values, and positions with no span in this text, are skipped
                // silently.
                if (!double.IsFinite(rewrite.Value) || !spanAt.TryGetValue((rewrite.Line, rewrite.Order), out var span))
                {
                    continue;
                }

                switch (span.Type)
                {
                    case ProcessTextServices.NodeType.Number:
                        // The first rewrite of a position wins. A later one differing by more than
                        // 1e-12 (for example 0.25 then 0.2500001) only prints a warning, and equal
                        // values pass quietly.
                        if (applied.TryGetValue((rewrite.Line, rewrite.Order), out double later))
                        {
                            if (System.Math.Abs(later - rewrite.Value) > 1e-12)
                            {
                                pools.TerminalWrite(1,
                                    $"WARNING: the coordinate in line {rewrite.Line + 1} belongs to more than one RigidBody, and the RigidBody {rewrite.Body} asks for another value; it keeps the first one");
                            }
                        }
                        else
                        {
                            // The value is recorded before comparing, so a position already
                            // holding the target value within 1e-12 still counts as claimed but
                            // adds no change. A literal that cannot be read is always replaced.
                            applied[(rewrite.Line, rewrite.Order)] = rewrite.Value;
                            if (!TryReadParameterNumber(text.AsSpan(span.Offset, span.Length), out double current) ||
                                !(System.Math.Abs(current - rewrite.Value) <= 1e-12))
                            {
                                // The "R" round-trip format with the invariant culture writes a
                                // number that parses back to the same double.
                                changes.Add((rewrite.Line, rewrite.Order,
                                    rewrite.Value.ToString("R", CultureInfo.InvariantCulture)));
                            }
                        }
                        break;
                    default:
                        //Any other written form is not rewritten: said once per body, and
                        //only when the value differs from the current one.
                        if (System.Math.Abs(rewrite.Value - rewrite.Current) > 1e-12 &&
                            warnedBodies.Add(rewrite.Body))
                        {
                            pools.TerminalWrite(1,
                                $"WARNING: the RigidBody {rewrite.Body} has member coordinates written as expressions or variables, which are not rewritten when the cell changes; write numbers or a ReferenceCell");
                        }
                        break;
                }
            }

            // Unchanged text is returned as the same instance, which ApplyRigidMemberRewrites
            // relies on.
            return changes.Count == 0 ? text : pools.PelreniaTextServices.ReplaceParameterTokens(text, changes);
        }

        //Reads the number of a parameter token: a leading free marker and anything
        //from the first '{' on are skipped.
        internal static bool TryReadParameterNumber(ReadOnlySpan<char> token, out double value)
        {
            // Example: " @0.3333{b} " is trimmed, loses the leading @, is cut at '{' and parses as
            // 0.3333. Only one marker is removed, and it must be the first non-blank character.
            token = token.Trim();
            if (token.Length > 0
                && token[0] is '!' or '#' or '$' or '&' or '@')
            {
                token = token[1..];
            }
            int oneMarker = token.IndexOf('{');
            if (oneMarker >= 0)
            {
                token = token[..oneMarker];
            }
            // NumberStyles.Float accepts a sign, a decimal point, an exponent and surrounding
            // blanks, but no thousands separators. The invariant culture fixes '.' as the decimal
            // separator whatever the machine's locale.
            return double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// returns the 'chi-square' of the last calculation, or 0 without one.
        /// </summary>
        /// <returns></returns>
        public double GetChi2()
        {
            // Returns 0 when nothing was built, where GetRwp and GetSsr return NaN.
            var objects = builder?.GetObjects();
            if (objects != null && objects.Calculation!=null)
            {
                return objects.Calculation.Chi2;
            }

            return 0;
        }

        public double GetRwp()
        {
            var objects = builder?.GetObjects();
            if (objects != null && objects.Calculation!=null)
            {
                return objects.Calculation.Rwp;
            }

            return double.NaN;
        }

        /// <summary>
        /// The weighted squared residual of the last calculation, NaN without one.
        /// </summary>
        /// <returns></returns>
        public double GetSsr()
        {
            var objects = builder?.GetObjects();
            if (objects != null && objects.Calculation != null)
            {
                return objects.Calculation.Ssr;
            }

            return double.NaN;
        }

        /// <summary>
        /// One entry per Experimental in builder order, with X, Y, Yc and Yb taken as stored, and
        /// Re read through a cast to DataXYE. Without objects, every array is empty rather than
        /// null.
        /// </summary>
        public PelreniaChartData GetChartData()
        {
            var objects = builder?.GetObjects();

            double[][][] xss, yss, ycs, ybs, res;
            if (objects == null)
            {
                xss = Array.Empty<double[][]>();
                yss = Array.Empty<double[][]>();
                ycs = Array.Empty<double[][]>();
                ybs = Array.Empty<double[][]>();
                res = Array.Empty<double[][]>();
            }
            else
            {
                var count = objects.Experimentals.Count;
                xss = new double[count][][];
                yss = new double[count][][];
                ycs = new double[count][][];
                ybs = new double[count][][];
                res = new double[count][][];
                for (int i = 0; i < count; i++)
                {
                    xss[i] = objects.Experimentals[i].X;
                    yss[i] = objects.Experimentals[i].Y;
                    ycs[i] = objects.Experimentals[i].Yc;
                    ybs[i] = objects.Experimentals[i].Yb;
                    res[i] = ((DataXYE)objects.Experimentals[i]).Re;
                }
            }
            // Labels, the changed flag and Chi2 come from the public getters and follow the same
            // builder order as the arrays.
            return new PelreniaChartData(xss, yss, ycs, ybs, res, GetExperimentalLabels(),
                IsExperimentalChanged(), GetChi2());
        }

        /// <summary>
        /// Null without objects. An Experimental that is not a DataXYE gets a null entry.
        /// </summary>
        public double[][][] GetExperimentalErrors()
        {
            var objects = builder?.GetObjects();
            if (objects == null)
            {
                return null;
            }

            var count = objects.Experimentals.Count;
            var ess = new double[count][][];
            for (int i = 0; i < count; i++)
            {
                ess[i] = (objects.Experimentals[i] as DataXYE)?.E;
            }

            return ess;
        }

        /// <summary>
        /// Copies of the weights of each Experimental, one row per measurement; a
        /// missing row is returned empty. Null without parsed objects.
        /// </summary>
        /// <returns></returns>
        public double[][][] GetExperimentalWeights()
        {
            // Rows are cloned, so the caller cannot change the stored weights. An Experimental
            // without weights, or one that is not a DataXYE, leaves its whole entry null, while a
            // null row inside becomes an empty array.
            var objects = builder?.GetObjects();
            if (objects == null)
            {
                return null;
            }

            var count = objects.Experimentals.Count;
            var weights = new double[count][][];
            for (int i = 0; i < count; i++)
            {
                var experimental = objects.Experimentals[i] as DataXYE;
                var current = experimental?.W;
                if (current != null)
                {
                    weights[i] = new double[current.Length][];
                    for (int j = 0; j < current.Length; j++)
                    {
                        weights[i][j] = current[j] != null
                            ? (double[])current[j].Clone()
                            : Array.Empty<double>();
                    }
                }
            }

            return weights;
        }

        //Every cell bound to a phase of an Experimental, in inscription order.
        private static IEnumerable<Pelrenia.Objects.Crystallography.Cell> CellsInInscriptionOrder(PoolObjects objects)
        {
            // Only Experimentals are walked, unlike PhaseCells, which adds Simulations. A cell
            // used by several phases is yielded each time, and phases without a cell are skipped.
            // The sequence is lazy and is walked anew by each caller.
            foreach (var experimental in objects.Experimentals)
            {
                if (experimental is Pelrenia.Objects.Data.ExperimentalBase labeled)
                {
                    foreach (var phase in labeled.Phases)
                    {
                        if (phase.Cell != null)
                        {
                            yield return phase.Cell;
                        }
                    }
                }
            }
        }

        internal IReadOnlyList<Pelrenia.Objects.Crystallography.Cell> CellsForTests()
        {
            var objects = builder?.GetObjects();
            if (objects == null)
            {
                return Array.Empty<Pelrenia.Objects.Crystallography.Cell>();
            }

            var list = new List<Pelrenia.Objects.Crystallography.Cell>();
            list.AddRange(CellsInInscriptionOrder(objects));
            return list;
        }

        //Per key of the robust covariance: (key, whether the variable is written as
        //a one-by-one Fit, esd)
        internal IReadOnlyList<(int Key, bool WrittenOneByOne, double Esd)> RobustEsdForTests()
        {
            // Empty without a robust covariance. Keys are listed in ascending order, and a key
            // with no variable counts as not written one by one.
            var robust = builder?.GetObjects()?.Calculation.GetRobustCovariance();
            if (robust == null)
            {
                return Array.Empty<(int, bool, double)>();
            }
            var variables = pools.VariablesRead();
            var keys = new List<(int, bool, double)>();
            keys.AddRange(robust.EsdByKey.OrderBy(pair => pair.Key).Select(pair => (
                pair.Key,
                variables.TryGetValue(pair.Key, out var v) && v != null && v.WrittenOneByOneFit,
                pair.Value)));
            return keys;
        }

        /// <summary>
        /// The (line, text) rewrites of the U_aniso coefficients clamped to the
        /// default physical bounds.
        /// </summary>
        public List<(int Line, string Text)> GetUanisPhysicalClampRewrites()
        {
            return GetUanisPhysicalClampRewrites(0.0005, 0.075);
        }

        public List<(int Line, string Text)> GetUanisPhysicalClampRewrites(double lowerBound, double upperBound)
        {
            var rewrites = new List<(int Line, string Text)>();
            var objects = builder?.GetObjects();
            if (objects == null)
            {
                return rewrites;
            }
            // One registry serves all Experimentals, so the identifiers handed out are coordinated
            // across the whole inscription.
            var ids = new Pelrenia.Crystallography.UanisIdentifierRegistry();
            foreach (var experimental in objects.Experimentals)
            {
                (experimental as Pelrenia.Objects.Data.ExperimentalBase)?.CollectUanisPhysicalClampRewrites(rewrites, ids, lowerBound, upperBound);
            }
            return rewrites;
        }

        /// <summary>
        /// Temperature values of the Experimentals that carry a Temperature node, in
        /// inscription order; non-finite or non-positive values are left out.
        /// </summary>
        public List<double> GetInscriptionTemperatures()
        {
            var values = new List<double>();
            var objects = builder?.GetObjects();
            if (objects == null)
            {
                return values;
            }
            foreach (var experimental in objects.Experimentals)
            {
                if (experimental is Pelrenia.Objects.Data.Experimental withTemperature &&
                    withTemperature.TemperatureNode is Node temperatureNode)
                {
                    // The node is evaluated with the current variable values. For example, 298.15
                    // is kept, while 0, -5 or NaN are dropped.
                    double value = pools.EvaluateNode(temperatureNode);
                    if (double.IsFinite(value) && value > 0)
                    {
                        values.Add(value);
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// How many U_aniso matrices of the inscription's cells are not positive
        /// definite.
        /// </summary>
        public int CountNonPositiveDefiniteUanis()
        {
            var objects = builder?.GetObjects();
            if (objects == null)
            {
                return 0;
            }
            int count = 0;
            // Sums the count of each cell; a cell reached through several phases is counted each
            // time.
            foreach (var cell in CellsInInscriptionOrder(objects))
            {
                count += cell.CountNonPositiveDefiniteUanis();
            }
            return count;
        }

        /// <summary>
        /// Parameter impacts of the last calculation; null without one.
        /// </summary>
        public IReadOnlyList<Pelrenia.Objects.ParameterImpact> GetParameterImpact()
        {
            var objects = builder?.GetObjects();
            return objects?.Calculation?.GetParameterImpact();
        }

        /// <summary>
        /// Parameter problems of the last calculation; null without one.
        /// </summary>
        public IReadOnlyList<Pelrenia.Objects.ParameterProblem> GetParameterProblems()
        {
            var objects = builder?.GetObjects();
            return objects?.Calculation?.GetParameterProblems();
        }

        /// <summary>
        /// The highly correlated parameters of the last calculation; null without one.
        /// </summary>
        public IReadOnlyList<Pelrenia.Objects.HighCorrelationParameter> GetHighCorrelationParameters()
        {
            var objects = builder?.GetObjects();
            return objects?.Calculation?.GetHighCorrelationParameters();
        }

        /// <summary>
        /// The number of cell parameters declared degenerate.
        /// </summary>
        public int GetDegenerateCellParametersCount()
        {
            return pools.DegenerateCellParametersCount();
        }

        /// <summary>
        /// Master switch of the phase shape reuse cache
        /// </summary>
        /// <param name="value">TRUE disables the reuse</param>
        public void SetDisableShapeReuse(bool value)
        {
            pools.DisableShapeReuse = value;
        }

        public void SetDisableSeparateCache(bool value)
        {
            pools.DisableSeparateCache = value;
        }

        public void SetDisableMasterGate(bool value)
        {
            pools.DisableMasterGate = value;
        }

        public void SetDisableShiftTanCache(bool value)
        {
            pools.DisableShiftTanCache = value;
        }

        /// <summary>
        /// The path of the bond-valence parameter table.
        /// </summary>
        public void SetBondValenceTablePath(string path)
        {
            pools.BondValenceTablePath = path;
        }

        public Pelrenia.Basic.PelreniaProfiler Profiler => pools.Profiler;

        public void SetShapeFoldMode(ShapeFoldMode value) => pools.ShapeFoldMode = value;
        public void SetShapeFoldLimitBytes(long value) => pools.ShapeFoldLimitBytes = value;
        public void SetMachineMemoryReader(IMachineMemoryReader reader)
            => pools.MachineMemoryReader = reader;

        /// <summary>
        /// The shape fold report of the last command.
        /// </summary>
        public ShapeFoldReport GetShapeFoldDecision()
            => pools.ShapeFold.GetReport();

        /// <summary>
        /// Override of the lattice divergence-ratio threshold; null clears it.
        /// </summary>
        public void SetLatticeDivergenceRatioOverride(double? value)
            => pools.LatticeDivergenceRatioOverride = value;

        /// <summary>
        /// Test-only: the cycle of a forced secant lambda; null clears it.
        /// </summary>
        public void SetForcedSecantLambdaOutCycle(int? cycle)
            => pools.ForcedSecantLambdaOutCycle = cycle;

        /// <summary>
        /// Test-only: the full Jacobian column probe.
        /// </summary>
        public void SetFullJacobianProbe(Action<FullJacobianColumn> probe)
            => pools.FullJacobianProbe = probe;

        public void SetDisableRobustEsdShadow(bool value) => pools.DisableRobustEsdShadow = value;

        /// <summary>
        /// Whether the robust corrected esd is written to the inscription.
        /// </summary>
        public void SetWriteRobustEsdToInscription(bool value) => pools.WriteRobustEsdToInscription = value;

        /// <summary>
        /// Test-only: a fault injected in the robust esd shadow; null clears it.
        /// </summary>
        public void SetRobustEsdShadowFault(Action fault) => pools.RobustEsdShadowFault = fault;

        public void SetFunctionLimitRecollection(FunctionLimitRecollection value)
            => pools.FunctionLimitRecollection = value;

        public FunctionLimitRecollectionStats GetFunctionLimitRecollectionStats()
            => pools.FunctionLimitRecollectionStats;

        public void SetSkipFunctionLimitChannelInPass(bool value)
            => pools.SkipFunctionLimitChannelInPass = value;

        public void SetFailedPassLog(FailedPassLog value)
            => pools.FailedPassLog = value;

        public FailedPassLog GetFailedPassLog() => pools.FailedPassLog;

        public void SetFunctionLimitReader(bool value)
            => pools.HasFunctionLimitReader = value;

        public void SetRecollectOnlyWithReader(bool value)
            => pools.RecollectOnlyWithReader = value;

        public void SetOptimizationErrorBarrier(OptimizationErrorBarrier value)
            => pools.OptimizationErrorBarrier = value;

        //A substitute for the restraint block composed from the inscription.
        private Func<IPools, Pelrenia.Objects.IRestraintBlock> restraintProvider;
        /// <summary>
        /// When set, the provider's block replaces ComposeRestraints entirely and may be null for
        /// no restraints. Setting null restores the composition from the inscription.
        /// </summary>
        public void SetRestraintProvider(Func<IPools, Pelrenia.Objects.IRestraintBlock> provider)
        {
            restraintProvider = provider;
        }

        /// <summary>
        /// The restraint block of the inscription: the declared Restraint commands plus
        /// the bond-valence terms of the cells, with the RestraintWeight (0 when
        /// negative). Null without any term.
        /// </summary>
        private Pelrenia.Objects.IRestraintBlock ComposeRestraints(PoolObjects objects)
        {
            // Declared Restraint commands come first, followed by the bond-valence terms in cell
            // order.
            var terms = objects.Calculation.DeclaredRestraints.Select(r => r.ToTerm()).ToList();
            terms.AddRange(BondValenceTerms(objects));
            if (terms.Count == 0)
            {
                return null;
            }

            // A negative weight becomes 0: for example, -1 gives 0, while 0.5 is kept.
            double weight = objects.Calculation.RestraintWeightValue;
            return new Pelrenia.Objects.RestraintSet(pools, terms, weight >= 0 ? weight : 0.0, 2);
        }

        /// <summary>
        /// The bond-valence restraint terms of the cells. One error per fault, at the
        /// restraint's line: a thermal restraint without Temperature, or a restraint
        /// without any evaluable site.
        /// </summary>
        private List<Pelrenia.Objects.RestraintTerm> BondValenceTerms(PoolObjects objects)
        {
            // Errors are written here but nothing is thrown; the caller continues with whatever
            // terms were collected.
            var terms = new List<Pelrenia.Objects.RestraintTerm>();
            foreach (var cell in PhaseCells(objects))
            {
                var restraint = cell.DeclaredBondValenceRestraint;
                if (restraint == null)
                {
                    continue;
                }

                bool thermal = restraint is Pelrenia.Objects.Crystallography.BondValenceRestraintThermal;
                string element = thermal ? "BondValenceRestraintThermal" : "BondValenceRestraint";
                // A thermal restraint without Temperature contributes no terms at all, only its
                // error.
                if (thermal && !cell.Geometry.HasTemperature)
                {
                    pools.ErrorsWrite(restraint.Line, 1150, element,
                        $"{element} needs the Temperature of the Experimental (kelvin), from which the differential thermal correction of the distances is calculated.");
                }
                else
                {
                    // added marks the term count before this cell, so the check below can tell
                    // whether the cell gave any term.
                    int added = terms.Count;
                    foreach ((Node bondValence, Node sigmaSource, Node lowSigma, string label, int line) in cell.BondValenceTerms())
                    {
                        double sum = pools.EvaluateNode(bondValence);
                        // A sum that evaluates non-finite is left out with a note, and the label
                        // is printed without its first four characters.
                        if (!double.IsFinite(sum))
                        {
                            pools.TerminalWrite(1,
                                $"NOTE: the bond-valence sum of \"{label[4..]}\" (line {line}) cannot be evaluated, it has no neighbour with bond-valence parameters; it is left out of {element}.");
                            continue;
                        }
                        terms.Add(new Pelrenia.Objects.RestraintTerm(bondValence, sigmaSource,
                            lowSigma, label, line)
                        { Form = thermal ? "thermal" : null });
                    }
                    // One error per restraint that yielded no term, even when other cells
                    // contributed terms.
                    if (terms.Count == added)
                    {
                        pools.ErrorsWrite(restraint.Line, 1150, element,
                            $"{element} needs at least one site with Nox written and bond-valence parameters.");
                    }
                }
            }
            return terms;
        }

        private static IEnumerable<Pelrenia.Objects.Crystallography.Cell> PhaseCells(PoolObjects objects)
        {
            // Experimentals first, then Simulations. Phases without a Cell are dropped by OfType,
            // and a cell shared by several phases appears more than once.
            return objects.Experimentals.Concat(objects.Simulation).OfType<ExperimentalBase>()
                .SelectMany(e => e.Phases).Select(p => p.Cell).OfType<Pelrenia.Objects.Crystallography.Cell>();
        }

        //The first bond-valence restraint declared in a cell, or null.
        private static Pelrenia.Objects.ObjectBase FirstBondValenceRestraint(PoolObjects objects)
        {
            // The first declaration in PhaseCells order wins; null when no phase cell declares
            // one.
            return PhaseCells(objects).Select(c => c.DeclaredBondValenceRestraint).FirstOrDefault(b => b != null);
        }

        /// <summary>
        /// sets the number of used threads (the processor count when not positive).
        /// </summary>
        public void SetMaxDegreeOfParallelism(int value)
        {
            // For example, 8 keeps 8 threads, while 0 or -1 falls back to the processor count.
            pools.CountThreadsWrite(value > 0 ? value : Environment.ProcessorCount);
        }

        /// <summary>
        /// Diagnostics of the last run, null without one.
        /// </summary>
        public Objects.LastRunInfo GetLastRunInfo()
        {
            var objects = builder?.GetObjects();
            return objects?.Calculation?.LastRun;
        }

        /// <summary>
        /// Works on the objects built by the last file pass. The previous extraction is discarded
        /// first, so without objects the fields end up null. A cancel inside the loop returns with
        /// a partly filled array, and the closing message is not printed.
        /// </summary>
        private void ProcessPhasesData()
        {
            if (pools.IsCancel)
            {
                pools.TerminalWrite(terminalLevel,
                    $"Calcule phase profile data Canceled");
                return;
            }

            var objects = builder?.GetObjects();
            phaData = null;
            phaLabel = null;
            if (objects == null)
            {
                return;
            }

            phaData=new double[objects.Experimentals.Count][][][];
            phaLabel = new string[objects.Experimentals.Count][];

            for (int i = 0; i < objects.Experimentals.Count; i++)
            {
                if (pools.IsCancel)
                {
                    pools.TerminalWrite(terminalLevel,
                        $"Calcule phase profile data Canceled");
                    return;
                }

                // Only Experimental objects provide phase data; any other entry gets (null, null).
                var experimental = objects.Experimentals[i] as Experimental;
                (phaData[i], phaLabel[i]) = experimental?.GetPhasesData() ?? (null, null);
            }            
            
            pools.TerminalWrite(terminalLevel,
                string.Format(CultureInfo.InvariantCulture, "PHASE PROFILE DATA ({0})", DateTime.Now));
        }

        /// <summary>
        /// Same shape as ProcessPhasesData, but any DataXYE provides background data.
        /// </summary>
        private void ProcessBackgroundsData()
        {
            if (pools.IsCancel)
            {
                pools.TerminalWrite(terminalLevel,
                    $"Calcule background data Canceled");
                return;
            }

            var objects = builder?.GetObjects();
            backData = null;
            backLabel = null;
            if (objects == null)
            {
                return;
            }

            backData = new double[objects.Experimentals.Count][][][];
            backLabel = new string[objects.Experimentals.Count][];

            for (int i = 0; i < objects.Experimentals.Count; i++)
            {
                if (pools.IsCancel)
                {
                    pools.TerminalWrite(terminalLevel,
                        $"Calcule backgrounds data Canceled");
                    return;
                }

                var experimental = objects.Experimentals[i] as DataXYE;
                (backData[i], backLabel[i]) = experimental?.GetBackgroundData() ?? (null, null);
            }
            
            pools.TerminalWrite(terminalLevel,
                string.Format(CultureInfo.InvariantCulture, "BACKGROUND DATA ({0})", DateTime.Now));
        }
        
        private void ProcessReflectionsData()
        {
            if (pools.IsCancel)
            {
                pools.TerminalWrite(terminalLevel,
                    $"Calcule reflections data Canceled");
                return;
            }

            var objects = builder?.GetObjects();
            refData = null;
            refMillers = null;
            refLabels = null;
            if (objects == null)
            {
                return;
            }

            refData = new double[objects.Experimentals.Count][][][];
            refMillers = new int[objects.Experimentals.Count][][][];
            refLabels = new string[objects.Experimentals.Count][];

            for (int i = 0; i < objects.Experimentals.Count; i++)
            {
                if (pools.IsCancel)
                {
                    pools.TerminalWrite(terminalLevel,
                        $"Calcule reflections data Canceled");
                    return;
                }

                // The three arrays of one Experimental are filled from a single call, so they stay
                // aligned by index.
                var experimental = objects.Experimentals[i] as Experimental;
                (refData[i], refMillers[i], refLabels[i]) =
                    experimental?.GetReflectionsData() ?? (null, null, null);
            }

            pools.TerminalWrite(terminalLevel,
                string.Format(CultureInfo.InvariantCulture, "REFLECTION DATA ({0})", DateTime.Now));
        }
        
        private void ProcessWhiteData()
        {
            if (pools.IsCancel)
            {
                pools.TerminalWrite(terminalLevel,
                    $"Calcule white radiation data Canceled");
                return;
            }

            var objects = builder?.GetObjects();
            whiteData = null;
            whiteLabel = null;
            if (objects == null)
            {
                return;
            }

            whiteData = new double[objects.Experimentals.Count][][][];
            whiteLabel = new string[objects.Experimentals.Count][];

            for (int i = 0; i < objects.Experimentals.Count; i++)
            {
                if (pools.IsCancel)
                {
                    pools.TerminalWrite(terminalLevel,
                        $"Calcule white radiation data Canceled");
                    return;
                }

                var experimental = objects.Experimentals[i] as Experimental;
                (whiteData[i], whiteLabel[i]) = experimental?.GetWhiteData() ?? (null, null);
            }
            
            pools.TerminalWrite(terminalLevel,
                string.Format(CultureInfo.InvariantCulture, "WHITE RADIATION DATA ({0})", DateTime.Now));
        }

        /// <summary>
        /// Each flag decides whether its arrays are returned or replaced by null, and the flag
        /// itself is passed along. A set that was requested but never extracted therefore arrives
        /// as null with its flag true.
        /// </summary>
        public PelreniaOptionalChartData GetOptionalChartData(bool phases, bool backgrounds, bool reflections, bool white = false)
        {
            return new PelreniaOptionalChartData(
                phases ? phaData : null, phases ? phaLabel : null, phases,
                backgrounds ? backData : null, backgrounds ? backLabel : null, backgrounds,
                reflections ? refData : null, reflections ? refMillers : null, reflections ? refLabels : null,
                reflections,
                white ? whiteData : null, white ? whiteLabel : null, white);
        }

        /// <summary>
        /// Every Experimental is cast to DataXYE. The labels follow builder order, matching the
        /// arrays of GetChartData.
        /// </summary>
        public List<string> GetExperimentalLabels()
        {
            var objects = builder?.GetObjects();

            List<string> labels = new List<string>();
            if (objects?.Experimentals != null)
            {
                foreach (var item in objects.Experimentals)
                {
                    var expg = (DataXYE)item;
                    labels.Add(expg.Label);
                }
            }
            return labels;
        }

        public bool IsExperimentalChanged()
        {
            return builder != null && builder.IsExperimentalChanged();                
        }

        /// <summary>
        /// Returns the live queue, not a copy, and null before any exception. ClearExceptions
        /// empties this same queue.
        /// </summary>
        public Queue<Exception> GetExceptions()
        {
            return exceptions;
        }

        /// <summary>
        /// The fault hook runs first, so an injected exception reaches ExecuteTaskAsync before any
        /// check.
        /// </summary>
        private void calculeResults()
        {
            pools.ResultsPassFault?.Invoke();
            if (pools.IsCancel)
            {
                pools.TerminalWrite(terminalLevel,
                    $"Calcule Results Canceled");
                return;
            }

            var objects = builder?.GetObjects();
            // No report is generated without a calculation. Missing objects, or a Chi2 of NaN or
            // exactly 0, clear any old report instead.
            if (objects == null || double.IsNaN(objects.Calculation.Chi2) || objects.Calculation.Chi2==0)
            {
                report?.Clear();
                return;
            }

            // The report is created once and reused. It receives the work name and the writer's
            // current text, which is null when nothing has been written.
            pools.TerminalWrite(terminalLevel,
                string.Format(CultureInfo.InvariantCulture, "RESULTS ({0})", DateTime.Now));
            (report ?? (report = new Report(pools, null)))
                .GenerateResults(objects, workName, writer?.GetText());
        }

        /// <summary>
        /// Declared async but awaits nothing, so it runs synchronously. index needs at least one
        /// entry: index[0] picks the Experimental, and a value not below Count, or a
        /// non-Experimental object, gives (null, null).
        /// </summary>
        public async Task<(Results.ResultsProfile, ObservableCollection<Results.ResultsProfile>)>
            GetResultProfileXY(int[] index)
        {
            var objects = builder?.GetObjects();
            if (objects?.Experimentals != null
                && objects.Experimentals.Count > index[0])
            {
                if (objects?.Experimentals[index[0]] is Experimental exp)
                {
                    return exp.GetResultProfileXY(index);
                }
            }

            return (null,null);
        }

        public Results.ResultsMain GetResults()
        {
            return report?.GetResults();
        }

        /// <summary>
        /// Every exception is queued, but only one arriving while no error is recorded writes an
        /// error (code 1, source e.Source). That same moment decides the post-calculation mark. An
        /// exception from the after-calculation hook following an error-free calculation sets the
        /// mark; one during reading does not, since the file command reset calculationCompleted.
        /// </summary>
        private void IncludeException(Exception e)
        {
            (exceptions ?? (exceptions = new Queue<Exception>())).Enqueue(e);
            if (pools.ErrorsCount() == 0)
            {
                pools.ErrorsWrite(0, 1, e.Source, string.Empty);
                postCalculationExceptionError = calculationCompleted;
                postCalculationExceptionSource = e.Source;
            }
        }

        /// <summary>
        /// Data extraction begins with fresh internal diagnostics: the single error
        /// left by an exception after a successful calculation is set aside.
        /// </summary>
        private bool HoldPostCalculationExceptionError()
        {
            // Only the exact state left by IncludeException is held: the flag set and a single
            // error. With any further error nothing is cleared, and the extraction is refused by
            // the error check.
            if (!postCalculationExceptionError || pools.ErrorsCount() != 1)
            {
                return false;
            }

            // The flag stays true, so RestorePostCalculationExceptionError can still write the
            // error back after the extraction.
            pools.ErrorsClear();
            return true;
        }

        /// <summary>
        /// Puts back the error set aside, when the extraction left no error.
        /// </summary>
        private void RestorePostCalculationExceptionError()
        {
            if (pools.ErrorsCount() == 0)
            {
                pools.ErrorsWrite(0, 1, postCalculationExceptionSource, string.Empty);
            }
        }

        /// <summary>
        /// Whether the last calculation completed without errors.
        /// </summary>
        public bool LastCalculationCompleted()
        {
            return calculationCompleted;
        }

        public bool HasPostCalculationExceptionError()
        {
            return postCalculationExceptionError;
        }

        public void ClearExceptions()
        {
            exceptions?.Clear();
        }

        //Test hooks: faults injected in the results pass, after the calculation and
        //when finalizing a user cancel.
        public void SetResultsPassFault(Action fault) => pools.ResultsPassFault = fault;
        public void SetAfterCalculationFault(Action fault) => pools.AfterCalculationFault = fault;
        public void SetUserCancelFinalizeFault(Func<int, bool> fault) => pools.UserCancelFinalizeFault = fault;

        public void Initialize()
        {
            // Reading each static member forces its type's static initialization on a thread-pool
            // thread, so those tables are built before the first command needs them. The task is
            // neither awaited nor stored: Initialize returns at once, and an exception there is
            // not observed here.
            Task.Run(() =>
                {
                    _ = RegExSyntax.BinaryOperator;
                    _ = pools.CancelParallel;
                    _ = ((IVariablePool)pools).VariableKeys;
                    _ = ClassList.Caller;
                    _ = Objects.Atoms.AtomicWeight.AtomicInfos;
                    _ = Objects.Atoms.XrayScattering.Infos;
                    _ = Pelrenia.Crystallography.SGMethods.ToInitialize;
                    _ = Pelrenia.Crystallography.HallConstructor.ToInitialize;
                    _ = Objects.Profiles.ProfileMethods.ToInitialize;
                    _ = BaseLibrary.Math.NumericMethods.ToInitialize;
                });
        }
    }
}
