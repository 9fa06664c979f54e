namespace Pelrenia.Results
{
	/// <summary>Provides results services functionality.</summary>
	public interface IResultsServices
	{
        /// <summary>
        /// Reports whether the phase has complete crystallographic information.
        /// </summary>
        bool HasCompleteCrystallographicInfo(ResultsPhase resultsPhase);
	}
}
