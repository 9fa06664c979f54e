namespace Pelrenia.Results
{
	/// <summary>Invariant from which a size element is computed.</summary>
	public enum SizeQuantity
	{
		/// <summary>
		/// Values follow declaration order, so reordering members renumbers them.
		/// </summary>
		Native,

		Diameter,

		CubeRootVolume,

		EquivalentSphereDiameter,

		Direction
	}
}
