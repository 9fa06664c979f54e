namespace Pelrenia.Results
{
	/// <summary>Kind of thermal calculation.</summary>
	public enum ThermalCalculation
	{
		/// <summary>
		/// Values follow declaration order, so reordering members renumbers them.
		/// </summary>
		Distance,
		Differential,
		Debye,
		HirshfeldTotal,
		HirshfeldSeparated
	}
}
