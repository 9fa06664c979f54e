/*
 * Builds a plain-text report of a refinement result: fit indicators, optional corrected-esd and
 * restraint sections, variable listings, correlation diagnostics, then one separated section per
 * data set, experimental set and multi-temperature analysis, and finally any stored free text. The
 * constructor either takes its formatting collaborators or resolves them from the locator
 * container. GetResultText fixes the section order and passes one shared StringBuilder to the
 * static and instance helpers that append each section. CorrectedEsd passes NaN in place of every
 * corrected esd whenever the result has no robust esd, so all sections agree on that setting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using Pelrenia.Results;

namespace Pelrenia.Results.Text
{
    public class ResultsMainText : IResultsText<ResultsMain>
    {
        /// <summary>
        /// Static so the static helpers can indent lines too; every indented block in the report is
        /// shifted by one level through this instance.
        /// </summary>
        protected static readonly Pelrenia.Objects.PelreniaTextServices pelreniaServices = new();
        /// <summary>
        /// Stripped from both ends of the finished text, which removes the newline left by the last
        /// AppendLine and any leading blank.
        /// </summary>
        private static readonly char[] trimChar = new char[] { ' ', '\r', '\n', '\t' };
        private readonly BaseLibrary.Numbers.INumberServices numberServices;
        private readonly IResultsText<ResultsExperimental> resultsExperimentalText;
        private readonly IResultsText<ResultsData> resultsDataText;
        private readonly IResultsVariableText resultsVariableText;

        /// <summary>
        /// Each collaborator is the argument if given, otherwise a container lookup; if both are
        /// null an ArgumentNullException names the parameter.
        /// </summary>
        public ResultsMainText(BaseLibrary.Numbers.INumberServices? numberServices = null, IResultsText<ResultsExperimental>? resultsExperimentalText = null, IResultsText<ResultsData>? resultsDataText = null, IResultsVariableText? resultsVariableText = null)
        {
            this.numberServices = (numberServices ?? BaseLibrary.DependencyInjection.Locator.ConstantContainer.Resolve<BaseLibrary.Numbers.INumberServices>()) ?? throw new ArgumentNullException(nameof(numberServices));
            this.resultsExperimentalText = (resultsExperimentalText ?? BaseLibrary.DependencyInjection.Locator.ConstantContainer.Resolve<IResultsText<ResultsExperimental>>()) ?? throw new ArgumentNullException(nameof(resultsExperimentalText));
            // An explicit argument is checked too: any implementation that is not this concrete
            // class or a subclass of it is rejected with InvalidCastException.
            if (this.resultsExperimentalText is not ResultsExperimentalText)
            {
                throw new InvalidCastException(nameof(resultsExperimentalText));
            }
            this.resultsDataText = (resultsDataText ?? BaseLibrary.DependencyInjection.Locator.ConstantContainer.Resolve<IResultsText<ResultsData>>()) ?? throw new ArgumentNullException(nameof(resultsDataText));
            if (this.resultsDataText is not ResultsDataText)
            {
                throw new InvalidCastException(nameof(resultsDataText));
            }
            this.resultsVariableText = (resultsVariableText ?? BaseLibrary.DependencyInjection.Locator.ConstantContainer.Resolve<IResultsVariableText>()) ?? throw new ArgumentNullException(nameof(resultsVariableText));
            if (this.resultsVariableText is not ResultsVariableText)
            {
                throw new InvalidCastException(nameof(resultsVariableText));
            }

        }
        /// <summary>
        /// Sections are appended in a fixed order, and the separator lines of dashes mark where
        /// each data, experimental or multi-temperature block begins.
        /// </summary>
        public string GetResultText(ResultsMain iresults)
        {

            ResultsMain results = iresults ?? throw new ArgumentNullException(nameof(iresults));
            StringBuilder resultText = new();
            // NaN is given as the esd, so the indicators are formatted without an uncertainty; the
            // F5 and F7 formats set their decimal places.
            string chi2 = numberServices.DoubleResultText(results.Chi2, double.NaN, "F5");
            string rwp = numberServices.DoubleResultText(results.Rwp, double.NaN, "F7");
            string rp = numberServices.DoubleResultText(results.Rp, double.NaN, "F7");
            string r2 = numberServices.DoubleResultText(results.r2, double.NaN, "F5");
            string rexp = numberServices.DoubleResultText(results.RExp, double.NaN, "F7");
            ObservableCollection<Pelrenia.Math.Nodes.ResultsVariable> variables = results.Variables;
            resultText.AppendLine("Work name: " + results.WorkName);
            resultText.AppendLine(string.Format(CultureInfo.InvariantCulture, "Chi²: {0}, Rwp: {1}, Rp: {2}, Rexp: {3}, r²: {4}", chi2, rwp, rp, rexp, r2));
            AppendEsdCorrection(resultText, results);
            // The restraint summary and list appear only when at least one restraint was counted.
            if (results.RestraintCount > 0)
            {
                AppendRestraints(resultText, results);
            }

            // The total counts non-null entries only; with 12 variables of which 3 are fitted the
            // line reads "Total Variables: 12 (3 fitted)", and with none fitted the line ends
            // bare.
            int count = variables.Count(c => c != null);
            resultText.Append("Total Variables: " + count);
            count = variables.Count(c => c != null && c.Fit);
            if (count > 0)
            {
                resultText.AppendLine(" (" + count + " fitted)");
            }
            else
            {
                resultText.AppendLine();
            }

            // Each group is walked twice, once to count and once to print, so its header with the
            // count comes before its entries.
            count = 0;
            for (int i = 0; i < variables.Count; i++)
            {
                if (!variables[i].IsImplicit)
                    count++;
            }
            resultText.AppendLine("Explicites Variables: " + count);
            for (int i = 0; i < variables.Count; i++)
            {
                if (!variables[i].IsImplicit)
                {
                    // Each variable's own text is indented one level so it reads as a child of the
                    // header line.
                    resultText.AppendLine(pelreniaServices.ChangeIndentation(resultsVariableText.GetResultText(variables[i]), 1));
                }
            }

            count = 0;
            for (int i = 0; i < variables.Count; i++)
            {
                if (variables[i].IsImplicit)
                    count++;
            }
            resultText.AppendLine("Implicit Variables: " + count);
            for (int i = 0; i < variables.Count; i++)
            {
                if (variables[i].IsImplicit)
                {
                    resultText.AppendLine(pelreniaServices.ChangeIndentation(resultsVariableText.GetResultText(variables[i]), 1));
                }
            }

            // The whole correlation section is skipped when the result carries no correlation
            // data.
            ResultsCorrelation? correlation = results.Correlation;
            if (correlation != null)
            {
                string cutoff = numberServices.DoubleResultText(correlation.HighCorrelationLimit, double.NaN, "F2");
                // FullFinalPoint picks between the two covariance messages; with a count of zero
                // neither is written.
                if (correlation.UndeterminedVarianceCount > 0 && correlation.FullFinalPoint)
                {
                    resultText.AppendLine(CultureInfo.InvariantCulture, $"Covariance: {correlation.UndeterminedVarianceCount} refined parameters not determined by the data (a combination of them leaves the pattern unchanged)");
                }
                else if (correlation.UndeterminedVarianceCount > 0)
                {
                    resultText.AppendLine(CultureInfo.InvariantCulture, $"Covariance: {correlation.UndeterminedVarianceCount} undetermined variances in the last joint pass (run a Step for a valid covariance)");
                }
                resultText.AppendLine(CultureInfo.InvariantCulture, $"Correlation pairs above {cutoff}: {correlation.PairsAboveLimit.Count}");
                foreach (ResultsCorrelationPair pair in correlation.PairsAboveLimit)
                {
                    string rho = numberServices.DoubleResultText(pair.Rho, double.NaN, "F4");
                    resultText.AppendLine(CultureInfo.InvariantCulture, $"\t{correlation.Parameters[pair.I].Label} (line {correlation.Parameters[pair.I].Line}) and {correlation.Parameters[pair.J].Label} (line {correlation.Parameters[pair.J].Line}): {rho}");
                }
                // Indexes outside Parameters are dropped before counting; with indexes {2, -1, 7}
                // and five parameters, only parameter 2 is listed and the count shown is 1.
                List<ResultsCorrelationParameter> largesEsd = correlation.EsdLargerThanValue
                    .Where(index => index >= 0 && index < correlation.Parameters.Count)
                    .Select(index => correlation.Parameters[index])
                    .ToList();
                resultText.AppendLine(CultureInfo.InvariantCulture, $"Parameters with esd larger than the value: {largesEsd.Count}");
                foreach (ResultsCorrelationParameter parameter in largesEsd)
                {
                    // Prints value(esd) and, only when robust esd is present, the corrected esd in
                    // G6 format.
                    resultText.AppendLine(CultureInfo.InvariantCulture, $"\t{parameter.Label} (line {parameter.Line}): {numberServices.DoubleResultText(parameter.Value, parameter.Esd, CorrectedEsd(results, parameter.EsdCorrected), "G6")}");
                }
            }
            resultText.AppendLine("Total experimental points: " + results.TotalPoints.ToString(CultureInfo.InvariantCulture));
            ObservableCollection<ResultsData> datas = results.Datas;
            // When datas is null the lifted comparison with a null count is false, so the loop
            // body never runs.
            for (int i = 0; i < datas?.Count; i++)
            {
                resultText.AppendLine(new string('-', 30));
                resultText.AppendLine(resultsDataText.GetResultText(datas[i]));
            }

            ObservableCollection<ResultsExperimental> experimentals = results.Experimentals;
            for (int i = 0; i < experimentals?.Count; i++)
            {
                resultText.AppendLine(new string('-', 30));
                resultText.AppendLine(resultsExperimentalText.GetResultText(experimentals[i]));
            }

            foreach (ResultsMultiTemperatureAnalysis analysis in results.MultiTemperature)
            {
                resultText.AppendLine(new string('-', 30));
                AppendMultiTemperature(resultText, analysis);
            }

            // The free text goes last, after a blank line and a separator, and is omitted when
            // null or empty.
            if (!string.IsNullOrEmpty(results.PelreniaText))
            {
                resultText.AppendLine();
                resultText.AppendLine(new string('-', 30));
                resultText.AppendLine("Pelrenia text:");
                resultText.AppendLine(results.PelreniaText);
            }

            // Trimming affects only the ends; interior blank lines and tabs are kept.
            return resultText.ToString().Trim(trimChar);
        }

        /// <summary>
        /// Writes nothing without a robust esd; otherwise, with 4 segments, the line names the
        /// method, the point count and "in 4 segments", and with zero segments only the method is
        /// given.
        /// </summary>
        private static void AppendEsdCorrection(StringBuilder resultText, ResultsMain results)
        {
            if (!results.HasRobustEsd)
            {
                return;
            }

            resultText.AppendLine(results.RobustEsdSegments > 0
                ? FormattableString.Invariant($"Corrected esd: {results.RobustEsdMethod}, {results.RobustEsdPoints} points in {results.RobustEsdSegments} segments")
                : "Corrected esd: " + results.RobustEsdMethod);
            // This legend explains the bracketed corrected esd printed by the restraint and
            // correlation sections.
            resultText.AppendLine("Values are shown as value(esd)[corrected esd]: the first is the least-squares esd, the second comes from the robust (Newey-West HAC) covariance, which accounts for the serial correlation of the residual. Rounding follows the first.");
        }

        /// <summary>
        /// Writes a header with the temperature count, the shared explanation lines, the
        /// temperature list, then optional site and bond tables and the notes, each body line
        /// indented one level.
        /// </summary>
        private static void AppendMultiTemperature(StringBuilder resultText, ResultsMultiTemperatureAnalysis analysis)
        {
            CultureInfo invariant = CultureInfo.InvariantCulture;
            resultText.AppendLine(invariant, $"Multi-temperature fit (E134), phase {analysis.PhaseLabel}: {analysis.Points.Count} temperatures");
            foreach (string line in ResultsMultiTemperatureAnalysis.Explanation)
            {
                resultText.AppendLine(pelreniaServices.ChangeIndentation(line, 1));
            }

            // Temperatures use "0.##", so 293.150 prints as 293.15 and 300 as 300, each followed
            // by its experimental label.
            resultText.AppendLine(pelreniaServices.ChangeIndentation("Temperatures / K: " + string.Join(", ", analysis.Points.Select(p => string.Format(invariant, "{0:0.##} ({1})", p.TemperatureK, p.ExperimentalLabel))), 1));
            if (analysis.Sites.Count > 0)
            {
                resultText.AppendLine("Sites: " + analysis.Sites.Count.ToString());
                // Tab-separated header; each row below must keep the same seven-column order so
                // the columns line up.
                resultText.AppendLine(pelreniaServices.ChangeIndentation("Site\tMass / u\tPoints\tθD / K\tU static / Å²\tχ² reduced\tNote", 1));
                foreach (ResultsMultiTemperatureSite site in analysis.Sites)
                {
                    // Mass and reduced chi² go through Text, so non-finite values show as "-"; the
                    // Debye temperature and static U are written by string.Format from their own
                    // values.
                    resultText.AppendLine(pelreniaServices.ChangeIndentation(string.Format(invariant, "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}", site.Label, Text(site.Mass, "F3"), site.PointCount, site.DebyeTemperature, site.StaticU, Text(site.ReducedChiSquare, "F3"), site.Note ?? string.Empty), 1));
                }
            }

            if (analysis.Bonds.Count > 0)
            {
                resultText.AppendLine("Bonds: " + analysis.Bonds.Count.ToString());
                resultText.AppendLine(pelreniaServices.ChangeIndentation("Central\tNeighbor\tSymmetry\tPoints\tdR/dT / 1E-6 Å K⁻¹\tdR/dT expected / 1E-6 Å K⁻¹\tNote", 1));
                foreach (ResultsMultiTemperatureBond bond in analysis.Bonds)
                {
                    // Rates are scaled by 1E6 to match the header unit of 1E-6 Å K⁻¹; a rate of
                    // 1.2E-05 with esd 3E-07 becomes 12.0 with esd 0.3, and esd and corrected esd
                    // are scaled alike so they stay comparable.
                    ThermalQuantity expansionRate = new()
                    {
                        Value = 1.0E+06 * bond.ExpansionRate.Value,
                        Esd = 1.0E+06 * bond.ExpansionRate.Esd,
                        EsdCorrected = 1.0E+06 * bond.ExpansionRate.EsdCorrected,
                        Format = "F1"
                    };
                    // The expected rate is scaled by the same 1E6 factor and printed through Text,
                    // so a non-finite expectation shows as "-".
                    resultText.AppendLine(pelreniaServices.ChangeIndentation(string.Format(invariant, "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}", bond.CentralLabel, bond.NeighborLabel, bond.Symmetry, bond.PointCount, expansionRate, Text(1.0E+06 * bond.ExpectedExpansionRate, "F1"), bond.Note ?? string.Empty), 1));
                }
            }

            foreach (string note in analysis.Notes)
            {
                resultText.AppendLine(pelreniaServices.ChangeIndentation("Note: " + note, 1));
            }
        }

        /// <summary>
        /// NaN and both infinities become "-"; finite values use the given format with the
        /// invariant culture.
        /// </summary>
        private static string Text(double value, string format)
        {
            return double.IsFinite(value) ? value.ToString(format, CultureInfo.InvariantCulture) : "-";
        }

        /// <summary>
        /// Returns NaN instead of the stored corrected esd when the result has no robust esd.
        /// </summary>
        private static double CorrectedEsd(ResultsMain results, double correctedEsd)
        {
            return results.HasRobustEsd ? correctedEsd : double.NaN;
        }

        /// <summary>
        /// Writes one summary line with pattern-only chi², restraint sum, count and weight, then
        /// one tab-indented line per restraint.
        /// </summary>
        private void AppendRestraints(StringBuilder resultText, ResultsMain results)
        {
            resultText.AppendLine(CultureInfo.InvariantCulture, $"Chi² (pattern only): {numberServices.DoubleResultText(results.Chi2Pattern, double.NaN, "F5")}, restraint sum: {numberServices.DoubleResultText(results.RestraintSum, double.NaN, "G6")}, restraints: {results.RestraintCount}, weight: {numberServices.DoubleResultText(results.RestraintWeight, double.NaN, "G4")}");
            resultText.AppendLine("Restraints:");
            foreach (ResultsRestraint restraint in results.Restraints)
            {
                // The form is added inside the parentheses only when non-null; target and sigma
                // pass a null format, while the scaled residual is printed to three decimals.
                resultText.AppendLine(CultureInfo.InvariantCulture, $"\t{restraint.Label} (line {restraint.Line}{(restraint.Form == null ? string.Empty : ", " + restraint.Form)}): {numberServices.DoubleResultText(restraint.Value, restraint.ValueEsd, CorrectedEsd(results, restraint.ValueEsdCorrected), null)}, target {numberServices.DoubleResultText(restraint.Target, double.NaN, null)}, sigma {numberServices.DoubleResultText(restraint.Sigma, double.NaN, null)}, (value - target)/sigma {numberServices.DoubleResultText(restraint.Residual, double.NaN, "F3")}, contribution {numberServices.DoubleResultText(restraint.Contribution, double.NaN, "G6")}");
            }
        }
    }
}
