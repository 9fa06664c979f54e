/*
 * Builds the migration animations and the planar-defect block for the crystal defect generator.
 * The interstitial and vacancy walks follow one pattern. TryStages validates the schedule,
 * TryEnumerate fills a window of lattice points around an origin, and NextJump extends a route one
 * site at a time, using the seeded DefectRandom or the jump direction. The schedule is cut short
 * when the route ends early, and then one DefectBlock is built per frame, with StageOf placing the
 * moving atom along its current jump. The animation's Frames, StepTexts, StageEnds and
 * Illustrative are set only after every frame is built, while refusals only add a diagnostic.
 * Planar builds one static block: a stacking fault by deleting a layer, or a twin by mirroring the
 * layers above a plane.
 */
using System.Globalization;
using Pelrenia.Math;
using Pelrenia.Objects.Atoms;
using Pelrenia.Objects.Profiles;
using Pelrenia.Results;

namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>
/// Builds the defect window of the crystal layer: the paired atom frames that
/// <see cref="DefectAnimation" /> holds and the course of the animation.
/// </summary>
public sealed partial class CrystalDefectGenerator : IDefectAnimationGenerator, ICrystalDefectGenerator, IIonicDefectGenerator {
    // ----------------------------------------------------------- interstitial

    /// <summary>
    /// An interstitial carried along the voids of the chosen kind, each jump a
    /// nearest neighbour void one jump away chosen by the seed, the host relaxed
    /// around every stage.
    /// </summary>
    /// <remarks>
    /// The energy along the path is not modelled, so the next void is chosen by
    /// the seed or, when a direction is given, by the best alignment with it.
    /// When the neighbours are relaxed the host follows the isotropic-medium
    /// displacement <c>u = C r/r^3</c> with <c>C = (r_i - r_v) r_v^2</c> around
    /// the current position of the interstitial.
    /// </remarks>
    private void InterstitialMigration(DefectAnimation animation, DefectLattice lattice, ResultsCell cell, DefectAnimationRequest request, CancellationToken cancellationToken) {
        // On refusal TryStages has already written the reason. Otherwise stages holds the end
        // frame of each jump, and its last entry is the final frame index.
        if (!TryStages(animation, request, out var stages))
            return;
        DefectRequest block = request.Block;
        // Voids are analysed only when the cell lists Va entries, and detected is indexed in step
        // with cell.Voids, which is why the search below bounds both counts.
        IReadOnlyList<VoidAnalysis> detected = cell.Voids is { Count: > 0 } ? this.voids.Analyze(cell) : [];
        if (detected.Count == 0) {
            animation.Diagnostics.Add("Interstitials need a cell with voids (Va); choose a preset with voids.");
            return;
        }

        // Without an explicit kind, octahedral voids are preferred when any exist; a null kind
        // accepts the first void of any kind.
        string? kind = block.VoidKind
            ?? (detected.Any(v => string.Equals(v.Kind, "octahedral", StringComparison.OrdinalIgnoreCase)) ? "octahedral" : null);
        int index = -1;
        for (int i = 0; i < detected.Count && i < cell.Voids.Count; i++)
            if (kind is null || string.Equals(detected[i].Kind, kind, StringComparison.OrdinalIgnoreCase)) {
                index = i;
                break;
            }
        if (index < 0) {
            animation.Diagnostics.Add($"The cell has no {kind} void.");
            return;
        }

        // The element defaults to C, and the radius comes from the request or the table. A missing
        // table entry gives NaN, which fails the positive test below, as zero and negative radii
        // do.
        string element = string.IsNullOrWhiteSpace(block.InterstitialElement) ? "C" : block.InterstitialElement.Trim();
        double radius = block.InterstitialRadius
            ?? (InterstitialRadii.TryGetValue(element, out double tabulated) ? tabulated : double.NaN);
        if (!(radius > 0)) {
            animation.Diagnostics.Add($"Give the radius of the {element} interstitial.");
            return;
        }

        VoidAnalysis chosen = detected[index];
        ResultsAtom void_ = cell.Voids[index];
        // The first of AllPositions is used when it is a three-component vector, otherwise the
        // void's own X, Y, Z. Its Cartesian form is the window origin.
        double[] first = void_.AllPositions is { Length: > 0 } all && all[0] is { Length: 3 } ? all[0] : [void_.X!.Value, void_.Y!.Value, void_.Z!.Value];
        DefectVector origin = lattice.ToCartesian(first);
        DefectVector half = CellHalf(lattice, block.BlockCells);
        var window = new DefectBlock();
        // On failure the window's diagnostics are copied to the animation, since the window block
        // itself is discarded.
        if (!TryEnumerate(window, lattice, block, origin, CellFrame, half, out var points)) {
            animation.Diagnostics.AddRange(window.Diagnostics);
            return;
        }
        int frames = request.Frames;
        // Each frame holds every host point plus the interstitial. The product is taken in long,
        // so 500 points and 40 frames give 20040 atom frames without overflow.
        if (request.MaxAtomFrames is long builtAtoms && ((long)points.Count + 1) * frames > builtAtoms) {
            TooManyAtomFrames(animation, points.Count + 1, frames, builtAtoms);
            return;
        }

        double nearest = NearestNeighbor(points);
        double[][] through = void_.AllPositions;
        IEnumerable<double[]> through_ = through is { Length: > 0 } po ? po : [first];
        // VoidOrbit gives the Cartesian positions of the equivalent voids in the window, and the
        // walk starts at the one nearest the coordinate zero. With no sites, start is -1, the jump
        // stays infinite and the walk never runs, so hops ends at zero.
        var sites = VoidOrbit(window, lattice, through_, origin, CellFrame, half);
        int start = sites.Count == 0 ? -1 : sites.IndexOf(sites.MinBy(s => s.Length));

        // The jump length is the shortest distance from the start void to any other void not
        // closer than MinDistance. Only voids at this distance qualify in NextJump.
        double jump = double.PositiveInfinity;
        for (int i = 0; i < sites.Count; i++) {
            double d = i == start ? double.PositiveInfinity : sites[i].DistanceTo(sites[start]);
            if (d >= MinDistance && d < jump)
                jump = d;
        }
        var route = new List<int> { start };
        // The seed is reinterpreted as ulong, so the same request seed always reproduces the same
        // walk.
        var motion = new DefectRandom((ulong)request.Seed);
        for (int stage = 0; stage < stages.Length && start >= 0 && double.IsFinite(jump); stage++) {
            // Every void is eligible, including ones already visited, so a walk can step back.
            int next = NextJump(sites, route[^1], _ => true, jump, half, request.JumpDirection, ref motion);
            if (next < 0)
                break;
            route.Add(next);
        }

        int hops = route.Count - 1;
        if (hops == 0) {
            animation.Diagnostics.Add("This void has no neighbour of the same kind.");
            return;
        }
        // Truncating stages makes stages[^1] the end of the last real jump, so the frame loop
        // stops there.
        if (hops < stages.Length) {
            animation.Diagnostics.Add($"The interstitial reached the block edge after {hops} jumps.");
            stages = stages[..hops];
        }

        double voidRadius = chosen.RadiusVoid;
        // The misfit is C = (r_i - r_v) r_v^2. For example, r_i = 0.77 and r_v = 0.19 give 0.58 ×
        // 0.0361 ≈ 0.0209; it is zero when relaxation is off.
        double misfit = block.RelaxNeighbours ? (radius - voidRadius) * voidRadius * voidRadius : 0d;
        // The last listed void-to-host distance is the cutoff for marking neighbours, and 1.15
        // nearest-neighbour distances is used when the analysis lists none.
        double close = chosen.Distances.Count > 0 ? chosen.Distances[chosen.Distances.Count - 1] : 1.15 * nearest;
        string? note = InterstitialMigrationIllustrative(chosen.Kind, voidRadius, element, radius, block.RelaxNeighbours);
        var frameAtoms = new List<DefectBlock>(stages[^1] + 1);
        var steps = new List<string>(stages[^1] + 1);
        for (int frame = 0; frame <= stages[^1]; frame++) {
            cancellationToken.ThrowIfCancellationRequested();
            // Frame 0 is the resting state. Otherwise StageOf gives the current jump and its
            // progress, so jump 1 at progress 0.5 puts the interstitial midway between route[1]
            // and route[2].
            var (jumped, progress) = frame == 0 ? (-1, 0d) : StageOf(stages, frame);
            DefectVector site = jumped < 0 ? sites[route[0]] : sites[route[jumped]] + progress * (sites[route[jumped + 1]] - sites[route[jumped]]);

            var atoms = new List<DefectAtom>(points.Count + 1);
            foreach (LatticePoint point in points) {
                // Each host atom is displaced relative to the interstitial's current position, so
                // the relaxation field travels with it frame by frame.
                DefectAtom atom = Displaced(point, site, misfit, double.NaN);
                DefectVector offset = point.Position - site;
                // The 0.001 slack keeps atoms lying exactly at the cutoff from being lost to
                // rounding.
                if (offset.Length <= close + 0.001)
                    atom = atom with { Class = DefectAtomClass.Neighbor };
                atoms.Add(atom);
            }
            // The interstitial is appended last, so its index is points.Count in every frame.
            atoms.Add(new DefectAtom(element, site, site, DefectAtomClass.Defect));

            var annotations = new List<DefectAnnotation>();
            if (jumped >= 0) {
                // The path runs through the voids already left, up to the start of the current
                // jump, and ends at the interstitial's present position.
                annotations.Add(new DefectAnnotation(DefectAnnotationKind.Polyline, "migration-path",
                    [.. route.Take(jumped + 1).Select(i => sites[i]), site]));
                // The label floats half a nearest-neighbour distance above the moving atom along
                // z.
                annotations.Add(new DefectAnnotation(DefectAnnotationKind.Label, "jumping-atom", [site + new DefectVector(0, 0, nearest / 2)],
                    $"jump {jumped + 1}"));
            }
            frameAtoms.Add(new DefectBlock {
                Origin = origin, Frame = CellFrame, NearestNeighborDistance = nearest, Core = site,
                Atoms = atoms, Bonds = Bonds(atoms, nearest), Annotations = annotations,
                RelaxationVolume = RelaxationVolume(misfit), Illustrative = note
            });
            steps.Add(jumped < 0
                ? $"An interstitial {element} atom sits in an {chosen.Kind} void and pushes its neighbours apart."
                : string.Format(CultureInfo.InvariantCulture,
                    "Jump {0} of {1}: the {2} atom moves to the next {3} void, squeezing between the host atoms, and they relax around it.",
                    jumped + 1, stages.Length, element, chosen.Kind));
        }
        // These are assigned only after the loop, so a cancellation midway leaves the animation's
        // frame data as it was.
        animation.Frames = frameAtoms;
        animation.StepTexts = steps;
        animation.StageEnds = stages;
        animation.Illustrative = note;
    }

    private static string? InterstitialMigrationIllustrative(string kind, double voidRadius, string element, double radius, bool relax) {
        // With relaxation on, the note quotes the void and interstitial radii formatted with the
        // invariant culture, so decimals use a point.
        string misfit = relax
            ? string.Format(CultureInfo.InvariantCulture,
                "Illustrative: the {0} void (r_v = {1:0.000} A) opened to the radius of {2} ({3:0.00} A) in an isotropic medium, u = C r/r^3 with C = (r_i - r_v) r_v^2, around the current position of the interstitial. ",
                kind, voidRadius, element, radius)
            : "Illustrative: The neighbours stay at their perfect positions. ";
        return misfit + "The interstitial moves on a straight line between neighbouring voids of the same kind; the energy along the path is not modelled. In alpha-Fe the jump between octahedral voids passes through a tetrahedral void halfway (Porter, Easterling and Sherif, Phase Transformations in Metals and Alloys, chapter 2).";
    }

    /// <summary>
    /// Bonds of one migration stage: the bonds among the other atoms are cached
    /// for as long as the stage does not change, and the bonds of the jumping
    /// atom are found anew for every frame.
    /// </summary>
    private static IReadOnlyList<(int, int)> MigrationBonds(List<DefectAtom> atoms, double nearest, int jumper, int stage, ref int bondsStage, ref List<(int, int)> fixedBonds) {
        // Frame 0 has no jumper, so all bonds are computed directly.
        if (jumper < 0)
            return Bonds(atoms, nearest);
        // The non-jumping atoms do not move within a stage, so their bonds are computed once when
        // the stage index changes and reused until then; bondsStage starts at -1 so the first
        // stage always fills the cache.
        if (bondsStage != stage) {
            bondsStage = stage;
            fixedBonds = Bonds(atoms, nearest).Where(bond => bond.Item1 != jumper && bond.Item2 != jumper).ToList();
        }
        // The jumper's bonds use the pair criterion with a cutoff radius of 1.15 nearest-neighbour
        // distances, checked against every other atom in each frame.
        double radius = 1.15 * nearest;
        var criterion = new BondPairCriterion(BondValenceTable.ForUser(), atoms.Select(a => a.Element));
        var result = new List<(int, int)>(fixedBonds.Count + 16);
        result.AddRange(fixedBonds);
        for (int i = 0; i < atoms.Count; i++) {
            if (i == jumper)
                continue;
            double distance = atoms[i].Position.DistanceTo(atoms[jumper].Position);
            if (distance < MinDistance || distance > criterion.MaximumDistance(atoms[i].Element, atoms[jumper].Element, radius, 1.15))
                continue;
            // Pairs are stored with the smaller index first, matching the layout of the cached
            // pairs before the sort.
            result.Add(i < jumper ? (i, jumper) : (jumper, i));
        }
        result.Sort();
        return result;
    }

    /// <summary>Validates the animation request and its schedule, explaining a refusal in the diagnostics.</summary>
    private static bool TryStages(DefectAnimation animation, DefectAnimationRequest request, out int[] ends) {
        ends = [];
        // The jump count must lie between 1 and 20; an empty schedule means the frames cannot
        // cover that many jumps.
        if (request.Jumps is < 1 or > 20) {
            animation.Diagnostics.Add($"Choose 1 to 20 jumps.");
            return false;
        }
        ends = StageSchedule(request.Frames, request.Jumps);
        if (ends.Length == 0) {
            TooFewFramesForStages(animation, request.Jumps);
            return false;
        }
        return true;
    }

    /// <summary>Smallest distance to an atom of the same element.</summary>
    private static double SameElementDistance(IReadOnlyList<LatticePoint> points, int from) {
        // The result stays infinite when no other atom of the same element exists, which stops the
        // vacancy walk before its first jump.
        double nearest = double.PositiveInfinity;
        for (int i = 0; i < points.Count; i++) {
            if (i == from || points[i].Element != points[from].Element)
                continue;
            double distance = points[i].Position.DistanceTo(points[from].Position);
            if (distance >= MinDistance && distance < nearest)
                nearest = distance;
        }
        return nearest;
    }

    /// <summary>
    /// The nearest eligible site one jump away, chosen by the seed, or, when a
    /// direction is given, the one best aligned with it, ties going to the
    /// smaller index: the same seed gives the same walk.
    /// </summary>
    private static int NextJump(IReadOnlyList<DefectVector> positions, int from, Func<int, bool> eligible, double jump, DefectVector half, DefectVector? direction, ref DefectRandom random) {
        // The tolerance scales with the jump, so a jump of 2.5 accepts distances within 2.5e-6 of
        // it.
        double tolerance = 1e-6 * jump;
        DefectVector origin = positions[from];
        var candidates = new List<int>();
        for (int i = 0; i < positions.Count; i++) {
            if (i == from || !eligible(i))
                continue;
            DefectVector position = positions[i];
            // A candidate must lie at the jump distance and at least one jump inside every face of
            // the block, so the walk halts near the edge rather than stepping to a site whose
            // surroundings are cut off.
            if (System.Math.Abs(position.DistanceTo(origin) - jump) > tolerance || !Inside(position, half, jump - tolerance))
                continue;
            candidates.Add(i);
        }
        if (candidates.Count == 0)
            return -1;
        if (direction is DefectVector axis && axis.Length > 0) {
            DefectVector unit = axis.Normalized();
            int best = -1;
            double bestDot = double.NegativeInfinity;
            foreach (int i in candidates) {
                DefectVector step = (positions[i] - origin).Normalized();
                double dot = step.Dot(unit);
                // Only a strictly better alignment, by more than 1e-9, replaces the best.
                // Candidates are in ascending index order, so near ties keep the smaller index.
                if (dot > bestDot + 1e-9) {
                    best = i;
                    bestDot = dot;
                }
            }
            return best;
        }
        // The random pick indexes the ascending candidate list, so the walk depends only on the
        // seed and the site order.
        return candidates[random.NextInt(candidates.Count)];
    }

    /// <summary>
    /// True when r lies in the box of half-extents half, shrunk by margin on every side.
    /// </summary>
    private static bool Inside(DefectVector r, DefectVector half, double margin) =>
        r.X >= -half.X + margin && r.X <= half.X - margin
        && r.Y >= -half.Y + margin && r.Y <= half.Y - margin
        && r.Z >= -half.Z + margin && r.Z <= half.Z - margin;

    /// <summary>Moves one atom of the list into an empty site.</summary>
    private static void MoveIntoVacancy(int[] atomOf, List<int> site, int from, int to) {
        // atomOf maps a lattice point to the atom on it, and site maps an atom to its lattice
        // point. The atom on from moves to the empty point to, and from becomes the vacancy.
        int atom = atomOf[from];
        site[atom] = to;
        atomOf[to] = atom;
        atomOf[from] = -1;
    }

    /// <summary>
    /// A vacancy carried through the crystal: in every jump an atom of the same
    /// element one nearest-neighbour distance away, chosen by the seed or by the
    /// direction, moves into it, and the vacancy takes the site it left.
    /// </summary>
    private static void VacancyMigration(DefectAnimation animation, DefectLattice lattice, DefectAnimationRequest request, CancellationToken cancellationToken) {
        if (!TryStages(animation, request, out var stages))
            return;
        DefectRequest block = request.Block;
        // The window is centred on the first position of the first lattice site.
        DefectVector origin = lattice.ToCartesian(lattice.Sites[0].Positions[0].ToArray());
        DefectVector half = CellHalf(lattice, block.BlockCells);
        var window = new DefectBlock();
        if (!TryEnumerate(window, lattice, block, origin, CellFrame, half, out var points)) {
            animation.Diagnostics.AddRange(window.Diagnostics);
            return;
        }
        int frames = request.Frames;
        // One lattice point is left empty, so each frame holds one atom fewer than the point
        // count.
        if (request.MaxAtomFrames is long builtAtoms && ((long)points.Count - 1) * frames > builtAtoms) {
            TooManyAtomFrames(animation, points.Count - 1, frames, builtAtoms);
            return;
        }

        // The vacancy starts on the point closest to the requested site, or to the coordinate zero
        // when none is given. Only atoms of its element may jump into it.
        int vacancy = Closest(points, block.Site ?? DefectVector.Zero);
        string element = points[vacancy].Element;
        double jump = SameElementDistance(points, vacancy);
        List<DefectVector> positions = [.. points.Select(p => p.Position)];
        var route = new List<int> { vacancy };
        var motion = new DefectRandom((ulong)request.Seed);
        for (int stage = 0; stage < stages.Length && double.IsFinite(jump); stage++) {
            int next = NextJump(positions, route[^1], i => points[i].Element == element, jump, half, request.JumpDirection, ref motion);
            if (next < 0)
                break;
            route.Add(next);
        }

        int hops = route.Count - 1;
        if (hops == 0) {
            animation.Diagnostics.Add($"This {element} site has no neighbour of the same element.");
            return;
        }
        if (hops < stages.Length) {
            animation.Diagnostics.Add($"The vacancy reached the block edge after {hops} jumps.");
            stages = stages[..hops];
        }

        // The lattice point of every atom, and the atom on every lattice point (-1 on the vacancy).
        var site = new List<int>(points.Count);
        // Atoms are numbered in point order, skipping the vacancy. With four points and the
        // vacancy on point 1, atomOf is [0, -1, 1, 2] and site is [0, 2, 3].
        var atomOf = new int[points.Count];
        for (int i = 0; i < points.Count; i++) {
            atomOf[i] = i == vacancy ? -1 : site.Count;
            if (i != vacancy)
                site.Add(i);
        }

        double nearest = NearestNeighbor(points);
        string note = VacancyMigrationIllustrative(request.JumpDirection is { } d && d.Length > 0);
        var frameAtoms = new List<DefectBlock>(stages[^1] + 1);
        var steps = new List<string>(stages[^1] + 1);
        int done = 0, bondsStage = -1;
        List<(int, int)> fixedBonds = [];
        for (int frame = 0; frame <= stages[^1]; frame++) {
            cancellationToken.ThrowIfCancellationRequested();
            var (jumped, progress) = frame == 0 ? (-1, 0d) : StageOf(stages, frame);
            // Completed jumps are committed lazily: before jump j is drawn, jumps 0 to j-1 have
            // moved their atoms. Frames only advance, so done never needs to go back.
            for (; done < jumped; done++)
                MoveIntoVacancy(atomOf, site, route[done + 1], route[done]);
            // The jumper is the atom now on route[jumped+1], heading for the vacancy at
            // route[jumped]. The site it leaves is marked empty, because the vacancy lands there;
            // at frame 0 the mark is the starting vacancy.
            int jumper = jumped < 0 ? -1 : atomOf[route[jumped + 1]];
            DefectVector empty = positions[route[jumped < 0 ? 0 : jumped + 1]];

            var atoms = new List<DefectAtom>(site.Count);
            for (int k = 0; k < site.Count; k++) {
                LatticePoint point = points[site[k]];
                atoms.Add(k == jumper
                    ? new DefectAtom(point.Element, point.Position + progress * (positions[route[jumped]] - point.Position), point.Position, DefectAtomClass.Defect)
                    : new DefectAtom(point.Element, point.Position, point.Position, DefectAtomClass.Host));
            }

            var annotations = new List<DefectAnnotation> { new(DefectAnnotationKind.VacantSite, "vacant-site", [empty]) };
            if (jumped >= 0) {
                annotations.Add(new DefectAnnotation(DefectAnnotationKind.Polyline, "migration-path",
                    [.. route.Take(jumped + 2).Select(i => positions[i])]));
                annotations.Add(new DefectAnnotation(DefectAnnotationKind.Label, "jumping-atom", [atoms[jumper].Position + new DefectVector(0, 0, nearest / 2)],
                    $"jump {jumped + 1}"));
            }
            frameAtoms.Add(new DefectBlock {
                Origin = origin, Frame = CellFrame, NearestNeighborDistance = nearest, Core = empty,
                Atoms = atoms, Bonds = MigrationBonds(atoms, nearest, jumper, jumped, ref bondsStage, ref fixedBonds),
                Annotations = annotations, Illustrative = note
            });
            steps.Add(jumped < 0
                ? $"A vacancy: one {element} site of the crystal is empty."
                : string.Format(CultureInfo.InvariantCulture,
                    "Jump {0} of {1}: a neighbouring {2} atom moves into the vacancy, and the vacancy takes the site it left.",
                    jumped + 1, stages.Length, element));
        }
        animation.Frames = frameAtoms;
        animation.StepTexts = steps;
        animation.StageEnds = stages;
        animation.Illustrative = note;
    }

    private static string VacancyMigrationIllustrative(bool directed) =>
        "Illustrative: in every jump a nearest neighbour of the same element moves on a straight line into the vacancy, "
        + (directed ? "the one best aligned with the chosen direction. " : "chosen at random by the seed: the same seed gives the same walk. ")
        + "The saddle point between the two sites, where the jumping atom squeezes past its neighbours, and the relaxation around the vacancy are not modelled. Vacancy diffusion: Callister, Materials Science and Engineering, chapter 5.";

    // ----------------------------------------------------------------- planar

    /// <summary>
    /// An intrinsic stacking fault by deleting one close-packed layer, or a twin
    /// by mirroring one family of layers about a {111} plane, in an
    /// ABC-stacked face-centred cubic crystal.
    /// </summary>
    /// <remarks>
    /// In the fault the layer at the fault plane is removed and the layers above
    /// it move down by one layer spacing; in the twin every layer above the twin
    /// plane is mirrored about it, so the two grains share that layer. Neither
    /// is relaxed.
    /// </remarks>
    private static void Planar(DefectBlock block, DefectLattice lattice, DefectRequest request) {
        // Only face-centred cubic cells with one site pass; everything below assumes ABC stacking
        // along the frame's Y axis.
        if (!CloseStacking.IsFaceCenteredCubic(lattice, IsCubic)) {
            block.Diagnostics.Add("Stacking faults and twins are drawn in face-centred cubic cells with one site in this version.");
            return;
        }

        if (request.Kind == DefectKind.ExtrinsicStackingFault) {
            ExtrinsicFault(block, lattice, request);
            return;
        }
        double a = lattice.A;
        var layers = new CloseStacking(a);
        double spacing = layers.Spacing;

        // The block's half-extent is BlockCells lattice constants.
        double half = request.BlockCells * a;
        bool twin = request.Kind == DefectKind.Twin;
        // The fault or twin plane is layer -1, so its height is one layer spacing below zero.
        const int plane = -1;
        double planeY = plane * spacing;
        // The twin box is widened by a in X and Z, because mirrored layers slide sideways and must
        // still cover the window before the crop below.
        double slide = twin ? a : 0d;
        DefectVector min = new(-half - slide, -half, -half - slide);
        // The fault box gains one spacing on top, because every layer above the plane drops by one
        // spacing and the extra layer refills the top.
        DefectVector max = twin ? new DefectVector(half + slide, half, half + slide) : new DefectVector(half, half + spacing, half);

        DefectVector origin = lattice.ToCartesian(lattice.Sites[0].Positions[0].ToArray());
        // The enumeration cap depends on the case: without explicit cells, 4 × MaxAtoms for the
        // widened twin box and MaxAtoms for the fault; with cells, MaxAtoms for the twin and 2 ×
        // MaxAtoms for the fault. The built count is checked against MaxAtoms again later.
        int limit = request.Cells is null ? twin ? 4 * request.MaxAtoms : request.MaxAtoms : twin ? request.MaxAtoms : 2 * request.MaxAtoms;
        int expected = EnumerateRequested(block, lattice, request, origin, CloseStacking.Frame, min, max, limit, out var points);
        if (expected > limit) {
            TooManyAtoms(block, expected, request.MaxAtoms);
            return;
        }

        block.Origin = origin;
        block.Frame = CloseStacking.Frame;
        block.NearestNeighborDistance = a / System.Math.Sqrt(2d);
        // Per atom: element, Cartesian position, original close-packed layer.
        var built = new List<(string Element, DefectVector Position, int Original)>();
        foreach (LatticePoint point in points) {
            int original = layers.LayerOf(point.Position.Y);
            if (twin) {
                // Layers at or below the plane stay, and each layer above slides onto the stacking
                // of its mirror index 2·plane − original. Layer 1 takes the place of layer -3.
                DefectVector position = original <= plane ? point.Position : point.Position + layers.Slide(original, 2 * plane - original);
                // Without explicit cells, mirrored atoms are cropped back to the half-open range
                // [-half, half) in X and Z.
                if (request.Cells is null && (position.X < -half - 1e-6 || position.X >= half - 1e-6 || position.Z < -half - 1e-6 || position.Z >= half - 1e-6))
                    continue;
                built.Add((point.Element, position, original));
            } else if (original < plane)
                built.Add((point.Element, point.Position, original));
            else if (original > plane) {
                // The plane layer is dropped, and each layer above moves down one spacing and is
                // renumbered one lower, closing the gap.
                DefectVector position = point.Position - new DefectVector(0d, spacing, 0d);
                if (request.Cells is null && position.Y >= half - 1e-6)
                    continue;
                built.Add((point.Element, position, original - 1));
            }
        }
        if (built.Count > request.MaxAtoms) {
            TooManyAtoms(block, built.Count, request.MaxAtoms);
            return;
        }
        // Atoms are ordered by layer, then Z, then X, rounded to six decimals so floating noise
        // does not reorder atoms in a row.
        built = built.OrderBy(t => t.Original).ThenBy(t => System.Math.Round(t.Position.Z, 6)).ThenBy(t => System.Math.Round(t.Position.X, 6)).ToList();
        int bottom = built.Count > 0 ? built[0].Original : 0;
        // After rebasing, the layers below the plane are 0 to kept−1. With bottom −5, kept is 4
        // and the plane layer becomes layer 4.
        int kept = plane - bottom;
        var atoms = built.Select(t => new DefectAtom(t.Element, t.Position, t.Position, DefectAtomClass.Host) { Layer = t.Original - bottom }).ToList();

        IReadOnlyList<StackingLayer> stack = layers.Layers(atoms);
        HashSet<int> stacking = stack.Where(l => l.HcpStacking).Select(l => l.Index).ToHashSet();
        Dictionary<int, char> letters = stack.ToDictionary(l => l.Index, l => l.Letter);
        for (int i = 0; i < atoms.Count; i++) {
            DefectAtom atom = atoms[i];
            // Hcp-stacked layers win first. In the twin, the layers below the plane form grain A
            // and the rest grain B; in the fault, each layer is coloured by its stacking letter.
            DefectAtomClass role = stacking.Contains(atom.Layer) ? DefectAtomClass.HcpStacking
                : twin ? atom.Layer < kept ? DefectAtomClass.LayerA : DefectAtomClass.LayerB
                : letters[atom.Layer] switch { 'A' => DefectAtomClass.LayerA, 'B' => DefectAtomClass.LayerB, _ => DefectAtomClass.LayerC };
            atoms[i] = atom with { Class = role };
        }

        block.Atoms = atoms;
        block.Layers = stack;
        block.Bonds = Bonds(atoms, block.NearestNeighborDistance);
        // The twin boundary lies on the plane. The fault lies between the layer at −2 spacing and
        // the layer that dropped into −1, so its height is −1.5 spacing.
        double core = twin ? planeY : planeY - spacing / 2d;
        block.Core = new DefectVector(0d, core, 0d);
        // A square at the core height spans the domain to mark the boundary, followed by one
        // letter label per layer.
        var annotations = new List<DefectAnnotation> { new(DefectAnnotationKind.Polygon, twin ? "twin-plane" : "fault-plane", Square(core, half, block.Domain)) };
        foreach (StackingLayer layer in stack)
            annotations.Add(new(DefectAnnotationKind.Label, "layer", [LayerLabel(block.Domain, layer.Height, half, a)], layer.Letter.ToString()));
        block.Annotations = annotations;
        block.Illustrative = twin
            ? "The twin is drawn as the mirror of grain 1 in the twin plane, with no relaxation at the boundary."
            : "The fault is drawn by removing one close-packed layer and moving the layers above down, with no relaxation.";
    }
}
