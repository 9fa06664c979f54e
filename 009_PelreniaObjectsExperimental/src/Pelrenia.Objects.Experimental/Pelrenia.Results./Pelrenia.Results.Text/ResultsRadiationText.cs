/*
 * Writes radiation results as text. The first line holds the Lambda and Intensity values separated
 * by a tab, and each nested general-objects result follows on its own line, indented one level.
 * Dependencies come from constructor arguments or the shared constant container. The nested
 * formatter must be the concrete ResultsObjectsGeneralText type. A static text service shared by
 * all instances handles indentation.
 */
using System.Text;
using BaseLibrary.Numbers;
using BaseLibrary.DependencyInjection;
using Pelrenia.Objects;

namespace Pelrenia.Results.Text;

public class ResultsRadiationText : IResultsText<ResultsRadiation>
{
    /// <summary>
    /// Convert pelrenia variables to C# variables and text documents and the other way around
    /// </summary>
    protected static readonly PelreniaTextServices pelreniaServices = new();

    /// <summary>
    /// Format numbers
    /// </summary>
    private readonly INumberServices numberServices;


    /// <summary>
    /// Text of the general objects results nested within the radiation results
    /// </summary>
    private readonly IResultsText<ResultsObjectsGeneral> resultsObjectsParametersText;


    /// <summary>
    /// Format result text
    /// </summary>
    private static readonly char[] trimChar = [' ', '\r', '\n', '\t'];
    
    /// <summary>
    /// Results radiation text constructor
    /// </summary>
    /// <param name="numberServices"></param>
    /// <param name="resultsObjectsGeneralText"></param>
    public ResultsRadiationText(INumberServices? numberServices = null,
        IResultsText<ResultsObjectsGeneral>? resultsObjectsGeneralText = null)
    {
        this.numberServices = numberServices ??
                              Locator.ConstantContainer.Resolve<INumberServices>() ??
                              throw new ArgumentNullException(nameof(numberServices));

        this.resultsObjectsParametersText = resultsObjectsGeneralText ??
                                            Locator.ConstantContainer.Resolve<IResultsText<ResultsObjectsGeneral>>() ??
                                            throw new ArgumentNullException(nameof(resultsObjectsGeneralText));

        // Only the concrete general-objects formatter is accepted, so any other implementation,
        // passed in or registered in the container, causes InvalidCastException at construction.
        if (this.resultsObjectsParametersText is not ResultsObjectsGeneralText)
            throw new InvalidCastException(nameof(this.resultsObjectsParametersText));
    }

        
    public string GetResultText(ResultsRadiation iresults)
    {
        var result = iresults ?? throw new ArgumentNullException(nameof(iresults));
        var stringBuilder = new StringBuilder();

        var lambdaText = result.Lambda.NumberText;
        var rhoText = result.Intensity.NumberText;
        // Header line: Lambda text, a tab, then Intensity text.
        stringBuilder.Append($"{lambdaText}\t{rhoText}");

        if (result.ProfilesObjects.Count > 0)
            for (var i = 0; i < result.ProfilesObjects.Count; i++)
            {
                // Each nested result starts on a new line and is shifted one indentation level, so
                // its text, even over several lines, sits under this header.
                stringBuilder.AppendLine();
                stringBuilder.Append(pelreniaServices.ChangeIndentation(
                    resultsObjectsParametersText.GetResultText(result.ProfilesObjects[i]), 1));
            }

        // Trimming strips leading and trailing spaces, tabs and line breaks, such as a trailing
        // newline left by the nested text.
        return stringBuilder.ToString().Trim(trimChar);
    }

        
    
}
