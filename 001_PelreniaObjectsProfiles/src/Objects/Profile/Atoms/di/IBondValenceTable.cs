namespace Pelrenia.Objects.Atoms
{
	/// <summary>
	/// Bond-valence parameter table mapping cation/anion oxidation-number pairs
	/// to the BVS parameters <c>R0</c> (reference bond length, Å) and <c>b</c>
	/// (bond constant, Å).
	/// </summary>
	public interface IBondValenceTable
	{
		/// <summary>
		/// Attempts to resolve <c>(R0, b)</c> for a given cation/anion pair and
		/// oxidation numbers. Returns <see langword="false"/> when the pair is
		/// not present in the table.
		/// </summary>
		bool TryGet(string cation, int cationNox, string anion, int anionNox, out double r0, out double b);

		/// <summary>
		/// Returns the bond-valence parameters that constrain a bond between the
		/// given cation and anion as widely as the data allows, without regard
		/// to oxidation numbers.
		/// </summary>
		bool TryGetMostPermissive(string cation, string anion, out double r0, out double b);
	}
}
