using System.Collections.Generic;

namespace Pelrenia.Results
{
	/// <summary>Applies the ESDs of a robust refinement to a target refinement and returns the names of the applied fields.</summary>
	public interface IResultsRobustEsdApplier
	{
		/// <summary>
		/// ESDs are read from robust and applied to target, so argument order matters.
		/// </summary>
		IReadOnlyList<string> Apply(ResultsMain target, ResultsMain robust);
	}
}
