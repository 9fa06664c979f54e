/*
 * Contract for turning one kind of results object into text.
 */
namespace Pelrenia.Results.Text;

public interface IResultsText<in T> where T : IResults
{
    string GetResultText(T iresults);
}
