using System.Globalization;

namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>
/// Generates the blocks and animations the Defects page displays. The
/// blocks are static, linear elastic fields on a lattice anchored to a
/// crystal structure; nothing is minimised, and where the illustration is
/// not the real relaxed structure that is said in
/// <see cref="DefectBlock.Illustrative"/>.
/// </summary>
public sealed partial class CrystalDefectGenerator : IDefectAnimationGenerator, ICrystalDefectGenerator, IIonicDefectGenerator
{
    /// <summary>
    /// Displaces every point by the edge or screw elastic field of a line
    /// along z through <paramref name="core"/>, and records the step the
    /// line has laid down behind itself.
    /// </summary>
    private static List<DefectAtom> DisplacedByTheField(List<LatticePoint> points, bool edge, double b, double poisson,
        double coreRadius, DefectVector core)
    {
        // Each atom keeps its reference position and its element; only the displaced position
        // comes from the field.
        List<DefectAtom> atoms = new(points.Count);
        foreach (var point in points)
        {
            var p = point.Position;
            double x = p.X - core.X, y = p.Y - core.Y;
            var displacement = edge
                ? DefectFields.Edge(x, y, b, poisson, coreRadius)
                : DefectFields.Screw(x, y, b);
            // The class is decided from the reference position, not the displaced one, so which
            // atoms count as near the line does not change with the field.
            var cls = System.Math.Sqrt(x * x + y * y) < 2 * b
                ? DefectAtomClass.NearDislocation
                : DefectAtomClass.Ordinary;
            atoms.Add(new DefectAtom(point.Element, p + displacement, p, cls)
            {
                Dilatation = edge ? DefectFields.EdgeDilatation(x, y, b, poisson, coreRadius) : double.NaN,
                PlasticDisplacement = PlasticStep(x, y, edge ? new DefectVector(b, 0, 0) : new DefectVector(0, 0, b)),
            });
        }
        // The extra half-plane is marked only for an edge line, at the same core the field was
        // centred on.
        if (edge) MarkExtraHalfPlane(atoms, core.X, core.Y, true);
        return atoms;
    }

    /// <summary>
    /// The step one dislocation of Burgers vector
    /// <paramref name="burgers"/>, parallel to z, lays down behind
    /// itself: <paramref name="burgers"/> where <c>x &lt; 0</c> and
    /// <c>y &gt;= 0</c>, nothing elsewhere.
    /// </summary>
    private static DefectVector PlasticStep(double x, double y, DefectVector burgers) =>
        x < 0 && y >= 0 ? burgers : DefectVector.Zero;

    /// <summary>As <see cref="PlasticStep(double,double,DefectVector)"/>, summed over lines.</summary>
    private static DefectVector PlasticStep(IReadOnlyList<DislocationLine> lines, double x, double y)
    {
        // Each line adds its own step, with its edge part along x and its screw part along z. For
        // two partials at x = ±s/2, a point at y >= 0 left of both gets the sum of both Burgers
        // vectors, and a point between them gets only the one on its right.
        var step = DefectVector.Zero;
        foreach (var line in lines)
            step += PlasticStep(x - line.X, y - line.Y, new DefectVector(line.EdgeB, 0, line.ScrewB));

        return step;
    }

    /// <summary>
    /// The dislocation annotations, in block coordinates: the line through
    /// the origin from one z face to the other, its Burgers vector and a
    /// label.
    /// </summary>
    private static List<DefectAnnotation> DislocationAnnotations(bool edge, DefectVector burgers, string burgersText,
        double a, double h) =>
        DislocationAnnotations(edge, burgers, burgersText, a, h, DefectVector.Zero);

    /// <summary>
    /// The dislocation annotations, centred on <paramref name="core"/>: its
    /// line from one z face of the block to the other, its Burgers vector,
    /// a label, and the glide plane, y = <c>core.Y</c>. An extended region
    /// clips every one of them to the extent of the block along the line
    /// and, across it, to the cells carrying atoms.
    /// </summary>
    private static List<DefectAnnotation> DislocationAnnotations(bool edge, DefectVector burgers, string burgersText,
        double a, double h, DefectVector core, DefectCellDomain domain = null)
    {
        // Without a domain both extents are h. With one, the y half-size places the Burgers arrow
        // below the block and the z half-size bounds the line.
        double halfZ = domain?.Half.Y ?? h, halfS = domain?.Half.Z ?? h;
        var bottom = new DefectVector(core.X, core.Y, -halfS);
        var top = new DefectVector(core.X, core.Y, halfS);
        // When LineRange gives no range, the unclipped endpoints at ±halfS are kept.
        if (domain != null && domain.LineRange(core, new DefectVector(0, 0, 1), out double tMin, out double tMax))
        {
            bottom = core + new DefectVector(0, 0, tMin);
            top = core + new DefectVector(0, 0, tMax);
        }
        List<DefectAnnotation> annotations =
        [
            new DefectAnnotation(DefectAnnotationKind.Line, "dislocation-line", [bottom, top]),
            new DefectAnnotation(
                DefectAnnotationKind.Polygon,
                "glide-plane",
                domain?.PlanePolygon(core.Y) ??
                [
                    new DefectVector(-h, core.Y, -h), new DefectVector(h, core.Y, -h),
                    new DefectVector(h, core.Y, h), new DefectVector(-h, core.Y, h),
                ]),
        ];
        if (edge)
        {
            // The arrow is centred on the core in x and drawn in z = 0, half a lattice parameter
            // below the lower y face.
            var from = new DefectVector(core.X - burgers.X / 2, -halfZ - a / 2, 0);
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Arrow, "burgers", [from, from + burgers]));
            annotations.Add(new DefectAnnotation(
                DefectAnnotationKind.Label,
                "burgers-label",
                [from + burgers + new DefectVector(a / 4, 0, 0)],
                "b = " + burgersText));
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Label, "dislocation-label", [top], "⊥"));
        }
        else
        {
            var from = domain == null ? new DefectVector(core.X, 0, h) : top;
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Arrow, "burgers", [from, from + burgers]));
            annotations.Add(new DefectAnnotation(
                DefectAnnotationKind.Label,
                "burgers-label",
                [from + burgers + new DefectVector(a / 4, 0, a / 4)],
                "b = " + burgersText));
            annotations.Add(new DefectAnnotation(
                DefectAnnotationKind.Label,
                "dislocation-label",
                [bottom - new DefectVector(0, a / 4, 0)],
                "screw line"));
        }
        return annotations;
    }

    /// <summary>
    /// Adds a message to the block when it is too small to reach the
    /// Burgers circuit.
    /// </summary>
    private static void CircuitNeedsALargerBlock(DefectBlock block, DefectRequest request)
    {
        // This matches the size test in Glide, BlockCells >= CircuitHalfSize + 1. A half size of
        // 3, for example, asks for 4 cells.
        block.Diagnostics.Add(string.Format(
            CultureInfo.InvariantCulture,
            "The Burgers circuit needs a block of at least {0} cells.",
            request.CircuitHalfSize + 1));
    }

    /// <summary>
    /// The text that says where the dislocation blocks are illustrative:
    /// isotropic linear elasticity, a core radius inside which the field is
    /// held constant, and a perfect dislocation that is not dissociated.
    /// </summary>
    private static string DislocationIllustrative(double poisson, double coreRadius) => string.Format(
        CultureInfo.InvariantCulture,
        "Illustrative: isotropic linear elasticity with Poisson ratio {0:0.00}; " +
        "within {1:0.00} A of the line the field keeps its value at that radius, because the core is not modelled. " +
        "A perfect dislocation, not dissociated.",
        poisson,
        coreRadius);

    /// <summary>Marks the extra half-plane of an edge line through the origin.</summary>
    private static void MarkExtraHalfPlane(List<DefectAtom> atoms)
    {
        MarkExtraHalfPlane(atoms, 0);
    }

    /// <summary>True when <paramref name="lattice"/> is simple cubic.</summary>
    private static bool IsSimpleCubic(DefectLattice lattice) =>
        lattice.PositionsPerCell == 1 && IsCubic(lattice);

    /// <summary>
    /// True when <paramref name="lattice"/>'s box is cubic: an
    /// orthogonalized representation of a triclinic or monoclinic box is
    /// not, and a dislocation the cell's own frame generates does not lie
    /// in it.
    /// </summary>
    private static bool IsCubic(DefectLattice lattice) =>
        DefectLattice.HasCubicCellParameters(lattice.A, lattice.B, lattice.C, lattice.Alpha, lattice.Beta, lattice.Gamma);

    /// <summary>
    /// The dissociation animation: a perfect edge dislocation splitting
    /// into two Shockley partials that move apart to the equilibrium width
    /// of the stacking fault ribbon.
    /// </summary>
    private static void Dissociation(DefectAnimation animation, DefectLattice lattice, DefectAnimationRequest request,
        CancellationToken cancellationToken)
    {
        var block = request.Block;
        // The tests are negated comparisons, so a NaN stacking fault energy, shear modulus or
        // Poisson ratio also fails them. The ratio must lie strictly inside (-1, 0.5).
        if (!(request.StackingFaultEnergy > 0) || !(request.ShearModulus > 0) ||
            !(block.Poisson > -1) || !(block.Poisson < 0.5))
        {
            animation.Diagnostics.Add(
                "The ribbon width needs a positive stacking fault energy and shear modulus, " +
                "and a Poisson ratio between -1 and 0.5. Choose a metal or type the values.");
            return;
        }

        var line = DislocationGeometry.TryCreate(lattice, edge: true, IsCubic);
        // The physical width uses the material's lattice parameter when one is given, and the
        // cell's own A otherwise.
        double materialA = request.MaterialLattice is > 0 ? request.MaterialLattice.Value : lattice.A;
        // a/√6 is the length of an a/6<112> Shockley partial. It is the Burgers length passed once
        // the partials separate, and the plane-shift unit for the stacking letters.
        double spacing = lattice.A / System.Math.Sqrt(6);
        double size = line.BurgersLength;
        double width = StackingFaultMaterials.StackingFaultWidth(
            request.ShearModulus, materialA / System.Math.Sqrt(6), block.Poisson, request.StackingFaultEnergy, System.Math.PI / 2);
        // The ratio d/|b_p| stays the same as in the material. For example, a 30 Å ribbon with a
        // material parameter of 3.6 Å, drawn in a cell with A = 3.0 Å, becomes 25 Å.
        double drawnWidth = width * lattice.A / materialA;
        var originCart = lattice.ToCartesian(lattice.Sites[0].Positions[0].ToArray());
        var core = DefectLattice.FromFrame(line.Core, originCart, line.Frame);
        DefectCellDomain domain = null;
        if (block.Cells is { } cells)
        {
            domain = new DefectCellDomain(lattice, cells, core, line.Frame);
            // The block must hold half the drawn ribbon plus two lattice parameters on each side
            // of the core along x. Any other cell count is reported and nothing is drawn.
            var needed = domain.Needed(new DefectVector(1, 0, 0), drawnWidth / 2 + 2 * lattice.A);
            if (needed != cells)
            {
                animation.Diagnostics.Add(BlockTooSmall(
                    string.Format(CultureInfo.InvariantCulture, "a ribbon {0:0.0} Å wide with two cells on each side", width),
                    cells,
                    needed));
                return;
            }
        }

        double h = domain?.Half.Y ?? block.BlockCells * lattice.A;
        // Without a domain the half-width is never less than h, and it is capped at 30 A by the
        // test below.
        double halfWidth = domain?.Half.X ?? System.Math.Max(h, drawnWidth / 2 + 2 * lattice.A);
        if (domain == null && halfWidth > 30 * lattice.A)
        {
            animation.Diagnostics.Add(string.Format(
                CultureInfo.InvariantCulture,
                "The ribbon is {0:0.0} Å wide and does not fit in the largest block. " +
                "Choose a higher stacking fault energy or a lower shear modulus.",
                width));
            return;
        }
        double halfS = domain?.Half.Z ?? lattice.A * System.Math.Sqrt(6) / 4;
        var template = new DefectBlock();
        if (!TryEnumerate(template, lattice, block, core, line.Frame, new DefectVector(halfWidth, h, halfS), out var points))
        {
            animation.Diagnostics.AddRange(template.Diagnostics);
            return;
        }
        int frames = request.Frames;
        // The product is taken in long so a large atom count times the frame count cannot overflow
        // int before it is compared.
        if (request.MaxAtomFrames is { } maxTotalAtomsForFrames &&
            (long)points.Count * frames > maxTotalAtomsForFrames)
        {
            TooManyAtomFrames(animation, points.Count, frames, maxTotalAtomsForFrames);
            return;
        }

        // Without a positive core radius, the perfect Burgers length serves as the cutoff.
        double cutoff = block.CoreRadius is > 0 ? block.CoreRadius.Value : size;
        // The trailing and leading vectors share x = |b|/2 and have opposite z, so they sum to
        // (|b|, 0, 0). With |b| = a/√2, each has length √(a²/8 + a²/24) = a/√6, equal to spacing.
        double apex = lattice.A / (2 * System.Math.Sqrt(6));
        var trailing = new DefectVector(size / 2, 0, -apex);
        var leading = new DefectVector(size / 2, 0, apex);
        var stacking = new CloseStacking(lattice.A);
        string illustrative = DissociationIllustrative(block.Poisson, cutoff, request.ShearModulus, request.StackingFaultEnergy);

        // The ribbon spans x from -d/2 to d/2 in the glide plane, drawn in
        // this cell with the same ratio d/|b_p| as in the material.
        var siteLocal = -line.Core;
        var frameList = new List<DefectBlock>(frames);
        var texts = new List<string>(frames);
        var positions = new List<double>(frames);
        IReadOnlyList<(int A, int B)> referenceBonds = null;
        for (int frame = 0; frame < frames; frame++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Frame 0 is the undissociated line, and the last frame is the full drawn width. The
            // width grows by the same amount each frame.
            double ribbon = drawnWidth * frame / (frames - 1);
            var cores = new[]
            {
                new DislocationLine(-ribbon / 2, 0, trailing.X, trailing.Z),
                new DislocationLine(ribbon / 2, 0, leading.X, leading.Z),
            };
            // At frame 0 the two lines coincide and the perfect Burgers length is passed; in every
            // later frame the partial length is passed.
            var atoms = LinesFrameAtoms(points, cores, edge: true, ribbon == 0 ? size : spacing, block.Poisson, cutoff, out _, false);
            // The extra half-plane is marked only while the line is still perfect.
            if (ribbon == 0) MarkExtraHalfPlane(atoms);
            // The reference bonds come from the first frame and are shared by every later frame.
            referenceBonds ??= ReferenceBonds(atoms, line.NearestNeighbor);
            var frameBlock = new DefectBlock
            {
                Origin = core, Frame = line.Frame, NearestNeighborDistance = line.NearestNeighbor,
                Core = DefectVector.Zero, Burgers = line.Burgers, BurgersText = line.BurgersText,
                Atoms = atoms, Bonds = Bonds(atoms, line.NearestNeighbor), ReferenceBonds = referenceBonds,
                Annotations = DissociationAnnotations(atoms, stacking, siteLocal, lattice.A, size, spacing, h, halfWidth, halfS, ribbon, trailing, leading, domain),
                Illustrative = illustrative,
            };
            frameList.Add(frameBlock);
            texts.Add(DissociationStepText(frame, frames, ribbon, drawnWidth, width, materialA));
            // The recorded core position is the leading partial's x, half the drawn ribbon.
            positions.Add(ribbon / 2);
        }

        animation.Frames = frameList;
        animation.StepTexts = texts;
        animation.CorePositions = positions;
        animation.Illustrative = illustrative;
    }

    /// <summary>
    /// The dissociation's annotations: the glide plane, the perfect line or
    /// the two partials with the fault ribbon between them, the Burgers
    /// vectors, and the stacking letters of the planes inside the ribbon
    /// and near the left face of the block.
    /// </summary>
    private static List<DefectAnnotation> DissociationAnnotations(List<DefectAtom> atoms, CloseStacking stacking,
        DefectVector siteLocal, double a, double b, double bp, double h, double hx, double hz, double s,
        DefectVector trailing, DefectVector leading, DefectCellDomain domain = null)
    {
        List<DefectAnnotation> annotations = [new DefectAnnotation(
            DefectAnnotationKind.Polygon, "glide-plane", Rectangle(0, hx, hz, domain))];
        if (s == 0)
        {
            var line = LineAlongZ(domain, 0, 0, hz);
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Line, "dislocation-line", line));
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Label, "dislocation-label", [line[1]], "⊥"));
        }
        else
        {
            IReadOnlyList<DefectVector> ribbon = domain == null
                ? [new DefectVector(-s / 2, 0, -hz), new DefectVector(s / 2, 0, -hz),
                   new DefectVector(s / 2, 0, hz), new DefectVector(-s / 2, 0, hz)]
                : ClipX(domain.PlanePolygon(0), -s / 2, s / 2);
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Polygon, "fault-ribbon", ribbon));
            var plus = LineAlongZ(domain, s / 2, 0, hz);
            var minus = LineAlongZ(domain, -s / 2, 0, hz);
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Line, "partial-dislocation", minus));
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Line, "partial-dislocation", plus));
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Label, "dislocation-label", [minus[1]], "b1"));
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Label, "dislocation-label", [plus[1]], "b2"));
        }

        var perfect = new DefectVector(-b / 2, -h - a / 2, 0);
        annotations.Add(new DefectAnnotation(DefectAnnotationKind.Arrow, "burgers", [perfect, perfect + new DefectVector(b, 0, 0)]));
        annotations.Add(new DefectAnnotation(
            DefectAnnotationKind.Label, "burgers-label", [perfect + new DefectVector(b + a / 4, 0, 0)], "b = a/2[1-10]"));
        // The partials are drawn head to tail below the perfect Burgers
        // vector, adding up to it.
        var tail = perfect + new DefectVector(0, -a / 2, 0);
        annotations.Add(new DefectAnnotation(DefectAnnotationKind.Arrow, "partial-burgers", [tail, tail + trailing]));
        annotations.Add(new DefectAnnotation(DefectAnnotationKind.Arrow, "partial-burgers", [tail + trailing, tail + trailing + leading]));
        annotations.Add(new DefectAnnotation(
            DefectAnnotationKind.Label, "partial-burgers", [tail + new DefectVector(0, -a / 3, 0)], "b1 = a/6[2-1-1]"));
        annotations.Add(new DefectAnnotation(
            DefectAnnotationKind.Label, "partial-burgers", [tail + trailing + leading + new DefectVector(a / 4, -a / 3, 0)], "b2 = a/6[1-21]"));

        // Stacking letters inside the ribbon, and a reference column near
        // the left face of the block.
        double inner = s / 2 - 2 * bp;
        if (inner > 0) AddLayerLetters(annotations, atoms, stacking, siteLocal, 0, inner, hz + a / 2, bp);
        double outer = domain == null ? -hx : SpanX(domain, 0).Item1;
        // The reference column samples atoms within a of x = outer + a, just inside the left face,
        // and puts its labels half a lattice parameter outside that face.
        AddLayerLetters(annotations, atoms, stacking, siteLocal, outer + a, a, hz + a / 2, bp, outer - a / 2);

        return annotations;
    }

    /// <summary>
    /// Draws a stacking letter for each close-packed plane among the atoms
    /// within <paramref name="halfWidth"/> of <paramref name="x"/>: the
    /// first plane's letter comes from its reference position, each next
    /// one from its shift relative to the plane below. Once a shift is not
    /// recognised, that plane and every one after it read '?'.
    /// </summary>
    private static void AddLayerLetters(List<DefectAnnotation> annotations, List<DefectAtom> atoms, CloseStacking stacking,
        DefectVector siteLocal, double x, double halfWidth, double labelZ, double bp, double? labelX = null)
    {
        var layers = new SortedDictionary<int, DefectAtom>();
        foreach (var atom in atoms)
        {
            var r = atom.Reference;
            if (System.Math.Abs(r.X - x) >= halfWidth) continue;
            // Planes are binned by reference y, so the displacement cannot move an atom into
            // another plane's bin.
            int index = (int)System.Math.Floor(r.Y / stacking.Spacing);
            // One atom is kept per plane. It is the one nearest x, then the one with the smallest
            // |z|, then the one with the lower z, so the choice does not depend on atom order.
            if (!layers.TryGetValue(index, out var held) || Closer(r, held.Reference, x))
                layers[index] = atom;
        }

        // When a plane between the first and the last is missing, no
        // letters are drawn.
        if (layers.Count == 0 || layers.Keys.Last() - layers.Keys.First() + 1 != layers.Count) return;
        DefectAtom above = null;
        char letter = '?';
        foreach (var atom in layers.Values)
        {
            if (above == null) letter = stacking.Letter(atom.Reference - siteLocal);
            else if (letter != '?')
            {
                // The shift is read from displaced positions, so the fault's slip shows. A shift
                // farther than a quarter of |b_p| from every known shift reads '?'.
                char next = stacking.NearestLetter(atom.Position - above.Position, 0.25 * bp);
                // Letters compose by index sum modulo 3. For example, B (1) followed by a shift of
                // index 2 gives (1 + 2) % 3 = 0, which is A.
                letter = next == '?' ? '?' : "ABC"[("ABC".IndexOf(letter) + "ABC".IndexOf(next)) % 3];
            }

            annotations.Add(new DefectAnnotation(
                DefectAnnotationKind.Label, "layer", [new DefectVector(labelX ?? x, atom.Position.Y, labelZ)], letter.ToString()));
            above = atom;
        }
    }

    /// <summary>True when <paramref name="r"/> is closer to the line than <paramref name="held"/> is.</summary>
    private static bool Closer(DefectVector r, DefectVector held, double x)
    {
        double dx = System.Math.Abs(r.X - x), hx = System.Math.Abs(held.X - x);
        if (System.Math.Abs(dx - hx) > 1e-9) return dx < hx;
        if (System.Math.Abs(System.Math.Abs(r.Z) - System.Math.Abs(held.Z)) > 1e-9) return System.Math.Abs(r.Z) < System.Math.Abs(held.Z);
        return r.Z < held.Z;
    }

    /// <summary>The dissociation's step text.</summary>
    private static string DissociationStepText(int k, int frames, double s, double drawn, double width, double materialA)
    {
        if (k == 0) return
            "A perfect edge dislocation, b = a/2[1-10], on a (111) glide plane of a face-centred cubic crystal. " +
            "It can lower its energy by splitting into two Shockley partials, because b^2 is larger than b1^2 + b2^2.";

        // The ratios use the material parameter: |b| = a/√2 and |b_p| = a/√6.
        string ratios = string.Format(
            CultureInfo.InvariantCulture, "d = {0:0.0} Å = {1:0.0} |b| = {2:0.0} |b_p|",
            width, width / (materialA / System.Math.Sqrt(2)), width / (materialA / System.Math.Sqrt(6)));

        if (k == frames - 1) return
            "The partials stop where their repulsion balances the energy of the fault between them: " + ratios +
            ". The ribbon is an intrinsic stacking fault, ...ABCACABC....";

        // The drawn separation is scaled back to the material. For example, s = 10 Å with drawn =
        // 25 Å and width = 30 Å reads 12.0 Å.
        return string.Format(
            CultureInfo.InvariantCulture,
            "The partials b1 = a/6[2-1-1] and b2 = a/6[1-21] repel each other and move apart, " +
            "{0:0.0} Å of {1:0.0} Å. Between them the crystal above has slipped by b2 only, and the ribbon " +
            "is an intrinsic stacking fault.",
            s * width / drawn, width);
    }

    /// <summary>The dissociation animation's text disclosure.</summary>
    private static string DissociationIllustrative(double poisson, double coreRadius, double shearModulus, double stackingFaultEnergy) =>
        string.Format(
            CultureInfo.InvariantCulture,
            "Illustrative: isotropic linear elasticity with Poisson ratio {0:0.00}; within {1:0.00} Å of each line " +
            "the field keeps its value at that radius, because the core is not modelled. " +
            "The field is the sum of the fields of the two partials. " +
            "The paths are given, not computed from the forces between the lines: the partials move apart at constant " +
            "speed up to the equilibrium width of isotropic elasticity, " +
            "d = (G b_p^2 / 8 pi gamma) (2 - nu)/(1 - nu) [1 + 2 nu/(2 - nu)] for an edge line, " +
            "with G = {2:0.#} GPa and gamma = {3:0.#} mJ/m2. " +
            "The ribbon is drawn in this cell with the same ratio d/|b_p|.",
            poisson,
            coreRadius,
            shearModulus,
            stackingFaultEnergy);

    /// <summary>
    /// The glide animation, edge and screw: "a" is a[100] on an edge
    /// dislocation and a[001] on a screw. This is not molecular dynamics
    /// and nothing is relaxed. With free surfaces the line runs from one
    /// face of the block to the other; with free surfaces and the Peierls
    /// valleys it follows the valley path. With fixed boundary atoms it
    /// sweeps from outside one edge of the block to outside the other. The
    /// Burgers circuit is drawn on the frame where the line is nearest the
    /// centre.
    /// </summary>
    private static void Glide(DefectAnimation animation, DefectLattice lattice, DefectAnimationRequest request,
        bool edge, CancellationToken cancellationToken)
    {
        var block = request.Block;
        double a = lattice.A;
        // The origin is half a lattice parameter from the first site in x and y. With period a
        // along both, no lattice point then lies on the line at x = 0.
        var originCart = lattice.ToCartesian(lattice.Sites[0].Positions[0].ToArray()) + new DefectVector(a / 2, a / 2, 0);
        var template = new DefectBlock();
        if (!TryEnumerate(template, lattice, block, originCart, CellFrame, CellHalf(lattice, block.BlockCells), out var points))
        {
            animation.Diagnostics.AddRange(template.Diagnostics);
            return;
        }

        int frames = request.Frames;
        if (request.MaxAtomFrames is { } maxTotalAtomsForFrames &&
            (long)points.Count * frames > maxTotalAtomsForFrames)
        {
            TooManyAtomFrames(animation, points.Count, frames, maxTotalAtomsForFrames);
            return;
        }

        // With explicit cells the half-width is half of cells.A lattice parameters; otherwise it
        // is BlockCells lattice parameters.
        double halfWidth = block.Cells is { } cells ? cells.A * a / 2 : block.BlockCells * a;
        double cutoff = block.CoreRadius is > 0 ? block.CoreRadius.Value : a;
        var burgers = edge ? new DefectVector(a, 0, 0) : new DefectVector(0, 0, a);
        string burgersText = edge ? "a[100]" : "a[001]";
        bool free = request.FreeSurfaces;
        // The Peierls valley path is used only together with free surfaces.
        bool valleys = free && request.PeierlsValleys;
        string illustrative = GlideIllustrative(block.Poisson, cutoff, free, valleys);
        var domain = template.Domain;
        bool circuit = domain != null ? CornersFit(domain, DefectVector.Zero, (block.CircuitHalfSize + 1) * a) : block.BlockCells >= block.CircuitHalfSize + 1;
        double[] corePath;
        if (valleys && block.Cells is { } testCells) corePath = GlideCorePathTotal(frames, testCells.A, a);
        else if (valleys) corePath = GlideCorePath(frames, block.BlockCells, a);
        else
        {
            corePath = new double[frames];
            // With free surfaces the line runs from face to face. With fixed atoms it starts and
            // ends one half-width outside the block: halfWidth = 10 over 5 frames gives -20, -10,
            // 0, 10, 20.
            for (int k = 0; k < frames && !valleys; k++)
                corePath[k] = free ? -halfWidth + 2 * halfWidth * k / (frames - 1) : -2 * halfWidth + 4 * halfWidth * k / (frames - 1);
        }

        double nearest = corePath.Min(System.Math.Abs);
        // This takes the first frame whose |x| equals the minimum within 1e-9, so a tie goes to
        // the earlier frame. The path above gives frame 2.
        int circuitFrame = Array.FindIndex(corePath, x => System.Math.Abs(x) <= nearest + 1e-9);
        var frameList = new List<DefectBlock>(frames);
        var texts = new List<string>(frames);
        IReadOnlyList<(int A, int B)> referenceBonds = null;
        for (int k = 0; k < frames; k++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            double x = corePath[k];
            var atoms = GlideFrameAtoms(points, edge, a, block.Poisson, cutoff, x, free ? halfWidth : null,
                out var residual);
            // The half-plane is marked only while the line is inside the block. With free surfaces
            // a line exactly on the left face does not count as inside; with fixed atoms it does.
            if (edge && (free ? x > -halfWidth : x >= -halfWidth) && x < halfWidth)
                MarkExtraHalfPlane(atoms, x - residual.X);
            // As in the dissociation, the first frame's bonds are the reference for all frames.
            referenceBonds ??= ReferenceBonds(atoms, a);
            var frame = new DefectBlock
            {
                Origin = originCart,
                Frame = CellFrame,
                NearestNeighborDistance = a,
                Core = new DefectVector(x, 0, 0) - residual,
                Burgers = burgers,
                BurgersText = burgersText,
                Atoms = atoms,
                Bonds = Bonds(atoms, a),
                ReferenceBonds = referenceBonds,
                Annotations = GlideAnnotations(edge, burgers, burgersText, a, halfWidth, x,
                    last: k == frames - 1, residual, template.Domain),
                Illustrative = illustrative,
            };
            if (k == circuitFrame)
            {
                if (circuit)
                {
                    frame.Circuit = BurgersCircuitBuilder.Build(atoms, a, block.CircuitHalfSize, out string circuitError);
                    // A circuit that cannot be built is reported on this frame only, and the
                    // animation still completes.
                    if (circuitError != null) frame.Diagnostics.Add(circuitError);
                }
                else CircuitNeedsALargerBlock(frame, block);
            }

            frameList.Add(frame);
            texts.Add(valleys ? GlideValleyStepText(edge, corePath, k, halfWidth, a) : GlideStepText(edge, x, halfWidth, free));
        }

        animation.Frames = frameList;
        animation.StepTexts = texts;
        animation.CorePositions = corePath;
        animation.Illustrative = illustrative;
    }
}
