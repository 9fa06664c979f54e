using BaseLibrary;

namespace Pelrenia.Objects.Atoms
{
	/// <summary>
	/// Atomic-level services that populate the absorption, anomalous
	/// scattering factors, and atomic mass of an <see cref="AtomInfo"/> at a
	/// given energy.
	/// </summary>
	/// <remarks>
	/// Reads data files (Henke tables and absorption tables) located under
	/// the folder set by <see cref="SetPelreniaFolder(string)"/>. Results are
	/// written into the target <see cref="AtomInfo"/>; interpolation failures
	/// are reported as non-success results rather than thrown.
	/// </remarks>
	public interface IAtomServices
	{
		/// <summary>
		/// Populates <see cref="AtomInfo.Abs"/> (and <see cref="AtomInfo.AbsOld"/>)
		/// of <paramref name="atomInfo"/> with the atomic absorption mass at
		/// energy <paramref name="E"/>, interpolating the element's
		/// absorption table (bisection search).
		/// </summary>
		GOSResult SetAbsorption(AtomInfo atomInfo, double E);

		/// <summary>
		/// The element's K absorption edge – its energy and the mass absorption
		/// just above and just below it – or <see langword="null"/> when the
		/// element has no tabulated K edge.
		/// </summary>
		AbsorptionEdge? GetKEdge(string symbol);

		/// <summary>
		/// Sets the atomic mass of <paramref name="atomInfo"/>, currently a
		/// pass-through that reports success.
		/// </summary>
		GOSResult SetAtomicMass(AtomInfo atomInfo);

		/// <summary>
		/// Writes f' to Fns.xy.X and f'' to Fns.xy.Y, keeping the prior values in FnsOld; a failed
		/// result leaves them unchanged.
		/// </summary>
		GOSResult SetAtomScattering(AtomInfo atomInfo, double E);
		/// <summary>
		/// Call before the Set methods, which need the folder; blank values throw. Changing it
		/// later starts a separate K-edge cache.
		/// </summary>
		void SetPelreniaFolder(string pelreniaFolder);
	}
}
