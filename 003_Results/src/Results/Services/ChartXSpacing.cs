namespace Pelrenia.Results
{
	/// <summary>How the x range of a generic results chart is divided into points.</summary>
	public enum ChartXSpacing
	{
		/// <summary>Equal steps between points.</summary>
		Linear,

		/// <summary>Equal ratios between points.</summary>
		Logarithmic,

		/// <summary>
		/// This is an alias with the same value as Logarithmic; the two compare equal and cannot
		/// both be switch cases.
		/// </summary>
		Exponential = Logarithmic
	}
}
