/*
 * Builds one fixed graph of results text formatters in a static constructor, passing every
 * dependency explicitly instead of resolving it from the container, and exposes the top-level
 * main-results formatter. One number-services instance and one general-objects formatter are
 * shared by all formatters that take them. The graph is built once per application domain, so
 * every caller gets the same instances.
 */
using BaseLibrary.Numbers;

namespace Pelrenia.Results.Text;

public static class ResultsTextCreator
{
    private static readonly IResultsVariableText resultsVariableText;
    private static readonly IResultsText<ResultsFunction> resultsFunctionText;
    private static readonly IResultsText<ResultsObjectsGeneral> resultsObjectsGeneralText;
    private static readonly IResultsText<ResultsAtom> resultsAtomText;
    private static readonly IResultsText<ResultsReflection> resultsReflectionText;
    private static readonly IResultsText<ResultsProfile> resultsProfileText;
    private static readonly IResultsText<ResultsRadiation> resultsRadiationText;
    private static readonly IResultsText<ResultsPhase> resultsPhaseText;
    private static readonly IResultsText<ResultsData> resultsDataText;
    private static readonly IResultsText<ResultsExperimental> resultsExperimentalText;
    private static readonly IResultsText<ResultsMain> resultsMainText;

    static ResultsTextCreator()
    {
        // A single number formatter is shared by every formatter built below.
        var numberServices = new NumberServices();

        resultsVariableText = new ResultsVariableText();
        resultsFunctionText = new ResultsFunctionText(numberServices);
        // This concrete instance is what the reflection and radiation formatters require, so their
        // type checks pass.
        resultsObjectsGeneralText = new ResultsObjectsGeneralText(numberServices);
        resultsAtomText = new ResultsAtomText(numberServices, resultsObjectsGeneralText);
        resultsReflectionText = new ResultsReflectionText(numberServices, resultsObjectsGeneralText);
        resultsProfileText = new ResultsProfileText(numberServices);
        resultsRadiationText = new ResultsRadiationText(numberServices, resultsObjectsGeneralText);
        // Each formatter is built after the ones it receives, so these lines must follow the
        // dependency order. Phase comes after reflection and atom, data after function,
        // experimental after phase, radiation and function, and main last.
        resultsPhaseText = new ResultsPhaseText(numberServices, resultsObjectsGeneralText, resultsReflectionText, resultsAtomText);
        resultsDataText = new ResultsDataText(numberServices, resultsObjectsGeneralText, resultsFunctionText);
        resultsExperimentalText = new ResultsExperimentalText(numberServices, resultsObjectsGeneralText, resultsPhaseText, resultsRadiationText, resultsFunctionText);
        resultsMainText = new ResultsMainText(numberServices, resultsExperimentalText, resultsDataText, resultsVariableText);
    }

    /// <summary>
    /// Returns the same main formatter on every call.
    /// </summary>
    public static IResultsText<ResultsMain> GetResultsMainText()
    {
        return resultsMainText;
    }
}
