/*
 * Contract for placing coordinates by a Wyckoff position, finding the position or its letter that
 * fits a point, and writing coordinates as text.
 */
namespace Pelrenia.Objects.Atoms
{
	/// <summary>
	/// Wyckoff-position services (implemented by <see cref="WyckoffServices"/>).
	/// </summary>
	public interface IWyckoffServices
	{
		(double x, double y, double z) CalculePosition(WyckoffInfo wyck, double x, double y, double z);
		/// <summary>
		/// The tolerances are given per axis.
		/// </summary>
		char GetWyckLetter(WyckoffInfo[] wycks, double x, double y, double z, double tolX, double tolY, double tolZ);
		/// <summary>
		/// Same lookup without explicit tolerances.
		/// </summary>
		char GetWyckLetter(WyckoffInfo[] wycks, double x, double y, double z);
		WyckoffInfo GetWyckoffInfo(WyckoffInfo[] wycks, double x, double y, double z, double tolX, double tolY, double tolZ);
		WyckoffInfo GetWyckoffInfo(WyckoffInfo[] wycks, double x, double y, double z);
		(string xs, string ys, string zs) GetPelreniaTextFromWyckoff(WyckoffInfo wyckoff, double x, double y, double z);
		bool IsFixedPosition(WyckoffInfo.WyckPosOper[] posOper);
	}
}
