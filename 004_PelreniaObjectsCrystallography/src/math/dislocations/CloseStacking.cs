namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>The close-packed stacking letter (A, B or C) of points of a face-centred cubic lattice.</summary>
/// <remarks>Points are projected onto the plane spanned by <see cref="Frame"/>[0] ([1 1̄ 0]) and <see cref="Frame"/>[2]; the letter is the coset of the in-plane lattice, shifted by whole multiples of the stacking translation, that the point lies on.</remarks>
internal sealed class CloseStacking
{
    /// <summary>
    /// The frame is orthonormal because [1 1̄ 0]·[1 1 1] = 0. Frame[1] is the [1 1 1] stacking
    /// normal, so a point's Y in this frame is its height across the close-packed layers.
    /// </summary>
    private static IReadOnlyList<DefectVector> BuildFrame()
    {
        var b1 = new DefectVector(1, -1, 0).Normalized();
        var b2 = new DefectVector(1, 1, 1).Normalized();
        return [b1, b2, b1.Cross(b2)];
    }

    public static readonly IReadOnlyList<DefectVector> Frame = BuildFrame();

    private const double LetterTolerance = 0.0001;

    private readonly double t1x, t1z, t2x, t2z, bx, bz, det;

    public double Spacing { get; }

    public CloseStacking(double a)
    {
        // This is the {111} layer spacing: the body diagonal a√3 divided by three layers. For a =
        // 3.6 it is about 2.078.
        Spacing = a / System.Math.Sqrt(3);
        (t1x, t1z) = InPlane(new DefectVector(a / 2, -a / 2, 0));
        (t2x, t2z) = InPlane(new DefectVector(0, a / 2, -a / 2));
        (bx, bz) = InPlane(new DefectVector(a / 2, a / 2, 0));
        // t1 and t2 both lie in the plane and are not parallel, so det is non-zero for any
        // non-zero a. It scales with a², and at a = 0 every coordinate in Letter becomes NaN.
        det = (t1x * t2z) - (t2x * t1z);
    }

    /// <summary>Whether the lattice is a face-centred cubic one — one site with four positions per cell, at (0, 0, 0), (0, ½, ½), (½, 0, ½) and (½, ½, 0) relative to the first.</summary>
    public static bool IsFaceCenteredCubic(DefectLattice lattice, Func<DefectLattice, bool> isCubic)
    {
        // These checks must come first, since Sites[0] is indexed only after the count is known to
        // be one.
        if (lattice.Sites.Count != 1 || lattice.PositionsPerCell != 4 || !isCubic(lattice))
        {
            return false;
        }
        var p = lattice.Sites[0].Positions;
        double[][] needed =
        [
            [0, 0, 0],
            [0, 0.5, 0.5],
            [0.5, 0, 0.5],
            [0.5, 0.5, 0],
        ];
        // Offsets are taken from the first position, so the site may sit anywhere in the cell.
        // Each needed offset must be matched by some position, up to a whole lattice vector.
        return needed.All(t => p.Any(q => DefectLattice.SameModuloLattice(
            [q[0] - p[0][0], q[1] - p[0][1], q[2] - p[0][2]], t, LetterTolerance)));
    }

    /// <summary>The close-packed layer a coordinate belongs to, in units of the layer spacing a/√3, rounded to the nearest integer.</summary>
    public int LayerOf(double y) => (int)System.Math.Round(y / Spacing);

    /// <summary>The in-plane translation that carries a layer-<paramref name="from"/> letter onto layer <paramref name="to"/>'s.</summary>
    public DefectVector Slide(int from, int to)
    {
        // The outer +3 and % keep negative differences in 0..2. For example, from 2 to 0 gives (−2
        // % 3 + 3) % 3 = 1.
        int turns = ((to - from) % 3 + 3) % 3;
        return new DefectVector(turns * bx, 0, turns * bz);
    }

    /// <summary>The close-packed letter of a point, or '?' if it lies on none of the three cosets.</summary>
    public char Letter(DefectVector p)
    {
        // Cosets are tried in A, B, C order, and the first one within tolerance wins. The
        // tolerance here is in lattice coordinates, not length.
        for (int letter = 0; letter < 3; letter++)
        {
            double x = p.X - letter * bx;
            double z = p.Z - letter * bz;
            // Cramer's rule solves x = m·t1x + n·t2x and z = m·t1z + n·t2z. The point is on this
            // coset only when m and n are both whole.
            double m = ((x * t2z) - (t2x * z)) / det;
            double n = ((t1x * z) - (x * t1z)) / det;
            if (System.Math.Abs(m - System.Math.Round(m)) < LetterTolerance
                && System.Math.Abs(n - System.Math.Round(n)) < LetterTolerance)
            {
                return "ABC"[letter];
            }
        }
        return '?';
    }

    /// <summary>Like <see cref="Letter(DefectVector)"/>, but the coset whose nearest lattice point is closest wins, provided it is nearer than <paramref name="tolerance"/>; '?' otherwise.</summary>
    public char NearestLetter(DefectVector p, double tolerance)
    {
        var best = '?';
        // Seeding with the tolerance means a coset must be strictly nearer than it. On equal
        // distances the earlier coset keeps the letter.
        double bestDistance = tolerance;
        for (int coset = 0; coset < 3; coset++)
        {
            double x = p.X - coset * bx;
            double z = p.Z - coset * bz;
            double m = System.Math.Round(((x * t2z) - (t2x * z)) / det);
            double n = System.Math.Round(((t1x * z) - (x * t1z)) / det);
            double dx = x - (m * t1x) - (n * t2x);
            double dz = z - (m * t1z) - (n * t2z);
            double distance = System.Math.Sqrt((dx * dx) + (dz * dz));
            if (distance < bestDistance)
            {
                best = "ABC"[coset];
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>One <see cref="StackingLayer"/> per layer through <paramref name="atoms"/>, letters resolved by <see cref="Letter(DefectVector)"/>.</summary>
    public IReadOnlyList<StackingLayer> Layers(IReadOnlyList<DefectAtom> atoms)
        => LayersBy(atoms, Letter);

    /// <summary>One <see cref="StackingLayer"/> per layer through <paramref name="atoms"/>, in layer order, each taken from the first atom of the layer, letters resolved by <paramref name="letterOf"/>.</summary>
    internal static IReadOnlyList<StackingLayer> LayersBy(IReadOnlyList<DefectAtom> atoms, Func<DefectVector, char> letterOf)
    {
        var y = new SortedDictionary<int, (double Y, char Letter)>();
        foreach (var atom in atoms)
        {
            // Only the first atom seen in a layer sets its Y and letter; later atoms of that layer
            // are ignored.
            if (!y.ContainsKey(atom.Layer))
            {
                y[atom.Layer] = (atom.Position.Y, letterOf(atom.Position));
            }
        }
        var layers = y.Keys.ToList();
        var result = new List<StackingLayer>(layers.Count);
        for (int i = 0; i < layers.Count; i++)
        {
            var (layerY, letter) = y[layers[i]];
            // The first and last layers are never bounded. Neighbours are the adjacent entries in
            // sorted order, which need not be consecutive layer numbers. For example, the middle
            // of A B A is bounded.
            bool bounded = i > 0 && i + 1 < layers.Count && y[layers[i - 1]].Letter == y[layers[i + 1]].Letter;
            result.Add(new StackingLayer(layers[i], layerY, letter, bounded));
        }
        return result;
    }

    private static (double X, double Z) InPlane(DefectVector cartesian)
        => (cartesian.Dot(Frame[0]), cartesian.Dot(Frame[2]));
}
