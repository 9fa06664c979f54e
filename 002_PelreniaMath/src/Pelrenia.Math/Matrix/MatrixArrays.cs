namespace Pelrenia.Math.Matrix;

/// <summary>
/// A matrix stored as an array of rows.
/// </summary>
public class MatrixArrays : iMatrix
{
    private readonly double[][] data;

    /// <summary>A zero matrix of rows x cols.</summary>
    public MatrixArrays(int rows, int cols)
    {
        MatrixStatic.CreateMatrix(out this.data, rows, cols);
    }

    /// <summary>A copy of a rectangular array.</summary>
    public MatrixArrays(double[,] values) : this(values.GetLength(0), values.GetLength(1))
    {
        for (int i = 0; i < values.GetLength(0); i++)
        {
            for (int j = 0; j < values.GetLength(1); j++)
            {
                this.data[i][j] = values[i, j];
            }
        }
    }

    /// <summary>A copy of an array of rows.</summary>
    public MatrixArrays(double[][] rows) : this(rows.Length, rows.Length == 0 ? 0 : rows[0].Length)
    {
        for (int i = 0; i < rows.Length; i++)
        {
            Array.Copy(rows[i], this.data[i], this.data[i].Length);
        }
    }

    /// <summary>The matrix whose columns are the given arrays.</summary>
    public static MatrixArrays FromColumnArrays(double[][] columns)
    {
        MatrixArrays m = new(columns.Length == 0 ? 0 : columns[0].Length, columns.Length);
        for (int j = 0; j < columns.Length; j++)
        {
            for (int i = 0; i < m.RowCount; i++)
            {
                m.data[i][j] = columns[j][i];
            }
        }
        return m;
    }

    public double this[int r, int c]
    {
        get => this.data[r][c];
        set => this.data[r][c] = value;
    }

    public int RowCount => this.data.Length;

    public int ColumnCount => this.data.Length == 0 ? 0 : this.data[0].Length;

    /// <summary>The rows themselves (not a copy).</summary>
    public double[][] GetData() => this.data;
}
