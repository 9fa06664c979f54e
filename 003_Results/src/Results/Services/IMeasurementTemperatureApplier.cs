using System.Collections.Generic;

namespace Pelrenia.Results
{
	/// <summary>Applies a measurement temperature to a results document and reports what was applied.</summary>
	public interface IMeasurementTemperatureApplier
	{
		/// <summary>
		/// The returned report describes what was applied to results.
		/// </summary>
		MeasurementTemperatureReport Apply(ResultsMain results, IReadOnlyDictionary<string, double> work);
	}
}
