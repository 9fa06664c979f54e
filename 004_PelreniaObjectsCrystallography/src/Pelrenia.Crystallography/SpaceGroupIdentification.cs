using BaseLibrary.Text;

namespace Pelrenia.Crystallography;

/// <summary>
/// What a space-group number means in crystallography: the lattice, the point group, whether
/// the structure is chiral.
/// </summary>
public sealed partial record SpaceGroupIdentification(
	int Index,
	int Number,
	//---------------
	string ShortSymbol,
	string FullSymbol,
	string HallSymbol,
	string SettingCode,
	string SettingDescription,
	//---------------
	string CrystalSystem,
	string CrystalFamily,
	string LatticeSystem,
	string BravaisType,
	string PointGroup,
	string LaueClass,
	char CenteringLetter,
	//---------------
	IReadOnlyList<double[]> CenteringVectors,
	int GeneralMultiplicity,
	bool IsCentrosymmetric,
	bool IsSohncke,
	bool IsPolar,
	IReadOnlyList<int[]> PolarDirections,
	//---------------
	int? EnantiomorphIndex)
{
	/// <summary>The identification for <paramref name="index"/>, derived from its operations.</summary>
	public static SpaceGroupIdentification For(int index)
	{
		// index must lie within SGMethods.SpaceGroups.
		SpaceGroupInfo sg = SGMethods.SpaceGroups[index];
		SpaceGroupOperations operations = SpaceGroupOperations.FromSpaceGroup(sg);

		//	The point group comes from the rotations themselves; the Laue class from the
		//	rotations together with their negatives.
		List<int[,]> rotations = DistinctRotations(operations);
		string proper = PointGroupClassifier.Classify(rotations);
		// For example, point group 2 has two rotations. Adding their negatives gives four distinct
		// matrices, which classify as 2/m.
		string full = PointGroupClassifier.Classify(DistinctRotations([.. rotations, .. rotations.Select(Negate)]));

		// Any label not listed in SystemOf is treated as cubic.
		string system = SystemOf(proper);
		char centering = CenteringLetterOf(sg);

		//	Trigonal groups belong to the hexagonal family; their lattice is rhombohedral
		//	for an R centering.
		string family = system == "trigonal" ? "hexagonal" : system;
		string lattice = family == "hexagonal"
			? centering == 'R' ? "rhombohedral" : "hexagonal"
			: family;

		//-------------------
		//	Whether the structure is chiral, and which directions are polar.

		bool sohncke = rotations.All(r => Determinant(r) == 1);

		//	The directions left fixed by every rotation.
		List<int[]> polar = PolarBasis(rotations);

		//	Only a group without improper rotations can have an enantiomorphic partner.
		int? enantiomorph = sohncke ? Enantiomorph(index, operations) : null;

		(string code, string description) = Setting(sg);

		return new SpaceGroupIdentification(
			index,
			sg.ITCNumber,
			sg.ShortHM,
			sg.HermannMauguin,
			sg.Hall,
			code,
			description,
			system,
			family,
			lattice,
			Bravais(family, centering),
			proper,
			full,
			centering,
			operations.CenteringTranslations,
			operations.GeneralMultiplicity,
			operations.IsCentrosymmetric,
			sohncke,
			polar.Count > 0,
			polar,
			enantiomorph);
	}
	//	For.

	/// <summary>
	/// The primitive cell's vectors are the conventional cell's translated by <paramref name="centering"/>.
	/// Row <c>i</c> is the primitive vector written in conventional fractional coordinates.
	/// </summary>
	public static double[,] PrimitiveCellMatrix(char centering) => centering switch
	{
		'A' => new double[,] { { 1, 0, 0 }, { 0, 0.5, -0.5 }, { 0, 0.5, 0.5 } },
		'B' => new double[,] { { 0.5, 0, -0.5 }, { 0, 1, 0 }, { 0.5, 0, 0.5 } },
		'C' => new double[,] { { 0.5, 0.5, 0 }, { -0.5, 0.5, 0 }, { 0, 0, 1 } },
		'I' => new double[,] { { -0.5, 0.5, 0.5 }, { 0.5, -0.5, 0.5 }, { 0.5, 0.5, -0.5 } },
		'F' => new double[,] { { 0, 0.5, 0.5 }, { 0.5, 0, 0.5 }, { 0.5, 0.5, 0 } },
		'R' => new double[,] { { 2.0/3, 1.0/3, 1.0/3 }, { -1.0/3, 1.0/3, 1.0/3 }, { -1.0/3, -2.0/3, 1.0/3 } },
		_ => new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } },
	};

	/// <summary>The distinct rotation parts of the operations.</summary>
	internal static List<int[,]> DistinctRotations(SpaceGroupOperations ops)
		=> DistinctRotations(ops.Operations.Select(o => o.GetRotation()));

	/// <summary>The rotations as a set, keeping order so the result is deterministic.</summary>
	private static List<int[,]> DistinctRotations(IEnumerable<int[,]> rotations)
	{
		// The first occurrence is kept, so the output order follows the input order.
		List<int[,]> unique = [];
		foreach (int[,] r in rotations)
			if (!unique.Any(o => Same(o, r)))
				unique.Add(r);
		return unique;
	}
	//	DistinctRotations.

	private static bool Same(int[,] a, int[,] b)
	{
		for (int r = 0; r < 3; r++)
			for (int c = 0; c < 3; c++)
				if (a[r, c] != b[r, c]) return false;
		return true;
	}
	//	Same.

	private static int[,] Negate(int[,] r)
	{
		int[,] n = new int[3, 3];
		for (int row = 0; row < 3; row++)
			for (int col = 0; col < 3; col++)
				n[row, col] = -r[row, col];
		return n;
	}
	//	Negate.

	private static int Determinant(int[,] r)
		=> r[0, 0] * (r[1, 1] * r[2, 2] - r[1, 2] * r[2, 1])
		 - r[0, 1] * (r[1, 0] * r[2, 2] - r[1, 2] * r[2, 0])
		 + r[0, 2] * (r[1, 0] * r[2, 1] - r[1, 1] * r[2, 0]);
	//	Determinant.

	/// <summary>
	/// The crystal system of a point group.
	/// </summary>
	private static string SystemOf(string pointGroup) => pointGroup switch
	{
		"-1" or "1" => "triclinic",
		"2/m" or "2" or "m" => "monoclinic",
		"222" or "mm2" or "mmm" => "orthorhombic",
		"-4" or "4/m" or "422" or "4mm" or "-42m" or "4/mmm" or "4" => "tetragonal",
		"-3" or "32" or "3m" or "-3m" or "3" => "trigonal",
		"-6" or "6/m" or "622" or "6mm" or "-6m2" or "6/mmm" or "6" => "hexagonal",
		_ => "cubic",
	};
	//	SystemOf.

	private static char CenteringLetterOf(SpaceGroupInfo sg)
	{
		// A null full symbol falls back to the short one, then to "P". Leading spaces are skipped
		// so the first letter is the centering.
		string hm = (sg.HermannMauguin ?? sg.ShortHM ?? "P").TrimStart();
		// Any first letter outside PABCIFR counts as primitive.
		return hm.Length > 0 && "PABCIFR".Contains(hm[0]) ? hm[0] : 'P';
	}
	//	CenteringLetterOf.

	/// <summary>
	/// The Bravais type: the lower-case family letter followed by the centering, with
	/// side-centred cells written <c>S</c>.
	/// </summary>
	private static string Bravais(string family, char centering)
	{
		string prefix = family switch
		{
			"triclinic" => "a",
			"monoclinic" => "m",
			"orthorhombic" => "o",
			"tetragonal" => "t",
			"hexagonal" => "h",
			_ => "c",
		};

		char letter = family switch
		{
			"triclinic" => 'P',
			"monoclinic" => centering != 'P' ? 'S' : 'P',
			"tetragonal" => centering switch
			{
				'C' => 'P',
				'F' => 'I',
				_ => centering,
			},
			_ => centering is 'A' or 'B' or 'C' ? 'S' : centering,
		};

		return prefix + letter;
	}
	//	Bravais.

	/// <summary>
	/// The directions kept fixed by every one of <paramref name="rotations"/>, as an integer basis.
	/// </summary>
	private static List<int[]> PolarBasis(List<int[,]> rotations)
	{
		//	Start from all of space and cut it down to each rotation's fixed directions in turn.
		List<int[]> basis = [[1, 0, 0], [0, 1, 0], [0, 0, 1]];

		foreach (int[,] r in rotations)
		{
			// Once no direction survives, later rotations cannot restore one. The empty result
			// means non-polar.
			if (basis.Count == 0) break;
			int dim = basis.Count;

			//	The remaining kernel, one variable per current basis vector: (R - I)v = 0.
			int[,] a = new int[3, 3];
			// Column p holds (R - I) applied to basis vector p. Columns from dim upward stay zero,
			// so the null space also contains free unit vectors there, which the filter below
			// drops.
			for (int row = 0; row < 3; row++)
				for (int p = 0; p < dim; p++)
					for (int col = 0; col < 3; col++)
						a[row, p] += (r[row, col] - (row == col ? 1 : 0)) * basis[p][col];

			//	Only the components along the existing basis vectors.
			List<int[]> kernel = SpaceGroupOperations.IntegerNullSpace(a).Where(v => v.Skip(dim).All(x => x == 0)).ToList();

			//	New basis vectors as combinations of the old ones.
			List<int[]> more = [];
			foreach (int[] k in kernel)
			{
				int[] w = new int[3];
				for (int p = 0; p < dim; p++)
					for (int col = 0; col < 3; col++)
						w[col] += k[p] * basis[p][col];
				// w is an integer combination of the old basis vectors, so the basis stays
				// integral.
				more.Add(w);
			}
			basis = more;
		}
		return basis;
	}
	//	PolarBasis.

	/// <summary>
	/// The index of the space group that matches this one's operations with their translations
	/// negated, up to an origin shift; null when this group matches itself that way.
	/// </summary>
	private static int? Enantiomorph(int index, SpaceGroupOperations ops)
	{
		// Negating every translation mirrors screw sense: a 3₁ translation of 1/3 becomes -1/3,
		// which equals 2/3 modulo a lattice translation, as in a 3₂ screw.
		List<SymmetryOperation> inverted = [.. ops.Operations.Select(o => new SymmetryOperation(o.GetRotation(), o.GetTranslation().Select(x => -x).ToArray()))];

		//	A group that maps onto itself with negated translations has no enantiomorph.
		if (SpaceGroupOperations.TryFindOriginShift(inverted, ops.Operations, out _))
			return null;

		// This is a linear scan over every tabulated group. Null is returned when none matches.
		for (int g = 0; g < SGMethods.SpaceGroups.Length; g++)
		{
			if (g == index) continue;
			SpaceGroupOperations gOps = SpaceGroupOperations.FromSpaceGroup(SGMethods.SpaceGroups[g]);
			// Groups with a different general multiplicity cannot match, so the origin-shift
			// search is skipped for them. Every other group's operations are rebuilt on each call.
			if (gOps.GeneralMultiplicity != ops.GeneralMultiplicity) continue;

			// The first match in table order wins; the origin shift itself is not kept.
			if (SpaceGroupOperations.TryFindOriginShift(inverted, gOps.Operations, out _))
				return g;
		}
		return null;
	}
	//	Enantiomorph.
}
//	SpaceGroupIdentification.
