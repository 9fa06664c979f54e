using System.Text;
using BaseLibrary.Numbers;
using BaseLibrary.DependencyInjection;
using Pelrenia.Objects;

namespace Pelrenia.Results.Text;

public class ResultsDataText : IResultsText<ResultsData>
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
    /// Text of the general objects results (the functions of the data)
    /// </summary>
    private readonly IResultsText<ResultsObjectsGeneral> resultsObjectsParametersText;

    /// <summary>
    /// Text of the functions results
    /// </summary>
    private readonly IResultsText<ResultsFunction> resultsFunctionText;

    /// <summary>
    /// Format result text
    /// </summary>
    private static readonly char[] trimChar = [' ', '\r', '\n', '\t'];

    /// <summary>
    /// Results data text constructor
    /// </summary>
    public ResultsDataText(INumberServices? numberServices = null,
        IResultsText<ResultsObjectsGeneral>? resultsObjectsGeneralText = null,
        IResultsText<ResultsFunction>? resultsFunctionText = null)
    {
        this.numberServices = numberServices ??
                              Locator.ConstantContainer.Resolve<INumberServices>() ??
                              throw new ArgumentNullException(nameof(numberServices));

        this.resultsObjectsParametersText = resultsObjectsGeneralText ??
                                            Locator.ConstantContainer.Resolve<IResultsText<ResultsObjectsGeneral>>() ??
                                            throw new ArgumentNullException(nameof(resultsObjectsGeneralText));

        if (this.resultsObjectsParametersText is not ResultsObjectsGeneralText)
            throw new InvalidCastException(nameof(this.resultsObjectsParametersText));

        this.resultsFunctionText = resultsFunctionText ??
                                   Locator.ConstantContainer.Resolve<IResultsText<ResultsFunction>>() ??
                                   throw new ArgumentNullException(nameof(resultsFunctionText));

        if (this.resultsFunctionText is not ResultsFunctionText)
            throw new InvalidCastException(nameof(this.resultsFunctionText));
    }

    public string GetResultText(ResultsData iresults)
    {
        var result = iresults ?? throw new ArgumentNullException(nameof(iresults));
        var stringBuilder = new StringBuilder();

        AppendData(stringBuilder, "Label Data: ", result, resultsObjectsParametersText);

        return stringBuilder.ToString().Trim(trimChar);
    }

    /// <summary>
    /// Label, files, points and functions of a data or an experimental
    /// </summary>
    internal static void AppendData(StringBuilder stringBuilder, string title, ResultsData result,
        IResultsText<ResultsObjectsGeneral> objectsText)
    {
        stringBuilder.AppendLine(title + result.Label);

        if (result.Files?.Count > 0)
            stringBuilder.AppendLine("Files: " + string.Join(", ", result.Files));

        stringBuilder.AppendLine("Points: " + result.Points);
        AppendObjects(stringBuilder, "Functions: ", result.Functions, objectsText);
    }

    /// <summary>
    /// Number of the objects and their text, one level indented
    /// </summary>
    internal static void AppendObjects(StringBuilder stringBuilder, string title, List<ResultsObjectsGeneral>? objects,
        IResultsText<ResultsObjectsGeneral> objectsText)
    {
        if (!(objects?.Count > 0))
            return;

        stringBuilder.AppendLine(title + objects.Count);

        for (var i = 0; i < objects.Count; i++)
            stringBuilder.AppendLine(pelreniaServices.ChangeIndentation(objectsText.GetResultText(objects[i]), 1));
    }
}
