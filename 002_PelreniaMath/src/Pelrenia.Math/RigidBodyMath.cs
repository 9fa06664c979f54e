using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibrary.Math;

namespace Pelrenia.Math;

/// <summary>
/// The geometry of a rigid body: rotations, distortions and strains, member positions,
/// internal geometry, and the symmetry constraints on its free coefficients.
/// </summary>
public static class RigidBodyMath
{
    /// <summary>Magnitude below which a pivot candidate or a basis entry counts as zero.</summary>
    public const double Tolerance = 1e-9;

    /// <summary>Multiplies a 3x3 matrix by a column of three.</summary>
    public static double[] Mul(double[,] m, double[] v)
        => [
            (m[0, 0] * v[0]) + (m[0, 1] * v[1]) + (m[0, 2] * v[2]),
            (m[1, 0] * v[0]) + (m[1, 1] * v[1]) + (m[1, 2] * v[2]),
            (m[2, 0] * v[0]) + (m[2, 1] * v[1]) + (m[2, 2] * v[2]),
        ];

    /// <summary>The product of two 3x3 matrices.</summary>
    public static double[,] Mul(double[,] a, double[,] b)
    {
        var p = new double[3, 3];
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                p[i, j] = (a[i, 0] * b[0, j]) + (a[i, 1] * b[1, j]) + (a[i, 2] * b[2, j]);
            }
        }

        return p;
    }

    private static double[,] Identity() =>
        new double[,]
        {
            { 1, 0, 0 },
            { 0, 1, 0 },
            { 0, 0, 1 },
        };

    private static double[,] Transpose(double[,] m)
        => new double[,]
        {
            { m[0, 0], m[1, 0], m[2, 0] },
            { m[0, 1], m[1, 1], m[2, 1] },
            { m[0, 2], m[1, 2], m[2, 2] },
        };

    private static double[,] Scale(double[,] m, double s)
    {
        var r = new double[3, 3];
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                r[i, j] = m[i, j] * s;
            }
        }

        return r;
    }

    /// <summary>
    /// The inverse of a 3x3 matrix, as the transposed cofactor matrix over the determinant.
    /// </summary>
    /// <returns>Inverse(m).</returns>
    public static double[,] Inverse(double[,] m)
    {
        // m must be non-singular; a zero determinant divides through to infinite or NaN entries.
        double det = Det3(m);
        return new double[,]
        {
            { ((m[1, 1] * m[2, 2]) - (m[1, 2] * m[2, 1])) / det, ((m[0, 2] * m[2, 1]) - (m[0, 1] * m[2, 2])) / det, ((m[0, 1] * m[1, 2]) - (m[0, 2] * m[1, 1])) / det },
            { ((m[1, 2] * m[2, 0]) - (m[1, 0] * m[2, 2])) / det, ((m[0, 0] * m[2, 2]) - (m[0, 2] * m[2, 0])) / det, ((m[0, 2] * m[1, 0]) - (m[0, 0] * m[1, 2])) / det },
            { ((m[1, 0] * m[2, 1]) - (m[1, 1] * m[2, 0])) / det, ((m[0, 1] * m[2, 0]) - (m[0, 0] * m[2, 1])) / det, ((m[0, 0] * m[1, 1]) - (m[0, 1] * m[1, 0])) / det },
        };
    }

    /// <summary>
    /// The rotation vector w as a 3x3 rotation: a rotation of |w| degrees about w.
    /// w = 0 gives the identity without a division by zero.
    /// </summary>
    /// <returns>The rotation about w.</returns>
    public static double[,] Rotation(double[] w)
    {
        // The length of w is the angle in degrees. Example: w = (0, 0, 90) is a 90 degree turn
        // about z.
        double angle = System.Math.Sqrt((w[0] * w[0]) + (w[1] * w[1]) + (w[2] * w[2]));
        if (angle == 0)
        {
            return Identity();
        }

        return RotationAboutAxis(w, angle);
    }

    /// <summary>
    /// The rotation matrix about an axis by an angle in degrees, by Rodrigues' rotation formula.
    /// </summary>
    public static double[,] RotationAboutAxis(double[] axis, double degrees)
    {
        // The axis must be non-zero, since each component is divided by its norm.
        double axisNorm = System.Math.Sqrt((axis[0] * axis[0]) + (axis[1] * axis[1]) + (axis[2] * axis[2]));
        double x = axis[0] / axisNorm;
        double y = axis[1] / axisNorm;
        double angle = degrees * System.Math.PI / 180.0;
        double z = axis[2] / axisNorm;
        double c = System.Math.Cos(angle);
        double s = System.Math.Sin(angle);
        double t = 1 - c;
        // Example: axis z at 90 degrees gives c 0 and s 1, so the matrix maps (1,0,0) to (0,1,0).
        return new double[,]
        {
            { c + (x * x * t), (x * y * t) - (z * s), (x * z * t) + (y * s) },
            { (y * x * t) + (z * s), c + (y * y * t), (y * z * t) - (x * s) },
            { (z * x * t) - (y * s), (z * y * t) + (x * s), c + (z * z * t) },
        };
    }

    /// <summary>
    /// The distortion matrix of a body: the identity for no terms, d[0] times the identity for one
    /// (isotropic) term, otherwise the identity plus the symmetric matrix of the six terms.
    /// </summary>
    /// <returns>The 3x3 distortion matrix.</returns>
    public static double[,] Distortion(double[] d)
    {
        if (d == null || d.Length == 0)
        {
            return Identity();
        }

        // One term is a plain scale, so no distortion is d[0] = 1. In the six-term form no
        // distortion is all zeros.
        if (d.Length == 1)
        {
            return
                new double[,]
                {
                    { d[0], 0, 0 },
                    { 0, d[0], 0 },
                    { 0, 0, d[0] },
                };
        }

        // Lengths 2 to 5, or above 6, are rejected.
        if (d.Length != 6)
        {
            throw new System.ArgumentException("Distortion takes 1 or 6 terms.", nameof(d));
        }

        // The six terms are the diagonal (xx, yy, zz) followed by the off-diagonal (xy, xz, yz).
        return
            new double[,]
            {
                { 1 + d[0], d[3], d[4] },
                { d[3], 1 + d[1], d[5] },
                { d[4], d[5], 1 + d[2] },
            };
    }

    /// <summary>The strain vector of a stretch along an axis: (f - 1) times the outer product of the unit axis with itself.</summary>
    /// <returns>The six strain terms (xx, yy, zz, xy, xz, yz).</returns>
    /// <param name="axis">The axis of the stretch.</param>
    /// <param name="f">The expansion factor along the axis.</param>
    public static double[] AxialStrain(double[] axis, double f)
    {
        var a = Unit(axis);
        // f = 1 gives zero strain. Example: axis (1,0,0) and f 1.1 give (0.1, 0, 0, 0, 0, 0).
        double e = f - 1;
        return
        [
            e * a[0] * a[0],
            e * a[1] * a[1],
            e * a[2] * a[2],
            e * a[0] * a[1],
            e * a[0] * a[2],
            e * a[1] * a[2],
        ];
    }

    /// <summary>The strain vector of a shear: the direction's component normal to the normal, sheared by the angle's tangent.</summary>
    /// <returns>The six strain terms (xx, yy, zz, xy, xz, yz).</returns>
    /// <param name="normal">The axis normal to the shear plane.</param>
    /// <param name="direction">The direction of the shear.</param>
    /// <param name="degrees">The angle.</param>
    public static double[] ShearStrain(double[] normal, double[] direction, double degrees)
    {
        var k = Unit(normal);
        // This removes the direction's part along the normal. The direction must not be parallel
        // to the normal, or the remainder is zero and Unit divides by its zero norm.
        double em = direction[0] * k[0] + direction[1] * k[1] + direction[2] * k[2];
        var q = Unit(
            [
                direction[0] - em * k[0],
                direction[1] - em * k[1],
                direction[2] - em * k[2],
            ]);
        // h is half the tangent, so the off-diagonal terms h(q_i k_j + k_i q_j) are the symmetric
        // half of tan times q⊗k. Example: normal z, direction x, 45 degrees give h 0.5 and xz 0.5.
        double h = System.Math.Tan(MathMethods.Radians(degrees)) / 2;
        return
        [
            2 * h * q[0] * k[0],
            2 * h * q[1] * k[1],
            2 * h * q[2] * k[2],
            h * (q[0] * k[1] + k[0] * q[1]),
            h * (q[0] * k[2] + k[0] * q[2]),
            h * (q[1] * k[2] + k[1] * q[2]),
        ];
    }

    /// <summary>
    /// The reference vectors of the members: m·(member - origin) for each member's fractional position.
    /// </summary>
    /// <returns>The transformed displacement of each member from the origin.</returns>
    public static double[][] ReferenceVectors(double[,] m, double[] originFrac, IReadOnlyList<double[]> memberFrac)
    {
        // MemberPositions undoes this with the inverse of the same m when the shift is zero and R
        // and D are the identity.
        var vectors = new double[memberFrac.Count][];
        for (int i = 0; i < vectors.Length; i++)
        {
            vectors[i] = Mul(
                m,
                [
                    memberFrac[i][0] - originFrac[0],
                    memberFrac[i][1] - originFrac[1],
                    memberFrac[i][2] - originFrac[2],
                ]);
        }

        return vectors;
    }

    /// <summary>The unit vector along v.</summary>
    private static double[] Unit(double[] v)
    {
        double n = Norm(v);
        return [v[0] / n, v[1] / n, v[2] / n];
    }

    /// <summary>
    /// The members' fractional positions after the body's transform:
    /// origin + inverse(m)·(shift + R·D·reference) for each member.
    /// </summary>
    /// <param name="mInverse">The inverse of the lattice matrix.</param>
    /// <param name="originFrac">The body's fractional origin.</param>
    /// <param name="shift">The body's shift.</param>
    /// <param name="r">R: the body's rotation.</param>
    /// <param name="d">D: the body's distortion matrix.</param>
    /// <param name="reference">The members' reference vectors.</param>
    /// <returns>The members' fractional positions after the body's transform.</returns>
    public static double[][] MemberPositions(
        double[,] mInverse,
        double[] originFrac,
        double[] shift,
        double[,] r,
        double[,] d,
        IReadOnlyList<double[]> reference
    )
    {
        // The distortion acts on the reference first, then the rotation. R·D differs from D·R
        // unless they commute.
        var rd = Mul(r, d);
        var members = new double[reference.Count][];
        for (int i = 0; i < members.Length; i++)
        {
            double[] rda = Mul(rd, reference[i]);
            // The shift is added in the same frame as R·D·reference, before mInverse maps the sum
            // back to fractional units.
            double[] displacement = Mul(
                mInverse,
                [shift[0] + rda[0], shift[1] + rda[1], shift[2] + rda[2]]
            );
            members[i] =
            [
                originFrac[0] + displacement[0],
                originFrac[1] + displacement[1],
                originFrac[2] + displacement[2],
            ];
        }

        return members;
    }

    /// <summary>
    /// The rigid body's internal geometry.
    /// </summary>
    /// <returns>Each member's distance from the origin, the pairwise distances and the pairwise angles about the origin in degrees.</returns>
    /// <remarks>
    /// The angle is NaN where a member lies on the origin.
    /// </remarks>
    /// <param name="vectors">The members' vectors from the body's origin.</param>
    public static RigidBodyGeometry InternalGeometry(IReadOnlyList<double[]> vectors)
    {
        // Full n by n tables: the diagonal holds zero distances, and each pair appears twice.
        int n = vectors.Count;
        var originDistances = new double[n];
        var distances = new double[n, n];
        var angles = new double[n, n];
        for (int i = 0; i < n; i++)
        {
            originDistances[i] = Norm(vectors[i]);
        }

        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++)
            {
                double[] a = vectors[i];
                double[] b = vectors[j];
                distances[i, j] = System.Math.Sqrt(
                    ((a[0] - b[0]) * (a[0] - b[0]))
                    + ((a[1] - b[1]) * (a[1] - b[1]))
                    + ((a[2] - b[2]) * (a[2] - b[2]))
                );
                double product = originDistances[i] * originDistances[j];
                // The clamp keeps rounding from pushing the cosine just past ±1, where Acos would
                // return NaN.
                angles[i, j] =
                    product == 0
                        ? double.NaN
                        : MathMethods.Degrees(
                            System.Math.Acos(
                                System.Math.Clamp(
                                    ((a[0] * b[0]) + (a[1] * b[1]) + (a[2] * b[2])) / product,
                                    -1,
                                    1
                                )
                            )
                        );
            }
        }
        return new RigidBodyGeometry(originDistances, distances, angles);
    }

    /// <summary>The norm of a vector.</summary>
    private static double Norm(double[] v) => System.Math.Sqrt((v[0] * v[0]) + (v[1] * v[1]) + (v[2] * v[2]));

    /// <summary>
    /// The cartesian form of each rotation: m·R·inverse(m).
    /// </summary>
    /// <returns>The cartesian operation of every rotation, in the order given.</returns>
    public static double[][,] CartesianOperations(double[,] m, IEnumerable<double[,]> rotations)
    {
        // Inverted once and shared by every rotation.
        var mInverse = Inverse(m);
        return
        [
            .. rotations.Select(rotation => Mul(Mul(m, rotation), mInverse)),
        ];
    }

    /// <summary>
    /// The average of the cartesian operations: the projector onto the shifts they leave invariant.
    /// </summary>
    /// <returns>The averaged operation.</returns>
    public static double[,] ShiftProjector(IReadOnlyList<double[,]> cartesianOperations)
        => Average(cartesianOperations, (rc, _) => rc);

    /// <summary>
    /// The average of the cartesian operations each scaled by the sign of its determinant: the
    /// projector onto the rotation vectors they leave invariant.
    /// </summary>
    /// <returns>The averaged operation.</returns>
    public static double[,] RotationProjector(IReadOnlyList<double[,]> cartesianOperations)
        => Average(cartesianOperations, (rc, det) => Scale(rc, det));

    /// <summary>
    /// The average of the congruences Rc·E·Rc^T over the operations, for each of the six strain
    /// modes E: the projector onto the strains the operations leave invariant.
    /// </summary>
    /// <returns>The 6x6 projector; column j is the averaged image of mode j.</returns>
    public static double[,] StrainProjector(IReadOnlyList<double[,]> cartesianOperations)
    {
        // Each unit six-vector goes through Distortion, then 1 is taken off the diagonal, so
        // strainMode is the bare strain E of that mode.
        var modes = new double[6, 6];
        for (int j = 0; j < 6; j++)
        {
            var unit = new double[6];
            unit[j] = 1;
            var strainMode = Distortion(unit);
            for (int i = 0; i < 3; i++)
            {
                strainMode[i, i] -= 1;
            }

            var norms = new double[3, 3];
            foreach (var rc in cartesianOperations)
            {
                var image = Mul(Mul(rc, strainMode), Transpose(rc));
                for (int a = 0; a < 3; a++)
                {
                    for (int b = 0; b < 3; b++)
                    {
                        norms[a, b] += image[a, b];
                    }
                }
            }

            // An empty list of operations divides by a zero count and gives NaN entries.
            int count = cartesianOperations.Count;
            // Read back in the order Distortion takes (xx, yy, zz, xy, xz, yz), so rows and
            // columns use the same mode coordinates.
            var averaged = new double[] { norms[0, 0], norms[1, 1], norms[2, 2], norms[0, 1], norms[0, 2], norms[1, 2] };
            for (int i = 0; i < 6; i++)
            {
                modes[i, j] = averaged[i] / count;
            }
        }

        return modes;
    }

    /// <summary>
    /// Rank and basis of a projector, by Gauss-Jordan elimination over its columns with partial pivoting.
    /// </summary>
    /// <returns>The free directions, their pivot columns and the reduced basis rows.</returns>
    public static RigidBodyConstraint Constraint(double[,] projector)
    {
        int n = projector.GetLength(0);

        // rows below ARE COLUMNS of the projector: P[i,j] = projector[j,i].
        var p = new double[n][];
        for (int i = 0; i < n; i++)
        {
            p[i] = new double[n];
            for (int j = 0; j < n; j++)
            {
                p[i][j] = projector[j, i];
            }
        }

        var pivots = new List<int>();
        var basis = new List<double[]>();
        int row = 0;
        for (int col = 0; col < n && row < n; col++)
        {
            int best = -1;
            // Starting at Tolerance means a column whose candidates are all at or below it has no
            // pivot.
            double bestMagnitude = Tolerance;
            for (int r = row; r < n; r++)
            {
                if (System.Math.Abs(p[r][col]) > bestMagnitude)
                {
                    bestMagnitude = System.Math.Abs(p[r][col]);
                    best = r;
                }
            }

            // A column with no pivot depends on earlier ones and stays not free.
            if (best < 0)
            {
                continue;
            }

            (p[row], p[best]) = (p[best], p[row]);
            double pivot = p[row][col];
            for (int j = 0; j < n; j++)
            {
                p[row][j] /= pivot;
            }

            // Gauss-Jordan clears the pivot column above as well as below, so each basis row is
            // zero at every other pivot.
            for (int r = 0; r < n; r++)
            {
                if (r == row || p[r][col] == 0)
                {
                    continue;
                }

                double factor = p[r][col];
                for (int j = 0; j < n; j++)
                {
                    p[r][j] -= factor * p[row][j];
                }
            }

            pivots.Add(col);
            row++;
        }

        // Only the first pivots.Count rows are basis rows. Rounding residue below Tolerance is set
        // to exactly zero.
        for (int i = 0; i < pivots.Count; i++)
        {
            for (int j = 0; j < n; j++)
            {
                if (System.Math.Abs(p[i][j]) < Tolerance)
                {
                    p[i][j] = 0;
                }
            }

            basis.Add(p[i]);
        }

        var free = new bool[n];
        foreach (int pivot in pivots)
        {
            free[pivot] = true;
        }

        return new RigidBodyConstraint(free, [.. pivots], [.. basis]);
    }

    /// <summary>The constrained reading of a raw coefficient vector through its basis.</summary>
    /// <returns>The sum of each basis row times the raw coefficient at its pivot.</returns>
    public static double[] Apply(RigidBodyConstraint constraint, double[] raw)
    {
        // Raw entries away from a pivot are ignored. Example: one basis row (1, 1, 0) at pivot 0
        // and raw (0.2, 0.5, 0.3) give (0.2, 0.2, 0).
        var report = new double[raw.Length];
        for (int i = 0; i < constraint.Pivots.Length; i++)
        {
            double factor = raw[constraint.Pivots[i]];
            double[] image = constraint.Basis[i];
            for (int j = 0; j < report.Length; j++)
            {
                report[j] += factor * image[j];
            }
        }

        return report;
    }

    private static double Det3(double[,] m)
        => (m[0, 0] * ((m[1, 1] * m[2, 2]) - (m[1, 2] * m[2, 1])))
            - (m[0, 1] * ((m[1, 0] * m[2, 2]) - (m[1, 2] * m[2, 0])))
            + (m[0, 2] * ((m[1, 0] * m[2, 1]) - (m[1, 1] * m[2, 0])));

    private static double[,] Average(
        IReadOnlyList<double[,]> operations,
        Func<double[,], double, double[,]> term)
    {
        var norms = new double[3, 3];
        foreach (var rc in operations)
        {
            // The sign is +1 for a proper operation and -1 for an improper one. Only the rotation
            // projector uses it, since rotation vectors flip under improper operations.
            var image = term(rc, System.Math.Sign(Det3(rc)));
            for (int a = 0; a < 3; a++)
            {
                for (int b = 0; b < 3; b++)
                {
                    norms[a, b] += image[a, b];
                }
            }
        }

        // An empty list divides by a zero count and gives NaN entries.
        int count = operations.Count;
        for (int a = 0; a < 3; a++)
        {
            for (int b = 0; b < 3; b++)
            {
                norms[a, b] /= count;
            }
        }

        return norms;
    }
}

/// <summary>The internal geometry of a rigid body.</summary>
public sealed record RigidBodyGeometry(double[] OriginDistances, double[,] Distances, double[,] Angles);

/// <summary>A body's free directions: Free marks the pivot columns, Pivots lists them and Basis holds the reduced rows.</summary>
public sealed record RigidBodyConstraint(bool[] Free, int[] Pivots, double[][] Basis)
{
    /// <summary>The constraint of no coupling at all: every raw coefficient free, the identity basis.</summary>
    public static RigidBodyConstraint None(int size)
    {
        // The identity basis makes Apply return raw unchanged.
        var basis = new double[size][];
        for (int i = 0; i < size; i++)
        {
            basis[i] = new double[size];
            basis[i][i] = 1;
        }

        return new RigidBodyConstraint(
            [.. Enumerable.Repeat(true, size)],
            [.. Enumerable.Range(0, size)],
            basis
        );
    }
}
