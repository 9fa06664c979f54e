using System.Collections.Generic;

namespace Pelrenia.Results
{
	/// <summary>Analyzes the multi-temperature result collections of a results document.</summary>
	public interface IMultiTemperatureThermalAnalyzer
	{
		/// <summary>
		/// Returns one analysis per multi-temperature collection found.
		/// </summary>
		IReadOnlyList<ResultsMultiTemperatureAnalysis> Analyze(ResultsMain results);
	}
}
