namespace Pelrenia.Results
{
	/// <summary>Length unit of a size.</summary>
	public enum SizeLengthUnit
	{
		/// <summary>
		/// Angstrom has value 0 and is the default of an unset field.
		/// </summary>
		Angstrom,
		Nanometer
	}
}
