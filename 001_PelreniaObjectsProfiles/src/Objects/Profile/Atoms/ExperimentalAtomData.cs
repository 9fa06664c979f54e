using System.Collections.Generic;
using System;

namespace Pelrenia.Objects.Atoms
{
	/// <summary>
	/// Container for per-element atom data and an optional bond-valence
	/// parameter table.
	/// </summary>
	public sealed class ExperimentalAtomData
	{
		/// <summary>Atom data, keyed by an integer key.</summary>
		public Dictionary<int, AtomInfo> Elements { get; } = [];

		/// <summary>
		/// Optional table of bond-valence parameters (<c>R0</c> and bond constant <c>b</c>),
		/// keyed by cation – anion pairs.
		/// Set via <see cref="SetBondValence(IBondValenceTable)"/>.
		/// </summary>
		public IBondValenceTable? BondValence { get; private set; }

		/// <summary>Loads a bond-valence parameter table.</summary>
		/// <exception cref="ArgumentNullException"><paramref name="table"/> is <see langword="null"/>.</exception>
		public void SetBondValence(IBondValenceTable table)
		{
			// A table can be swapped by calling again; null is rejected, so once set, BondValence
			// never returns to null.
			BondValence = table ?? throw new ArgumentNullException(nameof(table));
		}

	}
}
