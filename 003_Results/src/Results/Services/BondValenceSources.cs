namespace Pelrenia.Results
{
	/// <summary>One source credit shared by every surface that reports bond or cation valence.</summary>
	public static class BondValenceSources
	{
		/// <summary>
		/// Line is built from both constants below, so editing either one changes Line.
		/// </summary>
		public const string BondValenceParameters = "Brese and O'Keeffe (1991), Acta Cryst. B47, 192-197, with b = 0.37 A";
		public const string ShannonRadii = "Shannon (1976), Acta Cryst. A32, 751-767, as digitized by pymatgen v2023.1.30 (MIT license)";
		public const string Line = "Sources: bond valence parameters from " + BondValenceParameters + "; Shannon radii from " + ShannonRadii + ".";
	}
}
