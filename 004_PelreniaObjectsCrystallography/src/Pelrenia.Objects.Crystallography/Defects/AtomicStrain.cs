/*
 * Estimates each atom's local lattice deformation by comparing the vectors to its neighbours in
 * the current positions with those in the reference positions. Two NeighbourGrid instances with
 * one cutoff supply both vector sets by atom index, so positions and references must list the same
 * atoms in the same order. Deformation fits a gradient F to the matched vector pairs by least
 * squares. Stretch then splits F through the eigendecomposition of Fᵀ·F into the stretch behind
 * the Biot strain, the Lagrange strain and the rotation. Measure also keeps each atom's chosen
 * template, optionally mirrored through a twin plane, and reuses it to judge every bond of the
 * block.
 */
using Pelrenia.Math.Matrix;

namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>The atomic-shape-matching local lattice deformation of a <see cref="DefectBlock" />.</summary>
public sealed class AtomicStrain : IAtomicStrain
{
    /// <summary>The factor on the nearest-neighbour distance that gives the neighbourhood radius.</summary>
    public const double RadiusFactor = 1.2;

    /// <summary>The factor on the nearest-neighbour distance within which a pair of neighbours counts as matched.</summary>
    public const double MatchFactor = 0.35;

    /// <summary>The fewest matched neighbour pairs for which the deformation gradient is accepted.</summary>
    public const int MinimumPairs = 4;

    /// <summary>The smallest ratio of the weakest template principal value to the strongest to accept the polar decomposition.</summary>
    public const double MinimumConditioning = 0.1;

    /// <inheritdoc />
    public IReadOnlyList<SymmetricTensor> Strain(DefectBlock block)
    {
        ArgumentNullException.ThrowIfNull(block);
        return Strain(block.Atoms.Select(a => a.Position).ToArray(), block.Atoms.Select(a => a.Reference).ToArray(), block.NearestNeighborDistance);
    }

    /// <inheritdoc />
    public IReadOnlyList<SymmetricTensor> Strain(IReadOnlyList<DefectVector> positions, IReadOnlyList<DefectVector> references, double nearest)
    {
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(references);
        // The per-atom loop reads both lists with the same index, so unequal counts are refused
        // before any work.
        if (positions.Count != references.Count)
            throw new ArgumentException("The positions and the references must have the same count.", nameof(references));

        SymmetricTensor[] result = new SymmetricTensor[positions.Count];
        // A zero, negative, NaN or infinite nearest distance gives no usable cutoff or cell side,
        // so every atom gets NaN; the negated comparison also catches NaN.
        if (!(nearest > 0) || !double.IsFinite(nearest))
        {
            Array.Fill(result, SymmetricTensor.NaN);
            return result;
        }

        // With a nearest distance of 2.5 the neighbourhood radius is 3.0, and a current vector
        // matches a template vector within 0.875.
        double cutoffReference = RadiusFactor * nearest;
        double match = MatchFactor * nearest;

        // The reference arrangement is shared by every atom, so one grid indexes it for all of them.
        NeighbourGrid reference = new NeighbourGrid(references, cutoffReference);
        // The current grid uses the reference cutoff, so a neighbour that moves beyond it drops
        // out of the current vectors and cannot be matched.
        NeighbourGrid current = new NeighbourGrid(positions, cutoffReference);

        List<DefectVector> templateVectors = new List<DefectVector>();
        List<DefectVector> currentVectors = new List<DefectVector>();

        for (int i = 0; i < positions.Count; i++)
        {
            // Deformation only reads these buffers, so they are reused; clearing them keeps one
            // atom's vectors out of the next.
            templateVectors.Clear();
            currentVectors.Clear();
            reference.Neighbours(i, templateVectors);
            current.Neighbours(i, currentVectors);

            double[,]? f = Deformation(templateVectors, currentVectors, match, out _);
            result[i] = f is null ? SymmetricTensor.NaN : BiotStrain(f);
        }

        return result;
    }

    /// <inheritdoc />
    public AtomicStrainResult Measure(DefectBlock block, AtomicStrainOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(block);
        options ??= AtomicStrainOptions.Of(block);

        IReadOnlyList<DefectAtom> atoms = block.Atoms;
        int count = atoms.Count;
        DefectVector[] positions = atoms.Select(a => a.Position).ToArray();
        DefectVector[] references = atoms.Select(a => a.Reference).ToArray();

        AtomStrainMeasure[] atomMeasures = new AtomStrainMeasure[count];
        // Each atom's chosen template is kept for the bond pass; every entry stays null when the
        // nearest distance is unusable.
        List<DefectVector>?[] chosenTemplates = new List<DefectVector>?[count];

        double nearest = block.NearestNeighborDistance;
        if (nearest > 0 && double.IsFinite(nearest))
        {
            double cutoffReference = RadiusFactor * nearest;
            double match = MatchFactor * nearest;
            NeighbourGrid reference = new NeighbourGrid(references, cutoffReference);
            NeighbourGrid current = new NeighbourGrid(positions, cutoffReference);
            // The Householder reflection below needs a unit normal; a null, zero or non-finite
            // normal turns the twin test off.
            DefectVector? twin = UnitOrNull(options.TwinPlaneNormal);
            List<DefectVector> currentVectors = new List<DefectVector>();

            for (int i = 0; i < count; i++)
            {
                // A fresh list per atom, unlike the shared current buffer, because it is stored in
                // chosenTemplates.
                List<DefectVector> templateVectors = new List<DefectVector>();
                currentVectors.Clear();
                reference.Neighbours(i, templateVectors);
                current.Neighbours(i, currentVectors);

                double[,]? f = Deformation(templateVectors, currentVectors, match, out int matched);
                StrainTemplate kind = StrainTemplate.Matrix;

                if (twin is { } mirror && templateVectors.Count > 0)
                {
                    // Mirror the template arrangement through the twin plane with the Householder
                    // reflection and keep whichever orientation explains the crystal better.
                    List<DefectVector> twinned = templateVectors.Select(r => r - 2 * r.Dot(mirror) * mirror).ToList();
                    double[,]? g = Deformation(twinned, currentVectors, match, out int matchedTwin);
                    // Only strictly more matched pairs switch to the twin, so a tie keeps the
                    // matrix orientation; g can still be null, for example when the twin matches
                    // enough pairs but its template is poorly conditioned.
                    if (matchedTwin > matched)
                    {
                        (f, matched, templateVectors, kind) = (g, matchedTwin, twinned, StrainTemplate.Twin);
                    }
                }

                chosenTemplates[i] = templateVectors;
                // Rejected counts the current neighbours that found no template vector. When f is
                // null the counts are kept, but the template reads None from Undefined even if the
                // twin was chosen.
                atomMeasures[i] = f is null ? AtomStrainMeasure.Undefined with { Matched = matched, Rejected = currentVectors.Count - matched } : FromDeformation(f, matched, currentVectors.Count - matched, kind);
            }
        }
        else
        {
            Array.Fill(atomMeasures, AtomStrainMeasure.Undefined);
        }

        DefectVector? burgers = options.Burgers;
        BondStrainMeasure[] bonds = new BondStrainMeasure[block.Bonds.Count];
        double admit = MatchFactor * nearest;
        for (int bond = 0; bond < bonds.Length; bond++)
        {
            (int p, int n) = block.Bonds[bond];
            // The wrapped slip of n relative to p is reported even for rejected bonds. It is NaN
            // without a usable Burgers vector.
            double along = AlongBurgers(atoms[n].Displacement - atoms[p].Displacement, burgers);

            List<DefectVector>? templatePositive = chosenTemplates[p];
            List<DefectVector>? templateNegative = chosenTemplates[n];
            // A null template means the atom pass never ran. An empty one means no reference
            // neighbours within the cutoff or a non-finite reference position.
            if (templatePositive is not { Count: > 0 } || templateNegative is not { Count: > 0 })
            {
                bonds[bond] = new BondStrainMeasure(p, n, double.NaN, along, BondRejection.EmptyTemplate);
                continue;
            }

            DefectVector proposed = positions[n] - positions[p];
            // The bond must match a template vector seen from p and, reversed, one seen from n.
            // Only the forward match sets the reference length; the backward one just confirms the
            // bond from the other end.
            if (Closest(templatePositive, proposed, admit) is not { } forward || Closest(templateNegative, -proposed, admit) is not { } backward)
            {
                bonds[bond] = new BondStrainMeasure(p, n, double.NaN, along, BondRejection.NoTemplateVectorWithinTolerance);
                continue;
            }

            // Current length over matched template length, minus one: a template length of 2.5 and
            // a current length of 2.55 give 0.02.
            bonds[bond] = new BondStrainMeasure(p, n, proposed.Length / forward.Length - 1, along, BondRejection.None);
        }

        return new AtomicStrainResult(atomMeasures, bonds);
    }

    private static DefectVector? UnitOrNull(DefectVector? v)
    {
        if (v is not { } raw)
            return null;
        double length = raw.Length;
        return length > 0 && double.IsFinite(length) ? raw / length : null;
    }

    /// <summary>
    /// Returns the template vector nearest to d, or null when even that one lies farther than
    /// match. Ties go to the earliest vector, and the template must be non-empty, which the bond
    /// pass checks first.
    /// </summary>
    private static DefectVector? Closest(List<DefectVector> template, DefectVector d, double match)
    {
        DefectVector best = template[0];
        double bestDistance = d.DistanceTo(best);
        for (int i = 1; i < template.Count; i++)
        {
            double distance = d.DistanceTo(template[i]);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = template[i];
            }
        }

        return !(bestDistance > match) ? best : null;
    }

    /// <summary>Takes a bond displacement onto the Burgers axis, wrapped into (−|b|/2, |b|/2].</summary>
    internal static double AlongBurgers(DefectVector du, DefectVector? burgers)
    {
        if (burgers is not { } b)
            return double.NaN;

        double magnitude = b.Length;
        if (!(magnitude > 0) || !double.IsFinite(magnitude))
            return double.NaN;

        double projection = du.Dot(b) / magnitude;
        // Subtracting the nearest whole multiple of |b| wraps the component into (−|b|/2, |b|/2].
        // With |b| = 2.5, a projection of 3.0 gives Ceiling(0.7) = 1 and thus 0.5, and −1.25 gives
        // Ceiling(−1) = −1 and thus +1.25.
        return projection - magnitude * System.Math.Ceiling(projection / magnitude - 0.5);
    }

    private static AtomStrainMeasure FromDeformation(double[,] f, int matched, int rejected, StrainTemplate kind)
    {
        double[,] uInverse = new double[3, 3];
        if (!Stretch(f, out double[,] c, out double[,] u, uInverse))
            return AtomStrainMeasure.Undefined with { Matched = matched, Rejected = rejected };

        // Lagrange strain comes straight from C: F = diag(1.1, 1, 1) gives C₁₁ = 1.21 and E₁₁ =
        // 0.105, while the Biot strain of the same F is 0.1.
        SymmetricTensor lagrange = new SymmetricTensor((c[0, 0] - 1) / 2, (c[1, 1] - 1) / 2, (c[2, 2] - 1) / 2, c[0, 1] / 2, c[0, 2] / 2, c[1, 2] / 2);

        return new AtomStrainMeasure(Biot(u), lagrange, RotationVector(f, uInverse), matched, rejected, kind);
    }

    /// <summary>The rigid part of the deformation gradient, as a rotation vector.</summary>
    private static DefectVector RotationVector(double[,] f, double[,] uInverse)
    {
        double[,] r = new double[3, 3];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                r[i, j] = f[i, 0] * uInverse[0, j] + f[i, 1] * uInverse[1, j] + f[i, 2] * uInverse[2, j];

        // The axial vector of the skew part (R − Rᵀ)/2 points along the rotation axis with length
        // sin θ.
        DefectVector axis = new DefectVector((r[2, 1] - r[1, 2]) / 2, (r[0, 2] - r[2, 0]) / 2, (r[1, 0] - r[0, 1]) / 2);
        double sine = axis.Length;
        if (!(sine > 0))
            return DefectVector.Zero;

        // atan2 of sin θ and cos θ = (tr R − 1)/2 gives θ in [0, π]. A 90° turn about z has axial
        // vector (0, 0, 1) and trace 1, so θ = π/2 and the result is (0, 0, π/2).
        double angle = System.Math.Atan2(sine, (r[0, 0] + r[1, 1] + r[2, 2] - 1) / 2);
        return angle / sine * axis;
    }

    /// <summary>
    /// The deformation gradient mapping the template arrangement onto the neighbour vectors measured in the
    /// crystal, or null where there are too few matched pairs or the template is too direction-poor to
    /// invert.
    /// </summary>
    private static double[,]? Deformation(List<DefectVector> template, List<DefectVector> current, double match, out int pairs)
    {
        pairs = 0;
        if (template.Count == 0)
            return null;

        double[,] matrix = new double[3, 3];
        double[,] quadratic = new double[3, 3];

        // Each current vector is paired with the nearest template vector, compared without any
        // rotation applied. Matches therefore appear only while the deformation moves a neighbour
        // less than match, and several current vectors may pair with one template vector.
        foreach (DefectVector d in current)
        {
            DefectVector best = template[0];
            double bestDistance = d.DistanceTo(best);
            for (int i = 1; i < template.Count; i++)
            {
                double distance = d.DistanceTo(template[i]);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = template[i];
                }
            }

            if (bestDistance > match)
                continue;

            pairs++;
            // With M = Σ d·rᵀ and Q = Σ r·rᵀ, F = M·Q⁻¹ is the least-squares gradient minimising Σ
            // |d − F·r|² over the matched pairs.
            AddOuter(matrix, d, best);
            AddOuter(quadratic, best, best);
        }

        // pairs keeps the count even on this null return, so the caller can still record it.
        if (pairs < MinimumPairs)
            return null;

        MatrixMethods.SymmetricEigen(new MatrixArrays(quadratic), out double[] principal, out MatrixArrays eigenvectors, 50);
        // The checks treat principal[0] as the smallest and principal[2] as the largest eigenvalue
        // of Q. A template lying in one plane has a zero smallest eigenvalue and fails.
        // Eigenvalues 1, 2 and 12 also fail, since 1 < 0.1 × 12; NaN fails too.
        if (!(principal[0] >= MinimumConditioning * principal[2] && principal[2] > 0))
            return null;

        // Q⁻¹ = V·diag(1/λ)·Vᵀ, applied after M.
        double[,] inverse = new double[3, 3];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
            {
                double sum = 0;
                for (int k = 0; k < 3; k++)
                    sum += eigenvectors[i, k] * eigenvectors[j, k] / principal[k];
                inverse[i, j] = sum;
            }

        double[,] f = new double[3, 3];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                f[i, j] = matrix[i, 0] * inverse[0, j] + matrix[i, 1] * inverse[1, j] + matrix[i, 2] * inverse[2, j];

        return f;
    }

    private static void AddOuter(double[,] m, DefectVector u, DefectVector v)
    {
        double[] a = { u.X, u.Y, u.Z };
        double[] b = { v.X, v.Y, v.Z };
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                m[i, j] += a[i] * b[j];
    }

    /// <summary>The Biot strain (U − I) of the deformation gradient, or NaN where C = Fᵀ·F is not positive definite.</summary>
    internal static SymmetricTensor BiotStrain(double[,] f) => Stretch(f, out double[,] _, out double[,] u, null) ? Biot(u) : SymmetricTensor.NaN;

    private static SymmetricTensor Biot(double[,] u)
        => new SymmetricTensor(u[0, 0] - 1, u[1, 1] - 1, u[2, 2] - 1, (u[0, 1] + u[1, 0]) / 2, (u[0, 2] + u[2, 0]) / 2, (u[1, 2] + u[2, 1]) / 2);

    /// <summary>
    /// Splits the deformation gradient by the polar decomposition, through the symmetric eigendecomposition
    /// of C = Fᵀ·F. Returns false where C is not positive definite, which means the gradient is not an
    /// admissible deformation measure.
    /// </summary>
    private static bool Stretch(double[,] f, out double[,] c, out double[,] u, double[,]? uInverse)
    {
        c = new double[3, 3];
        u = new double[3, 3];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                c[i, j] = f[0, i] * f[0, j] + f[1, i] * f[1, j] + f[2, i] * f[2, j];

        MatrixMethods.SymmetricEigen(new MatrixArrays(c), out double[] principal, out MatrixArrays vectors, 50);

        // C is positive semidefinite for any real F. A smallest eigenvalue that is zero (a
        // singular F), negative through rounding, or NaN stops here, before the square roots and
        // the division for U⁻¹.
        if (!(principal[0] > 0))
            return false;

        // U = V·diag(√λ)·Vᵀ, the symmetric positive definite square root of C.
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
            {
                double sum = 0;
                for (int k = 0; k < 3; k++)
                    sum += vectors[i, k] * vectors[j, k] * System.Math.Sqrt(principal[k]);
                u[i, j] = sum;
            }

        // U⁻¹ reuses the eigenvectors with 1/√λ and is built only when a buffer is passed;
        // BiotStrain passes null because it needs no rotation.
        if (uInverse is not null)
        {
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < 3; k++)
                        sum += vectors[i, k] * vectors[j, k] / System.Math.Sqrt(principal[k]);
                    uInverse[i, j] = sum;
                }
        }

        return true;
    }

    /// <summary>
    /// Positions binned on a cubic grid whose cell side is the cutoff. Every atom within the cutoff of a
    /// position lies in the 3×3×3 block of cells around that position, so a query visits at most 27 cells.
    /// </summary>
    private sealed class NeighbourGrid
    {
        private readonly IReadOnlyList<DefectVector> points;
        private readonly double radius;
        /// <summary>
        /// Keyed by integer cell coordinates; only occupied cells have an entry, holding the
        /// indices of their points.
        /// </summary>
        private readonly Dictionary<(long, long, long), List<int>> cells = new Dictionary<(long, long, long), List<int>>();

        public NeighbourGrid(IReadOnlyList<DefectVector> points, double radius)
        {
            this.points = points;
            this.radius = radius;
            for (int i = 0; i < points.Count; i++)
            {
                (long, long, long) key = Key(points[i]);
                if (!cells.TryGetValue(key, out List<int>? list))
                    cells[key] = list = new List<int>();
                list.Add(i);
            }
        }

        /// <summary>
        /// Floor rather than truncation keeps cells one radius wide across zero: x = −0.5 with
        /// radius 3 falls in cell −1, not 0.
        /// </summary>
        private (long, long, long) Key(DefectVector p) => ((long)System.Math.Floor(p.X / radius), (long)System.Math.Floor(p.Y / radius), (long)System.Math.Floor(p.Z / radius));

        /// <summary>Appends <paramref name="output" /> with the vectors from point <paramref name="i" /> to every other point within the cutoff.</summary>
        public void Neighbours(int i, List<DefectVector> output)
        {
            DefectVector p = points[i];
            // A non-finite point gets no neighbours, so its list stays empty and its deformation
            // comes out undefined.
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z))
                return;

            (long cx, long cy, long cz) = Key(p);

            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                    for (long dz = -1; dz <= 1; dz++)
                    {
                        if (!cells.TryGetValue((cx + dx, cy + dy, cz + dz), out List<int>? list))
                            continue;

                        foreach (int j in list)
                        {
                            // Only the point itself is skipped; another point at the same position
                            // still adds a zero vector.
                            if (j == i)
                                continue;
                            DefectVector d = points[j] - p;
                            // The 27 cells also hold points farther than the radius, so the exact
                            // distance decides; a vector exactly at the radius counts.
                            if (d.Length <= radius)
                                output.Add(d);
                        }
                    }
        }
    }
}
