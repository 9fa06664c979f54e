namespace Pelrenia.Results
{
	/// <summary>Where a measurement temperature was taken from.</summary>
	public enum MeasurementTemperatureSource
	{
		/// <summary>
		/// NotGiven has value 0 and is the default of an unset field.
		/// </summary>
		NotGiven,
		ResultsField,
		Inscription
	}
}
