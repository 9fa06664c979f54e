/*
 * Builds the results tree for one processing cycle from the calculation and the experimental and
 * data objects in a PoolObjects, and keeps it until it is cleared or rebuilt. GenerateResults
 * copies the fit statistics and restraints, writes the parameter covariance, builds the
 * correlation results, fills variables, experimentals and data, then adds serial-correlation
 * factors. When the corrected-esd pass has a correction, a second shadow tree is filled under that
 * pass and its esds are stamped onto the primary tree. Errors collected in the pools are echoed to
 * the terminal after the tree is built.
 */
namespace Pelrenia
{
    using System.Collections.Generic;
    using System.Linq;

    using Pelrenia.Math.Nodes;
    using Pelrenia.Objects;
    using Pelrenia.Objects.Data;
    using Pelrenia.Results;

    /// <summary>
    /// Hold information of Pelrenia processing.
    /// </summary>
    internal class Report
    {
        /// <summary>
        /// Results main.
        /// </summary>
        private ResultsMain results;

        /// <summary>
        /// Items used by Pelrenia processing.
        /// </summary>
        private IPools pools;

        /// <summary>
        /// Stamps the esds of a shadow results tree onto the primary results tree.
        /// </summary>
        private readonly IResultsRobustEsdApplier robustApplier;

        /// <summary>
        /// The corrected-esd pass.
        /// </summary>
        private readonly CorrectedEsdPass correctedPass;

        /// <summary>
        /// Terminal level of the messages.
        /// </summary>
        private static readonly int terminalLevel = 1;

        /// <summary>
        /// The METHOD line of a corrected-esd report when the values were read from the
        /// inscription.
        /// </summary>
        internal const string InscriptionCorrectedEsdMethod =
            "read from the inscription ({±esd*factor})";

        /// <summary>
        /// Instantiate a new instance of <see cref="Report"/> class.
        /// </summary>
        public Report(IPools pools, IResultsRobustEsdApplier robustApplier = null)
        {
            this.pools = pools;
            // A caller can pass its own applier; without one, the default applier is created.
            this.robustApplier = robustApplier ?? new ResultsRobustEsdApplier();
            correctedPass = new CorrectedEsdPass(pools);
        }

        /// <summary>
        /// Clear information.
        /// </summary>
        internal void Clear() => results = null;

        /// <summary>
        /// Return information from Pelrenia processing.
        /// </summary>
        internal ResultsMain GetResults() => results;

        /// <summary>
        /// Copies the pattern χ², the restraint totals and the per-restraint listing of a
        /// calculation object onto a report.
        /// </summary>
        private static void FillRestraints(Pelrenia.Objects.Calculation calculation, ResultsMain results)
        {
            // The totals are copied before the null check, so a calculation without a restraint
            // block still reports its pattern χ² and restraint sums.
            results.Chi2Pattern = calculation.Chi2Pattern;
            results.RestraintSum = calculation.RestraintSsr;
            results.RestraintCount = calculation.RestraintCount;
            results.RestraintWeight = calculation.RestraintWeight;

            IRestraintBlock restraints = calculation.Restraints;
            if (restraints == null)
                return;

            // The loop reads Terms[i] alongside evaluations[i], so it relies on the two lists
            // lining up one to one. The form and esd come from the term and the numbers from the
            // evaluation.
            System.Collections.Generic.IReadOnlyList<RestraintEvaluation> evaluations
                = restraints.Evaluate();

            for (int i = 0; i < evaluations.Count; i++)
            {
                RestraintEvaluation evaluation = evaluations[i];
                // Only a term whose expression is a bare Variable has an esd; any other expression
                // reports NaN.
                results.Restraints.Add(new ResultsRestraint
                {
                    Label = evaluation.Label,
                    Line = evaluation.Line,
                    Form = restraints.Terms[i].Form,
                    Value = evaluation.Value,
                    ValueEsd = restraints.Terms[i].Expression is Variable varTerm
                        ? varTerm.ESD : double.NaN,
                    Target = evaluation.Target,
                    Sigma = evaluation.Sigma,
                    Residual = evaluation.Residual,
                    Contribution = evaluation.Contribution,
                });
            }
        }

        /// <summary>
        /// Computes the serial-correlation esd factor of each experimental's results from its
        /// measured and calculated points: the Durbin-Watson statistic, the correlation, the
        /// factor and the number of points used.
        /// </summary>
        internal static void FillSerialCorrelation(PoolObjects objects, ResultsMain results)
        {
            // index walks results.Experimentals separately from i because objects.Experimentals
            // can also hold Data and other entries, and only Experimental entries get a slot
            // there.
            int index = 0; // Index of results

            // When the list is null the null-conditional Count makes the comparison false, so the
            // loop does not run.
            for (int i = 0; i < objects.Experimentals?.Count; i++)
            {
                if (objects.Experimentals[i] is not Experimental experimental)
                    continue;

                // Once the results list runs out, the remaining experimentals are skipped rather
                // than indexed past its end.
                if (results.Experimentals == null || index >= results.Experimentals.Count)
                    continue;

                // The index advances before the null check below, so an experimental without X, Y
                // or Yc still uses up its slot and later ones stay aligned.
                ResultsExperimental ro = results.Experimentals[index++];

                if (experimental.X == null || experimental.Y == null || experimental.Yc == null)
                    continue;

                Pelrenia.Analysis.EsdCorrection correction = Pelrenia.Analysis.SerialCorrelationEsdFactor.FromSegments(
                    experimental.X, experimental.Y, experimental.Yc, experimental.E);

                ro.DurbinWatson = correction.DurbinWatson;
                ro.SerialRho = correction.Rho;
                ro.SerialFactor = correction.Factor;
                ro.SerialPoints = correction.Points;
            }
        }

        /// <summary>
        /// GetResults from Pelrenia processing.
        /// </summary>
        internal void GenerateResults(PoolObjects objects, string workName, string pelreniaTextResult)
        {
            // A null pool, a NaN χ² or a χ² of exactly zero leaves nothing to report, so earlier
            // results are dropped and GetResults returns null.
            if (objects == null || double.IsNaN(objects.Calculation.Chi2) || objects.Calculation.Chi2 == 0)
            {
                results = null;
                return;
            }

            // The finally block runs on every exit from the try, including a return on
            // cancellation and any exception, so collected errors are printed in each of those
            // cases.
            try
            {
                results = new ResultsMain();

                if (results.NimFile != workName)
                    results.WorkName = workName;

                results.Chi2 = objects.Calculation.Chi2;
                results.Rwp = objects.Calculation.Rwp;
                results.Rp = objects.Calculation.Rp;
                results.r2 = objects.Calculation.r2;
                results.RExp = objects.Calculation.Rexp;
                FillRestraints(objects.Calculation, results);

                ParameterCovariance covariance = objects.Calculation.GetParameterCovariance();
                // The robust covariance is not computed at all when the pools disable the shadow.
                RobustCovarianceResult robust = pools.DisableRobustEsdShadow
                    ? null
                    : objects.Calculation.GetRobustCovariance();
                // This stays null unless a shadow is built successfully.
                ParameterCovariance correctedCovariance = null;
                // The shadow is built only when the corrected-esd pass reports a correction. A
                // null robust result can still qualify, in which case the corrected esds come from
                // the inscription. The shadow is built before the covariance is written to the
                // pools and before the primary tree is filled.
                ResultsMain shadow = pools.DisableRobustEsdShadow || !correctedPass.HasCorrection(robust)
                    ? null
                    : BuildRobustShadow(objects, robust, covariance, out correctedCovariance);

                pools.ParameterCovarianceWrite(covariance);

                // The correlation is built from the normal covariance; the corrected esds are
                // added later by ApplyRobustShadow.
                results.Correlation = CorrelationResultsBuilder.Build(
                    covariance, pools.VariablesRead());

                // On cancellation the tree is left partly filled and stays visible through
                // GetResults. Serial correlation, the shadow stamp, the temperature step and the
                // text are then skipped.
                if (!FillObjects(objects, results))
                    return;

                FillSerialCorrelation(objects, results);

                // Stamping happens after the primary tree is filled, because the applier reports
                // each node where the two trees differ.
                if (shadow != null)
                    ApplyRobustShadow(results, shadow, robust, covariance, correctedCovariance);

                // The ?? false covers a null experimental list, in which case no temperature is
                // applied.
                bool measuredTemperature = results.Experimentals?.Any(experimental =>
                    experimental != null
                    && experimental.MeasurementTemperatureSource == MeasurementTemperatureSource.Inscription) ?? false;

                if (measuredTemperature)
                {
                    new MeasurementTemperatureApplier(null, null)
                        .Apply(results, new Dictionary<string, double>());
                }

                // A null or empty text leaves PelreniaText as it is on the new tree.
                if (!string.IsNullOrEmpty(pelreniaTextResult))
                    results.PelreniaText = pelreniaTextResult;
            }
            finally
            {
                // The errors are numbered from 1 and printed at the terminal level this class uses
                // for every message.
                if (pools.ErrorsCount() > 0)
                {
                    pools.TerminalWrite(in terminalLevel, "Some errors were returned trying get results:");
                    IReadOnlyList<Error> errorList = pools.ErrorsRead();

                    for (int i = 0; i < errorList.Count; i++)
                        pools.TerminalWrite(in terminalLevel, (i + 1).ToString() + ") " + errorList[i].ErrorToString());
                }
            }
        }

        /// <summary>
        /// Transfers the variables, experimentals and data of the calculation objects to
        /// <paramref name="results"/>. Returns false when the processing was cancelled.
        /// </summary>
        private bool FillObjects(PoolObjects objects, ResultsMain results)
        {
            // indexVar counts the filled slots, so skipped entries leave no gap in
            // results.Variables.
            int indexVar = 0;

            System.Collections.Generic.IReadOnlyDictionary<int, Variable> variables = pools.VariablesRead();
            // The variables are ordered by IndexSinText, their place in the syntax text, not by
            // dictionary key, and null entries are dropped.
            System.Collections.Generic.List<Variable> list = variables?
                .Where(x => x.Value != null)
                .OrderBy(c => c.Value.IndexSinText)
                .Select(c => c.Value)
                .ToList();

            for (int i = 0; i < list?.Count; i++)
            {
                if (pools.IsCancel)
                    return false;

                if (list[i] != null)
                {
                    // Existing slots are reused and new ones appended only when they run short.
                    // The loop below then trims the leftovers. For example, a tree with 5 slots
                    // and 3 variables keeps slots 0 to 2 and removes 3 and 4.
                    if (indexVar >= results.Variables.Count)
                        results.Variables.Add(new ResultsVariable());

                    results.Variables[indexVar].GetResult(list[i]);

                    indexVar++;
                }
            }

            while (results.Variables?.Count > indexVar)
                results.Variables.RemoveAt(results.Variables.Count - 1);

            // Experimental and Data entries are counted separately, but the default labels use the
            // position i in the whole list. So a list of Experimental, Data, Experimental gives
            // "Experimental 1", "Data 2" and "Experimental 3".
            int indexData = 0;
            int indexEx = 0;

            // Experimentals
            for (int i = 0; i < objects.Experimentals?.Count; i++)
            {
                if (objects.Experimentals[i] is Experimental experimental)
                {
                    if (results.Experimentals == null)
                        results.Experimentals = [];

                    if (results.Experimentals.Count <= indexEx)
                        results.Experimentals.Add(new ResultsExperimental());

                    // Records where this experimental sits in objects.Experimentals, stored as a
                    // short.
                    results.Experimentals[indexEx].index[0] = (short)i;

                    ResultsExperimental experimentalResult = results.Experimentals[indexEx];
                    experimental.GetResults(ref experimentalResult);

                    // Cancellation is checked after each object, so a long fill stops early and
                    // returns false.
                    if (pools.IsCancel)
                        return false;

                    // A null or whitespace-only label gets the default from the 1-based list
                    // position.
                    if (results.Experimentals[indexEx].Label == null
                        || results.Experimentals[indexEx].Label.Trim() is "")
                    {
                        results.Experimentals[indexEx].Label = "Experimental " + (i + 1).ToString();
                    }

                    indexEx++;
                }
                else if (objects.Experimentals[i] is Data data)
                {
                    // Data entries fill results.Datas in the same way, with slot reuse and a
                    // default label.
                    if (results.Datas == null)
                        results.Datas = [];

                    if (results.Datas.Count <= indexData)
                        results.Datas.Add(new ResultsData());

                    ResultsData dataResult = results.Datas[indexData];
                    data.GetResults(ref dataResult);

                    if (pools.IsCancel)
                        return false;

                    if (results.Datas[indexData].Label == null
                        || results.Datas[indexData].Label.Trim() is "")
                    {
                        results.Datas[indexData].Label = "Data " + (i + 1).ToString();
                    }

                    indexData++;
                }
            }

            // Slots beyond the filled counts are removed, so a tree that held more entries keeps
            // none left over from before.
            while (results.Experimentals?.Count > indexEx)
                results.Experimentals.RemoveAt(results.Experimentals.Count - 1);

            while (results.Datas?.Count > indexData)
                results.Datas.RemoveAt(results.Datas.Count - 1);

            return true;
        }

        /// <summary>
        /// Builds a shadow results tree whose esds are propagated from the robust covariance,
        /// or from the inscription when no robust covariance is given. Returns null when the
        /// corrected esds cannot be reported.
        /// </summary>
        private ResultsMain BuildRobustShadow(PoolObjects objects, RobustCovarianceResult robust, ParameterCovariance normal, out ParameterCovariance corrected)
        {
            // corrected is assigned on every path and is set to a non-null value only at the end
            // of a successful pass.
            corrected = null;

            if (pools.IsCancel)
                return null;

            // The timestamp measures the whole pass for the closing terminal message.
            long clock = System.Diagnostics.Stopwatch.GetTimestamp();

            // A null leaf list means the corrected esds cannot be reported; reason says why, and
            // no shadow is built.
            IReadOnlyList<CorrectedEsdPass.Leaf> leaves = correctedPass.Leaves(robust, out string reason);

            if (leaves == null)
            {
                pools.TerminalWrite(in terminalLevel, "Corrected esd not reported: " + reason);
                return null;
            }

            ResultsMain shadow = null;
            // The corrected covariance is derived from the robust result, the normal covariance
            // and the leaves, and is handed to Run.
            ParameterCovariance correctedCovariance = CorrectedEsdPass.CorrectedCovariance(robust, normal, leaves);

            // Run gets a callback that fills a fresh tree. The callback stores the tree in shadow
            // only if FillObjects finishes, and returns false on cancellation. A non-null return
            // from Run is the failure message.
            string failed = correctedPass.Run(objects, leaves, correctedCovariance, normal,
                robust == null ? "corrected" : "robust",
                () =>
                {
                    ResultsMain tree = new ResultsMain();
                    // The shadow tree holds only restraints and objects; fit statistics,
                    // correlation and serial factors are not filled on it.
                    FillRestraints(objects.Calculation, tree);

                    if (!FillObjects(objects, tree))
                        return false;

                    shadow = tree;
                    return true;
                });

            if (failed != null)
            {
                pools.TerminalWrite(in terminalLevel, "Corrected esd not reported: " + failed);
                return null;
            }

            // The message names the inscription when robust is null, with the elapsed milliseconds
            // shown without decimals in the invariant culture.
            pools.TerminalWrite(in terminalLevel, string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                robust == null
                    ? "Corrected esd propagated from the inscription [{0}ms]"
                    : "Corrected esd propagated from the robust covariance [{0}ms]",
                System.Diagnostics.Stopwatch.GetElapsedTime(clock).TotalMilliseconds.ToString(
                    "F0", System.Globalization.CultureInfo.InvariantCulture)));

            // corrected is assigned only here, so a failed pass leaves the caller's covariance
            // null.
            corrected = correctedCovariance;
            return shadow;
        }

        /// <summary>
        /// Stamps the esds of the shadow tree onto <paramref name="target"/>, sets the corrected
        /// esds of the correlation parameters and records the method used.
        /// </summary>
        private void ApplyRobustShadow(ResultsMain target, ResultsMain shadow, RobustCovarianceResult robust, ParameterCovariance covariance, ParameterCovariance correctedCovariance)
        {
            // Apply returns each node it could not stamp because the shadow tree differs from the
            // target. Each one is reported, and the other nodes are still stamped.
            foreach (string node in robustApplier.Apply(target, shadow))
            {
                pools.TerminalWrite(in terminalLevel,
                    $"Corrected esd not stamped on {node}: the {(robust == null ? "corrected" : "robust")} pass gave a different result tree");
            }

            // The flag is set even when some nodes could not be stamped.
            target.HasRobustEsd = true;

            ResultsCorrelation correlation = target.Correlation;

            if (correlation != null && covariance != null)
            {
                // Without a robust result, the corrected esd is read from each variable's
                // ESDCorrected, so the variables are fetched only in that case.
                IReadOnlyDictionary<int, Variable> variables = robust == null ? pools.VariablesRead() : null;

                // Parameters and covariance keys are paired by position, and the loop stops at the
                // shorter list.
                for (int i = 0; i < correlation.Parameters.Count && i < covariance.Keys.Count; i++)
                {
                    ResultsCorrelationParameter parameter = correlation.Parameters[i];

                    // A missing key or a null variable gives NaN, which the check below rejects.
                    double esdCorrected = robust != null
                        ? (robust.EsdByKey.TryGetValue(covariance.Keys[i], out double esd) ? esd : double.NaN)
                        : (variables.TryGetValue(covariance.Keys[i], out Variable variable) && variable != null
                            ? variable.ESDCorrected
                            : double.NaN);

                    // The entry is changed only when both its own esd and the corrected esd are
                    // finite and positive; for example, an esd of 0 leaves the parameter as it
                    // was.
                    if (double.IsFinite(parameter.Esd) && parameter.Esd > 0
                        && double.IsFinite(esdCorrected) && esdCorrected > 0)
                    {
                        // The with expression makes a changed copy, which is written back into the
                        // list.
                        correlation.Parameters[i] = parameter with { EsdCorrected = esdCorrected };
                    }
                }

                CorrelationResultsBuilder.ApplyCorrected(correlation, covariance, correctedCovariance);
            }

            // The inscription path records only the method text; bandwidth, points and segments
            // are not set.
            if (robust == null)
            {
                target.RobustEsdMethod = InscriptionCorrectedEsdMethod;
                return;
            }

            // For a robust result, the method line names the bandwidth, which is stored again
            // below with the points and segments used.
            target.RobustEsdMethod = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Newey-West HAC covariance, Bartlett kernel, bandwidth {0} points (Andrews 1991)",
                robust.Bandwidth);
            target.RobustEsdBandwidth = robust.Bandwidth;
            target.RobustEsdPoints = robust.Points;
            target.RobustEsdSegments = robust.Segments;
        }
    }
}
