using System.Text;
using BaseLibrary.Numbers;
using BaseLibrary.DependencyInjection;

namespace Pelrenia.Results.Text;

public class ResultsFunctionText : IResultsText<ResultsFunction>
{
    /// <summary>
    /// Format numbers
    /// </summary>
    private readonly INumberServices numberServices;

    /// <summary>
    /// Results function text constructor
    /// </summary>
    /// <param name="numberServices"></param>
    public ResultsFunctionText(INumberServices? numberServices = null)
    {
        this.numberServices = numberServices ??
                              Locator.ConstantContainer.Resolve<INumberServices>() ??
                              throw new ArgumentNullException(nameof(numberServices));
    }

    /// <summary>
    /// Class and label of the function followed by its parameters; an array parameter is written in brackets
    /// </summary>
    public string GetResultText(ResultsFunction iresults)
    {
        var result = iresults ?? throw new ArgumentNullException(nameof(iresults));
        var stringBuilder = new StringBuilder(result.ObjectClass);

        if (!string.IsNullOrWhiteSpace(result.Label))
            stringBuilder.Append(" " + result.Label);

        for (var i = 0; i < result.Parameters?.Count; i++)
            stringBuilder.Append(" " + (result.Parameters[i].NumberText ?? "-"));

        for (var i = 0; i < result.ParametersArray?.Count; i++)
            stringBuilder.Append(" [" + string.Join(" ", result.ParametersArray[i].Select(x => x.NumberText ?? "-")) + "]");

        return stringBuilder.ToString();
    }
}
