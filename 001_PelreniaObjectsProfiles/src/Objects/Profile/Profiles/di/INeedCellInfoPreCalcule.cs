using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles
{
	/// <summary>
	/// Call order: SetLatticeAndLaue, then cell information, then PreCalculeWithCellInfo. The axis
	/// choice has no getter, so only implementers see it.
	/// </summary>
	public interface INeedCellInfoPreCalcule
	{
		/// <summary>
		/// Lattice type byte (resolved by SetLatticeAndLaue before PreCalcule is called).
		/// </summary>
		byte Lattice { get; }

		/// <summary>
		/// Laue class byte (resolved by SetLatticeAndLaue before PreCalcule is called).
		/// </summary>
		byte Laue { get; }

		/// <summary>
		/// Sets the lattice type, the Laue class and the axis choice.
		/// </summary>
		void SetLatticeAndLaue(byte lattice, byte laue, byte axisChoice);

		/// <summary>
		/// Pre-calculates cell-shape terms after cell changes and after the axis choice
		/// has been set. Callers must finish setting lattice, Laue, and cell information first.
		/// </summary>
		/// <param name="carrierCalc">Pre-calculation parameter to be computed.</param>
		/// <param name="carrierRef">Current computed reflection that could be used.</param>
		void PreCalculeWithCellInfo(CarrierToCalcule carrierCalc, CarrierReflection carrierRef);
	}
}
