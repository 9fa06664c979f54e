namespace Pelrenia.Math.Matrix;

/// <summary>
/// A dense matrix of rows x cols, zero at creation.
/// </summary>
public class MatrixDense(int rows, int cols) : MatrixArrays(rows, cols)
{
}
