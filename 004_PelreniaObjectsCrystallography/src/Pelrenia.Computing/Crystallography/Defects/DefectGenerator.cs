/*
 * Builds ionic point-defect blocks for aliovalent doping. Aliovalent checks the request and picks
 * a compensation mechanism. Unit then gives the smallest balanced defect reaction, which
 * Aliovalent scales toward the requested concentration. TryPlace puts the dopants and compensators
 * on lattice or void sites. Aliovalent then rebuilds the atoms, bonds, vacancy annotations and
 * species summary of the block. Each failure adds a line to block.Diagnostics and returns before
 * any atoms are written.
 */
using System;
using System.Linq;
using Pelrenia.Math;

namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>
/// Generates small atomistic blocks that show defects in a crystal.
/// </summary>
public sealed partial class CrystalDefectGenerator : IDefectAnimationGenerator, ICrystalDefectGenerator, IIonicDefectGenerator
{
	public const int MaxDefects = 8;

	public const int MaxBlockCells = 30;

	public const double BondFactor = 1.15;

	public const double LargerRadiusRatio = 1.15;

	public const double SmallerRadiusRatio = 0.85;

	public const double VacancyRelaxation = -0.01;

	private const double MinDistance = 0.4;

	public const string CircuitEnclosesAnotherDislocation = "The Burgers circuit also encloses another dislocation, so its closure failure is the sum of their Burgers vectors; move a core or choose a smaller circuit.";

	public const int MaxCircuitHalfSize = 10;

	private const double StepLetterTolerance = 0.25;

	private readonly IVoidAnalysisService voids;

	public const double DumbbellSeparationRatio = 0.85;

	public const double DumbbellRelaxationVolume = 1.5;

	public const string NoRelaxationText = "The neighbours stay at their perfect positions.";

	public const double DefaultSeparationRatio = 3;

	public const double CoreClassRadius = 2;

	public const double MinCoreRadiusFactor = 0.25;

	public const double MaxCoreRadiusFactor = 4;

	/// <summary>
	/// FluoriteLike looks for void sites of this kind to decide whether anion interstitials can
	/// take a donor's extra charge.
	/// </summary>
	public const string AnionInterstitialVoidKind = "cubic";

	public const double ChargeRelaxation = 0.02;

	public const string ChargeRelaxationText = "The neighbours move away from a defect of the same sign of charge and toward one of the opposite sign, by the point-defect field u = C r/r^3 (illustrative).";

	/// <summary>
	/// A fluorite-like cell: twice as many anions as cations per formula unit, and cubic voids that
	/// take anion interstitials. A donor in it is compensated by anion interstitials rather than by
	/// cation vacancies.
	/// </summary>
	private static bool FluoriteLike(IonicSpecies cation, IonicSpecies anion, System.Collections.Generic.List<DefectVoidSite> voidSites)
	{
		// A host with 2 anions per cation passes the first test, as in CaF2; a 1:1 rock-salt host
		// does not.
		return anion.PerUnit == 2 * cation.PerUnit && System.Linq.Enumerable.Any(voidSites, v => v.Kind == AnionInterstitialVoidKind);
	}

	/// <summary>
	/// Aliovalent substitution at a cation site or a dopant in an interstitial void. The charge left
	/// over is compensated by vacancies, by interstitials, or by electrons or holes; the neighbours
	/// stay at their perfect positions.
	/// </summary>
	private void Aliovalent(
		DefectBlock block,
		DefectLattice lattice,
		Pelrenia.Results.ResultsCell cell,
		IonicHost host,
		IonicDefectRequest request,
		System.Collections.Generic.List<LatticePoint> points,
		double nearest,
		DefectVector origin,
		DefectVector half)
	{
		var interstitial = request.Kind == IonicDefectKind.AliovalentInterstitial;
		// Unit and the placement code work with exactly one cation and one anion species; the
		// Single calls below depend on that.
		if (host.Species.Count != 2)
		{
			block.Diagnostics.Add("Aliovalent dopants are drawn in cells with one cation and one anion in this version.");
			return;
		}

		var charge = IonicCharges.FromType(request.Dopant);
		var dopant = DefectLattice.ElementOf(request.Dopant);
		if (charge == null || dopant.Length == 0)
		{
			block.Diagnostics.Add("Give the dopant with its charge, as Y3+.");
			return;
		}

		if (charge <= 0)
		{
			block.Diagnostics.Add("Aliovalent dopants are cations in this version; give a positive charge, as Y3+.");
			return;
		}

		var anion = host.Species.Single(s => s.Charge < 0);
		var cation = host.Species.Single(s => s.Charge > 0);
		if (!string.IsNullOrWhiteSpace(request.HostElement) &&
			!string.Equals(request.HostElement.Trim(), cation.Element, StringComparison.OrdinalIgnoreCase))
		{
			block.Diagnostics.Add($"{request.HostElement.Trim()} is not a cation of the cell.");
			return;
		}

		// A null concentration means one reaction unit; otherwise the fraction must lie in (0, 1],
		// and NaN fails because both comparisons are false.
		if (request.Concentration is { } dopedFraction && !(dopedFraction > 0 && dopedFraction <= 1))
		{
			block.Diagnostics.Add("Give a concentration between 0 and 1.");
			return;
		}

		var voidSites = VoidSitesOf(lattice, cell, origin, half, block.Domain);
		// needed is the charge left to balance: the whole dopant charge in a void, or its
		// difference from the host cation on a cation site. Y3+ on Zr4+ gives -1 (acceptor), Nb5+
		// on Ti4+ gives +1 (donor), and equal charges give 0.
		var needed = interstitial ? charge.Value : charge.Value - cation.Charge;
		var choices = interstitial
			? InterstitialMechanisms
			: needed < 0 ? AcceptorMechanisms : DonorMechanisms;
		// Without a requested mechanism, interstitials and acceptors take the first listed choice;
		// a donor is balanced by anion interstitials in a fluorite-like cell and by cation
		// vacancies otherwise.
		var mechanism = request.Mechanism ?? (interstitial || needed < 0
			? choices[0]
			: FluoriteLike(cation, anion, voidSites) ? ChargeCompensation.AnionInterstitial : ChargeCompensation.CationVacancy);
		// A mechanism is only checked when there is charge to balance; with needed 0 any requested
		// mechanism is ignored and Unit gets null.
		if (needed != 0 && !choices.Contains(mechanism))
		{
			block.Diagnostics.Add($"{Describe(mechanism)} do not compensate {(interstitial ? "an interstitial dopant" : needed < 0 ? "an acceptor dopant" : "a donor dopant")}; choose {string.Join(" or ", System.Linq.Enumerable.Select(choices, Describe))}.");
			return;
		}

		var unit = Unit(host, cation, anion, dopant, charge.Value, interstitial, needed != 0 ? mechanism : null, request.LocalizedElectronic);
		if (!Verified(block, unit.Reaction))
		{
			return;
		}

		// Any dopant or compensator that goes into a void needs void sites in the block.
		if (voidSites.Count == 0 && System.Linq.Enumerable.Any(System.Linq.Enumerable.Concat(unit.Dopants, unit.Compensators), p => p.Slot == IonicSlot.Void))
		{
			block.Diagnostics.Add("Interstitials need a cell with voids (Va); choose a preset with voids.");
			return;
		}

		// units scales the reaction toward the requested fraction of host cations, where
		// dopedCations also counts dopant ions used as cation-interstitial compensators. With 40
		// host cations, 2 dopant ions per unit and fraction 0.1, units is floor(0.1*40/2) = 2. A
		// fraction too small for one unit still gives 1.
		var latticeCations = System.Linq.Enumerable.Count(points, p => p.Element == cation.Element);
		var dopedCations = unit.Dopants.Sum(p => p.Count) +
			unit.Compensators.Where(p => p.Species.Element == dopant).Sum(p => p.Count);
		var units = request.Concentration is { } fraction
			? System.Math.Max(1, (int)System.Math.Floor(fraction * latticeCations / dopedCations))
			: 1;
		// Only void placements add atoms: substitutions reuse lattice sites and vacancies remove
		// them.
		var added = units * System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(System.Linq.Enumerable.Concat(unit.Dopants, unit.Compensators), p => p.Slot == IonicSlot.Void), p => p.Count);
		if (points.Count + added > request.MaxAtoms)
		{
			TooManyAtoms(block, points.Count + added, request.MaxAtoms);
			return;
		}

		if (!TryPlace(block, unit, units, cation, anion, request, points, voidSites, nearest, out var locations))
		{
			return;
		}

		// Maps each lattice index taken by a placement to what goes there; void placements carry
		// index -1 and are appended afterwards.
		var replaced = new System.Collections.Generic.Dictionary<int, IonicPlacement>();
		foreach (var located in locations)
		{
			if (located.Index >= 0)
			{
				replaced[located.Index] = located.What;
			}
		}

		// The first placed dopant, at or near the requested site, becomes the core.
		var core = locations[0].At;
		var atoms = new System.Collections.Generic.List<DefectAtom>(points.Count + added);
		// Untouched points go through Displaced with 0 as its third argument. Substituted points
		// keep their site with the placement's class. Points whose placement has no class are
		// vacancies and are left out.
		for (var at = 0; at < points.Count; at++)
		{
			if (!replaced.TryGetValue(at, out var placed))
			{
				atoms.Add(Displaced(points[at], core, 0, nearest));
			}
			else if (placed.Class is { } kept)
			{
				atoms.Add(IonicAtom(placed, points[at].Position, kept));
			}
		}

		// Void placements always have a class, since Unit creates only vacancies with a null
		// class.
		foreach (var added1 in locations)
		{
			if (added1.Index < 0)
			{
				atoms.Add(IonicAtom(added1.What, added1.At, added1.What.Class!.Value));
			}
		}

		block.Core = core;
		block.Atoms = atoms;
		block.Bonds = Bonds(atoms, nearest);
		if (voidSites.Count > 0)
		{
			block.VoidSites = voidSites;
		}

		// Each vacancy becomes an annotation at the emptied site, labelled with the species text.
		block.Annotations = new System.Collections.Generic.List<DefectAnnotation>(
			System.Linq.Enumerable.Where(locations, p => p.What.Class is null).Select(p =>
				new DefectAnnotation(DefectAnnotationKind.VacantSite, "vacant-site",
					new[] { p.At }, p.What.Species.ToString())));
		// Summary counts are per-unit counts times units; electrons and holes are listed only when
		// present.
		var species = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Concat(unit.Dopants, unit.Compensators),
			p => (p.Species, p.Count * units)));
		if (unit.Electrons > 0)
		{
			species.Add((KrogerVinkSpecies.Electron, unit.Electrons * units));
		}

		if (unit.Holes > 0)
		{
			species.Add((KrogerVinkSpecies.Hole, unit.Holes * units));
		}

		// The reported concentration is dopant ions per host cation, NaN when the block has none:
		// 2 units of 2 dopants over 40 cations gives 0.1.
		block.Ionic = Summary(unit.Reaction, host, species, unit.Electrons * units, unit.Holes * units,
			latticeCations > 0 ? (double)(units * dopedCations) / latticeCations : double.NaN);
		block.Illustrative = needed == 0
			? "The dopant has the charge of the host: no compensation is needed. The neighbours stay at their perfect positions."
			: "The neighbours stay at their perfect positions.";
	}

	/// <summary>The smallest reaction that fits one dopant and one compensation mechanism.</summary>
	private static IonicUnit Unit(
		IonicHost host,
		IonicSpecies cation,
		IonicSpecies anion,
		string dopant,
		int charge,
		bool interstitial,
		ChargeCompensation? mechanism,
		bool localized)
	{
		// d and e make the dopant compound D_d A_e neutral: Y3+ with O2- gives gcd(3, 2) = 1, so d
		// = 2 and e = 3, that is Y2O3.
		var common = Fraction.Gcd(charge, -anion.Charge);
		var d = (int)(-anion.Charge / common);
		var e = (int)(charge / common);
		// ratio is host anions per cation and inverse its reciprocal; for ZrO2 they are 2 and 1/2.
		var ratio = new Fraction(anion.PerUnit, cation.PerUnit);
		var inverse = new Fraction(cation.PerUnit, anion.PerUnit);
		var needed = interstitial ? charge : charge - cation.Charge;
		// The coefficients, fractional before scaling, are alpha dopants on cation sites, beta
		// dopants in voids, gamma anions on anion sites, lambda anion vacancies, mu cation
		// vacancies, nu anion interstitials, xi dopant-interstitial compensators, and omega
		// electrons or holes.
		var alpha = Fraction.Zero;
		var beta = Fraction.Zero;
		var gamma = Fraction.Zero;
		var lambda = Fraction.Zero;
		var mu = Fraction.Zero;
		var nu = Fraction.Zero;
		var xi = Fraction.Zero;
		var omega = Fraction.Zero;
		// A void dopant puts all d ions in voids. Its anions either form host units, leaving
		// e*inverse cation vacancies, or leave through owed while d*charge electrons balance the
		// charge.
		if (interstitial)
		{
			beta = d;
			if (mechanism == ChargeCompensation.CationVacancy)
			{
				gamma = e;
				mu = e * inverse;
			}
			else
			{
				omega = d * needed;
			}
		}
		else
		{
			if (mechanism is { } m)
			{
				switch (m)
				{
					// Y2O3 in ZrO2 gives 2 Y_Zr, 3 O_O and lambda = 2*2 - 3 = 1 anion vacancy.
					case ChargeCompensation.AnionVacancy:
						alpha = d;
						gamma = e;
						lambda = d * ratio - e;
						break;
					// Nb2O5 in TiO2 gives 2 Nb_Ti, 5 O_O and mu = 5/2 - 2 = 1/2; scaling doubles
					// these to 4, 10 and 1.
					case ChargeCompensation.CationVacancy:
						alpha = d;
						gamma = e;
						mu = e * inverse - d;
						break;
					// YF3 in CaF2 (d 1, e 3, ratio 2) gives 1 Y_Ca, 2 F_F and nu = 1 fluoride
					// interstitial.
					case ChargeCompensation.AnionInterstitial:
						alpha = d;
						gamma = d * ratio;
						nu = e - d * ratio;
						break;
					// Enough dopants take cation sites to hold all e anions and the rest go to
					// voids: Y2O3 in ZrO2 gives 3/2 Y_Zr and 1/2 Y_i, doubled to 3 and 1.
					case ChargeCompensation.CationInterstitial:
						alpha = e * inverse;
						gamma = e;
						xi = d - e * inverse;
						break;
					// Dopants take cation sites with only as many anions as the host ratio allows,
					// the rest go through owed, and each dopant brings |needed| carriers. Y2O3 in
					// ZrO2 gives 2 Y_Zr, 4 O_O, 2 holes and owed -1/2, so half an O2 is taken in.
					case ChargeCompensation.Electronic:
						alpha = d;
						gamma = d * ratio;
						omega = d * System.Math.Abs(needed);
						break;
					default:
						alpha = d;
						gamma = e;
						break;
				}
			}
			else
			{
				// With no mechanism (equal charges), dopants and their anions are placed without
				// compensators.
				alpha = d;
				gamma = e;
			}
		}

		// scale is the least common multiple of all denominators, so each coefficient times scale
		// is an integer, which Scale reads from the numerator.
		long scale = 1;
		foreach (var x in new[] { alpha, beta, gamma, lambda, mu, nu, xi, omega })
		{
			scale = scale / Fraction.Gcd(scale, x.Denominator) * x.Denominator;
		}

		int Scale(Fraction x) => (int)(x * new Fraction(scale, 1)).Numerator;
		// owed is the dopant compound's anions left off anion sites and out of voids, counted as
		// A2 molecules. A positive value is a product and a negative one is taken from the
		// reactants; it can be half-integral.
		var owed = (new Fraction(e * scale, 1) - Scale(gamma) - Scale(nu)) / 2;

		var dopants = new System.Collections.Generic.List<IonicPlacement>();
		var compensators = new System.Collections.Generic.List<IonicPlacement>();
		// Placements are added only for positive counts; vacancies get a null class, which later
		// drops their site from the atom list.
		if (Scale(alpha) > 0)
		{
			dopants.Add(new IonicPlacement(KrogerVinkSpecies.OnSite(dopant, cation.Element, needed), Scale(alpha),
				IonicSlot.Cation, DefectAtomClass.Defect));
		}

		if (Scale(beta) > 0)
		{
			dopants.Add(new IonicPlacement(KrogerVinkSpecies.Interstitial(dopant, charge), Scale(beta),
				IonicSlot.Void, DefectAtomClass.Defect));
		}

		if (Scale(xi) > 0)
		{
			compensators.Add(new IonicPlacement(KrogerVinkSpecies.Interstitial(dopant, charge), Scale(xi),
				IonicSlot.Void, DefectAtomClass.Compensator));
		}

		if (Scale(mu) > 0)
		{
			compensators.Add(new IonicPlacement(KrogerVinkSpecies.Vacancy(cation.Element, -cation.Charge), Scale(mu),
				IonicSlot.Cation, null));
		}

		if (Scale(lambda) > 0)
		{
			compensators.Add(new IonicPlacement(KrogerVinkSpecies.Vacancy(anion.Element, -anion.Charge), Scale(lambda),
				IonicSlot.Anion, null));
		}

		if (Scale(nu) > 0)
		{
			compensators.Add(new IonicPlacement(KrogerVinkSpecies.Interstitial(anion.Element, anion.Charge), Scale(nu),
				IonicSlot.Void, DefectAtomClass.Compensator));
		}

		// holes counts holes for an acceptor on a cation site and electrons otherwise. When
		// localized, they sit on host cations that change charge by one. These appear as neutral
		// host cations among the reactants and charged ones among the products.
		var holes = Scale(omega);
		var acceptor = !interstitial && needed < 0;
		var delocalized = acceptor ? KrogerVinkSpecies.Hole : KrogerVinkSpecies.Electron;
		var localFrom = KrogerVinkSpecies.OnSite(cation.Element, cation.Element, acceptor ? 1 : -1);
		var localTo = KrogerVinkSpecies.OnSite(cation.Element, cation.Element, 0);
		if (holes > 0 && localized)
		{
			compensators.Add(new IonicPlacement(localFrom, holes, IonicSlot.Cation, DefectAtomClass.ValenceChanged));
		}

		// The reactant side starts with scale formula units of the dopant compound.
		var reactants = new System.Collections.Generic.List<ReactionTerm>
		{
			ReactionTerm.Of(new Fraction(scale, 1), new DefectFormula(new[] { (dopant, d), (anion.Element, e) }, false)),
		};
		var anionProduct = new DefectFormula(new[] { (anion.Element, 2) }, true);
		if (owed.Numerator < 0)
		{
			reactants.Add(ReactionTerm.Of(new Fraction(-owed.Numerator, owed.Denominator), anionProduct));
		}

		if (holes > 0 && localized)
		{
			reactants.Add(ReactionTerm.Of(holes, localTo));
		}

		var products = new System.Collections.Generic.List<ReactionTerm>();
		// Valence-changed placements are skipped here because the carrier term below adds them
		// with the same count.
		products.AddRange(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(System.Linq.Enumerable.Concat(dopants, compensators),
			c => c.Class != DefectAtomClass.ValenceChanged), p => ReactionTerm.Of(p.Count, p.Species)));
		if (holes > 0)
		{
			products.Add(ReactionTerm.Of(holes, localized ? localFrom : delocalized));
		}

		if (Scale(gamma) > 0)
		{
			products.Add(ReactionTerm.Of(Scale(gamma), KrogerVinkSpecies.OnSite(anion.Element, anion.Element, 0)));
		}

		if (owed.Numerator > 0)
		{
			products.Add(ReactionTerm.Of(owed, anionProduct));
		}

		var reaction = new DefectReaction(host.Formula, reactants, products, true);
		// Localized carriers are already placements, so only delocalized ones are counted: the
		// fourth argument receives electrons, the fifth holes.
		var delocalizedHoles = localized ? 0 : holes;
		return new IonicUnit(reaction, dopants, compensators,
			acceptor ? 0 : delocalizedHoles,
			acceptor ? delocalizedHoles : 0);
	}

	/// <summary>Places the units of a charge-compensation reaction: the dopants of each unit around
	/// the requested site, then the compensators around the centroid of that unit's dopants.</summary>
	private static bool TryPlace(
		DefectBlock block,
		IonicUnit unit,
		int units,
		IonicSpecies cation,
		IonicSpecies anion,
		IonicDefectRequest request,
		System.Collections.Generic.List<LatticePoint> points,
		System.Collections.Generic.List<DefectVoidSite> voidSites,
		double nearest,
		out System.Collections.Generic.List<(IonicPlacement What, DefectVector At, int Index)> placed)
	{
		placed = new System.Collections.Generic.List<(IonicPlacement What, DefectVector At, int Index)>();
		// Seeding with request.Seed makes the random picks repeat for the same request.
		var random = new System.Random(request.Seed);
		var takenPoints = new System.Collections.Generic.HashSet<int>();
		var takenVoids = new System.Collections.Generic.HashSet<int>();
		var pointPositions = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(points, p => p.Position));
		var voidPositions = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(voidSites, v => v.Position));
		// An associated request ignores any separation; otherwise compensators stay at least
		// Separation away from the dopants of their own unit.
		var between = request.Associated ? 0 : request.Separation ?? 0;
		for (var unitAt = 0; unitAt < units; unitAt++)
		{
			var localized = new System.Collections.Generic.List<DefectVector>();
			foreach (var part in unit.Dopants)
			{
				for (var copy = 0; copy < part.Count; copy++)
				{
					// The first dopant of the first unit goes to the site nearest request.Site, or
					// the origin, and the first dopant of later units is drawn at random. Further
					// dopants of a unit go nearest its first dopant when associated and are drawn
					// at random otherwise.
					var first = localized.Count == 0;
					var explicitStart = first && unitAt == 0;
					var start = explicitStart ? request.Site ?? DefectVector.Zero : localized.Count > 0 ? localized[0] : DefectVector.Zero;
					var relative = !explicitStart && (first || !request.Associated);
					if (!Nearest(part, start, relative, System.Array.Empty<DefectVector>(), 0, cation, anion, points, takenPoints, takenVoids,
						pointPositions, voidPositions, random, out var at, out var index))
					{
						// A site shortage ends the placement; the caller returns without using the
						// partial list.
						return Fail(block, request);
					}

					localized.Add(at);
					placed.Add((part, at, index));
				}
			}

			// Compensators go to the sites nearest the centroid of this unit's dopants when
			// associated, and are drawn at random outside the separation otherwise.
			var center = Centroid(localized);
			foreach (var part in unit.Compensators)
			{
				for (var copy = 0; copy < part.Count; copy++)
				{
					if (!Nearest(part, center, !request.Associated, localized, between, cation, anion, points, takenPoints, takenVoids,
						pointPositions, voidPositions, random, out var at, out var index))
					{
						return Fail(block, request);
					}

					placed.Add((part, at, index));
				}
			}
		}

		return true;
	}

	/// <summary>Takes a free site of the slot of a placement, at least <paramref name="separation"/> away
	/// from the positions to avoid: the one nearest <paramref name="start"/>, or, when the placement is
	/// not held to the start, one chosen by the seed. The index is -1 for a void.</summary>
	private static bool Nearest(
		IonicPlacement part,
		DefectVector start,
		bool relative,
		System.Collections.Generic.IReadOnlyList<DefectVector> avoid,
		double separation,
		IonicSpecies cation,
		IonicSpecies anion,
		System.Collections.Generic.List<LatticePoint> points,
		System.Collections.Generic.HashSet<int> takenPoints,
		System.Collections.Generic.HashSet<int> takenVoids,
		System.Collections.Generic.List<DefectVector> pointPositions,
		System.Collections.Generic.List<DefectVector> voidPositions,
		System.Random random,
		out DefectVector at,
		out int index)
	{
		var inVoid = part.Slot == IonicSlot.Void;
		var element = part.Slot == IonicSlot.Cation ? cation.Element : anion.Element;
		var positions = inVoid ? voidPositions : pointPositions;
		var taken = inVoid ? takenVoids : takenPoints;
		// Candidates are untaken indices of the right kind: any void for a void slot, else lattice
		// points of the slot's element. The 1e-6 tolerance lets a site at exactly the separation
		// pass.
		var free = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0, positions.Count), i =>
			!taken.Contains(i) && (inVoid || points[i].Element == element)
			&& !System.Linq.Enumerable.Any(avoid, a => a.DistanceTo(positions[i]) < separation - 1e-6)));
		at = DefectVector.Zero;
		index = -1;
		if (free.Count == 0)
		{
			return false;
		}

		// relative picks uniformly among candidates with the shared Random; otherwise the
		// candidate closest to start is taken.
		var chosen = relative ? free[random.Next(free.Count)] : System.Linq.Enumerable.MinBy(free, i => positions[i].DistanceTo(start));
		// Marking the site here keeps every later placement, in any unit, off it.
		taken.Add(chosen);
		at = positions[chosen];
		index = inVoid ? -1 : chosen;
		return true;
	}

	/// <summary>
	/// Reports a shortage as a separation problem when an unassociated request gave a separation,
	/// and as a block-size problem otherwise.
	/// </summary>
	private static bool Fail(DefectBlock block, IonicDefectRequest request)
	{
		if (!request.Associated && request.Separation is { } distance)
		{
			TooSmallToSeparate(block, distance);
		}
		else
		{
			block.Diagnostics.Add("The block is too small for the dopants and their compensation; choose a larger block or a lower concentration.");
		}

		return false;
	}

	private static DefectVector Centroid(System.Collections.Generic.IReadOnlyList<DefectVector> points)
	{
		var sum = DefectVector.Zero;
		foreach (var p in points)
		{
			sum += p;
		}

		// An empty list yields the zero vector instead of dividing by zero.
		return points.Count > 0 ? sum / points.Count : sum;
	}

	private static DefectAtom IonicAtom(IonicPlacement what, DefectVector position, DefectAtomClass kind)
	{
		// The same site is given for both position arguments, and the atom carries the species'
		// effective charge and text notation.
		return new DefectAtom(what.Species.Element, position, position, kind)
		{
			EffectiveCharge = what.Species.EffectiveCharge,
			Notation = what.Species.ToString(),
		};
	}

	/// <summary>
	/// Any mechanism not listed, such as Electronic, takes the last wording.
	/// </summary>
	private static string Describe(ChargeCompensation mechanism) => mechanism switch
	{
		ChargeCompensation.AnionVacancy => "anion vacancies",
		ChargeCompensation.CationVacancy => "cation vacancies",
		ChargeCompensation.AnionInterstitial => "anion interstitials",
		ChargeCompensation.CationInterstitial => "cation interstitials",
		_ => "electrons or holes",
	};
}
