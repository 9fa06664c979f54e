using System.Globalization;
using System.Text;

namespace Pelrenia.Crystallography
{
    using Math = System.Math;

    /// <summary>
    /// Identifies a symmetry operation's geometric character from its matrix alone.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The operation's rotation type and order decide its kind. The intrinsic part of the
    /// translation, the mean of the translations swept out by the operation's powers, is the
    /// screw or glide vector; what remains is the location part, from which the element's
    /// position is solved.
    /// </para>
    /// <list type="bullet">
    /// <item>identity and pure translation;</item>
    /// <item>rotation and screw rotation;</item>
    /// <item>rotoinversion;</item>
    /// <item>inversion centre, mirror plane and glide plane.</item>
    /// </list>
    /// <para>
    /// The location is found by pinning one coordinate per direction of the element (the axis of
    /// a rotation, the plane of a mirror or glide) to zero and solving the operation's affine
    /// action for the remaining coordinates.
    /// </para>
    /// </remarks>
    public static class SymmetryOperationAnalyzer
    {
        /// <summary>
        /// The denominator translations are reduced over before being read as a fraction.
        /// </summary>
        /// <remarks>
        /// Translations are rounded to the nearest multiple of <c>1/48</c>.
        /// </remarks>
        private const int SnapDenominator = 48;

        /// <summary>
        /// Describes an operation as geometry rather than as numbers.
        /// </summary>
        /// <param name="op">The operation; retained on the result.</param>
        /// <returns>
        /// The operation's kind, axis direction, screw or glide vector, a location for it, and the
        /// two symbols a figure or report needs.
        /// </returns>
        public static SymmetryOperationDescription Describe(SymmetryOperation op)
        {
            ArgumentNullException.ThrowIfNull(op);

            int type = op.RotationType;
            int order = op.RotationOrder;
            int determinant = op.Determinant;
            double[] translation = op.GetTranslation();
            // The intrinsic part is taken before the kind is known, since every branch reports it.
            // What the translation keeps after removing it is the location part. Both are snapped
            // to 48ths, so later zero tests and fractions agree.
            double[] intrinsic = IntrinsicPart(op, order);
            double[] offset =
            [
                Snap(translation[0] - intrinsic[0]),
                Snap(translation[1] - intrinsic[1]),
                Snap(translation[2] - intrinsic[2]),
            ];

            // Pure translations and the identity carry no axis at all.
            if (type == 1)
            {
                if (op.HasZeroTranslation)
                {
                    return Build(op, SymmetryElementKind.Identity, type, order, 0, null,
                        intrinsic, offset, "1", string.Empty, "identity");
                }

                string v = Vector(translation);
                return Build(op, SymmetryElementKind.Translation, type, order, 0, null,
                    intrinsic, offset, $"t({v})", string.Empty, $"translation ({v})");
            }

            int[] axis = AxisDirection(op, determinant);
            string direction = DirectionText(axis);

            if (type == -1)
            {
                // An empty basis pins nothing, so all three coordinates are solved. The centre is
                // the single x with R·x + offset = x.
                double[]? centre = FixedPoint(op, offset, []);
                string location = centre == null ? string.Empty : Point(centre, []);
                return Build(op, SymmetryElementKind.Inversion, type, order, 0, null,
                    intrinsic, offset, "-1", location, $"inversion centre at {location}");
            }

            if (type == -2)
            {
                List<int[]> rotation = SpaceGroupOperations.IntegerNullSpace(RotationMinusIdentity(op));
                double[]? plane = FixedPoint(op, offset, rotation);
                string location = plane == null ? string.Empty : Point(plane, rotation);

                if (IsZero(intrinsic))
                {
                    return Build(op, SymmetryElementKind.Reflection, type, order, 0, axis,
                        intrinsic, offset, "m", location, $"mirror plane {location}");
                }

                string glide = GlideLetter(intrinsic);
                // Only the a, b and c glides are fully named by their letter. n, d and g also
                // print the vector.
                string symbol = glide is "a" or "b" or "c" ? glide : $"{glide}({Vector(intrinsic)})";
                return Build(op, SymmetryElementKind.GlideReflection, type, order, 0, axis,
                    intrinsic, offset, symbol, location, $"{glide}-glide plane {location}");
            }

            // Proper rotations and rotoinversions.
            int n = Math.Abs(type);
            // Twofold operations carry no handedness, so they get sense 0 and no +/- mark.
            int sense = n < 3 ? 0 : Sense(op, determinant, axis);
            string chirality = sense > 0 ? "+" : sense < 0 ? "-" : string.Empty;

            if (type < 0)
            {
                // The fixed point of a rotoinversion is its inversion point. The same point,
                // written with a variable along the axis, gives the axis location.
                double[]? inversionPoint = FixedPoint(op, offset, []);
                string point = inversionPoint == null ? string.Empty : Point(inversionPoint, []);
                string axisLocation = inversionPoint == null ? string.Empty
                    : Point(inversionPoint, [axis]);
                return Build(op, SymmetryElementKind.Rotoinversion, type, order, sense, axis,
                    intrinsic, offset, $"-{n}{chirality}", $"{axisLocation}; {point}",
                    $"-{n} rotoinversion axis along {direction}, inversion point {point}");
            }

            // One coordinate per axis is pinned to zero, so the solved point is where the axis
            // crosses that coordinate plane.
            double[]? location2 = FixedPoint(op, offset, [axis]);
            string position = location2 == null ? string.Empty : Point(location2, [axis]);

            if (IsZero(intrinsic))
            {
                return Build(op, SymmetryElementKind.Rotation, type, order, sense, axis,
                    intrinsic, offset, $"{n}{chirality}", position,
                    $"{n}-fold rotation axis along {direction}");
            }

            int subscript = ScrewSubscript(intrinsic, axis, n, sense);
            return Build(op, SymmetryElementKind.ScrewRotation, type, order, sense, axis,
                intrinsic, offset, $"{n}{chirality}({Vector(intrinsic)})", position,
                $"{n}{Subscript(subscript)} screw axis along {direction}");
        }

        /// <summary>
        /// The combined symbol drops the location when none was found, leaving just the symbol.
        /// </summary>
        private static SymmetryOperationDescription Build(SymmetryOperation op,
            SymmetryElementKind kind, int type, int order, int sense, int[]? direction,
            double[] vector, double[] location, string symbol, string spelledLocation, string name)
            => new(op, kind, type, order, sense, direction, vector, location, symbol,
                spelledLocation, spelledLocation.Length == 0 ? symbol : $"{symbol} {spelledLocation}", name);

        /// <summary>
        /// The translation the rotation itself sweeps out: <c>(1 + R + … + R^(n-1)) · t / n</c>.
        /// </summary>
        private static double[] IntrinsicPart(SymmetryOperation op, int order)
        {
            double[] sum = new double[3];
            double[] current = op.GetTranslation();

            // Sums t, R·t, …, R^(order-1)·t. Only the rotation is applied to current at each step,
            // never the translation.
            for (int step = 0; step < order; step++)
            {
                for (int i = 0; i < 3; i++)
                    sum[i] += current[i];

                current = [Mul(op, current, 0), Mul(op, current, 1), Mul(op, current, 2)];
            }

            // For example, a twofold screw along z with t = (0,0,1/2): t + R·t = (0,0,1), halved
            // gives (0,0,1/2). The whole translation is intrinsic and the offset is zero.
            return [Snap(sum[0] / order), Snap(sum[1] / order), Snap(sum[2] / order)];
        }

        private static double Mul(SymmetryOperation op, double[] v, int row)
            => (op.R(row, 0) * v[0]) + (op.R(row, 1) * v[1]) + (op.R(row, 2) * v[2]);

        /// <summary>
        /// The rotation less the identity. For a mirror or glide plane its null space spans the plane.
        /// </summary>
        private static int[,] RotationMinusIdentity(SymmetryOperation op)
        {
            int[,] m = new int[3, 3];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                    m[i, j] = op.R(i, j) - (i == j ? 1 : 0);
            }

            return m;
        }

        /// <summary>
        /// The direction the axis points along.
        /// </summary>
        /// <remarks>
        /// Recovered from the null space of <c>det·R - I</c> and read as a primitive integer
        /// direction. A direction with three non-zero components is negated when their product is
        /// negative; any other direction is negated when its first non-zero component is negative,
        /// so <c>[1 -1 0]</c> is written rather than <c>[-1 1 0]</c>. A null space of any dimension
        /// other than one yields <c>[0 0 0]</c>.
        /// </remarks>
        private static int[] AxisDirection(SymmetryOperation op, int det)
        {
            int[,] m = new int[3, 3];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                    m[i, j] = (det * op.R(i, j)) - (i == j ? 1 : 0);
            }

            List<int[]> basis = SpaceGroupOperations.IntegerNullSpace(m);
            // A null space that is empty or wider than one direction gives [0 0 0] rather than an
            // exception.
            if (basis.Count != 1)
                return new int[] { 0, 0, 0 };

            int[] d = basis[0];
            // Chooses one sign per axis line, whichever of d and -d the null space returned.
            bool negate = d[0] != 0 && d[1] != 0 && d[2] != 0
                ? (d[0] * d[1] * d[2]) < 0
                : FirstNonZero(d) < 0;
            return negate ? [-d[0], -d[1], -d[2]] : d;
        }

        private static int FirstNonZero(int[] d)
        {
            foreach (int value in d)
            {
                if (value != 0)
                    return value;
            }

            return 0;
        }

        /// <summary>
        /// The handedness of a rotation about its axis.
        /// </summary>
        /// <remarks>
        /// For an axis along x, the sign of <c>d₀·det·R(2,1)</c>; otherwise the sign of
        /// <c>det·(R(1,0)·d₂ - R(2,0)·d₁)</c>. A value at or below zero gives -1.
        /// </remarks>
        private static int Sense(SymmetryOperation op, int det, int[] d)
        {
            // For an axis along x, d₁ = d₂ = 0 makes the general formula zero, so R(2,1) is read
            // instead. A zero result counts as -1 in both branches.
            if (d[1] == 0 && d[2] == 0)
                return (d[0] * det * op.R(2, 1)) > 0 ? 1 : -1;

            int q = det * (op.R(1, 0) * d[2] - (op.R(2, 0) * d[1]));
            return q > 0 ? 1 : -1;
        }

        /// <summary>
        /// The screw subscript: the displacement along the axis in units of the axis period divided
        /// by <paramref name="n"/>, taken in the rotation's sense and reduced modulo <paramref name="n"/>.
        /// </summary>
        private static int ScrewSubscript(double[] w, int[] d, int n, int sense)
        {
            int index = Array.FindIndex(d, c => c != 0);
            // The displacement along the axis, measured in copies of the direction vector and read
            // from its first non-zero component.
            double step = w[index] / d[index];
            // Sense 0 (twofold) counts as positive. For example, w = (0,0,1/4) along [001] with n
            // = 4 gives 1 for sense +1 and -1 for sense -1.
            int k = (int)Math.Round(n * step * (sense == 0 ? 1 : sense)) % n;
            // C# % keeps the dividend's sign, so -1 is lifted to 3 here. The same quarter shift
            // read in the negative sense becomes a 4₃.
            return ((k % n) + n) % n;
        }

        /// <summary>
        /// The glide that a reflection's in-plane translation describes: a, b or c for a half
        /// translation along that single axis, n for halves along two or more axes, d when a
        /// component is a quarter or three quarters, and g otherwise.
        /// </summary>
        private static string GlideLetter(double[] w)
        {
            int split = 0;
            int halves = 0;
            int quarters = 0;
            int axis = -1;

            for (int i = 0; i < 3; i++)
            {
                double value = Math.Abs(w[i]);
                // Components within 1e-9 of zero are treated as absent and count toward no letter.
                if (value < 1e-9)
                    continue;

                split++;
                axis = i;
                if (Math.Abs(value - 0.5) < 1e-9)
                    halves++;
                else if (Math.Abs(value - 0.25) < 1e-9 || Math.Abs(value - 0.75) < 1e-9)
                    quarters++;
            }

            // A single half along one axis names that axis, e.g. (0,0,1/2) gives c.
            if (split == 1 && halves == 1)
                return "abc"[axis].ToString();

            // Halves on every non-zero component, at least two of them, give n, e.g. (1/2,1/2,0).
            if (split >= 2 && halves == split)
                return "n";

            // Any quarter or three quarters gives d, e.g. (1/4,1/4,0) or (1/2,0,1/4). Everything
            // else is g.
            return quarters > 0 ? "d" : "g";
        }

        /// <summary>
        /// A point with one coordinate per direction in <paramref name="basis"/> pinned to zero,
        /// solved for the free coordinates by Gauss–Jordan elimination on the operation's affine
        /// action. Null if the system has no solution.
        /// </summary>
        private static double[]? FixedPoint(SymmetryOperation op, double[] loc, List<int[]> basis)
        {
            bool[] pinned = new bool[3];
            foreach (int[] direction in basis)
                pinned[Array.FindIndex(direction, c => c != 0)] = true;

            List<int> free = Enumerable.Range(0, 3).Where(i => !pinned[i]).ToList();
            int dof = free.Count;

            // Augmented matrix of (R - I) on the free coordinates, with the location part negated.
            double[,] m = new double[3, dof + 1];
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < dof; col++)
                    m[row, col] = op.R(row, free[col]) - (row == free[col] ? 1 : 0);

                // Solves (R - I)·x = -offset, i.e. the points with R·x + offset = x.
                m[row, dof] = -loc[row];
            }

            int rank = 0;
            int[] pivotRow = new int[dof];
            for (int col = 0; col < dof; col++)
            {
                int best = -1;
                for (int row = rank; row < 3; row++)
                {
                    // Partial pivoting: takes the largest magnitude in the column among the rows
                    // not yet used.
                    if (Math.Abs(m[row, col]) > 1e-9 && (best < 0 || Math.Abs(m[row, col]) > Math.Abs(m[best, col])))
                        best = row;
                }

                // A free coordinate with no pivot is not fixed by the system. No point is chosen
                // and null is returned.
                if (best < 0)
                    return null;

                for (int k = 0; k <= dof; k++)
                    (m[rank, k], m[best, k]) = (m[best, k], m[rank, k]);

                // Eliminates above as well as below the pivot, so each pivot row ends with a
                // single free unknown.
                for (int other = 0; other < 3; other++)
                {
                    if (other == rank || Math.Abs(m[other, col]) < 1e-12)
                        continue;

                    double factor = m[other, col] / m[rank, col];
                    for (int k = 0; k <= dof; k++)
                        m[other, k] -= factor * m[rank, k];
                }

                pivotRow[col] = rank++;
            }

            // Rows past the rank must also be zero on the right-hand side. Otherwise the equations
            // conflict and there is no fixed point.
            for (int row = rank; row < 3; row++)
            {
                if (Math.Abs(m[row, dof]) > 1e-6)
                    return null;
            }

            double[] point = new double[3];
            for (int col = 0; col < dof; col++)
                point[free[col]] = Snap(m[pivotRow[col], dof] / m[pivotRow[col], col]);
            return point;
        }

        /// <summary>
        /// Writes a point as three coordinates, each basis direction adding a variable named after
        /// its first non-zero component (<c>x</c>, <c>y</c> or <c>z</c>), followed by the point's
        /// own constant, e.g. <c>x,-x+1/2,0</c>.
        /// </summary>
        private static string Point(double[] p, List<int[]> basis)
        {
            string[] coordinates = new string[3];
            for (int i = 0; i < 3; i++)
            {
                StringBuilder coordinate = new();

                foreach (int[] direction in basis)
                {
                    int c = direction[i];
                    if (c == 0)
                        continue;

                    // The variable is named after the direction's first non-zero component. This
                    // is the same coordinate FixedPoint pinned for it.
                    char var = "xyz"[Array.FindIndex(direction, v => v != 0)];

                    if (c < 0)
                        coordinate.Append('-');
                    else if (coordinate.Length > 0)
                        coordinate.Append('+');

                    if (Math.Abs(c) != 1)
                        coordinate.Append(Math.Abs(c).ToString(CultureInfo.InvariantCulture));

                    coordinate.Append(var);
                }

                // A zero constant is dropped after a variable but written alone as 0, so no
                // coordinate is ever empty.
                if (Math.Abs(p[i]) > 1e-9 || coordinate.Length == 0)
                {
                    string number = Fraction(p[i]);

                    // A non-negative constant after a variable needs its own sign.
                    if (coordinate.Length > 0 && number[0] != '-')
                        coordinate.Append('+');

                    coordinate.Append(number);
                }

                coordinates[i] = coordinate.ToString();
            }

            return string.Join(',', coordinates);
        }

        /// <summary>
        /// A fraction, drawing on the same 48ths as the translation it came from.
        /// </summary>
        public static string Fraction(double v)
        {
            v = Snap(v);
            if (Math.Abs(v) < 1e-9)
                return "0";

            // Snapping first makes v·48 an integer. For example, 0.375 is 18/48, gcd 6, giving
            // 3/8, and -0.5 is -24/48, giving -1/2. The gcd of the absolute value keeps the sign
            // on the numerator.
            int fortyEighths = (int)Math.Round(v * SnapDenominator);
            int divisor = Gcd(Math.Abs(fortyEighths), SnapDenominator);
            int numerator = fortyEighths / divisor;
            int denominator = SnapDenominator / divisor;

            return denominator == 1 ? numerator.ToString(CultureInfo.InvariantCulture) : $"{numerator}/{denominator}";
        }

        /// <summary>
        /// A bracketed direction.
        /// </summary>
        public static string DirectionText(int[] d) => $"[{string.Concat(d.Select(c => c.ToString(CultureInfo.InvariantCulture)))}]";

        private static string Vector(double[] v) => $"{Fraction(v[0])},{Fraction(v[1])},{Fraction(v[2])}";

        private static string Subscript(int k) => k switch
        {
            0 => "",
            1 => "₁",
            2 => "₂",
            3 => "₃",
            4 => "₄",
            _ => "₅",
        };

        private static bool IsZero(double[] v) => Math.Abs(v[0]) < 1e-9 && Math.Abs(v[1]) < 1e-9 && Math.Abs(v[2]) < 1e-9;

        /// <summary>
        /// Rounds to the nearest 1/48, e.g. 0.3333 becomes 16/48. Math.Round's default sends exact
        /// halves to the even 48th.
        /// </summary>
        private static double Snap(double v) => Math.Round(v * SnapDenominator) / SnapDenominator;

        private static int Gcd(int a, int b)
        {
            while (b != 0)
                (a, b) = (b, a % b);
            return a;
        }
    }
}
