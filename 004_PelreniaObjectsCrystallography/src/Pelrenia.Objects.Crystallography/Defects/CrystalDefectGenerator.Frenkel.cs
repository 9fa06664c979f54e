/*
 * Builds two kinds of defect scenes on a block of lattice points. The Frenkel path resolves which
 * ion moves and checks that the cell has void sites and that the Kröger–Vink reaction balances. It
 * then empties the nearest matching site, puts the ion in the closest void at least the separation
 * away, and fills the block's atoms, bonds, annotations and ionic summary. Each checked failure
 * adds one diagnostic and returns early. The tilt-wall path quantizes the angle to whole cells
 * between lines, sizes or checks the block, then renders one frame per step with same-sign edge
 * dislocations gliding from seeded random starts to x = 0, subtracting the mean displacement from
 * atoms and annotations alike.
 */
using System.Globalization;
using System.Numerics;
using Pelrenia.Results;

namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>
/// Builds the crystal defects on a rigid block of a lattice: Frenkel pairs of a vacancy and an
/// interstitial in a void, with their Kröger–Vink reactions and effective charges, and the
/// low-angle tilt boundary formed by edge dislocations.
/// </summary>
public sealed partial class CrystalDefectGenerator : IDefectAnimationGenerator, ICrystalDefectGenerator,
    IIonicDefectGenerator
{
    /// <summary>
    /// The anti-Frenkel kind moves an anion and every other kind moves a cation. A failed check
    /// leaves the block's atoms unassigned; success fills its core, atoms, bonds, voids,
    /// annotation, summary and text.
    /// </summary>
    private void Frenkel(DefectBlock block, DefectLattice lattice, ResultsCell cell, IonicHost host,
        IonicDefectRequest request, List<LatticePoint> points, double nearest, DefectVector origin,
        DefectVector half)
    {
        bool anion = request.Kind == IonicDefectKind.AntiFrenkel;
        string role = anion ? "anion" : "cation";
        IonicSpecies mover;
        // With no species named, the first host species whose charge sign fits the role moves; a
        // named one is matched by element, ignoring case and surrounding blanks.
        if (string.IsNullOrWhiteSpace(request.Species))
            mover = host.Species.First(s => anion ? s.Charge < 0 : s.Charge > 0);
        else
        {
            mover = host.Species.FirstOrDefault(
                s => string.Equals(s.Element, request.Species.Trim(), StringComparison.OrdinalIgnoreCase));
            // A named species must exist and be negative exactly when the role is anion, so a
            // zero-charged species passes only as a cation.
            if (mover == null || mover.Charge < 0 != anion)
            {
                block.Diagnostics.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0} is not a {1} of the cell.", request.Species.Trim(), role));
                return;
            }
        }

        // Sites cover the block's domain when it has one, else the box of half-widths half around
        // origin, so candidate voids span the whole block rather than one cell.
        var havens = VoidSitesOf(lattice, cell, origin, half, block.Domain);
        if (havens.Count == 0)
        {
            block.Diagnostics.Add(
                "Interstitials need a cell with voids (Va); choose a preset with voids.");
            return;
        }

        // The reaction turns the ion on its own site, with zero effective charge, into an
        // interstitial plus a vacancy; Verified stops here unless it balances.
        var interstitial = KrogerVinkSpecies.Interstitial(mover.Element, mover.Charge);
        var reaction = new DefectReaction(host.Formula,
            new[] { ReactionTerm.Of(Fraction.One, KrogerVinkSpecies.OnSite(mover.Element, mover.Element, 0)) },
            new[]
            {
                ReactionTerm.Of(Fraction.One, interstitial),
                ReactionTerm.Of(Fraction.One, KrogerVinkSpecies.Vacancy(mover.Element, -mover.Charge)),
            });
        if (!Verified(block, reaction))
            return;

        // The vacated site: the atom of the species nearest the requested site.
        int lost = ClosestOf(points, mover.Element, request.Site ?? DefectVector.Zero);
        // ClosestOf applies no separation, so this is simply the nearest atom of the moving
        // element; its position becomes both the vacancy and the block's core.
        var empty = points[lost].Position;
        // Example: nearest 2.5 A with no given separation gives 7.5 A, so a void 3 A from the
        // vacancy is skipped and one 8 A away can win.
        double separation = Separation(request, nearest);
        // The vacancy is both the target and the only point to avoid, so Pick returns the closest
        // void at least the separation from it; -1 means none lies that far inside the block.
        int pick = Pick(havens.Select(s => s.Position).ToList(), _ => true, empty,
            new[] { empty }, separation);
        if (pick < 0)
        {
            TooSmallToSeparate(block, separation);
            return;
        }
        var haven = havens[pick];

        // Every atom except the vacated one goes through Displaced about the vacancy, and the
        // moved ion is appended last.
        var atoms = new List<DefectAtom>(points.Count);
        for (int i = 0; i < points.Count; i++)
            if (i != lost)
                atoms.Add(Displaced(points[i], empty, 0, nearest));
        // Start and end are both the void site, and the atom carries the interstitial's effective
        // charge and notation.
        atoms.Add(new DefectAtom(mover.Element, haven.Position, haven.Position, DefectAtomClass.Defect)
        {
            EffectiveCharge = interstitial.EffectiveCharge,
            Notation = interstitial.ToString(),
        });
        block.Core = empty;
        block.Atoms = atoms;
        // Bonds come from the final list, after the vacancy is removed and the interstitial added.
        block.Bonds = Bonds(atoms, nearest);
        // All void sites are exposed, not only the chosen one.
        block.VoidSites = havens;
        block.Annotations = new[] { VacancyAnnotation(empty, mover) };
        // One interstitial and one vacancy; Summary sums their effective charges into the charge
        // balance.
        block.Ionic = Summary(reaction, host, new (KrogerVinkSpecies, int)[]
        {
            (interstitial, 1),
            (KrogerVinkSpecies.Vacancy(mover.Element, -mover.Charge), 1),
        });
        // The quoted distance is the gap from void to vacancy, at least the separation within
        // Pick's 1e-6 tolerance.
        block.Illustrative = string.Format(CultureInfo.InvariantCulture,
            "The {0} ion moved from its site to a {1} void {2:0.00} A away. {3}",
            mover.Element, haven.Kind, haven.Position.DistanceTo(empty), NoRelaxationText);
    }

    /// <summary>
    /// The void sites of a cell, each enumerated over the block.
    /// </summary>
    private List<DefectVoidSite> VoidSitesOf(DefectLattice lattice, ResultsCell cell, DefectVector origin,
        DefectVector half, DefectCellDomain domain = null)
    {
        // Void analysis runs only when the cell lists voids; otherwise no sites result.
        var analyses = cell.Voids == null || cell.Voids.Count == 0
            ? Array.Empty<VoidAnalysis>()
            : voids.Analyze(cell);
        var sites = new List<DefectVoidSite>();
        // Pairs each void atom with the analysis at the same index and stops at the shorter list.
        // When Voids is null the analysis list is empty, so the first test fails before
        // cell.Voids.Count is read.
        for (int i = 0; i < analyses.Count && i < cell.Voids.Count; i++)
        {
            var atom = cell.Voids[i];
            // A void with listed positions is enumerated from all of them; otherwise its single X,
            // Y, Z coordinate is used, which must then have values.
            var anisotropic = atom.AllPositions is { Length: > 0 }
                ? atom.AllPositions
                : new[] { new[] { atom.X.Value, atom.Y.Value, atom.Z.Value } };
            // Every orbit position inside the region becomes a site tagged with its void's
            // analysed kind.
            foreach (var position in domain == null
                ? lattice.EnumerateOrbit(anisotropic, origin, CellFrame, -half, half)
                : lattice.EnumerateOrbit(anisotropic, domain))
                sites.Add(new DefectVoidSite(analyses[i].Kind, position));
        }
        return sites;
    }

    private static bool Verified(DefectBlock block, DefectReaction reaction)
    {
        // A balanced reaction passes silently; otherwise its error text goes to the block's
        // diagnostics.
        if (reaction.Verify(out string error))
            return true;
        block.Diagnostics.Add("The defect reaction does not balance: " + error);
        return false;
    }

    /// <summary>
    /// Counts become text entries that keep their effective charges. ChargeBalance is the sum of
    /// count times effective charge: one each at +2 and -2 gives 0. Electrons and holes default to
    /// zero and the concentration to NaN.
    /// </summary>
    private static IonicDefectSummary Summary(DefectReaction reaction, IonicHost host,
        IReadOnlyList<(KrogerVinkSpecies Species, int Count)> counts, int electrons = 0, int holes = 0,
        double concentration = double.NaN) =>
        new()
        {
            Reaction = reaction.ToString(),
            Counts = counts.Select(c => new IonicDefectCount(c.Species.ToString(), c.Count,
                c.Species.EffectiveCharge)).ToList(),
            ChargeBalance = counts.Sum(c => c.Count * c.Species.EffectiveCharge),
            DelocalizedElectrons = electrons,
            DelocalizedHoles = holes,
            SiteCharges = host.Sites,
            EffectiveConcentration = concentration,
        };

    /// <summary>
    /// The label is built the same way as the vacancy in the reaction and summary, so all three
    /// texts match.
    /// </summary>
    private static DefectAnnotation VacancyAnnotation(DefectVector position, IonicSpecies species) =>
        new(DefectAnnotationKind.VacantSite, "vacant-site", new[] { position },
            KrogerVinkSpecies.Vacancy(species.Element, -species.Charge).ToString());

    /// <summary>
    /// Associated overrides any given separation.
    /// </summary>
    private static double Separation(IonicDefectRequest request, double nearest) =>
        request.Associated ? 0 : request.Separation ?? 3 * nearest;

    private static void TooSmallToSeparate(DefectBlock block, double separation) =>
        block.Diagnostics.Add(string.Format(CultureInfo.InvariantCulture,
            "The block is too small to keep the defects {0:0.##} A apart; choose a larger block or a smaller separation.", separation));

    /// <summary>
    /// The atom of a species lying closest to a position.
    /// </summary>
    private static int ClosestOf(IReadOnlyList<LatticePoint> points, string element,
        DefectVector target) =>
        Pick(points.Select(p => p.Position).ToList(), i => points[i].Element == element,
            target, Array.Empty<DefectVector>(), 0);

    /// <summary>
    /// The atom of a species lying closest to a position out of those not <paramref name="taken" />,
    /// clear of every taken one by <paramref name="separation" />; -1 if there is none.
    /// </summary>
    private static int PickSite(IReadOnlyList<LatticePoint> points, string element,
        List<int> taken, DefectVector target, double separation)
    {
        // Taken indices are excluded as candidates and also act as the points to keep clear of, so
        // each new pick lies at least the separation from every earlier one.
        var used = new HashSet<int>(taken);
        return Pick(points.Select(p => p.Position).ToList(),
            i => !used.Contains(i) && points[i].Element == element, target,
            taken.Select(i => points[i].Position).ToList(), separation);
    }

    /// <summary>
    /// The free candidate lying closest to a position, at least <paramref name="separation" /> away
    /// from everything in <paramref name="avoid" />; -1 if there is none.
    /// </summary>
    private static int Pick(IReadOnlyList<DefectVector> candidates, Func<int, bool> accepted,
        DefectVector target, IReadOnlyList<DefectVector> avoid, double separation)
    {
        // A linear scan keeps the closest accepted candidate. A gap equal to the separation passes
        // because of the 1e-6 slack. A later candidate replaces the best only when closer by over
        // 1e-9, so ties keep the lowest index. With no candidates, or none accepted, -1 is
        // returned.
        int best = -1;
        double bestDistance = double.PositiveInfinity;
        for (int i = 0; i < candidates.Count; i++)
        {
            if (!accepted(i)
                || avoid.Any(a => a.DistanceTo(candidates[i]) < separation - 1e-6))
                continue;
            double distance = candidates[i].DistanceTo(target);
            if (distance < bestDistance - 1e-9)
            {
                best = i;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>
    /// Examples: 2 gives +2, -1 gives -1 and 0 gives 0.
    /// </summary>
    private static string Signed(int charge) =>
        charge.ToString("+0;-0;0", CultureInfo.InvariantCulture);

    /// <summary>The boundary cells between dislocations, closest to the asked angle.</summary>
    public static int BoundarySpacingCells(double angleDegrees) =>
        System.Math.Max(2, (int)System.Math.Round(1 / (angleDegrees * System.Math.PI / 180)));

    /// <summary>The angle the quantized boundary actually has, in degrees.</summary>
    public static double QuantizedBoundaryAngle(double angleDegrees) =>
        57.29577951308232 / BoundarySpacingCells(angleDegrees);

    // The low-angle tilt boundary: edge dislocations of one sign gliding to a wall, one above the
    // other.
    private static void LowAngleBoundary(DefectAnimation animation, DefectLattice lattice,
        DefectAnimationRequest request, CancellationToken cancellationToken)
    {
        var block = request.Block;
        // The pattern is false for NaN as well as for out-of-range values, so only 6 to 20
        // degrees, ends included, goes on.
        if (!(request.BoundaryAngleDegrees is >= 6 and <= 20))
        {
            animation.Diagnostics.Add(string.Format(CultureInfo.InvariantCulture,
                "The boundary angle is {0} degrees. A low-angle boundary here needs {1} to {2} degrees. Choose an angle in that range.",
                request.BoundaryAngleDegrees, 6, 20));
            return;
        }
        int n = request.Dislocations;
        // At least two lines are needed, because the annotations measure the spacing between the
        // first two.
        if (n is < 2 or > 9)
        {
            animation.Diagnostics.Add(string.Format(CultureInfo.InvariantCulture,
                "The boundary has {0} dislocations. A boundary needs {1} to {2} dislocations. Choose a number in that range.",
                n, 2, 9));
            return;
        }

        // The lattice constant serves as both the Burgers vector length and the bond distance for
        // this wall.
        double a = lattice.A, nearest = a;

        // The cells between dislocations are the whole number nearest b/θ, so the angle is quantized.
        int m = BoundarySpacingCells(request.BoundaryAngleDegrees);
        // m is 1/θ in radians rounded, at least 2: 10 degrees is 0.1745 rad, 1/θ = 5.73, so m = 6
        // and the span is 6a. Over 6 to 20 degrees m runs from 10 down to 3.
        double span = m * a;
        // The drawn angle is 1/m radians in degrees, 180/π over m: m = 6 gives 9.55 degrees
        // instead of the asked 10.
        double theta = QuantizedBoundaryAngle(request.BoundaryAngleDegrees);
        // Heights are (i - (n-1)/2)·m·a; when (n-1)·m is odd they are odd multiples of a/2, and
        // this shift moves them onto whole multiples of a. Example: n = 2, m = 3 gives ±1.5a,
        // shifted to -a and 2a.
        double shift = (n - 1) * m % 2 == 1 ? a / 2 : 0;
        // The focus is half a cell along each axis from the first site; the block is enumerated
        // around it, and it is every frame's origin.
        var focus = lattice.ToCartesian(lattice.Sites[0].Positions[0].ToArray())
            + new DefectVector(a / 2, a / 2, a / 2);

        // A block of given cells must hold the wall; otherwise the block is sized to it.
        double hx, hy, hz;
        if (block.Cells is { } given)
        {
            var probe = new DefectCellDomain(lattice, given, focus, CellFrame);
            // The top line's height; x needs room for one span plus three cells, y for this height
            // plus two.
            double height = (n - 1) / 2d * span + shift;
            var fit = Largest(probe.Needed(new(1, 0, 0), span + 3 * a),
                probe.Needed(new(0, 1, 0), height + 2 * a));
            // Unless the cells those extents call for equal the given ones, a message quoting both
            // is added and no frames are made.
            if (fit != given)
            {
                animation.Diagnostics.Add(BlockTooSmall(string.Format(CultureInfo.InvariantCulture,
                        "a boundary of {0} dislocations {1} cells apart", n, m), given, fit));
                return;
            }
            // The given block's own half-widths are used, so hz follows its z extent.
            hx = probe.Half.X;
            hy = probe.Half.Y;
            hz = probe.Half.Z;
        }
        else
        {
            // The dislocations line up along y with m cells between them; the block holds the wall
            // with a margin of cells on each side.
            int columns = (int)System.Math.Ceiling(2.5 * m + 2 - 1e-9);
            // x gets 2.5m + 2 cells and y nm/2 + 3, each rounded up; the 1e-9 keeps an exact whole
            // number from gaining a cell. Example: m = 6, n = 4 give 17 and 15.
            int depth = (int)System.Math.Ceiling(n * m / 2d + 3 - 1e-9);
            // Formed in long; 17 and 15 give 2 × 34 × 30 = 2040 atoms, checked against MaxAtoms
            // before anything is enumerated.
            long count = 2L * (2 * columns) * (2 * depth);
            if (count > block.MaxAtoms)
            {
                animation.Diagnostics.Add(string.Format(CultureInfo.InvariantCulture,
                    "A boundary of {0} dislocations at {1:0.0} degrees needs a block of {2} atoms, more than the {3} that can be drawn. Choose a larger angle or fewer dislocations.",
                    n, theta, count, block.MaxAtoms));
                return;
            }
            // z spans one cell on each side of the focus.
            hx = columns * a;
            hy = depth * a;
            hz = a;
        }

        // A scratch block only collects TryEnumerate's diagnostics, which are copied to the
        // animation on failure.
        var view = new DefectBlock();
        if (!TryEnumerate(view, lattice, block, focus, CellFrame, new(hx, hy, hz),
                out var points))
        {
            animation.Diagnostics.AddRange(view.Diagnostics);
            return;
        }

        int steps = request.Frames;
        // Points times frames is formed in long, so a large block cannot overflow the comparison
        // with the budget.
        if (request.MaxAtomFrames is { } budget && (long)points.Count * steps > budget)
        {
            TooManyAtomFrames(animation, points.Count, steps, budget);
            return;
        }
        // A missing or non-positive core radius falls back to one lattice constant.
        double core = block.CoreRadius is > 0 ? block.CoreRadius.Value : a;
        string illustrative = LowAngleBoundaryIllustrative(block.Poisson, core);

        // The lines stand one above the other at height (i - (n-1)/2) spans.
        var ys = Enumerable.Range(0, n).Select(i => (i - (n - 1) / 2d) * span + shift).ToArray();
        // A fixed seed repeats the same starts. Each start is uniform in [-hx + 3a, hx - 3a),
        // keeping lines three cells from the x faces.
        var random = new Random(request.Seed);
        var starts = new double[n];
        for (int i = 0; i < n; i++)
            starts[i] = -hx + 3 * a + random.NextDouble() * (2 * hx - 6 * a);

        var frames = new List<DefectBlock>(steps);
        var texts = new List<string>(steps);
        var cores = new List<double>(steps);
        IReadOnlyList<(int From, int To)> referenceBonds = null;
        for (int k = 0; k < steps; k++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // w runs from 0 to 1, so each line moves linearly from its start to x = 0. With a
            // single frame w is 0/0 = NaN, which the last-frame test keeps out of the positions.
            double w = (double)k / (steps - 1);

            // In the last frame every line stands at the wall; before it, each glides on a straight
            // path from its start.
            bool last = k == steps - 1;
            var lines = new DislocationLine[n];
            for (int i = 0; i < n; i++)
                lines[i] = new DislocationLine(last ? 0 : starts[i] * (1 - w), ys[i], a, 0);
            // The mean displacement returned here is subtracted from the markers, the core and the
            // annotations, keeping them aligned with the atoms.
            var atoms = LinesFrameAtoms(points, lines, true, nearest, block.Poisson, core,
                out var mean, true);
            // Only x is moved into the mean-shifted frame; y stays as given.
            foreach (var line in lines)
                MarkExtraHalfPlane(atoms, line.X - mean.X, line.Y, true);
            // Reference bonds come from the first frame and are shared by all later ones.
            referenceBonds ??= ReferenceBonds(atoms, nearest);

            // Core is the negated mean, the origin after the shift; the Burgers vector is one
            // lattice constant along x.
            frames.Add(new DefectBlock
            {
                Origin = focus,
                Frame = CellFrame,
                NearestNeighborDistance = nearest,
                Core = -mean,
                Burgers = new DefectVector(a, 0, 0),
                BurgersText = "a[100]",
                Atoms = atoms,
                Bonds = Bonds(atoms, nearest),
                ReferenceBonds = referenceBonds,
                Annotations = LowAngleBoundaryAnnotations(lines, nearest, m, theta, hx, hy, hz, last, mean),
                Illustrative = illustrative,
            });
            texts.Add(LowAngleBoundaryStepText(n, m, theta, last));
            // The lines' average x before the shift, reaching 0 in the last frame.
            cores.Add(lines.Average(l => l.X));
        }

        animation.Frames = frames;
        animation.StepTexts = texts;
        animation.CorePositions = cores;
        animation.Illustrative = illustrative;
    }

    /// <summary>The glide planes, lines, Burgers vector, spacing and angle of a low-angle boundary.</summary>
    private static List<DefectAnnotation> LowAngleBoundaryAnnotations(DislocationLine[] lines,
        double a, int m, double theta, double hx, double hy, double hz, bool last, DefectVector mean)
    {
        var annotations = new List<DefectAnnotation>();
        // Each line gets a glide plane across the block at its height, a segment along z through
        // its core and a ⊥ label on the top face.
        foreach (var line in lines)
        {
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Polygon, "glide-plane",
                new[]
                {
                    new DefectVector(-hx, line.Y, -hz), new DefectVector(hx, line.Y, -hz),
                    new DefectVector(hx, line.Y, hz), new DefectVector(-hx, line.Y, hz),
                }));
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Line, "dislocation-line",
                new[] { new DefectVector(line.X, line.Y, -hz), new DefectVector(line.X, line.Y, hz) }));
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Label, "dislocation-label",
                new[] { new DefectVector(line.X, line.Y, hz) }, "⊥"));
        }
        // The arrow of length a sits half a cell below the bottom face, centred on x = 0, with its
        // label a quarter cell past the tip.
        var c = new DefectVector(-a / 2, -hy - a / 2, 0);
        annotations.Add(new DefectAnnotation(DefectAnnotationKind.Arrow, "burgers",
            new[] { c, c + new DefectVector(a, 0, 0) }));
        annotations.Add(new DefectAnnotation(DefectAnnotationKind.Label, "burgers-label",
            new[] { c + new DefectVector(5 * a / 4, 0, 0) }, "b = a[100]"));

        // The spacing D, at the right of the column of dislocations; the last frame also draws the
        // wall and its angle.
        double x = hx + a / 2, y0 = lines[0].Y, y1 = lines[1].Y;
        // A bracket half a cell past the right face joins the first two lines, m·a apart; since n
        // is at least 2, lines[1] always exists.
        annotations.Add(new DefectAnnotation(DefectAnnotationKind.Line, "boundary-angle", new[]
        {
            new DefectVector(x - a / 4, y0, hz), new DefectVector(x, y0, hz),
            new DefectVector(x, y1, hz), new DefectVector(x - a / 4, y1, hz),
        }));
        annotations.Add(new DefectAnnotation(DefectAnnotationKind.Label, "boundary-angle",
            new[] { new DefectVector(x + a / 4, (y0 + y1) / 2, hz) },
            string.Format(CultureInfo.InvariantCulture, "D = {0} a", m)));
        if (last)
        {
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Polygon, "boundary-plane",
                new[]
                {
                    new DefectVector(0, -hy, -hz), new DefectVector(0, hy, -hz),
                    new DefectVector(0, hy, hz), new DefectVector(0, -hy, hz),
                }));
            // The angle is drawn at the wall's top: two rays from (0, hy, hz) at ±θ/2 about the
            // downward y direction, 0.6·hy long. Example: 9.55 degrees gives half = 0.0833 rad.
            double half = theta * System.Math.PI / 180 / 2, radius = 0.6 * hy;
            var vertex = new DefectVector(0, hy, hz);
            // phi is measured from straight down, positive toward -x; r is the distance from the
            // vertex.
            DefectVector ArcPoint(double phi, double r) => new(
                vertex.X - r * System.Math.Sin(phi), vertex.Y - r * System.Math.Cos(phi), vertex.Z);
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Line, "boundary-angle",
                new[] { vertex, ArcPoint(-half, radius) }));
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Line, "boundary-angle",
                new[] { vertex, ArcPoint(half, radius) }));
            // Nine points from -half to +half in eight equal steps trace the arc.
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Line, "boundary-angle",
                Enumerable.Range(0, 9).Select(
                    i => ArcPoint(-half + half * 2 * i / 8, radius)).ToArray()));
            // The label sits half a cell beyond the arc's middle.
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Label, "boundary-angle",
                new[] { ArcPoint(0, radius + a / 2) },
                string.Format(CultureInfo.InvariantCulture, "θ = b/D = {0:0.0}°", theta)));
        }
        // Every point moves by -mean to match the shifted atoms; kind, role and text are kept.
        for (int i = 0; i < annotations.Count; i++)
        {
            var b = annotations[i];
            var shifted =
                new DefectAnnotation(b.Kind, b.Role, annotations[i].Points.Select(p => p - mean).ToList(),
                    b.Text);
            annotations[i] = shifted;
        }
        return annotations;
    }

    /// <summary>
    /// The last frame describes the formed wall with θ; earlier frames describe n lines gliding on
    /// planes m·a apart.
    /// </summary>
    private static string LowAngleBoundaryStepText(int n, int m, double theta, bool last) =>
        last
            ? string.Format(CultureInfo.InvariantCulture,
                "The lines stand one above the other: the wall is a low-angle tilt boundary between two grains rotated by θ = b/D = {0:0.0}°. In a long wall the stresses of the lines cancel beyond a distance of about D, which lowers the stored energy; this short wall keeps a field near its ends (Read and Shockley, 1950; Hull and Bacon, ch. 9).",
                theta)
            : string.Format(CultureInfo.InvariantCulture,
                "{0} edge dislocations of the same sign glide on parallel planes {1} a apart, toward the same column. The colour shows the dilatation of the summed field.",
                n, m);

    /// <summary>
    /// Appends the wall's modelling limits to the general dislocation text for the given Poisson
    /// ratio and core radius.
    /// </summary>
    private static string LowAngleBoundaryIllustrative(double poisson, double coreRadius) =>
        DislocationIllustrative(poisson, coreRadius) +
        " The field of the wall is the sum of the fields of its lines. The paths are given, not computed from the forces between the lines. Each glides at constant speed from a random start to the wall, and climb is left out. The wall has a finite height N·D, so at a distance x from it the two grains are rotated by the fraction (2/π)·arctan(N·D/2x) of b/D. The mean displacement of the block is removed in every frame.";
}
