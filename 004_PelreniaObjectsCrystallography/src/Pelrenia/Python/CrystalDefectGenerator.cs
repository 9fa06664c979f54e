/*
 * Builds blocks of atoms that illustrate crystal defects: vacancies and substitutional atoms,
 * interstitials in the cell's voids, self-interstitial dumbbells, and edge or screw dislocations
 * in cubic cells. Each builder picks a reference point and enumerates lattice points into the
 * block with TryEnumerate, then measures the nearest-neighbour distance and chooses a core. It
 * then moves the atoms by a displacement field, derives bonds from the moved positions, and writes
 * the core, annotations, relaxation volume and an illustrative sentence to the DefectBlock. The
 * checks shown here report a failure by adding a sentence to the block's diagnostics and returning
 * early, so the block fields set after that point stay unset. Dislocations also check the circuit
 * size, core radius and core placement before enumerating, and build a Burgers circuit only when
 * it fits inside the block.
 */
namespace Pelrenia.Objects.Crystallography.Defects;

using System.Globalization;
using Pelrenia.Objects.Atoms;
using Pelrenia.Results;
using Math = System.Math;

public sealed partial class CrystalDefectGenerator : IDefectAnimationGenerator, ICrystalDefectGenerator,
	IIonicDefectGenerator
{
	// ------------------------------------------------------------------
	//  The failure sentences
	// ------------------------------------------------------------------

	/// <summary>
	/// The failure when the requested block is too small for a defect kind. The sentence names
	/// the sizes, the kind and the size the kind needs; it never suggests a block beyond the
	/// largest of 60 cells per axis.
	/// </summary>
	private static string BlockTooSmall(string what, DefectCellCounts asked, DefectCellCounts needed)
	{
		// Largest block edge, in cells, that the advice may suggest; it is formatted into the
		// first sentence.
		var maximum = 60;
		// If any needed axis exceeds 60, no allowed block would do, so that sentence drops the
		// suggestion; for example, needed (4, 4, 70) gives the first wording, and needed (4, 4, 6)
		// asks for (4, 4, 6).
		return needed.A > maximum || needed.B > maximum || needed.C > maximum
			? string.Format(CultureInfo.InvariantCulture,
				"The requested block ({0}, {1}, {2}) is too small for {3}, and so is the largest block of {4} cells per axis.",
				asked.A, asked.B, asked.C, what, maximum)
			: string.Format(CultureInfo.InvariantCulture,
				"The requested block ({0}, {1}, {2}) is too small for {3}. Choose at least ({4}, {5}, {6}) cells along a, b and c.",
				asked.A, asked.B, asked.C, what, needed.A, needed.B, needed.C);
	}

		// ------------------------------------------------------------------
		//  Point defects
		// ------------------------------------------------------------------

		private static void PointDefect(DefectBlock block, DefectLattice lattice, DefectRequest request)
		{
			// The first position of the first site, in Cartesian coordinates, anchors the
			// enumeration so that a lattice point lies exactly on the block's reference.
			var reference = lattice.ToCartesian(lattice.Sites[0].Positions[0].ToArray());
			if (!TryEnumerate(block, lattice, request, reference, CellFrame,
				CellHalf(lattice, request.BlockCells), out var points)) return;
			// The measured spacing scales the relaxation strength, the neighbour labelling and the
			// bond limit below.
			var nearest = NearestNeighbor(points);
			block.NearestNeighborDistance = nearest;
			// Without a requested site, the lattice point nearest the origin becomes the defect
			// site; its index is compared against in both loops.
			var removed = Closest(points, request.Site ?? DefectVector.Zero);
			var center = points[removed].Position;
			block.Core = center;
			var atoms = new List<DefectAtom>(points.Count);
			if (request.Kind == DefectKind.Vacancy)
			{
				// The strength grows with the cube of the spacing, so the displacement C/r^2 at
				// the first shell scales with d itself; with relaxation off the strength is zero
				// and nobody moves.
				var strength = request.RelaxVacancy ? VacancyRelaxation * nearest * nearest * nearest : 0.0;
				for (var index = 0; index < points.Count; index++)
				{
					// Skipping the chosen index is what leaves the site vacant; every other point
					// is copied, displaced and labelled.
					if (index != removed) atoms.Add(Displaced(points[index], center, strength, nearest));
				}

				// A zero strength yields NaN here, which marks an unrelaxed block.
				block.RelaxationVolume = RelaxationVolume(strength);
				block.Annotations = [new DefectAnnotation(DefectAnnotationKind.VacantSite,
					"vacant-site", [center])];
				block.Illustrative = VacancyIllustrative(request.RelaxVacancy);
			}
			else
			{
				var ratio = SubstitutionalRatio(request);
				// Half the nearest-neighbour distance serves as the host radius r_h.
				var host = nearest / 2;
				// C = (r_s - r_h) r_h^2 with r_s = ratio * r_h; for d = 2.5 and ratio 1.15, r_h =
				// 1.25, r_s = 1.4375 and C = 0.1875 * 1.5625 = 0.29296875, which pushes neighbours
				// outward, while a ratio below 1 pulls them in.
				var strength = request.RelaxNeighbours ? (ratio * host - host) * host * host : 0.0;
				for (var index = 0; index < points.Count; index++)
				{
					if (index == removed)
					{
						// A blank substituent element keeps the host element, so only the size
						// change is shown.
						var element = string.IsNullOrWhiteSpace(request.SubstitutionalElement)
							? points[index].Element : request.SubstitutionalElement.Trim();
						// The substituent sits exactly on the site, with the site as its
						// reference, and is not displaced.
						atoms.Add(new DefectAtom(element, center, center, DefectAtomClass.Defect));
					}
					else atoms.Add(Displaced(points[index], center, strength, nearest));
				}

				block.RelaxationVolume = RelaxationVolume(strength);
				block.Illustrative = SubstitutionalIllustrative(request.RelaxNeighbours, ratio);
			}

			block.Atoms = atoms;
			block.Bonds = Bonds(atoms, nearest);
		}

		private static string VacancyIllustrative(bool relax) => relax
			? "The inward relaxation of the neighbours is illustrative: u = C r/r^3 with C = -0.01 d^3, d the nearest-neighbour distance."
			: NoRelaxationText;

		private static string SubstitutionalIllustrative(bool relax, double ratio) => relax
			? string.Format(CultureInfo.InvariantCulture,
				"Illustrative: a rigid sphere of radius {0:0.###} r_h in an isotropic medium pushes the host atoms by u = C r/r^3, C = (r_s - r_h) r_h^2 (Eshelby, 1956).",
				ratio)
			: NoRelaxationText;

		/// <summary>
		/// The substitutional radius as a ratio to the host radius: the requested ratio, else 1.15
		/// for a larger and 0.85 for a smaller substituent.
		/// </summary>
		private static double SubstitutionalRatio(DefectRequest request) =>
			request.RadiusRatio ?? (request.Kind == DefectKind.SubstitutionalLarger
				? 1.15
				: 0.85);

		// ------------------------------------------------------------------
		//  Interstitials
		// ------------------------------------------------------------------

		private void Interstitial(DefectBlock block, DefectLattice lattice, ResultsCell cell, DefectRequest request)
		{
			// Picks the void, its position and the interstitial element and radius; on failure a
			// diagnostic is already written.
			if (!TryChooseVoid(block, cell, request, out var analysis, out var vacancy, out var place,
				out var element, out var radius)) return;
			// The enumeration is anchored on the void position rather than on an atom site.
			var reference = lattice.ToCartesian(place);
			var half = CellHalf(lattice, request.BlockCells);
			if (!TryEnumerate(block, lattice, request, reference, CellFrame, half, out var points)) return;
			var nearest = NearestNeighbor(points);
			block.NearestNeighborDistance = nearest;
			// All symmetry-equivalent void positions are used when the void lists them; otherwise
			// only the chosen position is used.
			var orbit = vacancy.AllPositions is { Length: > 0 } orbitPositions
				? (IEnumerable<double[]>)orbitPositions : [place];
			// VoidOrbit turns the orbit into the void sites inside the block, which are also
			// stored for display.
			var sites = VoidOrbit(block, lattice, orbit, reference, CellFrame, half);
			block.VoidSites = [.. sites.Select(s => new DefectVoidSite(analysis.Kind, s))];
			// A requested void site picks the nearest site of the orbit; otherwise the core stays at
			// the block origin.
			var core = DefectVector.Zero;
			if (request.VoidSite is { } wanted && sites.Count > 0)
			{
				core = sites.MinBy(s => s.DistanceTo(wanted));
			}

			block.Core = core;
			// The Eshelby form of the substitutional case, with the void radius as the host radius.
			var hostRadius = analysis.RadiusVoid;
			// Example: a void radius of 0.50 and an interstitial radius of 0.77 give C = 0.27 *
			// 0.25 = 0.0675.
			var strength = request.RelaxNeighbours
				? (radius - hostRadius) * hostRadius * hostRadius : 0.0;
			// The first neighbour shell around the inserted atom: the last void distance, else 1.15
			// nearest-neighbour distances.
			var firstShell = analysis.Distances.Count > 0
				? analysis.Distances[analysis.Distances.Count - 1] : 1.15 * nearest;
			var atoms = new List<DefectAtom>(points.Count + 1);
			foreach (var point in points)
			{
				// NaN as the neighbour distance makes Displaced label every atom Host; the shell
				// test below relabels the neighbours.
				var atom = Displaced(point, core, strength, double.NaN);
				// The 0.001 slack keeps atoms exactly on the shell distance from falling outside
				// through rounding; the test uses the undisplaced position.
				if ((point.Position - core).Length <= firstShell + 0.001)
				{
					atom = atom with { Class = DefectAtomClass.Neighbor };
				}

				atoms.Add(atom);
			}

			// The interstitial is appended after all lattice atoms, so its index equals the point
			// count and it takes part in bond search like any atom.
			atoms.Add(new DefectAtom(element, core, core, DefectAtomClass.Defect));
			block.Atoms = atoms;
			block.Bonds = Bonds(atoms, nearest);
			block.RelaxationVolume = RelaxationVolume(strength);
			block.Illustrative = InterstitialIllustrative(request.RelaxNeighbours, analysis.Kind, hostRadius,
				element, radius);
		}

			/// <summary>The first void of the requested kind, with the interstitial element and its radius.</summary>
			private bool TryChooseVoid(DefectBlock block, ResultsCell cell, DefectRequest request,
				out VoidAnalysis analysis, out ResultsAtom vacancy, out double[] place,
				out string element, out double radius)
		{
			// The out values are set first so every early return leaves them defined.
			analysis = null!;
			vacancy = null!;
			place = [];
			element = string.Empty;
			radius = double.NaN;
			// The instance's voids member analyses the cell only when the cell lists voids;
			// otherwise the list is empty and the request fails below.
			var voidsInCell = cell.Voids is { Count: > 0 } allVoids
				? voids.Analyze(cell) : (IReadOnlyList<VoidAnalysis>)[];
			if (voidsInCell.Count == 0)
			{
				block.Diagnostics.Add("Interstitials need a cell with voids (Va); choose a preset with voids.");
				return false;
			}

			var index = -1;
			// The loop is bounded by both lists so that the index is valid in the analyses and in
			// cell.Voids alike; the two are taken to correspond by position.
			for (var candidate = 0; candidate < voidsInCell.Count && candidate < cell.Voids.Count; candidate++)
			{
				// A null VoidKind accepts the first void; otherwise the kind must match ignoring
				// case.
				if (request.VoidKind is not null
					&& !string.Equals(voidsInCell[candidate].Kind, request.VoidKind, StringComparison.OrdinalIgnoreCase))
					continue;
				index = candidate;
				break;
			}

			if (index < 0)
			{
				block.Diagnostics.Add($"The cell has no {request.VoidKind} void.");
				return false;
			}

			// A blank element falls back to "C".
			element = string.IsNullOrWhiteSpace(request.InterstitialElement) ? "C" : request.InterstitialElement.Trim();
			// An explicit radius wins; otherwise the element is looked up in InterstitialRadii,
			// and an unknown element gives NaN.
			radius = request.InterstitialRadius
				?? (InterstitialRadii.TryGetValue(element, out var table) ? table : double.NaN);
			// The negated comparison rejects NaN as well as zero and negative radii.
			if (!(radius > 0))
			{
				block.Diagnostics.Add($"Give the radius of the {element} interstitial.");
				return false;
			}

			analysis = voidsInCell[index];
			vacancy = cell.Voids[index];
			// The first orbit position is used when it has three components; otherwise the X, Y
			// and Z fields are read, and these must then hold values or .Value throws.
			place = vacancy.AllPositions is { Length: > 0 } orbit && orbit[0] is { Length: 3 } orbitPlace
				? orbitPlace
				: [vacancy.X!.Value, vacancy.Y!.Value, vacancy.Z!.Value];
			return true;
		}

		private static string InterstitialIllustrative(bool relax, string kind, double voidRadius, string element,
			double radius) =>
			relax
				? string.Format(CultureInfo.InvariantCulture,
					"Illustrative: the {0} void (r_v = {1:0.000} A) opened to the radius of {2} ({3:0.00} A) in an isotropic medium, u = C r/r^3 with C = (r_i - r_v) r_v^2.",
					kind, voidRadius, element, radius)
				: NoRelaxationText;

		// ------------------------------------------------------------------
		//  Self-interstitial dumbbell
		// ------------------------------------------------------------------

		private static void Dumbbell(DefectBlock block, DefectLattice lattice, DefectRequest request)
		{
			// The face-centred test is kept because it chooses the dumbbell axis later.
			var fcc = CloseStacking.IsFaceCenteredCubic(lattice, IsCubic);
			if (!fcc && !DislocationGeometry.IsBodyCenteredCubic(lattice, IsCubic))
			{
				block.Diagnostics.Add("Self-interstitial dumbbells are drawn in face-centred and body-centred cubic cells with one site in this version.");
				return;
			}

			var reference = lattice.ToCartesian(lattice.Sites[0].Positions[0].ToArray());
			if (!TryEnumerate(block, lattice, request, reference, CellFrame,
				CellHalf(lattice, request.BlockCells), out var points)) return;
			// The dumbbell replaces one atom with two, so the total is one more than the
			// enumerated points and is checked against the atom limit first.
			if (points.Count + 1 > request.MaxAtoms)
			{
				TooManyAtoms(block, points.Count + 1, request.MaxAtoms);
				return;
			}

			var nearest = NearestNeighbor(points);
			block.NearestNeighborDistance = nearest;
			var host = Closest(points, request.Site ?? DefectVector.Zero);
			var center = points[host].Position;
			block.Core = center;
			// The dumbbell lies along <100> in a face-centred cubic crystal and along <110> in a
			// body-centred cubic one.
			var axis = fcc ? new DefectVector(1, 0, 0) : new DefectVector(1, 1, 0).Normalized();
			// The two atoms sit 0.425 d either side of the site, 0.85 d apart; for d = 2.55 that
			// is 1.084 each way and 2.1675 between them.
			var half = 0.85 * nearest / 2 * axis;
			// Volume per lattice position, the atomic volume in which the relaxation volume is
			// expressed.
			var volume = lattice.Volume / lattice.PositionsPerCell;
			// C = dV Omega / (4 pi), so RelaxationVolume later returns exactly dV atomic volumes.
			var strength = request.RelaxNeighbours
				? DumbbellRelaxationVolume * volume / (4 * Math.PI) : 0.0;
			var atoms = new List<DefectAtom>(points.Count + 1);
			for (var index = 0; index < points.Count; index++)
			{
				if (index != host)
				{
					atoms.Add(Displaced(points[index], center, strength, nearest));
					continue;
				}

				// Both dumbbell atoms keep the vacated site as their reference and the host's
				// element.
				atoms.Add(new DefectAtom(points[index].Element, center - half, center, DefectAtomClass.Defect));
				atoms.Add(new DefectAtom(points[index].Element, center + half, center, DefectAtomClass.Defect));
			}

			block.Atoms = atoms;
			block.Bonds = Bonds(atoms, nearest);
			// The axis line runs 2 * half either side, twice the pair separation, so it shows
			// beyond both atoms.
			block.Annotations = [new DefectAnnotation(DefectAnnotationKind.Line, "dumbbell-axis",
				[center - 2 * half, center + 2 * half])];
			block.RelaxationVolume = RelaxationVolume(strength);
			block.Illustrative = DumbbellIllustrative(request.RelaxNeighbours, fcc);
		}

		/// <summary>
		/// Both wordings repeat the 0.85 d separation used for the dumbbell atoms.
		/// </summary>
		private static string DumbbellIllustrative(bool relax, bool fcc) => relax
			? string.Format(CultureInfo.InvariantCulture,
				"Illustrative: two atoms share one site along {0}, {1:0.00} d apart (d the nearest-neighbour distance); the neighbours move out by u = C r/r^3 with C = dV/(4 pi), dV = {2:0.0} atomic volumes.",
				fcc ? "<100>" : "<110>", 0.85, DumbbellRelaxationVolume)
			: string.Format(CultureInfo.InvariantCulture,
				"Illustrative: two atoms share one site along {0}, {1:0.00} d apart (d the nearest-neighbour distance). {2}",
				fcc ? "<100>" : "<110>", 0.85, NoRelaxationText);

		/// <summary>
		/// Inverts C = dV/(4 pi): the strength times 4 pi is the volume change, and zero strength
		/// reports NaN instead of 0.
		/// </summary>
		private static double RelaxationVolume(double strength) =>
			strength == 0 ? double.NaN : 4 * Math.PI * strength;

		/// <summary>A displaced copy of a lattice atom, labelled by its distance to the centre of the
		/// active site when a neighbour shell is given; an atom closer than MinDistance is not moved.</summary>
		private static DefectAtom Displaced(
			LatticePoint atom, DefectVector center, double strength, double neighborDistance)
		{
			// The field is radial from the centre: u = C offset / r^3, falling off as 1/r^2.
			var offset = atom.Position - center;
			var distance = offset.Length;
			// Atoms within MinDistance of the centre are left in place, which avoids dividing by a
			// near-zero cube; a zero strength moves nothing.
			var displacement = strength != 0 && distance > MinDistance
				? strength / (distance * distance * distance) * offset
				: DefectVector.Zero;
			// A non-finite neighbour distance labels everyone Host; otherwise atoms within 1.15 of
			// it are neighbours, judged on the undisplaced distance.
			var kind = double.IsFinite(neighborDistance) && distance <= 1.15 * neighborDistance
				? DefectAtomClass.Neighbor : DefectAtomClass.Host;
			// The reference keeps the perfect-lattice position, which ReferenceBonds relies on.
			return new DefectAtom(atom.Element, atom.Position + displacement, atom.Position, kind);
		}

		/// <summary>The lattice point of the host cell that a defect starts from: the point nearest
		/// to the requested place inside the block, whether it is kept or removed to make the vacancy.</summary>
		private static int Closest(IReadOnlyList<LatticePoint> points, DefectVector target)
		{
			var best = 0;
			var shortest = double.PositiveInfinity;
			for (var index = 0; index < points.Count; index++)
			{
				var distance = points[index].Position.DistanceTo(target);
				// Only a gain of more than 1e-9 replaces the best, so ties keep the earliest
				// index; an empty list returns 0.
				if (distance < shortest - 1e-9)
				{
					best = index;
					shortest = distance;
				}
			}

			return best;
		}

		/// <summary>The shortest distance between two distinct atoms of the block.</summary>
		internal static double NearestNeighbor(IReadOnlyList<LatticePoint> points)
		{
			var shortest = double.PositiveInfinity;
			for (var left = 0; left < points.Count; left++)
			for (var right = left + 1; right < points.Count; right++)
			{
				var distance = points[left].Position.DistanceTo(points[right].Position);
				// Pairs closer than MinDistance count as coincident and are ignored; with fewer
				// than two points the result stays positive infinity.
				if (distance >= MinDistance && distance < shortest) shortest = distance;
			}

			return shortest;
		}

		/// <summary>
		/// Bonds follow displaced positions, while ReferenceBonds uses the perfect-lattice
		/// positions, so a dislocation block can show both networks.
		/// </summary>
		internal static IReadOnlyList<(int A, int B)> Bonds(IReadOnlyList<DefectAtom> atoms, double nearest) =>
			Pairs(atoms, nearest, atom => atom.Position);

		/// <summary>Bonds between the reference sites of the defect atoms.</summary>
		internal static IReadOnlyList<(int A, int B)> ReferenceBonds(IReadOnlyList<DefectAtom> atoms, double nearest) =>
			Pairs(atoms, nearest, atom => atom.Reference);

		private static List<(int A, int B)> Pairs(IReadOnlyList<DefectAtom> atoms, double nearest,
			Func<DefectAtom, DefectVector> at)
		{
			var bonds = new List<(int A, int B)>();
			// An infinite spacing, as from a block with one atom, yields no bonds instead of
			// bonding everything.
			if (!double.IsFinite(nearest)) return bonds;
			// The generic cutoff is 1.15 nearest-neighbour distances.
			var limit = 1.15 * nearest;
			// The pair criterion, built from the user's bond-valence table and the elements
			// present, gives the cutoff for each element pair from the generic limit and the 1.15
			// factor.
			var valences = new BondPairCriterion(BondValenceTable.ForUser(),
				atoms.Select(a => a.Element));
			for (var left = 0; left < atoms.Count; left++)
			for (var right = left + 1; right < atoms.Count; right++)
			{
				var distance = at(atoms[left]).DistanceTo(at(atoms[right]));
				if (distance >= MinDistance && distance <= valences.MaximumDistance(
					atoms[left].Element, atoms[right].Element, limit, 1.15)) bonds.Add((left, right));
			}

			return bonds;
		}

		// ------------------------------------------------------------------
		//  Dislocations
		// ------------------------------------------------------------------

		private static void Dislocation(DefectBlock block, DefectLattice lattice, DefectRequest request)
		{
			// Rejects circuit half sizes below 1 or above MaxCircuitHalfSize before any geometry
			// work.
			if (request.CircuitHalfSize is < 1 or > MaxCircuitHalfSize)
			{
				block.Diagnostics.Add($"Choose a Burgers circuit of 1 to {MaxCircuitHalfSize} cells.");
				return;
			}

			// Any dislocation kind other than edge is built as the screw.
			var edge = request.Kind == DefectKind.EdgeDislocation;
			// Simple cubic cells take their own path with a fixed [001] line; other cubic cells
			// need a DislocationGeometry.
			if (IsSimpleCubic(lattice))
			{
				SimpleCubicDislocation(block, lattice, request, edge);
				return;
			}

			var geometry = DislocationGeometry.TryCreate(lattice, edge, IsCubic);
			if (geometry is null)
			{
				block.Diagnostics.Add("Dislocations are drawn in simple cubic, body-centred cubic and face-centred cubic cells with one site in this version.");
				return;
			}

			CubicDislocation(block, lattice, request, edge, geometry);
		}

		/// <summary>A dislocation along [001] in a simple cubic cell: with <paramref name="edge"/>
		/// the edge with b = a[100], otherwise the screw with b = a[001].</summary>
		private static void SimpleCubicDislocation(DefectBlock block, DefectLattice lattice, DefectRequest request,
			bool edge)
		{
			// In simple cubic, the circuit step and |b| are both the cell edge a.
			var period = lattice.A;
			var burgers = lattice.A;
			// Shifting by (a/2, a/2, 0) moves the atom columns off the origin, so the default core
			// at the origin lies between columns instead of on one.
			var reference = lattice.ToCartesian(lattice.Sites[0].Positions[0].ToArray())
				+ new DefectVector(lattice.A / 2, lattice.A / 2, 0);
			// A domain exists only for an explicit cell request; without one the block is the cube
			// of half-width BlockCells * a.
			if (request.Cells is { } asked) block.Domain = new DefectCellDomain(lattice, asked, reference, CellFrame);
			var half = request.BlockCells * lattice.A;
			// The core radius and the core placement are checked before enumeration, so a bad
			// request costs no atom work; snapping uses the step (a, a, 0).
			if (!TryCoreRadius(block, request, burgers, out var coreRadius)
				|| !TryPlaceCore(block, request, new DefectVector(lattice.A, lattice.A, 0),
					half, burgers, out var core)) return;
			if (!TryEnumerate(block, lattice, request, reference, CellFrame,
				CellHalf(lattice, request.BlockCells), out var points)) return;
			block.NearestNeighborDistance = lattice.A;
			block.Core = core;
			block.Burgers = edge ? new DefectVector(burgers, 0, 0) : new DefectVector(0, 0, burgers);
			block.BurgersText = edge ? "a[100]" : "a[001]";
			// Every atom, including those near the core, is moved by the edge or screw field for
			// |b| = a, Poisson's ratio and the core radius.
			var atoms = DisplacedByTheField(points, edge, burgers, request.Poisson, coreRadius, core);
			block.Atoms = atoms;
			block.Bonds = Bonds(atoms, lattice.A);
			block.ReferenceBonds = ReferenceBonds(atoms, lattice.A);
			block.Annotations = DislocationAnnotations(edge, block.Burgers.Value, block.BurgersText,
				lattice.A, half, core, block.Domain);
			// Without explicit cells the block must exceed the circuit by a cell; a half size of 3
			// needs BlockCells of at least 4.
			if (request.Cells is null && request.BlockCells < request.CircuitHalfSize + 1)
			{
				CircuitNeedsALargerBlock(block, request);
			}
			else if (CircuitFits(core, request.CircuitHalfSize * period, half, block))
			{
				// The builder may return a circuit together with a reason, which is then added to
				// the diagnostics.
				block.Circuit = BurgersCircuitBuilder.Build(atoms, period, request.CircuitHalfSize, core,
					out var circuitReason);
				if (circuitReason is not null) block.Diagnostics.Add(circuitReason);
			}

			block.Illustrative = DislocationIllustrative(request.Poisson, coreRadius);
		}

		/// <summary>A dislocation in a body-centred or face-centred cubic cell, laid out in the
		/// defect frame of its <see cref="DislocationGeometry"/>.</summary>
		private static void CubicDislocation(DefectBlock block, DefectLattice lattice, DefectRequest request,
			bool edge, DislocationGeometry geometry)
		{
			var burgersLength = geometry.BurgersLength;
			var half = request.BlockCells * lattice.A;
			var origin = lattice.ToCartesian(lattice.Sites[0].Positions[0].ToArray());
			// The reference point is the geometry's core mapped into the defect frame from the
			// first site's origin.
			var reference = DefectLattice.FromFrame(geometry.Core, origin, geometry.Frame);
			if (request.Cells is { } asked) block.Domain = new DefectCellDomain(lattice, asked, reference, geometry.Frame);
			if (!TryCoreRadius(block, request, burgersLength, out var coreRadius)
				|| !TryPlaceCore(block, request, geometry.ChannelStep, half, burgersLength,
				out var core)) return;
			// Enumeration uses the defect frame of the geometry and a cube of half-width
			// BlockCells * a along each frame axis.
			if (!TryEnumerate(block, lattice, request, reference, geometry.Frame,
				new DefectVector(half, half, half), out var points)) return;
			block.NearestNeighborDistance = geometry.NearestNeighbor;
			block.Core = core;
			block.Burgers = geometry.Burgers;
			block.BurgersText = geometry.BurgersText;
			var atoms = DisplacedByTheField(points, edge, burgersLength, request.Poisson, coreRadius, core);
			block.Atoms = atoms;
			block.Bonds = Bonds(atoms, geometry.NearestNeighbor);
			block.ReferenceBonds = ReferenceBonds(atoms, geometry.NearestNeighbor);
			block.Annotations = DislocationAnnotations(edge, geometry.Burgers, geometry.BurgersText,
				lattice.A, half, core, block.Domain);
			if (request.Cells is null && request.BlockCells < request.CircuitHalfSize + 1)
			{
				CircuitNeedsALargerBlock(block, request);
			}
			else if (CircuitFits(core, request.CircuitHalfSize * lattice.A, half, block))
			{
				// The circuit legs span (2n - 1) cell edges; n = 2 gives 3a, which CycleCount
				// converts into repetitions of each step cycle.
				var reach = (2 * request.CircuitHalfSize - 1) * lattice.A;
				block.Circuit = BurgersCircuitBuilder.Build(atoms, geometry.XCycle,
					CycleCount(reach, geometry.XCycle), geometry.YCycle, CycleCount(reach, geometry.YCycle),
					geometry.ClosingSteps, core, out var reason);
				if (reason is not null) block.Diagnostics.Add(reason);
			}

			block.Illustrative = DislocationIllustrative(request.Poisson, coreRadius);
		}

		/// <summary>How many times a step cycle must be repeated to cross the given leg, at least
		/// once.</summary>
		internal static int CycleCount(double leg, IReadOnlyList<DefectVector> cycle)
		{
			// The net vector of one cycle is the distance it advances along its leg.
			var sides = DefectVector.Zero;
			foreach (var step in cycle) sides += step;
			// Example: a cycle advancing 2.5 over a leg of 9 gives round(3.6) = 4 repetitions; a
			// short leg still gives 1.
			return Math.Max(1, (int)Math.Round(leg / sides.Length));
		}

		private static bool TryCoreRadius(DefectBlock block, DefectRequest request,
			double b, out double coreRadius)
		{
			// Precedence: a positive explicit radius, then factor * |b|, then |b| itself; a
			// non-positive explicit radius is ignored.
			coreRadius = request.CoreRadius is > 0 ? request.CoreRadius.Value
				: request.CoreRadiusFactor is { } factor ? factor * b : b;
			var ratio = coreRadius / b;
			const double tolerance = 1e-9;
			// The radius must lie between 0.25 and 4 times |b|; with |b| = 2.5 and factor 5 the
			// ratio 5 is rejected.
			if (ratio >= 0.25 - tolerance && ratio <= 4 + tolerance) return true;
			block.Diagnostics.Add(string.Format(CultureInfo.InvariantCulture,
				"Choose a core radius of {0} to {1} times |b|.", 0.25, 4));
			return false;
		}

		/// <summary>Places a requested core off the origin: with snapping on, each coordinate is
		/// rounded onto the step of <paramref name="channel"/> along its axis, and the core must
		/// stay at least <paramref name="b"/> inside the block.</summary>
		private static bool TryPlaceCore(DefectBlock block, DefectRequest request,
			DefectVector channel, double h, double b, out DefectVector core)
		{
			core = DefectVector.Zero;
			// Without a requested position the core stays at the origin and placement always
			// succeeds.
			if (request.CorePosition is not { } asked) return true;
			// Subtracting |b| keeps the core at least one Burgers length from the block edge on
			// each axis.
			var limitX = (block.Domain?.Half.X ?? h) - b;
			var limitY = (block.Domain?.Half.Y ?? h) - b;
			var x = asked.X;
			var y = asked.Y;
			if (request.SnapCore)
			{
				x = Snap(x, channel.X, limitX);
				y = Snap(y, channel.Y, limitY);
			}

			// With a domain, the four points |b| away diagonally must all lie inside it; otherwise
			// a square bound on x and y is used.
			var fits = block.Domain is { } region ? CornersFit(region, new DefectVector(x, y, 0), b)
				: Math.Abs(x) <= limitX + 1e-9 && Math.Abs(y) <= limitY + 1e-9;
			if (!fits)
			{
				block.Diagnostics.Add("Place the dislocation core inside the block.");
				return false;
			}

			// Adding 0.0 turns a negative zero into positive zero, so a snapped -0 does not print
			// as "-0".
			core = new DefectVector(x + 0.0, y + 0.0, 0);
			return true;
		}

		/// <summary>The nearest multiple of <paramref name="step"/> to <paramref name="value"/>, or
		/// the value itself when the step is not positive or the value not finite. A rounding that
		/// leaves the limit while the value itself lies inside is taken one step back inward.</summary>
		private static double Snap(double value, double step, double limit)
		{
			if (!(step > 0) || !double.IsFinite(value)) return value;
			// Example: step 2.87, value 5.0, limit 5.2 rounds to 5.74, which leaves the limit
			// while 5.0 lies inside, so it steps back to 2.87.
			var snapped = Math.Round(value / step) * step;
			if (Math.Abs(snapped) > limit + 1e-9 && Math.Abs(value) <= limit + 1e-9)
			{
				snapped -= Math.CopySign(step, snapped);
			}

			return snapped;
		}

		/// <summary>Whether the closed Burgers circuit around the core fits inside the block;
		/// reports the reason when it does not.</summary>
		private static bool CircuitFits(DefectVector core, double reach, double h, DefectBlock block)
		{
			// Without a domain, the larger of |x| and |y| of the core plus the reach must stay
			// within the half-width; core (2, 0), reach 9 and half-width 12 fit, since 11 <= 12.
			var fits = block.Domain is { } region ? CornersFit(region, core, reach)
				: Math.Max(Math.Abs(core.X), Math.Abs(core.Y)) + reach <= h + 1e-9;
			if (!fits)
			{
				block.Diagnostics.Add("The Burgers circuit does not fit around the core; move the core towards the centre or choose a larger block.");
				return false;
			}

			return true;
		}

		/// <summary>Whether the four points a defect-frame <paramref name="reach"/> from the core
		/// lie inside the kept domain, so their circuit stays inside the block.</summary>
		private static bool CornersFit(DefectCellDomain domain, DefectVector center, double reach) =>
			new DefectVector[]{ new(-reach, -reach, 0), new(reach, -reach, 0), new(reach, reach, 0),
				new(-reach, reach, 0) }.All(p => domain.Contains(center + p));
}
