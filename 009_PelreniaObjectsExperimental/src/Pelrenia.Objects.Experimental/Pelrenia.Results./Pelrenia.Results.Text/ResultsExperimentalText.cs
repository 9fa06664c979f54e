/*
 * Builds the plain-text report of one experimental result: the label and data block, the optional
 * measurement lines, the general objects, the derived amounts, and then each phase. Every
 * collaborator comes from the constructor argument or, when that is null, from
 * Locator.ConstantContainer, and it must be the expected concrete text class. GetResultText writes
 * its sections in a fixed order and leaves out any section whose value is absent. It hands
 * radiations, profiles and user scattering factors to the general objects text, and each phase to
 * the phase text, then trims the outer whitespace.
 */
using System.Globalization;
using System.Text;
using BaseLibrary.Numbers;
using BaseLibrary.DependencyInjection;

namespace Pelrenia.Results.Text;

public class ResultsExperimentalText : IResultsText<ResultsExperimental>
{
    /// <summary>
    /// Format numbers
    /// </summary>
    private readonly INumberServices numberServices;

    /// <summary>
    /// Text of the general objects results (functions, radiations, profiles and user scattering factors)
    /// </summary>
    private readonly IResultsText<ResultsObjectsGeneral> resultsObjectsParametersText;

    /// <summary>
    /// Text of the phases results
    /// </summary>
    private readonly IResultsText<ResultsPhase> resultsPhaseText;

    /// <summary>
    /// Text of the radiations results
    /// </summary>
    private readonly IResultsText<ResultsRadiation> resultsRadiationText;

    /// <summary>
    /// Text of the functions results
    /// </summary>
    private readonly IResultsText<ResultsFunction> resultsFunctionText;

    /// <summary>
    /// Format result text
    /// </summary>
    private static readonly char[] trimChar = [' ', '\r', '\n', '\t'];

    /// <summary>
    /// Results experimental text constructor
    /// </summary>
    public ResultsExperimentalText(INumberServices? numberServices = null,
        IResultsText<ResultsObjectsGeneral>? resultsObjectsGeneralText = null,
        IResultsText<ResultsPhase>? resultsPhaseText = null,
        IResultsText<ResultsRadiation>? resultsRadiationText = null,
        IResultsText<ResultsFunction>? resultsFunctionText = null)
    {
        // Each dependency is taken from the argument first, then from the container; construction
        // fails with ArgumentNullException only when both give null.
        this.numberServices = numberServices ??
                              Locator.ConstantContainer.Resolve<INumberServices>() ??
                              throw new ArgumentNullException(nameof(numberServices));

        this.resultsObjectsParametersText = resultsObjectsGeneralText ??
                                            Locator.ConstantContainer.Resolve<IResultsText<ResultsObjectsGeneral>>() ??
                                            throw new ArgumentNullException(nameof(resultsObjectsGeneralText));

        // Implementing the interface is not enough: anything other than ResultsObjectsGeneralText
        // is refused with InvalidCastException. The same check follows for the phase, radiation
        // and function texts.
        if (this.resultsObjectsParametersText is not ResultsObjectsGeneralText)
            throw new InvalidCastException(nameof(this.resultsObjectsParametersText));

        this.resultsPhaseText = resultsPhaseText ??
                                Locator.ConstantContainer.Resolve<IResultsText<ResultsPhase>>() ??
                                throw new ArgumentNullException(nameof(resultsPhaseText));

        if (this.resultsPhaseText is not ResultsPhaseText)
            throw new InvalidCastException(nameof(this.resultsPhaseText));

        this.resultsRadiationText = resultsRadiationText ??
                                    Locator.ConstantContainer.Resolve<IResultsText<ResultsRadiation>>() ??
                                    throw new ArgumentNullException(nameof(resultsRadiationText));

        if (this.resultsRadiationText is not ResultsRadiationText)
            throw new InvalidCastException(nameof(this.resultsRadiationText));

        this.resultsFunctionText = resultsFunctionText ??
                                   Locator.ConstantContainer.Resolve<IResultsText<ResultsFunction>>() ??
                                   throw new ArgumentNullException(nameof(resultsFunctionText));

        if (this.resultsFunctionText is not ResultsFunctionText)
            throw new InvalidCastException(nameof(this.resultsFunctionText));
    }

    /// <summary>
    /// A null result throws ArgumentNullException. Each absent value drops its whole line, so a
    /// bare result may yield little more than the label block.
    /// </summary>
    public string GetResultText(ResultsExperimental iresults)
    {
        var result = iresults ?? throw new ArgumentNullException(nameof(iresults));
        var stringBuilder = new StringBuilder();

        ResultsDataText.AppendData(stringBuilder, "Label Experimental: ", result, resultsObjectsParametersText);

        // The pattern matches only a non-null value, so a null temperature omits the line. The
        // temperature is formatted with two decimals, while USystematic below uses six significant
        // digits.
        if (result.MeasurementTemperatureK is double temperature)
            stringBuilder.AppendLine($"Measurement temperature: {numberServices.DoubleResultText(temperature, result.MeasurementTemperatureEsd, result.MeasurementTemperatureEsdCorrected, "F2")} K");

        if (result.USystematic is double uSystematic)
            stringBuilder.AppendLine($"USystematic: {numberServices.DoubleResultText(uSystematic, result.USystematicEsd, result.USystematicEsdCorrected, "G6")} Å²");

        // A NaN or infinite Durbin-Watson hides this line, whatever SerialRho, SerialFactor and
        // SerialPoints hold. The invariant culture keeps a decimal point on any locale, so 1.23456
        // prints as 1.2346.
        if (double.IsFinite(result.DurbinWatson))
            stringBuilder.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "Durbin-Watson: {0:F4}, serial correlation: {1:F4}, esd factor: {2:F4} ({3} points)",
                result.DurbinWatson, result.SerialRho, result.SerialFactor, result.SerialPoints));

        // All three object lists are formatted through the general objects text.
        ResultsDataText.AppendObjects(stringBuilder, "Radiations: ", result.Radiations, resultsObjectsParametersText);
        ResultsDataText.AppendObjects(stringBuilder, "Profiles objects: ", result.Profiles, resultsObjectsParametersText);
        ResultsDataText.AppendObjects(stringBuilder, "User atomic scattering factors: ", result.ASFUser, resultsObjectsParametersText);

        // Append skips null or value-less numbers. The unit is joined directly after the number
        // text, so the two area lines, with an empty unit, end at the number.
        Append(stringBuilder, "Crystalline area: ", result.CrystallineArea, "");
        Append(stringBuilder, "Background area: ", result.BackgroundArea, "");
        Append(stringBuilder, "Theoretical mass attenuation coefficient: ", result.TheoreticalMassAttenuation, "cm²/g");
        Append(stringBuilder, "Theoretical density: ", result.TheoreticalDensity, "g.ml⁻¹");
        Append(stringBuilder, "Non crystalline amount: ", result.NonCrystallineAmount, "%");

        if (!string.IsNullOrWhiteSpace(result.InternalStandardNote))
            stringBuilder.AppendLine(result.InternalStandardNote);

        // A null Phases list makes this comparison false, so the "Phases:" header appears only
        // when there is at least one phase.
        if (result.Phases?.Count > 0)
        {
            stringBuilder.AppendLine("Phases: " + result.Phases.Count);

            for (var i = 0; i < result.Phases.Count; i++)
            {
                // The 20-dash rule is written before every phase, the first one included, so each
                // phase block is set apart from the text above it.
                stringBuilder.AppendLine(new string('-', 20));
                stringBuilder.AppendLine(resultsPhaseText.GetResultText(result.Phases[i]));
            }
        }

        // Trimming removes the newline left by the last AppendLine, along with any spaces or tabs
        // at both ends of the whole report; inner lines keep theirs.
        return stringBuilder.ToString().Trim(trimChar);
    }

    /// <summary>
    /// For example, a title "Non crystalline amount: ", the number text "12.3(4)" and the unit "%"
    /// give the line "Non crystalline amount: 12.3(4)%".
    /// </summary>
    private static void Append(StringBuilder stringBuilder, string title, NumberESD number, string unit)
    {
        if (number is { HasValue: true })
            stringBuilder.AppendLine(title + number.NumberText + unit);
    }
}
