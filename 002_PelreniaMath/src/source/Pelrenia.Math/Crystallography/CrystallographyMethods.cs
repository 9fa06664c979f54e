namespace Pelrenia.Math;

using BaseLibrary.Math;
using Pelrenia.Math.Matrix;

/// <summary>
/// Methods for crystallographic calculations, including lattice parameters, vectors, and chemical data.
/// </summary>
public static class CrystallographyMethods
{
    /// <summary>
    /// Builds the 3x3 metric tensor from lattice parameters (G = matrix of a_i . a_j).
    /// </summary>
    /// <param name="cell">Cell parameters: a, b, c, alpha, beta, gamma (angles in degrees).</param>
    /// <returns>Metric tensor as iMatrix 3x3.</returns>
    public static iMatrix BuildMetric(ReadOnlySpan<double> cell)
    {
        // Slots 0–2 hold the lengths a, b and c, and slots 3–5 hold the angle cosines, so the loop
        // below reads both from one array. An angle of exactly 90 gives an exact 0 instead of
        // Cos(π/2) ≈ 6e-17, so right-angle entries of G come out exactly zero.
        double[] cos = [cell[0], cell[1], cell[2],
            cell[3] == 90.0 ? 0.0 : System.Math.Cos(MathMethods.Radians(cell[3])),
            cell[4] == 90.0 ? 0.0 : System.Math.Cos(MathMethods.Radians(cell[4])),
            cell[5] == 90.0 ? 0.0 : System.Math.Cos(MathMethods.Radians(cell[5]))];

        // Only entries with i ≤ j are computed; the rest are filled by mirroring.
        iMatrix GP = new MatrixArrays(3, 3);

        for (int i = 0; i < 3; i++)
        {
            for (int j = i; j < 3; j++)
            {
                GP[i, j] = cos[i] * cos[j];
                if (i != j)
                {
                    // The slot index 6 − (i + j) picks the angle between the pair of axes: (0,1)
                    // gives slot 5 (γ), (0,2) gives slot 4 (β) and (1,2) gives slot 3 (α).
                    // Diagonal entries skip this step and keep a², b² and c².
                    if (cos[(cos.Length - (i + j))] == 0)
                    {
                        GP[i, j] = 0;
                    }
                    else
                    {
                        GP[i, j] *= cos[(cos.Length - (i + j))];
                    }
                }

                // Mirrors each upper-triangle entry, so G is symmetric by construction.
                GP[j, i] = GP[i, j];
            }
        }

        return GP;
    }

    /// <summary>Builds the 3×3 metric tensor G as a 2-D array from direct lattice constants.</summary>
    /// <param name="lattice">Six lattice parameters [a, b, c, α, β, γ] with angles in degrees.</param>
    /// <returns>Dense metric tensor G_ij = a_i·a_j.</returns>
    public static double[,] MetricArray(double[] lattice)
    {
        // Unlike BuildMetric there is no exact-90 shortcut, so a right angle leaves an
        // off-diagonal term of about 6e-17·a·b rather than 0.
        double alphaCos = System.Math.Cos(lattice[3] * System.Math.PI / 180);
        double betaCos = System.Math.Cos(lattice[4] * System.Math.PI / 180);
        double gammaCos = System.Math.Cos(lattice[5] * System.Math.PI / 180);

        return new double[,]
        {
            { lattice[0] * lattice[0], lattice[0] * lattice[1] * gammaCos, lattice[0] * lattice[2] * betaCos },
            { lattice[0] * lattice[1] * gammaCos, lattice[1] * lattice[1], lattice[1] * lattice[2] * alphaCos },
            { lattice[0] * lattice[2] * betaCos, lattice[1] * lattice[2] * alphaCos, lattice[2] * lattice[2] },
        };
    }

    /// <summary>Clamps a cosine value to [−1, 1] and converts the result to degrees.</summary>
    /// <param name="cos">Adimensional cosine value.</param>
    /// <returns>Angle in degrees, or NaN for a NaN input.</returns>
    public static double AngleFromCosineDegrees(double cos)
        => System.Math.Acos(System.Math.Clamp(cos, -1.0, 1.0)) * 180.0 / System.Math.PI;

    /// <summary>Evaluates the metric dot product a·b for components expressed in a given coordinate system.</summary>
    /// <param name="g">Metric tensor of the reference coordinate system.</param>
    /// <param name="ux">First vector x component.</param>
    /// <param name="uy">First vector y component.</param>
    /// <param name="uz">First vector z component.</param>
    /// <param name="wx">Second vector x component.</param>
    /// <param name="wy">Second vector y component.</param>
    /// <param name="wz">Second vector z component.</param>
    /// <returns>Metric dot product.</returns>
    public static double MetricDot(double[,] g,
        double ux, double uy, double uz, double wx, double wy, double wz)
        => g[0, 0] * ux * wx + g[1, 1] * uy * wy + g[2, 2] * uz * wz
           + g[0, 1] * (ux * wy + uy * wx) + g[0, 2] * (ux * wz + uz * wx) + g[1, 2] * (uy * wz + uz * wy);

    /// <summary>Computes the norm |v| = √(v·G·v) of a vector in a generic lattice.</summary>
    /// <param name="g">Metric tensor.</param>
    /// <param name="x">Vector x component.</param>
    /// <param name="y">Vector y component.</param>
    /// <param name="z">Vector z component.</param>
    /// <returns>Vector norm.</returns>
    public static double MetricLength(double[,] g, double x, double y, double z)
        => System.Math.Sqrt(System.Math.Max(0, g[0, 0] * x * x + g[1, 1] * y * y + g[2, 2] * z * z
            + 2d * (g[0, 1] * x * y + g[0, 2] * x * z + g[1, 2] * y * z)));

    /// <summary>
    /// Calculates the unit cell volume using the standard triple-product formula.
    /// </summary>
    /// <param name="a">Unit cell dimension along the a-axis.</param>
    /// <param name="b">Unit cell dimension along the b-axis.</param>
    /// <param name="c">Unit cell dimension along the c-axis.</param>
    /// <param name="alphaDeg">Angle between b and c vectors in degrees.</param>
    /// <param name="betaDeg">Angle between a and c vectors in degrees.</param>
    /// <param name="gammaDeg">Angle between a and b vectors in degrees.</param>
    /// <returns>Volume of the unit cell.</returns>
    public static double CalculeVolumeCell(double a, double b, double c, double alphaDeg, double betaDeg, double gammaDeg)
    {
        double alpha = MathMethods.Radians(alphaDeg);
        double beta = MathMethods.Radians(betaDeg);
        double gamma = MathMethods.Radians(gammaDeg);

        // Angles that cannot close a cell make the radicand negative, and the result is NaN.
        // Example: a = b = c = 2 with all angles at 90 gives about 8.
        return a * b * c * System.Math.Sqrt(1 - System.Math.Pow(System.Math.Cos(alpha), 2) - System.Math.Pow(System.Math.Cos(beta), 2) - System.Math.Pow(System.Math.Cos(gamma), 2) + 2 * System.Math.Cos(alpha) * System.Math.Cos(beta) * System.Math.Cos(gamma));
    }

    /// <summary>
    /// Calculates the d-spacing between Miller indices sets given reciprocal lattice parameters.
    /// </summary>
    /// <param name="hkl">Miller indices [h, k, l].</param>
    /// <param name="as0">Reciprocal lattice parameter a*.</param>
    /// <param name="bs">Reciprocal lattice parameter b*.</param>
    /// <param name="cs">Reciprocal lattice parameter c*.</param>
    /// <param name="cosAlphaS">Cosine of reciprocal angle alpha.</param>
    /// <param name="cosBetaS">Cosine of reciprocal angle beta.</param>
    /// <param name="cosGammaS">Cosine of reciprocal angle gamma.</param>
    /// <returns>d-spacing (Å) between planes with given Miller indices.</returns>
    public static double CalculeD(int[] hkl, double as0, double bs, double cs, double cosAlphaS, double cosBetaS, double cosGammaS)
    {
        // All-zero hkl makes the root 0 and the result +Infinity. Example: a cubic cell with a = 4
        // has a* = 0.25, so (1 0 0) gives d = 1/0.25 = 4.
        return 1 / System.Math.Sqrt(System.Math.Pow((hkl[0] * as0), 2) + System.Math.Pow((hkl[1] * bs), 2) + System.Math.Pow((hkl[2] * cs), 2) + 2 * hkl[0] * hkl[1] * as0 * bs * cosGammaS + 2 * hkl[0] * hkl[2] * as0 * cs * cosBetaS + 2 * hkl[1] * hkl[2] * bs * cs * cosAlphaS);
    }

    /// <summary>
    /// Converts Miller indices to a direction in the reciprocal lattice using metric matrix.
    /// </summary>
    /// <param name="hkl">Miller indices [h, k, l].</param>
    /// <param name="GS">Metric matrix for the reciprocal lattice.</param>
    /// <returns>Direction vector [x, y, z] (GS · hkl).</returns>
    public static double[] Direction(this int[] hkl, iMatrix GS)
    {
        // hkl becomes a single 3×1 column.
        iMatrix h = MatrixArrays.FromColumnArrays([hkl.ToDouble()]);

        // GS must be 3×3. The product is a 3×1 column, which is read back as a flat array.
        iMatrix d = MatrixMethods.Multiply(GS, h);
        return [d[0, 0], d[1, 0], d[2, 0]];
    }

    /// <summary>
    /// Calculates the distance between two sites in fractional coordinates using
    /// the metric-tensor form d² = Δᵀ·G·Δ (cell lengths appear only through G,
    /// so the relation is exact for any lattice — triclinic included).
    /// </summary>
    /// <param name="frac1">Fractional coordinates of the first point.</param>
    /// <param name="frac2">Fractional coordinates of the second point.</param>
    /// <param name="g">Metric tensor G of the cell.</param>
    /// <param name="minimumImage">
    /// When true, resolves the separation with the minimum-image convention so periodic
    /// image neighbours are found even in very small or highly skewed cells.
    /// </param>
    /// <returns>Distance in Angstroms.</returns>
    public static double CalculeDistance(double[] frac1, double[] frac2, iMatrix g, bool minimumImage = false)
    {
        // Without the minimum-image step this is the raw difference. Sites at 0.05 and 0.95 along
        // a are 0.9·a apart here, not 0.1·a.
        double[] delta =
        [
            frac1[0] - frac2[0],
            frac1[1] - frac2[1],
            frac1[2] - frac2[2],
        ];

        if (minimumImage)
        {
            // Fold each fractional component into [-0.5, 0.5] and check the surrounding images,
            // keeping the closest one.
            delta = MinimumImageDelta(delta, g);
        }

        // Example: a cubic G with a = 4 and delta [0.5, 0, 0] gives √(16·0.25) = 2.
        return System.Math.Sqrt(QuadraticForm(delta, g));
    }

    /// <summary>
    /// Calculates the distance between two sites in fractional coordinates by resolving
    /// the separation with the minimum-image convention and measuring it through the metric
    /// tensor (d² = Δᵀ·G·Δ).
    /// </summary>
    /// <param name="frac1">Fractional coordinates of the first point.</param>
    /// <param name="frac2">Fractional coordinates of the second point.</param>
    /// <param name="g">Metric tensor G of the cell.</param>
    /// <returns>Distance in Angstroms between the two sites.</returns>
    public static double CalculeBondDistance(double[] frac1, double[] frac2, iMatrix g)
        => CalculeDistance(frac1, frac2, g, minimumImage: true);

    /// <summary>
    /// Calculates the angle (degrees) at the central site between the vectors to two neighbour
    /// sites, using the metric-weighted dot product so the angle remains meaningful in
    /// non-orthogonal cells.
    /// </summary>
    /// <param name="center">Fractional coordinates of the central site.</param>
    /// <param name="neighbor1">Fractional coordinates of the first neighbour.</param>
    /// <param name="neighbor2">Fractional coordinates of the second neighbour.</param>
    /// <param name="g">Metric tensor G of the cell.</param>
    /// <param name="minimumImage">When true, resolve each center–neighbour vector with the minimum-image convention.</param>
    /// <returns>Angle in degrees; NaN when either bond is degenerate (near-zero length).</returns>
    public static double CalculeBondAngle(double[] center, double[] neighbor1, double[] neighbor2, iMatrix g, bool minimumImage = true)
    {
        double[] delta1 =
        [
            neighbor1[0] - center[0],
            neighbor1[1] - center[1],
            neighbor1[2] - center[2],
        ];

        double[] delta2 =
        [
            neighbor2[0] - center[0],
            neighbor2[1] - center[1],
            neighbor2[2] - center[2],
        ];

        if (minimumImage)
        {
            // Each bond is folded on its own, so the two neighbours may come from different cell
            // images.
            delta1 = MinimumImageDelta(delta1, g);
            delta2 = MinimumImageDelta(delta2, g);
        }

        double numerator = BilinearForm(delta1, delta2, g);
        double length1 = System.Math.Sqrt(QuadraticForm(delta1, g));
        double length2 = System.Math.Sqrt(QuadraticForm(delta2, g));

        // The 1e-12 threshold applies to the metric length, in the units of G. A neighbour lying
        // on the centre, or on one of its images when minimumImage is set, leaves the angle
        // undefined.
        if (length1 < 1e-12 || length2 < 1e-12)
        {
            return double.NaN;
        }

        double cos = numerator / (length1 * length2);
        // Rounding can push |cos| slightly above 1 for collinear bonds, and Acos would then return
        // NaN.
        if (cos > 1)
        {
            cos = 1;
        }
        else if (cos < -1)
        {
            cos = -1;
        }

        return MathMethods.Degrees(System.Math.Acos(cos));
    }

    /// <summary>
    /// Evaluates the metric quadratic form v^T * g * v for a 3-D vector.
    /// </summary>
    /// <param name="d">Three-component vector.</param>
    /// <param name="g">Metric tensor to evaluate through.</param>
    /// <returns>Quadratic form value (>= 0).</returns>
    public static double QuadraticForm(double[] d, iMatrix g)
        => BilinearForm(d, d, g);

    /// <summary>
    /// Applies the metric tensor to a 3-D vector: m * v.
    /// </summary>
    /// <param name="v">Three-component vector.</param>
    /// <param name="m">3x3 metric tensor.</param>
    /// <returns>Transformed vector.</returns>
    public static double[] MetricProduct(double[] v, iMatrix m)
        => [m[0, 0] * v[0] + m[0, 1] * v[1] + m[0, 2] * v[2],
           m[1, 0] * v[0] + m[1, 1] * v[1] + m[1, 2] * v[2],
           m[2, 0] * v[0] + m[2, 1] * v[1] + m[2, 2] * v[2]];

    /// <summary>
    /// Evaluates the metric bilinear form u^T * g * v for two 3-D vectors.
    /// </summary>
    /// <param name="u">First three-component vector.</param>
    /// <param name="v">Second three-component vector.</param>
    /// <param name="g">Metric tensor to evaluate through.</param>
    /// <returns>Bilinear form value.</returns>
    public static double BilinearForm(double[] u, double[] v, iMatrix g)
        => u[0] * (g[0, 0] * v[0] + g[0, 1] * v[1] + g[0, 2] * v[2])
         + u[1] * (g[1, 0] * v[0] + g[1, 1] * v[1] + g[1, 2] * v[2])
         + u[2] * (g[2, 0] * v[0] + g[2, 1] * v[1] + g[2, 2] * v[2]);

    /// <summary>
    /// Cosine of the metric angle between a direction [uvw] (direct lattice) and a normal to (hkl) (reciprocal lattice).
    /// </summary>
    /// <param name="uvw">Direction indices [u, v, w].</param>
    /// <param name="hkl">Normal indices (h, k, l).</param>
    /// <param name="g">Direct metric tensor G_ij.</param>
    /// <param name="gs">Reciprocal metric tensor G*_ij.</param>
    /// <returns>Cosine of the metric angle, or NaN if either vector is degenerate.</returns>
    public static double CosPhiDirection(int[] uvw, int[] hkl, iMatrix g, iMatrix gs)
    {
        double[] v = uvw.ToDouble();
        // n is the reciprocal vector hkl carried into direct-lattice components by GS, so both v
        // and n are measured with the direct metric g below.
        double[] n = hkl.Direction(gs);

        double lenSqV = QuadraticForm(v, g);
        double lenSqN = QuadraticForm(n, g);
        // A zero or NaN squared length returns NaN instead of dividing by zero. All-zero uvw or
        // hkl ends up here.
        if (lenSqV <= 0 || lenSqN <= 0 || double.IsNaN(lenSqV) || double.IsNaN(lenSqN))
        {
            return double.NaN;
        }

        double numerator = BilinearForm(v, n, g);
        double cos = numerator / System.Math.Sqrt(lenSqV * lenSqN);

        // Same guard as in CalculeBondAngle, keeping the result a valid Acos argument.
        if (cos > 1)
        {
            cos = 1;
        }

        if (cos < -1)
        {
            cos = -1;
        }

        return cos;
    }

    /// <summary>
    /// Apply the minimum-image convention to a fractional displacement, exploring the 27
    /// nearest periodic images.
    /// </summary>
    /// <param name="delta">Raw fractional displacement (frac1 − frac2) in the unit cell.</param>
    /// <param name="g">Metric tensor G of the cell used to score each candidate offset.</param>
    /// <returns>The image of the displacement with the smallest metric length.</returns>
    public static double[] MinimumImageDelta(double[] delta, iMatrix g)
    {
        // Math.Round sends halves to the even integer, so 0.5 folds to 0.5 and 1.5 folds to -0.5.
        // The image search below then decides which sign is kept. Example: 0.9 folds to -0.1.
        double[] folded =
        [
            delta[0] - System.Math.Round(delta[0]),
            delta[1] - System.Math.Round(delta[1]),
            delta[2] - System.Math.Round(delta[2]),
        ];

        double bestQuadraticForm = QuadraticForm(folded, g);
        double[] best = folded;

        // Test the 27 periodic copies around the folded representation; keep the one with the
        // smallest metric distance. This guards against skewed cells where the folded copy is not
        // the real minimum-image neighbour.
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    // The zero offset is the folded vector itself, which is already scored as the
                    // starting best.
                    if (dx == 0 && dy == 0 && dz == 0)
                    {
                        continue;
                    }

                    // Only offsets of -1, 0 or +1 cell per axis around the folded delta are tried.
                    double[] candidate =
                    [
                        folded[0] + dx,
                        folded[1] + dy,
                        folded[2] + dz,
                    ];

                    double candidateLengthSq = QuadraticForm(candidate, g);
                    // The 1e-15 margin means a candidate must be strictly shorter to win. On ties
                    // the folded vector, or the first candidate met in dx, dy, dz order, is kept.
                    if (candidateLengthSq < bestQuadraticForm - 1e-15)
                    {
                        bestQuadraticForm = candidateLengthSq;
                        best = candidate;
                    }
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Converts Miller indices to a direction vector using pre-reduced lattice metric parameters.
    /// </summary>
    /// <param name="hkl">Miller indices [h, k, l].</param>
    /// <param name="GS">Metric tensor for the reciprocal lattice.</param>
    /// <param name="lattice">Crystal lattice type.</param>
    /// <returns>Direction vector [x, y, z].</returns>
    public static double[] DirectionByLattice(this int[] hkl, iMatrix GS, byte lattice)
    {
        double calcu, calcv, calcw, aS1, bS1, cS1, cosAlphaS1, cosBetaS1, cosGammaS1;

        // Each branch reads only the GS entries its lattice keeps nonzero and treats every other
        // entry as zero. An unrecognised lattice code yields a NaN vector.
        switch (lattice)
        {
            case (byte)LatticeType.Triclinic:
                calcu = GS[0, 0];
                aS1 = System.Math.Sqrt(calcu);

                calcv = GS[1, 1];
                bS1 = System.Math.Sqrt(calcv);

                calcw = GS[2, 2];
                cS1 = System.Math.Sqrt(calcw);

                // aS1·bS1·cosGammaS1 equals GS[0,1] again, so this branch is the full product
                // GS·hkl using all six independent entries.
                cosAlphaS1 = GS[1, 2] / (bS1 * cS1);
                cosBetaS1 = GS[0, 2] / (aS1 * cS1);
                cosGammaS1 = GS[0, 1] / (aS1 * bS1);

                return [hkl[0] * GS[0, 0] + hkl[1] * aS1 * bS1 * cosGammaS1 + hkl[2] * aS1 * cS1 * cosBetaS1,
                       hkl[0] * aS1 * bS1 * cosGammaS1 + hkl[1] * GS[1, 1] + hkl[2] * bS1 * cS1 * cosAlphaS1,
                       hkl[0] * aS1 * cS1 * cosBetaS1 + hkl[1] * bS1 * cS1 * cosAlphaS1 + hkl[2] * GS[2, 2]];

            case (byte)LatticeType.Orthorhombic:
                calcu = GS[0, 0];
                calcv = GS[1, 1];
                calcw = GS[2, 2];
                return [hkl[0] * calcu, hkl[1] * calcv, hkl[2] * calcw];

            case (byte)LatticeType.Tetragonal:
                calcu = GS[0, 0];
                calcw = GS[2, 2];
                // The tetragonal branch reuses GS[0,0] for the second axis; GS[1,1] is not read.
                return [hkl[0] * calcu, hkl[1] * calcu, hkl[2] * calcw];

            case (byte)LatticeType.Rhombohedral:
                calcu = GS[0, 0];
                // Takes GS[1,1] and GS[2,2] as equal to GS[0,0], and every off-diagonal entry as
                // equal to GS[1,2].
                cosAlphaS1 = GS[1, 2] / calcu;
                return [(hkl[0] + (hkl[1] + hkl[2]) * cosAlphaS1) * calcu,
                       (hkl[1] + (hkl[0] + hkl[2]) * cosAlphaS1) * calcu,
                       (hkl[2] + (hkl[0] + hkl[1]) * cosAlphaS1) * calcu];

            case (byte)LatticeType.Hexagonal:
                calcu = GS[0, 0];
                calcw = GS[2, 2];
                // GS[0,1] is taken as GS[0,0]/2 rather than read from GS, which matches the 60°
                // reciprocal angle of a hexagonal cell. GS[1,1] is not read.
                return [(hkl[0] + ((1d / 2) * hkl[1])) * calcu,
                       ((1d / 2) * hkl[0] + hkl[1]) * calcu,
                       hkl[2] * calcw];

            case (byte)LatticeType.Cubic:
                calcu = GS[0, 0];
                return [hkl[0] * calcu, hkl[1] * calcu, hkl[2] * calcu];

            case (byte)LatticeType.Monoclinic:
            case (byte)LatticeType.Base_centered_monoclinic:
                calcu = GS[0, 0];
                aS1 = System.Math.Sqrt(calcu);

                calcv = GS[1, 1];
                bS1 = System.Math.Sqrt(calcv);

                calcw = GS[2, 2];
                cS1 = System.Math.Sqrt(GS[2, 2]);

                // Only the β* coupling is kept; GS[0,1] and GS[1,2] are treated as zero.
                cosBetaS1 = GS[0, 2] / (aS1 * cS1);
                return [hkl[0] * calcu + hkl[2] * aS1 * cS1 * cosBetaS1,
                       hkl[1] * calcv,
                       hkl[0] * aS1 * cS1 * cosBetaS1 + hkl[2] * calcw];

            case (byte)LatticeType.C_base_centered_monoclinic:
                calcu = GS[0, 0];
                aS1 = System.Math.Sqrt(calcu);

                calcv = GS[1, 1];
                bS1 = System.Math.Sqrt(calcv);

                calcw = GS[2, 2];
                cS1 = System.Math.Sqrt(calcw);

                // Only the γ* coupling between the first two axes is kept.
                cosGammaS1 = GS[0, 1] / (aS1 * bS1);
                return [hkl[0] * calcu + hkl[1] * aS1 * bS1 * cosGammaS1,
                        hkl[0] * aS1 * bS1 * cosGammaS1 + hkl[1] * calcv,
                        hkl[2] * calcw];

            case (byte)LatticeType.A_base_centered_monoclinic:
                calcu = GS[0, 0];
                aS1 = System.Math.Sqrt(calcu);

                calcv = GS[1, 1];
                bS1 = System.Math.Sqrt(calcv);

                calcw = GS[2, 2];
                cS1 = System.Math.Sqrt(calcw);

                // Only the α* coupling between the second and third axes is kept.
                cosAlphaS1 = GS[1, 2] / (bS1 * cS1);
                return [hkl[0] * calcu,
                        hkl[1] * calcv + hkl[2] * bS1 * cS1 * cosAlphaS1,
                        hkl[1] * bS1 * cS1 * cosAlphaS1 + hkl[2] * calcw];
            default:
                return [double.NaN, double.NaN, double.NaN];
        }
    }

    /// <summary>
    /// Calculates the net electric charge from an enumeration of species,
    /// where each item is (OxidationState, Multiplicity, MultiplicityMetalLacuna).
    /// It sums oxidation * multiplicity * lacuna.
    /// </summary>
    /// <param name="species">Enumeration of tuples: (OxidationState, Multiplicity, MultiplicityMetalLacuna).</param>
    /// <returns>Net electric charge of the species collection.</returns>
    public static double FormalChargeSum(IEnumerable<(double OxidationState, double Multiplicity, double MultiplicityMetalLacuna)> species)
    {
        double total = 0;
        foreach ((double OxidationState, double Multiplicity, double MultiplicityMetalLacuna) in species)
        {
            double ox = OxidationState;
            double mult = Multiplicity;
            double lac = MultiplicityMetalLacuna;
            // Each species contributes oxidation × multiplicity × lacuna, and an empty sequence
            // gives 0. Example: (+3, 2, 1) and (−2, 3, 1) give 6 − 6 = 0.
            total += ox * mult * lac;
        }

        return total;
    }

    /// <summary>
    /// Calculates the scalar product between two vectors in metric space using cell parameters and angles.
    /// </summary>
    /// <param name="vector1">First vector [x, y, z] in fractional coordinates.</param>
    /// <param name="vector2">Second vector [x, y, z] in fractional coordinates.</param>
    /// <param name="a">Unit cell dimension along the a-axis.</param>
    /// <param name="b">Unit cell dimension along the b-axis.</param>
    /// <param name="c">Unit cell dimension along the c-axis.</param>
    /// <param name="cosAlpha">Cosine of angle alpha (between b and c).</param>
    /// <param name="cosBeta">Cosine of angle beta (between a and c).</param>
    /// <param name="cosGamma">Cosine of angle gamma (between a and b).</param>
    /// <returns>Scalar product of the two vectors.</returns>
    public static double CalculeScalarProduct(int[] vector1, int[] vector2, double a, double b, double c, double cosAlpha, double cosBeta, double cosGamma)
    {
        // Same symmetric form as MetricDot, with G built from a, b, c and the cosines. Example:
        // cubic a = 3 with [1 0 0]·[1 1 0] gives 9.
        return vector1[0] * vector2[0] * System.Math.Pow(a, 2) + vector1[1] * vector2[1] * System.Math.Pow(b, 2) + vector1[2] * vector2[2] * System.Math.Pow(c, 2) + (vector1[0] * vector2[1] + vector2[0] * vector1[1]) * a * b * cosGamma + (vector1[0] * vector2[2] + vector2[0] * vector1[2]) * a * c * cosBeta + (vector1[1] * vector2[2] + vector2[1] * vector1[2]) * b * c * cosAlpha;
    }

    /// <summary>Builds a generic metric tensor from cell constants.</summary>
    public static iMatrix Metric(double a, double b, double c, double alpha, double beta, double gamma)
    {
        // Angles are in degrees here, as MetricArray expects, and the result is copied into a
        // MatrixDense.
        double[,] m = MetricArray([a, b, c, alpha, beta, gamma]);
        MatrixDense g = new MatrixDense(3, 3);

        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                g[i, j] = m[i, j];

        return g;
    }

    /// <summary>
    /// Converts a lattice vector in lattice coordinates to Cartesian coordinates using the cell metric.
    /// </summary>
    /// <param name="uvw">[u, v, w] in lattice coordinates.</param>
    /// <param name="G">The metric tensor.</param>
    /// <param name="lattice">The crystal lattice type (<see cref="LatticeType"/>).</param>
    /// <returns>[x, y, z] in Cartesian coordinates.</returns>
    public static double[] PointFromLatticeToCartesian(double[] uvw, iMatrix G, byte lattice)
    {
        LatticeToCartesian(uvw[0], uvw[1], uvw[2], G, lattice, out double x, out double y, out double z);
        return [x, y, z];
    }

    /// <summary>Converts lattice coordinates to Cartesian coordinates without allocating an array.</summary>
    public static void LatticeToCartesian(double u, double v, double w, iMatrix G, byte lattice,
        out double x, out double y, out double z)
    {
        switch (lattice)
        {
            // The triclinic frame puts c along z and b in the y–z plane at angle α from c. a is
            // then placed so that its dot products with b and c match G. cosPhi is the y component
            // of a over a, obtained from a·b = ab·cosγ.
            case (byte)LatticeType.Triclinic:
            {
                double a = System.Math.Sqrt(G[0, 0]);
                double b = System.Math.Sqrt(G[1, 1]);
                double c = System.Math.Sqrt(G[2, 2]);
                double cosAlpha = G[1, 2] / (b * c);
                double sinAlpha = System.Math.Sqrt(1 - System.Math.Pow(cosAlpha, 2));
                double cosBeta = G[0, 2] / (a * c);
                double cosGamma = G[0, 1] / (a * b);
                double cosPhi = (cosGamma - cosAlpha * cosBeta) / sinAlpha;
                // Max(0, …) stops rounding from taking the root of a small negative value when a
                // lies almost in the y–z plane.
                double sinPhi = System.Math.Sqrt(System.Math.Max(0, 1 - cosBeta * cosBeta - cosPhi * cosPhi));
                x = u * a * sinPhi; y = u * a * cosPhi + v * b * sinAlpha;
                z = u * a * cosBeta + v * b * cosAlpha + w * c;
                return;
            }

            // Off-diagonal entries of G are not read, so the three axes are taken as orthogonal.
            case (byte)LatticeType.Orthorhombic:
            case (byte)LatticeType.Tetragonal:
            case (byte)LatticeType.Cubic:
            {
                double a = System.Math.Sqrt(G[0, 0]);
                double b = System.Math.Sqrt(G[1, 1]);
                double c = System.Math.Sqrt(G[2, 2]);
                x = u * a; y = v * b; z = w * c;
                return;
            }

            case (byte)LatticeType.Rhombohedral:
            {
                double q = System.Math.Sqrt(G[0, 0]);
                double cosAlpha = G[1, 2] / (q * q);
                // The threefold axis lies along z. Each basis vector has z component nU and
                // in-plane length nQ, with nQ² + nU² = q². The x and y formulas place the three
                // in-plane projections 120° apart.
                double f = 2d / 3 * (1 - cosAlpha);
                double nQ = q * System.Math.Sqrt(f);
                double nU = q * System.Math.Sqrt(1 - f);
                x = (2 * v - u - w) / 2 * nQ;
                y = (w - u) * System.Math.Sqrt(3) / 2 * nQ;
                z = (u + v + w) * nU;
                return;
            }
            case (byte)LatticeType.Hexagonal:
            {
                double a = System.Math.Sqrt(G[0, 0]);
                double c = System.Math.Sqrt(G[2, 2]);
                // a sits at the fixed 120° setting and b lies along y. The length of b is taken
                // from G[0,0]; G[1,1] is not read.
                double cosP = -0.5, sinP = System.Math.Sqrt(3) / 2;
                x = u * a * sinP; y = u * a * cosP + v * a; z = w * c;
                return;
            }

            // This frame differs from the others: a lies along y, c lies in the x–y plane at angle
            // β from a, and b lies along z.
            case (byte)LatticeType.Monoclinic:
            case (byte)LatticeType.Base_centered_monoclinic:
            {
                double a = System.Math.Sqrt(G[0, 0]);
                double c = System.Math.Sqrt(G[2, 2]);
                double cosBeta = G[0, 2] / (a * c);
                double sinBeta = System.Math.Sqrt(1 - System.Math.Pow(cosBeta, 2));
                x = w * c * sinBeta; y = u * a + w * c * cosBeta; z = v * System.Math.Sqrt(G[1, 1]);
                return;
            }
            // Here γ is the only non-90 angle: a and b lie in the x–y plane and c lies along z.
            case (byte)LatticeType.C_base_centered_monoclinic:
            {
                double a = System.Math.Sqrt(G[0, 0]);
                double b = System.Math.Sqrt(G[1, 1]);
                double cosGamma = G[0, 1] / (a * b);
                double sinGamma = System.Math.Sqrt(1 - System.Math.Pow(cosGamma, 2));
                x = u * a * sinGamma; y = u * a * cosGamma + v * b; z = w * System.Math.Sqrt(G[2, 2]);
                return;
            }
            // Here α is the only non-90 angle: b and c lie in the x–y plane and a lies along z.
            case (byte)LatticeType.A_base_centered_monoclinic:
            {
                double b = System.Math.Sqrt(G[1, 1]);
                double c = System.Math.Sqrt(G[2, 2]);
                double cosAlpha = G[1, 2] / (b * c);
                double sinAlpha = System.Math.Sqrt(1 - System.Math.Pow(cosAlpha, 2));
                x = v * b * sinAlpha; y = v * b * cosAlpha + w * c; z = u * System.Math.Sqrt(G[0, 0]);
                return;
            }
            default:
                x = double.NaN;
                y = double.NaN;
                z = double.NaN;
                return;
        }
    }

    /// <summary>
    /// Converts a Cartesian vector or direction to lattice coordinates [u, v, w] in direct space using the given metric and lattice type.
    /// </summary>
    /// <param name="xyz">[x, y, z] in Cartesian coordinates.</param>
    /// <param name="G">The metric tensor.</param>
    /// <param name="lattice">The crystal lattice type (<see cref="LatticeType"/>).</param>
    /// <returns>Lattice coordinates [u, v, w] in direct space.</returns>
    public static double[] PointFromCartesianToLattice(double[] xyz, iMatrix G, byte lattice)
    {
        double u, v, w;
        switch (lattice)
        {
            case (byte)LatticeType.Triclinic:
            {
                double a = System.Math.Sqrt(G[0, 0]);
                double b = System.Math.Sqrt(G[1, 1]);
                double c = System.Math.Sqrt(G[2, 2]);
                double cosAlpha = G[1, 2] / (b * c);
                double sinAlpha = System.Math.Sqrt(1 - System.Math.Pow(cosAlpha, 2));
                double cosBeta = G[0, 2] / (a * c);
                double cosGamma = G[0, 1] / (a * b);
                double cosPhi = (cosGamma - cosAlpha * cosBeta) / sinAlpha;
                double sinPhi = System.Math.Sqrt(System.Math.Max(0, 1 - cosBeta * cosBeta - cosPhi * cosPhi));
                // Inverts the triclinic frame of LatticeToCartesian by back substitution: u comes
                // from x, then v from y, then w from z. Each step therefore needs the one before
                // it.
                u = xyz[0] / (a * sinPhi);
                v = (xyz[1] - u * a * cosPhi) / (b * sinAlpha);
                w = (xyz[2] - u * a * cosBeta - v * b * cosAlpha) / c;
                break;
            }

            case (byte)LatticeType.Orthorhombic:  // u = a, v = b, w = c
            case (byte)LatticeType.Tetragonal:
            case (byte)LatticeType.Cubic:
            {
                double a = System.Math.Sqrt(G[0, 0]);
                double b = System.Math.Sqrt(G[1, 1]);
                double c = System.Math.Sqrt(G[2, 2]);
                u = xyz[0] / a;
                v = xyz[1] / b;
                w = xyz[2] / c;
                break;
            }

            case (byte)LatticeType.Rhombohedral:
            {
                double q = System.Math.Sqrt(G[0, 0]);
                double cosAlpha = G[1, 2] / (q * q);
                double f = 2d / 3 * (1 - cosAlpha);
                double nQ = q * System.Math.Sqrt(f);
                double nU = q * System.Math.Sqrt(1 - f);
                // These are the rows of the inverse of the rhombohedral map. Summing u, v and w
                // cancels the x and y terms and leaves z/nU.
                u = -xyz[0] / (3 * nQ) - xyz[1] / (System.Math.Sqrt(3) * nQ) + xyz[2] / (3 * nU);
                v = 2 * xyz[0] / (3 * nQ) + xyz[2] / (3 * nU);
                w = -xyz[0] / (3 * nQ) + xyz[1] / (System.Math.Sqrt(3) * nQ) + xyz[2] / (3 * nU);
                break;
            }

            case (byte)LatticeType.Hexagonal:
            {
                double a = System.Math.Sqrt(G[0, 0]);
                double c = System.Math.Sqrt(G[2, 2]);
                double cosP = -0.5, sinP = System.Math.Sqrt(3) / 2;
                u = xyz[0] * 1 / (a * sinP);
                // u comes from x alone, and v then removes the y contribution a·u·cosP that u
                // carries.
                v = -xyz[0] * 1 / a * (cosP / sinP) + xyz[1] * 1 / a;
                w = xyz[2] * 1 / c;
                break;
            }

            case (byte)LatticeType.Monoclinic:
            case (byte)LatticeType.Base_centered_monoclinic:
            {
                double a = System.Math.Sqrt(G[0, 0]);
                double b = System.Math.Sqrt(G[1, 1]);
                double c = System.Math.Sqrt(G[2, 2]);
                double cosBeta = G[0, 2] / (a * c);
                double sinBeta = System.Math.Sqrt(1 - System.Math.Pow(cosBeta, 2));
                w = xyz[0] / (c * sinBeta);
                // When cosBeta is exactly 0, a·sinBeta/cosBeta is infinite and this term becomes
                // zero, which gives the orthogonal result.
                u = -xyz[0] / (a * sinBeta / cosBeta) + xyz[1] / a;
                v = xyz[2] / b;
                break;
            }
            case (byte)LatticeType.C_base_centered_monoclinic:
            {
                double a = System.Math.Sqrt(G[0, 0]);
                double b = System.Math.Sqrt(G[1, 1]);
                double c = System.Math.Sqrt(G[2, 2]);
                double cosGamma = G[0, 1] / (a * b);
                double sinGamma = System.Math.Sqrt(1 - System.Math.Pow(cosGamma, 2));
                u = xyz[0] / (a * sinGamma);
                // The same infinite-divisor behaviour applies when cosGamma is exactly 0.
                v = -xyz[0] / (b * sinGamma / cosGamma) + xyz[1] / b;
                w = xyz[2] / c;
                break;
            }
            case (byte)LatticeType.A_base_centered_monoclinic:
            {
                double a = System.Math.Sqrt(G[0, 0]);
                double b = System.Math.Sqrt(G[1, 1]);
                double c = System.Math.Sqrt(G[2, 2]);
                double cosAlpha = G[1, 2] / (b * c);
                double sinAlpha = System.Math.Sqrt(1 - System.Math.Pow(cosAlpha, 2));
                u = xyz[2] / a;
                v = xyz[0] / (b * sinAlpha);
                // The same infinite-divisor behaviour applies when cosAlpha is exactly 0.
                w = -xyz[0] / (c * sinAlpha / cosAlpha) + xyz[1] / c;
                break;
            }
            default:
                u = double.NaN;
                v = double.NaN;
                w = double.NaN;
                break;
        }

        return [u, v, w];
    }

    /// <summary>
    /// Returns the 3×3 matrix whose columns are the Cartesian coordinates (in Å) of the three lattice basis vectors
    /// â = [1,0,0], b̂ = [0,1,0], ĉ = [0,0,1] in lattice coordinates, in the same Cartesian frame used by
    /// <see cref="LatticeToCartesian"/>. Direction indices transform as u_new = M * u without any volume factor
    /// (because the lattice unit vectors themselves serve as the coordinate basis).
    /// </summary>
    /// <param name="g">Cell metric tensor consistent with the conventional cell representation.</param>
    /// <param name="lattice">Lattice (Bravais) type code from <see cref="LatticeType"/>.</param>
    /// <returns>3×3 matrix M with M[i,j] = i-th Cartesian component of the j-th basis vector.</returns>
    public static double[,] CartesianBasis(iMatrix g, byte lattice)
    {
        double[,] m = new double[3, 3];

        for (int j = 0; j < 3; j++)
        {
            // Feeding the unit vectors [1 0 0], [0 1 0] and [0 0 1] through the linear map gives
            // its columns. Example: cubic a = 2 gives diag(2, 2, 2).
            LatticeToCartesian(j == 0 ? 1d : 0d, j == 1 ? 1d : 0d, j == 2 ? 1d : 0d, g, lattice,
                out double bx, out double by, out double bz);
            m[0, j] = bx;
            m[1, j] = by;
            m[2, j] = bz;
        }

        return m;
    }

    /// <summary>
    /// Returns the inverse of <see cref="CartesianBasis"/>, which transforms a Cartesian (or any
    /// linear) combination of direct-lattice basis vectors into the corresponding fractional /
    /// lattice-coordinate vector. Direction indices transform as u_new = M⁻¹ * u.
    /// </summary>
    public static double[,] CartesianBasisInverse(iMatrix g, byte lattice)
    {
        double[,] m = new double[3, 3];
        for (int j = 0; j < 3; j++)
        {
            // Maps the Cartesian unit vectors back. Because both conversions are linear, M⁻¹·M is
            // the identity for any lattice code that both conversions handle. Example: cubic a = 2
            // gives diag(0.5, 0.5, 0.5).
            double[] col = PointFromCartesianToLattice(
                [j == 0 ? 1d : 0d, j == 1 ? 1d : 0d, j == 2 ? 1d : 0d],
                g, lattice);
            for (int i = 0; i < 3; i++)
            {
                m[i, j] = col[i];
            }
        }

        return m;
    }
}
