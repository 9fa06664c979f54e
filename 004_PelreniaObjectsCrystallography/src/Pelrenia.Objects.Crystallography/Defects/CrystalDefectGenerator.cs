using System.Globalization;
using Pelrenia.Results;

namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>
/// Builds the animations of crystal defects.
/// </summary>
public sealed partial class CrystalDefectGenerator : IDefectAnimationGenerator, ICrystalDefectGenerator, IIonicDefectGenerator
{
	/// <inheritdoc/>
	public DefectAnimation Generate(ResultsCell cell, DefectAnimationRequest request, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(cell);
		ArgumentNullException.ThrowIfNull(request);
		ArgumentNullException.ThrowIfNull(request.Block);
		cancellationToken.ThrowIfCancellationRequested();

		var animation = new DefectAnimation();
		// The frame count is checked first because Annihilation divides by Frames - 1.
		if (request.Frames < 2 || request.Frames > 240)
		{
			animation.Diagnostics.Add(string.Format(CultureInfo.InvariantCulture, "The animation has {0} frames. An animation needs {1} to {2} frames. Choose a number of frames in that range.", request.Frames, 2, 240));
			return animation;
		}

		// The cells to show in each direction: `Cells` when the dialog gave three numbers, else a cube of `BlockCells`.
		if (request.Block.Cells is null)
		{
			// BlockCells is checked only when no three cell counts are given, since otherwise it
			// is not used for the extent.
			if (request.Block.BlockCells < 1 || request.Block.BlockCells > MaxBlockCells)
			{
				animation.Diagnostics.Add(string.Format(CultureInfo.InvariantCulture, "Choose a block of 1 to {0} cells.", MaxBlockCells));
				return animation;
			}
		}

		var block = new DefectBlock();
		// The block is a scratch object that only collects the diagnostics of ValidCells.
		if (!ValidCells(block, request.Block.Cells))
		{
			animation.Diagnostics.AddRange(block.Diagnostics);
			return animation;
		}

		var lattice = DefectLattice.TryCreate(cell, out string reason);
		if (lattice is null)
		{
			animation.Diagnostics.Add(reason);
			return animation;
		}

		switch (request.Model)
		{
			case DefectAnimationKind.EdgeGlide:
			case DefectAnimationKind.ScrewGlide:
				if (!IsSimpleCubic(lattice))
				{
					animation.Diagnostics.Add("The glide animation is not available for this cell. In this version the dislocations glide only in simple cubic cells with one site. Choose a simple cubic crystal, such as alpha-Po.");
					return animation;
				}

				Glide(animation, lattice, request, request.Model == DefectAnimationKind.EdgeGlide, cancellationToken);
				break;
			case DefectAnimationKind.Annihilation:
				if (!IsSimpleCubic(lattice))
				{
					animation.Diagnostics.Add("The annihilation animation is not available for this cell. In this version the dislocations annihilate only in simple cubic cells with one site. Choose a simple cubic crystal, such as alpha-Po.");
					return animation;
				}

				Annihilation(animation, lattice, request, cancellationToken);
				break;
			case DefectAnimationKind.Dissociation:
				if (!CloseStacking.IsFaceCenteredCubic(lattice, IsCubic))
				{
					animation.Diagnostics.Add("The dissociation animation is not available for this cell. In this version a dislocation dissociates only in face-centred cubic cells with one site. Choose a face-centred cubic crystal, such as copper.");
					return animation;
				}

				if (request.Stage == DissociationStage.FaultRibbon)
				{
					Dissociation(animation, lattice, request, cancellationToken);
				}
				else
				{
					SuccessivePartials(animation, lattice, request, cancellationToken);
				}

				break;
			case DefectAnimationKind.RigidSlip:
				if (!IsSimpleCubic(lattice))
				{
					animation.Diagnostics.Add("The rigid slip animation is not available for this cell. In this version the rigid slip runs only in simple cubic cells with one site. Choose a simple cubic crystal, such as alpha-Po.");
					return animation;
				}

				RigidSlip(animation, lattice, request, cancellationToken);
				break;
			case DefectAnimationKind.ShearTwinning:
				if (!CloseStacking.IsFaceCenteredCubic(lattice, IsCubic))
				{
					animation.Diagnostics.Add("The twinning animation is not available for this cell. In this version a twin grows by shear only in face-centred cubic cells with one site. Choose a face-centred cubic crystal, such as copper.");
					return animation;
				}

				ShearTwinning(animation, lattice, request, cancellationToken);
				break;
			case DefectAnimationKind.LowAngleBoundary:
				if (!IsSimpleCubic(lattice))
				{
					animation.Diagnostics.Add("The low-angle boundary animation is not available for this cell. In this version the wall forms only in simple cubic cells with one site. Choose a simple cubic crystal, such as alpha-Po.");
					return animation;
				}

				LowAngleBoundary(animation, lattice, request, cancellationToken);
				break;
			case DefectAnimationKind.VacancyMigration:
				VacancyMigration(animation, lattice, request, cancellationToken);
				break;
			case DefectAnimationKind.InterstitialMigration:
				InterstitialMigration(animation, lattice, cell, request, cancellationToken);
				break;
			default:
				animation.Diagnostics.Add("This animation is not available.");
				break;
		}

		foreach (DefectBlock frame in animation.Frames)
		{
			frame.Cell = lattice.Cell;
			frame.LatticeCode = lattice.Code;
			if (request.Block.Cells is { } halves)
			{
				// The domain is built only for a block given by three cell counts. The ??= keeps
				// any domain a generator has already set.
				frame.Domain ??= new DefectCellDomain(lattice, halves, frame.Origin, frame.Frame);
			}
		}

		return animation;
	}

	/// <summary>Fills the animation with the limit message: the frames redraw the whole block, so this is a product bound.</summary>
	private static void TooManyAtomFrames(DefectAnimation animation, int atoms, int frames, long maxAtomFrames)
		=> animation.Diagnostics.Add(string.Format(CultureInfo.InvariantCulture, "The animation would draw {0} atoms in each of {1} frames, {2} in all, more than the {3} that can be drawn. Every frame redraws the whole block. Choose a smaller block or fewer frames.", atoms, frames, (long)atoms * frames, maxAtomFrames));

	/// <summary>Two dislocation lines of opposite sign on one glide plane that approach each other and annihilate.</summary>
	private static void Annihilation(
		DefectAnimation animation, DefectLattice lattice, DefectAnimationRequest request, CancellationToken cancellationToken)
	{
		var block = request.Block;
		bool edge = request.Case == AnnihilationCase.EdgeSamePlane;
		double a = lattice.A;
		var site = lattice.ToCartesian(lattice.Sites[0].Positions[0].ToArray());
		var origin = site + new DefectVector(a / 2d, a / 2d, 0d);

		var host = new DefectBlock();
		if (!TryEnumerate(host, lattice, block, origin, CellFrame, CellHalf(lattice, block.BlockCells), out var points))
		{
			animation.Diagnostics.AddRange(host.Diagnostics);
			return;
		}

		// The product is formed in long so that a large block times many frames cannot overflow
		// int.
		if (request.MaxAtomFrames is { } maxAtomFrames && (long)points.Count * request.Frames > maxAtomFrames)
		{
			TooManyAtomFrames(animation, points.Count, request.Frames, maxAtomFrames);
			return;
		}

		double h = a;
		// Both forms give the same half-width: Cells.A counts the whole width, while BlockCells
		// counts cells on each side of the centre. For example, with a = 4, A = 6 and BlockCells =
		// 3 both give 12.
		double half = block.Cells is { } cells ? cells.A * a / 2d : block.BlockCells * a;
		// A core radius that is missing, zero or negative falls back to h, one lattice constant.
		double m = block.CoreRadius is > 0 ? block.CoreRadius.Value : h;
		var burgers = edge ? new DefectVector(h, 0d, 0d) : new DefectVector(0d, 0d, h);
		string burgersText = edge ? "a[100]" : "a[001]";
		string illustrative = AnnihilationIllustrative(block.Poisson, m);

		// Half the distance of the two lines: it falls linearly, and the lines meet in the last frame.
		double start = AnnihilationStart(half, a);
		var x = new double[request.Frames];
		for (int i = 0; i < request.Frames; i++)
		{
			// Frames is at least 2, so Frames - 1 is never zero here. The last frame is set to
			// exactly 0 because the annotations and step text switch to the met state only when x
			// is not above 0. For example, Frames 5 and start 8 give 8, 6, 4, 2, 0.
			x[i] = i == request.Frames - 1 ? 0d : start * (1d - i / (double)(request.Frames - 1));
		}

		// The Burgers circuit is drawn on the first frame whose lines lie within its reach.
		var circuitCells = block.Cells;
		int circuitHalfSize = circuitCells is not null ? System.Math.Min(circuitCells.A, circuitCells.B) / 2 - 1 : block.BlockCells - 1;
		// The circuit reaches (half size - 0.5) cells minus two more cells, a margin kept clear of
		// the lines. With BlockCells 4 the half size is 3 and the reach is 0.5a. With BlockCells 3
		// the reach is -0.5a, so no circuit is drawn, which matches the "at least 4 cells"
		// message.
		double reach = (circuitHalfSize - 0.5) * a - 2d * a;
		// This picks the first frame with 0 < x ≤ reach, where 1e-9 absorbs rounding in x. The met
		// frame, with x = 0, is excluded. FindIndex gives -1 when no frame fits, which the else
		// branch below reports.
		int circuitFrame = reach > 0
			? Array.FindIndex(x, value => value > 0 && value <= reach + 1e-9)
			: -1;

		var frames = new List<DefectBlock>(request.Frames);
		var stepTexts = new List<string>(request.Frames);
		var corePositions = new List<double>(request.Frames);
		IReadOnlyList<(int First, int Second)>? referenceBonds = null;
		for (int f = 0; f < request.Frames; f++)
		{
			cancellationToken.ThrowIfCancellationRequested();
			double xi = x[f];
			var lines = edge
				? new[] { new DislocationLine(-xi, 0d, h, 0d), new DislocationLine(xi, 0d, -h, 0d) }
				: new[] { new DislocationLine(-xi, 0d, 0d, h), new DislocationLine(xi, 0d, 0d, -h) };

			var atoms = LinesFrameAtoms(points, lines, edge, h, block.Poisson, m, out var mean);
			// The extra half-planes are marked only while the lines are at least a apart. The
			// positions are shifted by -mean.X because the atoms had the mean displacement
			// removed.
			if (edge && 2d * xi >= a)
			{
				MarkExtraHalfPlane(atoms, -xi - mean.X, 0d, true);
				MarkExtraHalfPlane(atoms, xi - mean.X, 0d, false);
			}

			// The reference bonds are computed from the first frame's atoms only.
			referenceBonds = referenceBonds is null ? ReferenceBonds(atoms, a) : referenceBonds;
			var frame = new DefectBlock
			{
				Origin = origin,
				Frame = CellFrame,
				NearestNeighborDistance = a,
				Core = -mean,
				Burgers = burgers,
				BurgersText = burgersText,
				Atoms = atoms,
				Bonds = Bonds(atoms, a),
				// The reference bonds are worked out once, on the first frame, and shared by every frame.
				ReferenceBonds = referenceBonds,
				Annotations = AnnihilationAnnotations(edge, a, half, xi, mean, host.Domain),
				Illustrative = illustrative,
			};
			if (f == circuitFrame)
			{
				frame.Circuit = BurgersCircuitBuilder.Build(atoms, a, circuitHalfSize, DefectVector.Zero, out string problem);
				if (problem is not null)
				{
					frame.Diagnostics.Add(problem);
				}
			}
			else if (f == 0 && circuitFrame < 0)
			{
				// This message is attached only to the first frame.
				frame.Diagnostics.Add(reach > 0
					? "The Burgers circuit around the pair needs more frames: no frame brings the two lines close enough to it."
					: "The Burgers circuit around the pair needs a block of at least 4 cells.");
			}

			frames.Add(frame);
			stepTexts.Add(AnnihilationStepText(edge, xi));
			// The core position recorded is that of the left line, at -x.
			corePositions.Add(-xi);
		}

		animation.Frames = frames;
		animation.StepTexts = stepTexts;
		animation.CorePositions = corePositions;
		animation.Illustrative = illustrative;
	}

	/// <summary>The half-distance of the two lines in the first frame, for a block reaching <paramref name="half"/> from its centre.</summary>
	internal static double AnnihilationStart(double half, double a)
		=> System.Math.Max(half / 2d, half - DumbbellRelaxationVolume * a);

	/// <summary>
	/// The host crystal around one or more lines: every atom is displaced by the summed displacement field, and the
	/// atoms near a line are classed as core atoms. <paramref name="mean"/> is the mean displacement, subtracted
	/// only when it is removed. Each atom also carries its plastic displacement.
	/// </summary>
	private static List<DefectAtom> LinesFrameAtoms(
		List<LatticePoint> points, IReadOnlyList<DislocationLine> lines, bool edge, double b, double poisson,
		double coreRadius, out DefectVector mean, bool removeMean = true)
	{
		var u = new DefectVector[points.Count];
		var v = new DefectVector[points.Count];
		var sum = DefectVector.Zero;
		var step = DefectVector.Zero;
		for (int i = 0; i < points.Count; i++)
		{
			var position = points[i].Position;
			u[i] = DislocationSuperposition.Displacement(lines, position.X, position.Y, poisson, coreRadius);
			sum += u[i];
			v[i] = PlasticStep(lines, position.X, position.Y);
			step += v[i];
		}

		mean = removeMean ? sum / points.Count : DefectVector.Zero;
		var plasticMean = removeMean ? step / points.Count : DefectVector.Zero;
		var atoms = new List<DefectAtom>(points.Count);
		for (int i = 0; i < points.Count; i++)
		{
			var position = points[i].Position;
			// An atom is a core atom when it lies within 2b of any line, measured in the x-y plane
			// only.
			bool core = lines.Any(l => System.Math.Sqrt((position.X - l.X) * (position.X - l.X) + (position.Y - l.Y) * (position.Y - l.Y)) < 2d * b);
			atoms.Add(new DefectAtom(
				points[i].Element, position + u[i] - mean, position, core ? DefectAtomClass.Core : DefectAtomClass.Host)
			{
				// Only the field of an edge has a dilatation.
				Dilatation = edge ? DislocationSuperposition.Dilatation(lines, position.X, position.Y, poisson, coreRadius) : double.NaN,
				PlasticDisplacement = v[i] - plasticMean,
			});
		}

		return atoms;
	}

	/// <summary>The annotations of an annihilation frame: the glide plane, the cores and the attraction.</summary>
	private static List<DefectAnnotation> AnnihilationAnnotations(bool edge, double a, double h, double x, DefectVector mean, DefectCellDomain? domain = null)
	{
		var annotations = new List<DefectAnnotation>
		{
			// The glide plane: the perfect crystal ends at the block and the band above it is the one the lines slipped.
			new(DefectAnnotationKind.Polygon, "glide-plane",
				domain?.PlanePolygon(0d) ?? [new(-h, 0d, -h), new(h, 0d, -h), new(h, 0d, h), new(-h, 0d, h)]),
		};
		if (x > 0)
		{
			// Without a domain the lines span the h passed in, which Annihilation supplies as the
			// block half-width.
			double reach = domain is null ? h : domain.Half.Z + 0.5 * a;
			// The left line has spin +1 and the right one spin -1, so the pair has opposite signs
			// and opposite Burgers arrows.
			foreach ((double sign, int spin) in new[] { (-x, 1), (x, -1) })
			{
				// The dislocation line and, for an edge, its Burgers vector; for a screw, its labels and the attraction.
				double mouth = edge ? (spin > 0 ? reach : -reach) : 0d;
				annotations.Add(new DefectAnnotation(DefectAnnotationKind.Line, "dislocation-line", [new(sign, 0d, -reach), new(sign, 0d, reach)]));
				if (edge)
				{
					// The two edge arrows lie at opposite corners of the block and point in
					// opposite x directions, each reach long.
					var tip = new DefectVector(sign, -mouth, mouth);
					var tail = tip - new DefectVector(spin * reach, 0d, 0d);
					annotations.Add(new DefectAnnotation(DefectAnnotationKind.Vector, "burgers-vector", [tail, tip]));
				}
				else
				{
					string sense = spin > 0 ? "+" : "−";
					annotations.Add(new DefectAnnotation(DefectAnnotationKind.Label, "dislocation-label", [new(sign, a / 4d, reach)], "ξ"));
					annotations.Add(new DefectAnnotation(DefectAnnotationKind.Label, "burgers-label", [new(sign, reach, reach)], sense + "b"));
					annotations.Add(new DefectAnnotation(DefectAnnotationKind.Arrow, "attraction", [new(sign, reach, reach), new(sign + spin * a, reach, reach)]));
				}
			}
		}

		// The annotations are in their own frame; the crystal moves with the mean displacement removed, and in the
		// viewer a point in the crystal frame is the same point in the model frame plus that change in position.
		for (int j = 0; j < annotations.Count; j++)
		{
			annotations[j] = annotations[j] with { Points = [.. annotations[j].Points.Select(p => p - mean)] };
		}

		return annotations;
	}

	/// <summary>The step a frame corresponds to: the shortening of the slipped band for the two lines drawn.</summary>
	private static string AnnihilationStepText(bool edge, double x)
		=> x > 0
			? (edge ? "Two edge lines of opposite sign on the same glide plane attract each other. The band between them has slipped by b, and it shrinks as they approach."
				: "Two screw lines of opposite sign on the same plane attract each other. The band between them has slipped by b along the lines, and it shrinks as they approach.")
			: "The lines have met and annihilated: the slipped band has closed, and the crystal is perfect again.";

	/// <summary>The one-line statement on the annihilation of two opposite lines.</summary>
	private static string AnnihilationIllustrative(double poisson, double coreRadius)
		=> DislocationIllustrative(poisson, coreRadius) + " The field of the pair is the sum of the two fields. The paths are given, not computed from the forces between the lines: they approach at constant speed and meet at the centre, and the mean displacement of the block is removed in every frame.";

	/// <summary>Whether a kind of defect can be combined with the other combinable ones in a block.</summary>
	private static bool IsCombinable(DefectKind kind)
		=> kind is DefectKind.Vacancy or DefectKind.Interstitial or DefectKind.DumbbellInterstitial or DefectKind.SubstitutionalLarger
			or DefectKind.SubstitutionalSmaller or DefectKind.EdgeDislocation or DefectKind.ScrewDislocation;

	/// <summary>Combines up to eight point defects and dislocations into one block, one defect at `Center` per request.</summary>
	private void Combined(
		DefectBlock block, DefectLattice lattice, ResultsCell cell, DefectRequest request, IReadOnlyList<DefectRequest> defects)
	{
		if (defects.Count > 8)
		{
			block.Diagnostics.Add(string.Format(CultureInfo.InvariantCulture, "A block holds at most {0} defects.", 8));
			return;
		}

		if (defects.Any(d => !IsCombinable(d.Kind)))
		{
			block.Diagnostics.Add("Twins, stacking faults and antiphase boundaries stay alone in the block; remove the other defects.");
			return;
		}

		// PrimaryDefect indexes the defects list, so it must lie in 0 to Count - 1.
		if (request.PrimaryDefect < 0 || request.PrimaryDefect >= defects.Count)
		{
			block.Diagnostics.Add("The selected defect is not in the block.");
			return;
		}

		// 1. lay the defects out from their own lattice positions and kinds
		var placed = new List<Placed>(defects.Count);
		foreach (var defect in defects)
		{
			// The first defect that cannot be placed abandons the whole block.
			if (!TryPlace(block, lattice, cell, request, defect, out var p))
			{
				return;
			}

			placed.Add(p);
		}

		// 2. one block, one lattice: built around the first dislocation line, else around the first defect.
		var lines = placed.Where(p => p.IsLine).ToList();
		// The circuit size is checked only when the block holds a line.
		if (lines.Count > 0 && (request.CircuitHalfSize < 1 || request.CircuitHalfSize > MaxCircuitHalfSize))
		{
			block.Diagnostics.Add(string.Format(CultureInfo.InvariantCulture, "Choose a Burgers circuit of 1 to {0} cells.", MaxCircuitHalfSize));
			return;
		}

		// Mixing edge and screw lines is allowed only in simple cubic cells.
		if (!IsSimpleCubic(lattice) && lines.Any(l => l.Edge != lines[0].Edge))
		{
			block.Diagnostics.Add("In this cell, the dislocations of one block are all edge or all screw; change the kind of one of them.");
			return;
		}

		var anchor = lines.Count > 0 ? lines[0] : placed[0];
		// Here a is the half-width of the block in length units, BlockCells times the lattice
		// constant. It is not the lattice constant, which is lattice.A.
		double a = request.BlockCells * lattice.A;
		// A line with geometry gets a cube of half-width a; otherwise the half-extent comes from
		// the cell.
		var half = anchor.Geometry is not null ? new DefectVector(a, a, a) : CellHalf(lattice, request.BlockCells);
		if (!TryEnumerate(block, lattice, request, anchor.Origin, anchor.Frame, half, out var points))
		{
			return;
		}

		// With a line the spacing comes from the anchor; otherwise it is measured from the
		// enumerated points.
		double nearest = lines.Count > 0 ? anchor.Nearest : NearestNeighbor(points);
		block.NearestNeighborDistance = nearest;

		// 3. a void site removes its occupant (vacancies and substitutional atoms)
		var voids = new List<DefectVoidSite>();
		foreach (var p in placed)
		{
			// All void sites are collected before Collisions runs, since the collision check comes
			// after placement.
			Center(block, lattice, p, points, half, nearest, request.RelaxVacancy, voids);
		}

		block.VoidSites = voids;

		if (!Collisions(block, placed))
		{
			return;
		}

		// A vacancy removes one atom. A dumbbell replaces its site atom by two, a net gain of one,
		// and a substitution changes nothing. For example, 100 sites with one vacancy and one
		// dumbbell give 100 atoms.
		int occupied = points.Count
			- placed.Count(p => p.Item.Kind == DefectKind.Vacancy)
			+ placed.Count(p => p.Item.Kind is DefectKind.Interstitial or DefectKind.DumbbellInterstitial);
		if (occupied > request.MaxAtoms)
		{
			TooManyAtoms(block, occupied, request.MaxAtoms);
			return;
		}

		// 4. the point defects and the dislocation lines, apart
		var points2 = placed.Where(p => !p.IsLine).ToList();
		// The lines as 2d lines: an edge has b along x, a screw along z.
		var lines2d = lines.Select(l => new DislocationLine(l.Center.X, l.Center.Y, l.Edge ? l.B : 0d, l.Edge ? 0d : l.B)).ToList();

		// 5. atoms: a vacancy leaves its site empty; the rest take the summed displacement
		var occupant = new Dictionary<int, Placed>();
		foreach (var p in placed)
		{
			// A negative Site marks a defect that takes no lattice site, such as an interstitial,
			// which is added in step 5b.
			if (p.Site >= 0)
			{
				occupant[p.Site] = p;
			}
		}

		var atoms = new List<DefectAtom>(occupied);
		for (int j = 0; j < points.Count; j++)
		{
			var lp = points[j];
			var position = lp.Position;
			if (!occupant.TryGetValue(j, out var here))
			{
				// A crystal site
				var u = Field(position, null, points2, lines, request.Poisson);
				atoms.Add(LineAware(new DefectAtom(
						lp.Element, position + u, position, HostClass(position, points2, lines)),
					position, lines, lines2d, request.Poisson));
				continue;
			}

			if (here.Item.Kind == DefectKind.Vacancy)
			{
				continue;
			}

			var displaced = Field(position, here, points2, lines, request.Poisson);
			if (here.Item.Kind == DefectKind.DumbbellInterstitial)
			{
				// The index is recorded before Add, so it equals the position of the atom about to
				// be appended.
				here.Atoms.Add(atoms.Count);
				atoms.Add(LineAware(new DefectAtom(
						lp.Element, position - here.DumbbellHalf + displaced, position, DefectAtomClass.Defect),
					position, lines, lines2d, request.Poisson));
				here.Atoms.Add(atoms.Count);
				atoms.Add(LineAware(new DefectAtom(
						lp.Element, position + here.DumbbellHalf + displaced, position, DefectAtomClass.Defect),
					position, lines, lines2d, request.Poisson));
				continue;
			}

			// A blank substitutional element keeps the host element; otherwise the name is
			// trimmed.
			string element = string.IsNullOrWhiteSpace(here.Item.SubstitutionalElement)
				? lp.Element
				: here.Item.SubstitutionalElement.Trim();
			here.Atoms.Add(atoms.Count);
			atoms.Add(LineAware(new DefectAtom(
					element, position + displaced, position, DefectAtomClass.Defect),
				position, lines, lines2d, request.Poisson));
		}

		// 5b. the interstitials: one atom at their centre, away from the lattice
		foreach (var p in placed.Where(p => p.Item.Kind == DefectKind.Interstitial))
		{
			var position = p.Center;
			p.Atoms.Add(atoms.Count);
			atoms.Add(LineAware(new DefectAtom(
					p.Element, position + Field(position, p, points2, lines, request.Poisson), position, DefectAtomClass.Defect),
				position, lines, lines2d, request.Poisson));
		}

		// The extra half-planes of the edges are marked once every atom is placed.
		foreach (var l in lines.Where(l => l.Edge))
		{
			// Marking needs every atom in place, so it runs only after the interstitials are
			// added.
			MarkExtraHalfPlaneOf(atoms, l, request.Poisson);
		}

		block.Atoms = atoms;
		block.Bonds = Bonds(atoms, nearest);
		// The reference bonds are drawn only when the block holds a dislocation line.
		if (lines.Count > 0)
		{
			block.ReferenceBonds = ReferenceBonds(atoms, nearest);
		}

		block.Annotations = CombinedAnnotations(placed, lattice.A, a, block.Domain);
		block.Core = placed[request.PrimaryDefect].Center;
		// The Burgers vector and circuit follow the primary defect when it is a line, else the
		// first line.
		var primaryLine = placed[request.PrimaryDefect].IsLine
			? placed[request.PrimaryDefect]
			: lines.FirstOrDefault();
		if (primaryLine is not null)
		{
			block.Burgers = primaryLine.Burgers;
			block.BurgersText = primaryLine.BurgersText;
			CombinedCircuit(block, atoms, primaryLine, lines, request, lattice.A, a);
		}

		double stress = 0d;
		bool hasField = false;
		// Only defects with a nonzero strength add to the relaxation volume. With none it stays
		// NaN.
		foreach (var field in points2.Where(p => p.Strength != 0))
		{
			stress += RelaxationVolume(field.Strength);
			hasField = true;
		}

		block.RelaxationVolume = hasField ? stress : double.NaN;
		// Distinct keeps one copy of a statement that several defects of one kind would repeat.
		block.Illustrative = string.Join(' ', placed.Select(p => Illustrative(p, request)).Distinct());
		// The pieces of each defect, in the order of the request.
		block.Members = [.. placed.Select(p => new DefectMember(p.Item.Kind, p.Center, p.Origin, p.Frame, p.Atoms))];
	}
}
