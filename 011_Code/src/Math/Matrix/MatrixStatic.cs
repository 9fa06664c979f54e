/*
 * Builds jagged matrices of doubles and inserts a row into one. AddLine places the existing row
 * arrays into a new outer array, so the rows are shared with the old matrix and not copied.
 */
using System;

namespace Pelrenia.Math
{
    /// <summary>
    ///  Static Matrix
    /// </summary>
    public static class MatrixStatic
    {
        /// <summary>
        /// Create matrix of double
        /// </summary>
        public static void CreateMatrix(out double[][] parMatrixR, int parRow, int parColumns)
        {
            // Each row is a separate zero-filled array of parColumns values.
            parMatrixR = new double[parRow][];
            for (int i = 0; i < parMatrixR.Length; i++)
                parMatrixR[i] = new double[parColumns];
        }

        /// <summary>
        /// Product matrix, not implemented
        /// </summary>
        public static void Multiply()
        {

        }

        /// <summary>
        /// Add Line matrix
        /// </summary>
        public static void AddLine(ref double[][] matrix, in int line = -1, in double[]? vetor = null)
        {
            double[][] matrixR = new double[matrix.Length + 1][];
            if (line != -1)
            {
                for (int i = 0; i < matrix.Length; i++)
                {
                    if (i < line)
                        matrixR[i] = matrix[i];
                    else if (i == line)
                    {
                        matrixR[i] = vetor;
                        matrixR[i + 1] = matrix[i];
                    }
                    else
                        matrixR[i + 1] = matrix[i];
                }
            }
            else
            {
                for (int i = 0; i < matrix.Length; i++)
                    matrixR[i] = matrix[i];
                matrixR[matrix.Length] = vetor;
            }
            matrix = matrixR;
        }
    }
}
