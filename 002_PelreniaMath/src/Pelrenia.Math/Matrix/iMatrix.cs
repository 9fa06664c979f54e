namespace Pelrenia.Math.Matrix;

/// <summary>
/// A dense matrix of doubles read and written by row and column (metric tensors, frames, symmetry generators, covariance).
/// </summary>
public interface iMatrix
{
    /// <summary>The element at row r and column c.</summary>
    double this[int r, int c] { get; set; }

    /// <summary>Number of rows.</summary>
    int RowCount { get; }

    /// <summary>Number of columns.</summary>
    int ColumnCount { get; }
}
