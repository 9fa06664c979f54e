/*
 * Dense linear algebra on iMatrix. Multiply fills a new MatrixArrays product. TryInverseLU factors
 * a row-pivoted copy and solves for each unit column of the inverse. SymmetricEigen diagonalizes a
 * copy with Jacobi rotations and accumulates them into the eigenvector matrix. No method writes to
 * its input; the last two work directly on the row arrays returned by GetData of freshly made
 * matrices.
 */
namespace Pelrenia.Math.Matrix;

/// <summary>
/// Product, inverse and symmetric eigen-decomposition of <see cref="iMatrix"/>.
/// </summary>
public static class MatrixMethods
{
    /// <summary>The product a·b.</summary>
    public static iMatrix Multiply(iMatrix a, iMatrix b)
    {
        // Only the inner dimensions must agree: a 2x3 times a 3x4 gives a 2x4 result.
        if (a.ColumnCount != b.RowCount)
        {
            throw new ArgumentException("Matrix dimensions do not agree.");
        }
        MatrixArrays p = new(a.RowCount, b.ColumnCount);
        for (int i = 0; i < a.RowCount; i++)
        {
            for (int j = 0; j < b.ColumnCount; j++)
            {
                double sum = 0;
                for (int k = 0; k < a.ColumnCount; k++)
                {
                    sum += a[i, k] * b[k, j];
                }
                p[i, j] = sum;
            }
        }
        return p;
    }

    /// <summary>
    /// Inverse of a square matrix by LU decomposition with partial pivoting.
    /// Returns false (inverse null) when the matrix is singular to working precision.
    /// </summary>
    public static bool TryInverseLU(iMatrix m, out iMatrix inverse)
    {
        int n = m.RowCount;
        inverse = null;
        double[][] lu = new MatrixArrays(n, n).GetData();
        int[] perm = new int[n];
        // scale becomes the largest absolute entry, and the pivot test below is relative to it, so
        // uniformly scaling the matrix does not change the verdict.
        double scale = 0;
        for (int i = 0; i < n; i++)
        {
            perm[i] = i;
            for (int j = 0; j < n; j++)
            {
                lu[i][j] = m[i, j];
                scale = System.Math.Max(scale, System.Math.Abs(m[i, j]));
            }
        }
        // An all-zero or empty matrix gives scale 0, and Math.Max carries a NaN entry through to
        // scale; both end here with a null inverse.
        if (!(scale > 0) || !double.IsFinite(scale))
        {
            return false;
        }
        for (int k = 0; k < n; k++)
        {
            int p = k;
            for (int i = k + 1; i < n; i++)
            {
                if (System.Math.Abs(lu[i][k]) > System.Math.Abs(lu[p][k]))
                {
                    p = i;
                }
            }
            // Pivot threshold n·1e-15·scale: for a 3x3 matrix whose largest entry is 2, a best
            // pivot of at most 6e-15 counts as zero and the matrix is reported singular.
            if (System.Math.Abs(lu[p][k]) <= n * 1e-15 * scale)
            {
                return false;
            }
            (lu[k], lu[p]) = (lu[p], lu[k]);
            (perm[k], perm[p]) = (perm[p], perm[k]);
            // The swap above exchanges whole row arrays, so the L multipliers already stored move
            // with their rows, and perm[k] records which original row now sits at k. Each lower
            // row then keeps its multiplier in the L part and is reduced.
            for (int i = k + 1; i < n; i++)
            {
                lu[i][k] /= lu[k][k];
                for (int j = k + 1; j < n; j++)
                {
                    lu[i][j] -= lu[i][k] * lu[k][j];
                }
            }
        }
        MatrixArrays inv = new(n, n);
        double[] x = new double[n];
        for (int c = 0; c < n; c++)
        {
            // Solve L·U·x = P·e_c
            for (int i = 0; i < n; i++)
            {
                // The right-hand side P·e_c has a 1 only where perm[i] equals c. L has an implied
                // unit diagonal, so forward substitution needs no division.
                double sum = perm[i] == c ? 1 : 0;
                for (int j = 0; j < i; j++)
                {
                    sum -= lu[i][j] * x[j];
                }
                x[i] = sum;
            }
            for (int i = n - 1; i >= 0; i--)
            {
                double sum = x[i];
                for (int j = i + 1; j < n; j++)
                {
                    sum -= lu[i][j] * x[j];
                }
                // Back substitution divides by the U diagonal, which the pivot test has kept away
                // from zero.
                x[i] = sum / lu[i][i];
            }
            for (int i = 0; i < n; i++)
            {
                inv[i, c] = x[i];
            }
        }
        inverse = inv;
        return true;
    }

    /// <summary>
    /// Eigenvalues and eigenvectors of a symmetric matrix by the cyclic Jacobi method.
    /// Values come in ascending order; the vector of values[k] is column k of vectors.
    /// </summary>
    /// <param name="a">Symmetric matrix (only read).</param>
    /// <param name="values">Eigenvalues, ascending.</param>
    /// <param name="vectors">Orthonormal eigenvectors as columns.</param>
    /// <param name="maxIter">Maximum number of Jacobi sweeps.</param>
    public static void SymmetricEigen(MatrixArrays a, out double[] values, out MatrixArrays vectors, int maxIter = 50)
    {
        int n = a.RowCount;
        // The input is copied, so a is only read. v starts as the identity and takes every
        // rotation, so its columns end as the eigenvectors.
        double[][] s = new MatrixArrays(a.GetData()).GetData();
        double[][] v = new MatrixArrays(n, n).GetData();
        for (int i = 0; i < n; i++)
        {
            v[i][i] = 1;
        }
        for (int sweep = 0; sweep < maxIter; sweep++)
        {
            double off = 0, diag = 0;
            for (int i = 0; i < n; i++)
            {
                diag += s[i][i] * s[i][i];
                for (int j = i + 1; j < n; j++)
                {
                    off += s[i][j] * s[i][j];
                }
            }
            // Stops when the squared upper off-diagonal sum is zero or at most 1e-30 of the
            // squared diagonal sum. After maxIter sweeps the current diagonal is returned as it
            // stands.
            if (off == 0 || off <= 1e-30 * diag)
            {
                break;
            }
            for (int p = 0; p < n - 1; p++)
            {
                for (int q = p + 1; q < n; q++)
                {
                    if (s[p][q] == 0)
                    {
                        continue;
                    }
                    // t is the smaller root of t² + 2θt − 1 = 0, the tangent of the rotation that
                    // zeroes s[p][q]. For [[2,1],[1,2]], θ = 0 gives t = 1 and c = sn = 1/√2, and
                    // one column-then-row rotation gives diag(1, 3).
                    double theta = (s[q][q] - s[p][p]) / (2 * s[p][q]);
                    double t = System.Math.Sign(theta == 0 ? 1 : theta) / (System.Math.Abs(theta) + System.Math.Sqrt(theta * theta + 1));
                    double c = 1 / System.Math.Sqrt(t * t + 1), sn = t * c;
                    for (int k = 0; k < n; k++)
                    {
                        double skp = s[k][p], skq = s[k][q];
                        s[k][p] = c * skp - sn * skq;
                        s[k][q] = sn * skp + c * skq;
                    }
                    for (int k = 0; k < n; k++)
                    {
                        double spk = s[p][k], sqk = s[q][k];
                        s[p][k] = c * spk - sn * sqk;
                        s[q][k] = sn * spk + c * sqk;
                    }
                    for (int k = 0; k < n; k++)
                    {
                        double vkp = v[k][p], vkq = v[k][q];
                        v[k][p] = c * vkp - sn * vkq;
                        v[k][q] = sn * vkp + c * vkq;
                    }
                }
            }
        }
        // Sorting the indices by their diagonal value gives ascending eigenvalues, and each column
        // of vectors is taken from the column of v with the same index, so every pair stays
        // together; for diag(1, 3) order is [0, 1].
        int[] order = Enumerable.Range(0, n).OrderBy(i => s[i][i]).ToArray();
        values = new double[n];
        vectors = new MatrixArrays(n, n);
        for (int k = 0; k < n; k++)
        {
            values[k] = s[order[k]][order[k]];
            for (int i = 0; i < n; i++)
            {
                vectors[i, k] = v[i][order[k]];
            }
        }
    }
}
