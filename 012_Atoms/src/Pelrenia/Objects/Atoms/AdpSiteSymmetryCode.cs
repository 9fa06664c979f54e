namespace Pelrenia.Objects.Atoms
{
	/// <summary>
	/// Abbreviated code of the ADP constraints a site symmetry imposes (templates B1..B29 in
	/// AdpSymmetryCodeTemplates); None when the position carries no code.
	/// </summary>
	public enum AdpSiteSymmetryCode : byte
	{
		/// <summary>
		/// None is 0 and therefore the default; B1..B29 map to 1..29 by position.
		/// </summary>
		None, B1, B2, B3, B4, B5, B6, B7, B8, B9, B10, B11, B12, B13, B14, B15,
		B16, B17, B18, B19, B20, B21, B22, B23, B24, B25, B26, B27, B28, B29,
	}
}
