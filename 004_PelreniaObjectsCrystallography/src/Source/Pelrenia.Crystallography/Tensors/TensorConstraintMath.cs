namespace Pelrenia.Crystallography;

/// <summary>Linear algebra of symmetry constraints on the ADP tensor.</summary>
public static class TensorConstraintMath
{
    /// <summary>Order of the 6 components: U11, U22, U33, U12, U13, U23.</summary>
    public static IReadOnlyList<string> AdpComponentNames { get; } = ["U11", "U22", "U33", "U12", "U13", "U23"];

    private static readonly (int I, int J)[] Pairs = [(0, 0), (1, 1), (2, 2), (0, 1), (0, 2), (1, 2)];

    /// <summary>The 6×6 matrix of U → Q·U·Qᵀ on (U11, U22, U33, U12, U13, U23).</summary>
    public static double[,] BuildAdpTransform(int[,] q)
    {
        var t = new double[6, 6];
        for (int row = 0; row < 6; row++)
        {
            var (i, j) = Pairs[row];
            for (int col = 0; col < 6; col++)
            {
                var (k, l) = Pairs[col];
                t[row, col] = k == l ? q[i, k] * q[j, k] : q[i, k] * q[j, l] + q[i, l] * q[j, k];
            }
        }
        return t;
    }

    /// <summary>
    /// Solves M·U = 0: reduces M taking pivots from the last component backwards, so that the
    /// earliest components stay free and each later one is written through them.
    /// </summary>
    public static ConstraintSolution SolveConstraints(double[,] m, IReadOnlyList<string> names)
    {
        int rows = m.GetLength(0), cols = m.GetLength(1);
        var a = (double[,])m.Clone();
        var pivotRow = new int[cols];
        Array.Fill(pivotRow, -1);
        int r = 0;
        for (int col = cols - 1; col >= 0 && r < rows; col--)
        {
            int p = -1;
            for (int i = r; i < rows; i++)
                if (System.Math.Abs(a[i, col]) > 1e-9 && (p < 0 || System.Math.Abs(a[i, col]) > System.Math.Abs(a[p, col]))) p = i;
            if (p < 0) continue;
            for (int c = 0; c < cols; c++) (a[r, c], a[p, c]) = (a[p, c], a[r, c]);
            double pv = a[r, col];
            for (int c = 0; c < cols; c++) a[r, c] /= pv;
            for (int i = 0; i < rows; i++)
            {
                if (i == r || System.Math.Abs(a[i, col]) < 1e-12) continue;
                double f = a[i, col];
                for (int c = 0; c < cols; c++) a[i, c] -= f * a[r, c];
            }
            pivotRow[col] = r++;
        }

        var free = new List<int>();
        var relations = new List<ConstraintRelation>();
        for (int col = 0; col < cols; col++)
        {
            if (pivotRow[col] < 0) { free.Add(col); continue; }
            var terms = new List<(int, double)>();
            for (int c = 0; c < cols; c++)
            {
                if (c == col || pivotRow[c] >= 0) continue;
                double coef = -a[pivotRow[col], c];
                if (System.Math.Abs(coef) > 1e-9) terms.Add((c, System.Math.Round(coef, 9)));
            }
            relations.Add(new ConstraintRelation(col, terms.ToArray()));
        }
        return new ConstraintSolution(names, free, relations);
    }
}
