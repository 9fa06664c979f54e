/*
 * Formats one variable result as a single line of text.
 */
using Pelrenia.Math.Nodes;

namespace Pelrenia.Results.Text;

public interface IResultsVariableText
{
    string GetResultText(ResultsVariable results);
}


public class ResultsVariableText : IResultsVariableText
{
    public string GetResultText(ResultsVariable results)
    {
        if (results == null) throw new ArgumentNullException(nameof(results));

        var str = results.DisplayIdentifier + (results.Fit && !results.IsImplicit ? " (fitted)" : "") + " line " +
                  results.Line;
        if (!double.IsNaN(results.Value.Value))
            str += ": " + results.Value.NumberText;
        else
            str += ":  = " + results.Attribution;

        return str;
    }
}
