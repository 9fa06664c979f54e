using System.Globalization;
using BaseLibrary.Math;
using Pelrenia.Results;

namespace Pelrenia.Objects.Crystallography.Defects;

public sealed partial class CrystalDefectGenerator : IDefectAnimationGenerator, ICrystalDefectGenerator, IIonicDefectGenerator
{
    /// <summary>
    /// Builds an extrinsic stacking fault in a close-packed cubic lattice. The perfect crystal is
    /// enumerated once, then re-stacked along the frame's Y axis.
    /// </summary>
    private static void ExtrinsicFault(DefectBlock block, DefectLattice lattice, DefectRequest request)
    {
        double a = lattice.A;
        CloseStacking stacking = new(a);
        double spacing = stacking.Spacing;
        double s = request.BlockCells * a;
        DefectVector core = lattice.ToCartesian([.. lattice.Sites[0].Positions[0]]);

        // One table of atom positions, from which the crystal with the inserted layer is built.
        int fullCount = EnumerateRequested(block, lattice, request, core, CloseStacking.Frame, new(-s, -s, -s), new(s, s, s), request.MaxAtoms, out List<LatticePoint> points);
        // This check only covers the perfect crystal. The inserted copy adds atoms, so the count
        // is checked again once the new stacking is built.
        if (fullCount > request.MaxAtoms)
        {
            TooManyAtoms(block, fullCount, request.MaxAtoms);
            return;
        }

        block.Origin = core;
        block.Frame = CloseStacking.Frame;
        // In a face-centred cubic cell the nearest-neighbour distance is a/√2. For example, a = 4
        // gives about 2.828.
        block.NearestNeighborDistance = a / System.Math.Sqrt(2d);

        // The layers at or below layer 0 keep their heights, the layers above them move up by one spacing, and a copy of layer -1 fills the plane that layer 1 left. Without requested cells, atoms pushed out of the top of the block are dropped.
        List<(string Element, DefectVector Position, int Height)> moved = [];
        DefectVector direction = new(0d, spacing, 0d);
        foreach (LatticePoint p in points)
        {
            int height = stacking.LayerOf(p.Position.Y);
            if (height <= 0)
                moved.Add((p.Element, p.Position, height));
            // A layer -1 atom is added twice: once in place just above, and once two spacings up,
            // where it becomes the new layer 1.
            if (height == -1)
                moved.Add((p.Element, p.Position + (2d * direction), 1));
            // The 1e-6 margin drops an atom whose shifted height would land on the top face at Y =
            // s, as well as any above it.
            if (height > 0 && (request.Cells != null || p.Position.Y + spacing < s - 1e-6))
                moved.Add((p.Element, p.Position + direction, height + 1));
        }

        if (moved.Count > request.MaxAtoms)
        {
            TooManyAtoms(block, moved.Count, request.MaxAtoms);
            return;
        }

        // Positions are rounded to 6 decimals, so floating-point noise cannot reorder atoms of the
        // same row. The atom order is then the same on every run.
        moved = [.. moved.OrderBy(t => t.Height).ThenBy(t => System.Math.Round(t.Position.Z, 6)).ThenBy(t => System.Math.Round(t.Position.X, 6))];
        // Layer numbers are rebased so the lowest layer present becomes 0. An empty list keeps a
        // base of 0.
        int bottom = moved.Count > 0 ? moved[0].Height : 0;
        List<DefectAtom> atoms = [.. moved.Select(t => new DefectAtom(t.Element, t.Position, t.Position, DefectAtomClass.Host) { Layer = t.Height - bottom })];

        IReadOnlyList<StackingLayer> layers = stacking.Layers(atoms);
        HashSet<int> inserted = layers.Where(l => l.HcpStacking).Select(l => l.Index).ToHashSet();

        // A layer in hexagonal stacking is marked as such; every other layer is classed by its A, B or C letter.
        Dictionary<int, char> letters = layers.ToDictionary(l => l.Index, l => l.Letter);
        for (int i = 0; i < atoms.Count; i++)
        {
            DefectAtom atom = atoms[i];
            DefectAtomClass cls = inserted.Contains(atom.Layer) ? DefectAtomClass.HcpStacking : letters[atom.Layer] switch { 'A' => DefectAtomClass.LayerA, 'B' => DefectAtomClass.LayerB, _ => DefectAtomClass.LayerC };
            atoms[i] = atom with { Class = cls };
        }

        block.Atoms = atoms;
        block.Layers = layers;
        block.Bonds = Bonds(atoms, block.NearestNeighborDistance);
        double height_f = 1 * spacing;
        block.Core = new DefectVector(0d, height_f, 0d);
        List<DefectAnnotation> annotations = [new(DefectAnnotationKind.Polygon, "fault-plane", Square(height_f, s, block.Domain), "Extrinsic stacking fault: the inserted {111} layer")];
        foreach (StackingLayer layer in layers)
            annotations.Add(new(DefectAnnotationKind.Label, "layer", [LayerLabel(block.Domain, layer.Height, s, a)], $"{layer.Letter}"));
        block.Annotations = annotations;
        block.Illustrative = "The fault is drawn by inserting one close-packed layer (a copy of the C layer) and moving the layers above up, with no relaxation.";
    }

    /// <summary>
    /// Builds an I1 fault in a hexagonal close-packed cell by removing basal layer 2 and shifting
    /// everything above it.
    /// </summary>
    private static void HexFault(DefectBlock block, DefectLattice lattice, DefectRequest request)
    {
        // Only hexagonal close-packed cells with a single site are supported.
        HexStacking? stacking = HexStacking.TryCreate(lattice);
        if (stacking == null)
        {
            block.Diagnostics.Add("I1 stacking faults are drawn in hexagonal close-packed cells (a = b, gamma = 120 degrees, one site with two positions) in this version.");
            return;
        }

        double a = lattice.A;
        double c = lattice.C;
        double spacing = stacking.Spacing;
        double half = request.BlockCells * a;
        double heightHalf = request.BlockCells * c;
        DefectVector core = lattice.ToCartesian([.. lattice.Sites[0].Positions[0]]);

        // The box is one cell wider on each side and one spacing taller than the block. This is
        // because atoms above layer 1 move down and across, bringing atoms from outside into the
        // block. The larger pool is allowed up to five times the atom limit before trimming.
        int fullCount = EnumerateRequested(block, lattice, request, core, HexStacking.Frame, new(-half - a, -heightHalf, -half - a), new(half + a, heightHalf + spacing, half + a), 5 * request.MaxAtoms, out List<LatticePoint> points);
        if (fullCount > 5 * request.MaxAtoms)
        {
            TooManyAtoms(block, fullCount, request.MaxAtoms);
            return;
        }

        block.Origin = core;
        block.Frame = HexStacking.Frame;
        block.NearestNeighborDistance = stacking.NearestNeighbor;

        // Layer 2 is removed. The layers at or below layer 1 keep their places, and every layer above moves down by one spacing and across by the slip. Without requested cells, atoms outside the block are dropped.
        List<(string Element, DefectVector Position, int Height)> moved = [];
        // One vector covers both moves: across by the slip and down by one layer spacing.
        DefectVector shift = stacking.Slip - new DefectVector(0d, spacing, 0d);
        foreach (LatticePoint p in points)
        {
            int height = stacking.LayerOf(p.Position.Y);
            if (height == 2)
                continue;
            DefectVector position = height <= 1 ? p.Position : p.Position + shift;
            // The block is half-open, [-half, half), on X and Z, with a 1e-6 margin. Atoms on the
            // far faces therefore are not kept twice. The lower Y bound comes from the enumeration
            // box.
            if (request.Cells != null || (position.X >= -half - 1e-6 && position.X < half - 1e-6 && position.Z >= -half - 1e-6 && position.Z < half - 1e-6 && position.Y < heightHalf - 1e-6))
                moved.Add((p.Element, position, height <= 1 ? height : height - 1));
        }

        if (moved.Count > request.MaxAtoms)
        {
            TooManyAtoms(block, moved.Count, request.MaxAtoms);
            return;
        }

        moved = [.. moved.OrderBy(t => t.Height).ThenBy(t => System.Math.Round(t.Position.Z, 6)).ThenBy(t => System.Math.Round(t.Position.X, 6))];
        int bottom = moved.Count > 0 ? moved[0].Height : 0;
        List<DefectAtom> atoms = [.. moved.Select(t => new DefectAtom(t.Element, t.Position, t.Position, DefectAtomClass.Host) { Layer = t.Height - bottom })];

        // Interior layers that are no longer in hexagonal stacking are highlighted as cubic stacking.
        IReadOnlyList<StackingLayer> layers = stacking.Layers(atoms);
        // The first and last layers of the block are never marked, even when their stacking is not
        // hexagonal.
        HashSet<int> changed = layers.Where((l, n) => n > 0 && n + 1 < layers.Count && !l.HcpStacking).Select(l => l.Index).ToHashSet();
        Dictionary<int, char> letters = layers.ToDictionary(l => l.Index, l => l.Letter);
        for (int i = 0; i < atoms.Count; i++)
        {
            DefectAtom atom = atoms[i];
            DefectAtomClass cls = changed.Contains(atom.Layer) ? DefectAtomClass.FccStacking : letters[atom.Layer] switch { 'A' => DefectAtomClass.LayerA, 'B' => DefectAtomClass.LayerB, _ => DefectAtomClass.LayerC };
            atoms[i] = atom with { Class = cls };
        }

        block.Atoms = atoms;
        block.Layers = layers;
        block.Bonds = Bonds(atoms, block.NearestNeighborDistance);
        double height_f = DumbbellRelaxationVolume * spacing;
        block.Core = new DefectVector(0d, height_f, 0d);
        List<DefectAnnotation> annotations = [new(DefectAnnotationKind.Polygon, "fault-plane", Square(height_f, half, block.Domain), "I1 stacking fault: one basal layer removed, the crystal above slipped by 1/3<1-100>")];
        foreach (StackingLayer layer in layers)
            annotations.Add(new(DefectAnnotationKind.Label, "layer", [LayerLabel(block.Domain, layer.Height, half, a)], $"{layer.Letter}"));
        block.Annotations = annotations;
        block.Illustrative = "The fault is drawn by removing one basal layer and moving the crystal above down by c/2 and across by 1/3<1-100>, with no relaxation.";
    }

    private static IReadOnlyList<DefectVector> Square(double height, double h, DefectCellDomain? domain = null)
        => domain?.PlanePolygon(height) ?? [new(-h, height, -h), new(h, height, -h), new(h, height, h), new(-h, height, h)];

    private static void Antiphase(DefectBlock block, DefectLattice lattice, DefectRequest request)
    {
        string? ordered = OrderedType(lattice);
        if (ordered == null)
        {
            block.Diagnostics.Add("Antiphase boundaries are drawn in B2 (CsCl type) and L1_2 (Cu3Au type) ordered cells in this version.");
            return;
        }

        bool b2 = ordered == "B2";
        double a = lattice.A;

        // The boundary plane and its frame: {110} for B2, {111} for L1_2; B2 translates by a/2<111>, L1_2 by a/2<1-10>.
        IReadOnlyList<DefectVector> frame = b2 ? [new DefectVector(0d, 0d, 1d), new DefectVector(1d, -1d, 0d).Normalized(), new DefectVector(1d, 1d, 0d).Normalized()] : CloseStacking.Frame;
        // This is the plane spacing: a/√2 for {110} in B2 and a/√3 for {111} in L1_2. For example,
        // a = 3 gives about 2.121 and 1.732.
        double spacing = b2 ? a / System.Math.Sqrt(2d) : a / System.Math.Sqrt(3d);

        // The translation, in fractional coordinates, that swaps the species of the ordered cell.
        double[] shift = b2 ? [0.5, 0.5, 0.5] : [0.5, -0.5, 0d];
        // The origin sits on the site that holds a single position, which is the corner species of
        // both ordered types.
        DefectVector core = lattice.ToCartesian([.. lattice.Sites.First(s => s.Positions.Count == 1).Positions[0]]);
        if (!TryEnumerate(block, lattice, request, core, frame, new(request.BlockCells * a, request.BlockCells * a, request.BlockCells * a), out List<LatticePoint> points))
            return;
        double nn = NearestNeighbor(points);
        block.NearestNeighborDistance = nn;

        // The boundary lies half a plane spacing above the origin. Above it each site takes the species found one translation back, while the positions stay.
        double planeHeight = spacing / 2;
        double s = request.BlockCells * a;

        block.Core = new DefectVector(0d, planeHeight, 0d);
        block.FaultVectorText = b2 ? "a/2[111]" : "a/2[1-10]";
        List<DefectAtom> atoms = [.. points.Select(p => new DefectAtom(p.Element, p.Position, p.Position, DefectAtomClass.Host))];
        // These are the species pairs bonded in the perfect crystal. After the shift, a bond
        // across the boundary is wrong only if its pair is not in this set.
        HashSet<(string Name, string Partner)> allowed = [];
        foreach ((int first, int second) in Bonds(atoms, nn))
            allowed.Add(Pair(atoms[first].Element, atoms[second].Element));
        List<DefectAtom> twin = new(points.Count);
        foreach (LatticePoint p in points)
        {
            // Atoms at or below the boundary keep their species.
            if (p.Position.Y <= planeHeight)
            {
                twin.Add(new DefectAtom(p.Element, p.Position, p.Position, DefectAtomClass.Host));
                continue;
            }
            double[] displaced = [p.Fractional[0] - shift[0], p.Fractional[1] - shift[1], p.Fractional[2] - shift[2]];
            // If no site lies within 1e-4 of the shifted position, the atom keeps its own species.
            string element = lattice.ElementAt(displaced, 0.0001) ?? p.Element;
            twin.Add(new DefectAtom(element, p.Position, p.Position, DefectAtomClass.AntiphaseDomain));
        }

        IReadOnlyList<(int First, int Second)> bonds = Bonds(twin, nn);
        block.Atoms = twin;
        block.Bonds = bonds;
        // A wrong bond must cross the boundary, with exactly one end above it, and must join a
        // pair not found in the perfect crystal.
        block.WrongBonds = [.. bonds.Where(bond => (twin[bond.First].Position.Y > planeHeight) != (twin[bond.Second].Position.Y > planeHeight) && !allowed.Contains(Pair(twin[bond.First].Element, twin[bond.Second].Element)))];
        block.Annotations = [new(DefectAnnotationKind.Polygon, "antiphase-plane", Square(planeHeight, s, block.Domain), null)];
        block.Illustrative = "The ordered alloy keeps its positions; only the order of the species changes above the boundary.";
    }

    /// <summary>
    /// The two names are put in ordinal order, so (A, B) and (B, A) give the same key.
    /// </summary>
    private static (string, string) Pair(string a, string b)
        => string.CompareOrdinal(a, b) > 0 ? (b, a) : (a, b);

    /// <summary>The ordered alloy type of a cubic lattice that holds two sites, or <see langword="null" /> when the lattice is not an ordered binary cell in this version. B2 (CsCl type): <c>Cs (0,0,0), Cl (1/2,1/2,1/2)</c>. L1_2 (Cu3Au type): <c>Au (0,0,0), 3Cu (0,1/2,1/2),(1/2,0,1/2),(1/2,1/2,0)</c>.</summary>
    private static string? OrderedType(DefectLattice lattice)
    {
        if (lattice.Sites.Count != 2 || !IsCubic(lattice))
            return null;
        // If both sites hold one position, the first is taken as the corner. If neither does, the
        // lattice is rejected.
        DefectSite? corner = lattice.Sites.FirstOrDefault(s => s.Positions.Count == 1);
        DefectSite? other = lattice.Sites.FirstOrDefault(s => s != corner);
        if (corner == null || other == null)
            return null;
        double[] c = corner.Positions[0];
        if (other.Positions.Count == 1 && DefectLattice.SameModuloLattice([other.Positions[0][0] - c[0], other.Positions[0][1] - c[1], other.Positions[0][2] - c[2]], new[] { 0.5d, 0.5d, 0.5d }, 0.0001))
            return "B2";
        double[][] faces = [new[] { 0.0, 0.5, 0.5 }, new[] { 0.5, 0.0, 0.5 }, new[] { 0.5, 0.5, 0.0 }];
        // All three face-centre offsets from the corner must be found among the three positions.
        // Each is matched modulo a lattice vector within 1e-4.
        if (other.Positions.Count == 3 && faces.All(f => other.Positions.Any(q => DefectLattice.SameModuloLattice([q[0] - c[0], q[1] - c[1], q[2] - c[2]], f, 0.0001))))
            return "L1_2";
        return null;
    }

    private static void RigidSlip(DefectAnimation animation, DefectLattice lattice, DefectAnimationRequest request, CancellationToken cancellationToken)
    {
        // The top half moves as one block along the slip direction, following the core schedule of the edge glide, so every bond across the slip plane stretches at once.
        DefectRequest r = request.Block;
        double a = lattice.A;
        DefectVector core = lattice.ToCartesian([.. lattice.Sites[0].Positions[0]]) + new DefectVector(a / 2, a / 2, 0d);
        DefectBlock enumeration = new();
        if (!TryEnumerate(enumeration, lattice, r, core, CellFrame, CellHalf(lattice, r.BlockCells), out List<LatticePoint> points))
        {
            animation.Diagnostics.AddRange(enumeration.Diagnostics);
            return;
        }
        int frames = request.Frames;
        // The product is taken as a long because atoms × frames can pass int.MaxValue. For
        // example, 100000 × 30000 = 3e9.
        if (request.MaxAtomFrames is { } budget && (long)points.Count * frames > budget)
        {
            TooManyAtomFrames(animation, points.Count, frames, budget);
            return;
        }

        double h = a;
        // With requested cells, half is half the width of A cells. Otherwise it is the block
        // half-width.
        double half = r.Cells is { } cellCount ? cellCount.A * a / 2d : r.BlockCells * a;
        DefectVector burgers = new(h, 0d, 0d);
        const string illustrative = "Illustrative: the top half moves as a rigid block, which is how a crystal would slip without dislocations. Every bond across the slip plane is stretched at the same time, so the stress needed is near the theoretical shear strength of Frenkel, τ ≈ G/2π (Hull and Bacon, Introduction to Dislocations, chapter 1), thousands of times the stress measured in real crystals. The edge dislocation reaches the same final state by breaking one row of bonds at a time. The slip follows the schedule of the edge glide, so the two animations can be compared frame by frame.";
        double[] dipoles = new double[frames];
        // Dipole positions run evenly from -2·half to +2·half. With half = 5 and 5 frames they are
        // -10, -5, 0, 5, 10. RigidSlipFraction turns these into 0, 0, 0.5, 1, 1, so the first and
        // last frames stay at rest.
        for (int i = 0; i < frames; i++)
            dipoles[i] = -2d * half + 4d * half * i / (frames - 1);
        List<DefectBlock> blocks = new(frames);
        List<string> steps = new(frames);
        IReadOnlyList<(int First, int Second)>? reference = null;
        for (int i = 0; i < frames; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            double fraction = RigidSlipFraction(dipoles[i], half);
            List<DefectAtom> atoms = RigidSlipFrameAtoms(points, fraction * h, out DefectVector mean);
            // Reference bonds come from the first frame only, and all frames share them, so later
            // stretching is measured against that first frame.
            reference ??= ReferenceBonds(atoms, a);
            blocks.Add(new DefectBlock
            {
                Origin = core,
                Frame = CellFrame,
                NearestNeighborDistance = a,
                Core = DefectVector.Zero - mean,
                Burgers = burgers,
                BurgersText = "a[100]",
                Atoms = atoms,
                Bonds = Bonds(atoms, a),
                ReferenceBonds = reference,
                Annotations = RigidSlipAnnotations(a, half, fraction, i == frames - 1, mean, enumeration.Domain),
                Illustrative = illustrative,
            });
            steps.Add(RigidSlipStepText(fraction));
        }
        animation.Frames = blocks;
        animation.StepTexts = steps;
        animation.CorePositions = dipoles;
        animation.Illustrative = illustrative;
    }

    /// <summary>The fraction of the Burgers vector that a rigid slip reaches at a dipole position: a linear ramp of the core coordinate across the block, clamped to zero on the left and one on the right.</summary>
    internal static double RigidSlipFraction(double xd, double h)
        => System.Math.Clamp((xd + h) / (2d * h), 0d, 1d);

    /// <summary>The points displaced by a rigid slip: every point above the slip plane moves by the same <paramref name="slip" />. <paramref name="mean" /> is the mean displacement over the points, which is subtracted from every displaced position.</summary>
    private static List<DefectAtom> RigidSlipFrameAtoms(List<LatticePoint> points, double slip, out DefectVector mean)
    {
        DefectVector[] displacement = new DefectVector[points.Count];
        DefectVector total = DefectVector.Zero;
        for (int i = 0; i < points.Count; i++)
        {
            // Only points strictly above Y = 0 move. A point exactly on the slip plane stays with
            // the lower half.
            displacement[i] = points[i].Position.Y > 0d ? new DefectVector(slip, 0d, 0d) : DefectVector.Zero;
            total += displacement[i];
        }
        // Subtracting the mean displacement keeps the block's centre fixed while the top half
        // slides. This way the view does not drift with the slip.
        mean = total / points.Count;
        List<DefectAtom> atoms = new(points.Count);
        for (int i = 0; i < points.Count; i++)
        {
            DefectVector position = points[i].Position;
            atoms.Add(new DefectAtom(points[i].Element, position + displacement[i] - mean, position, DefectAtomClass.Host));
        }
        return atoms;
    }

    /// <summary>The annotations of a rigid slip frame: the glide plane, the applied stress above and below the cell, the slip fraction and, in the last frame, the slip step. The mean displacement is subtracted from every point, so the annotations stay with the recentred points.</summary>
    private static List<DefectAnnotation> RigidSlipAnnotations(double a, double h, double s, bool last, DefectVector mean, DefectCellDomain? domain = null)
    {
        List<DefectAnnotation> annotations =
        [
            new(DefectAnnotationKind.Polygon, "glide-plane", domain?.PlanePolygon(0d) ?? [new(-h, 0, -h), new(h, 0, -h), new(h, 0, h), new(-h, 0, h)], null),
        ];
        // The stress arrows sit one lattice constant beyond the top and bottom faces of the
        // domain, or of the half-width h when there is no domain.
        double right = (domain?.Half.Y ?? h) + a;
        DefectVector edge = new(h / 2, 0d, 0d);
        DefectVector upper = new(0d, right, 0d);
        DefectVector lower = new(0d, -right, 0d);
        DefectVector tail = new(a / 4, 0d, 0d);
        annotations.Add(new(DefectAnnotationKind.Arrow, "applied-stress", [upper - edge, upper + edge], null));
        annotations.Add(new(DefectAnnotationKind.Label, "applied-stress", [upper + edge + tail], "τ"));
        annotations.Add(new(DefectAnnotationKind.Arrow, "applied-stress", [lower + edge, lower - edge], null));
        annotations.Add(new(DefectAnnotationKind.Label, "applied-stress", [lower - edge - tail], "τ"));
        // The percentage is rounded to a whole number with the invariant culture, so the label
        // looks the same in every locale.
        annotations.Add(new(DefectAnnotationKind.Label, "slip-fraction", [new(-h - (a / 2), 0d, 0d)], string.Create(CultureInfo.InvariantCulture, $"{100 * s:0}% of b")));
        if (last)
            annotations.Add(new(DefectAnnotationKind.Label, "slip-step", [new(h + (a / 2), 0d, 0d)], "b"));
        for (int i = 0; i < annotations.Count; i++)
        {
            // The annotations are recentred by the same mean as the atoms, so they stay lined up
            // with them.
            annotations[i] = annotations[i] with { Points = [.. annotations[i].Points.Select(p => p - mean)] };
        }
        return annotations;
    }

    private static string RigidSlipStepText(double s)
    {
        // There are three texts: one before the slip starts, one while the fraction is between 0
        // and 1, and one once the full Burgers vector is reached.
        if (s <= 0d)
            return "The shear stress τ pushes the top half along b. Without a dislocation, the whole top half has to move at once.";
        if (s < 1d)
            return string.Create(CultureInfo.InvariantCulture, $"Slip {100 * s:0}% of b: all bonds across the plane stretch at once, and break together halfway.");
        return "The top half has moved by b over the slip plane, leaving a step of b on the surface: the same result as the glide of an edge line.";
    }

    private static string RigidSlipIllustrative()
        => "Illustrative: the top half moves as a rigid block, which is how a crystal would slip without dislocations. Every bond across the slip plane is stretched at the same time, so the stress needed is near the theoretical shear strength of Frenkel, τ ≈ G/2π (Hull and Bacon, Introduction to Dislocations, chapter 1), thousands of times the stress measured in real crystals. The edge dislocation reaches the same final state by breaking one row of bonds at a time. The slip follows the schedule of the edge glide, so the two animations can be compared frame by frame.";

    /// <summary>The last frame of each rigid-body stage, or an empty array when there are too few frames. The frames after frame 0 are split equally between the stages, the remainder going one each to the first stages.</summary>
    internal static int[] StageSchedule(int frames, int stages)
    {
        // Each stage needs at least one frame after frame 0. Otherwise the schedule is empty.
        if (stages < 1 || frames - 1 < stages)
            return [];
        // For example, 8 frames and 3 stages give 7 frames to split, 2 per stage with 1 left over.
        // The stages then end at frames 3, 5 and 7.
        int displayed = frames - 1;
        int per = displayed / stages;
        int remainder = displayed % stages;
        int[] ends = new int[stages];
        int end = 0;
        for (int i = 0; i < stages; i++)
        {
            end += per + (i < remainder ? 1 : 0);
            ends[i] = end;
        }
        return ends;
    }

    private static void TooFewFramesForStages(DefectAnimation animation, int stages)
        => animation.Diagnostics.Add(string.Create(CultureInfo.InvariantCulture, $"Too few frames for {stages} steps; use at least {stages + 1}."));

    /// <summary>The stage of a rigid-body frame, and where in the stage it is, between zero, at the first frame of the stage, and one, at the last.</summary>
    internal static (int Stage, double Fraction) StageOf(IReadOnlyList<int> ends, int frame)
    {
        int first = 0;
        for (int stage = 0; stage < ends.Count; stage++)
        {
            // For example, with ends 3, 5, 7, frame 4 is in stage 1 at (4 - 3) / (5 - 3) = 0.5.
            // Frame 0, and the first frame of a stage that starts at 0, get fraction 0.
            if (frame <= ends[stage])
                return (stage, frame <= first ? 0d : (double)(frame - first) / (ends[stage] - first));
            first = ends[stage];
        }
        // Frames past the last end are put in the last stage at fraction 1. With no ends at all,
        // the stage returned is -1.
        return (ends.Count - 1, 1d);
    }
}
