namespace Pelrenia.Results
{
	/// <summary>Model used for the thermal motion of a bond.</summary>
	public enum ThermalBondModel
	{
		/// <summary>
		/// None has value 0 and is the default of an unset field.
		/// </summary>
		None,
		Riding,
		IsotropicLibration,
		Tls
	}
}
