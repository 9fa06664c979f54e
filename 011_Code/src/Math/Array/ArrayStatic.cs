/*
 * Element-wise addition and subtraction that write into the caller's array parArrayR. The
 * operation is chosen by which of A, B and scalar are given. A and B give R = A op B. A with a
 * nonzero scalar gives R = A op scalar. A alone, B alone or a scalar alone is applied to R in
 * place. Lengths are checked only when B is involved, and a mismatch throws "Non-conformable
 * matrices".
 */
using System;

namespace Pelrenia.Math
{
    /// <summary>
    /// Static Array.
    /// </summary>
    public static class ArrayStatic
    {
        /// <summary>
        /// Sum array with array.
        /// </summary>
        public static void Sum(ref double[] parArrayR, in double[]? parArrayA = null, in double[]? parArrayB = null, in double scalar = 0.0)
        {
            if (parArrayA != null)
            {
                if (parArrayB != null)
                {
                    // All three arrays must have the same length. For example, A = [1, 2] and B =
                    // [3, 4] give R = [4, 6].
                    if (parArrayA.Length == parArrayB.Length && parArrayA.Length == parArrayR.Length)
                        for (int i = 0; i < parArrayA.Length; i++)
                            parArrayR[i] = parArrayA[i] + parArrayB[i];
                    else
                        throw new Exception("Non-conformable matrices");
                }
                else
                {
                    // A scalar of 0.0 counts as not given, so Sum(ref r, a) adds A into R: r = [1,
                    // 1] and a = [2, 3] give [3, 4].
                    if (scalar != 0.0)
                    {
                        for (int i = 0; i < parArrayA.Length; i++)
                            parArrayR[i] = parArrayA[i] + scalar;
                    }
                    else
                    {
                        // The loop runs over R's length while indexing A, so A must be at least as
                        // long as R.
                        for (int i = 0; i < parArrayR.Length; i++)
                            parArrayR[i] = parArrayR[i] + parArrayA[i];
                    }
                }
            }
            else
            {
                if (parArrayB != null)
                {
                    if (parArrayR.Length == parArrayB.Length)
                    {
                        for (int i = 0; i < parArrayR.Length; i++)
                            parArrayR[i] = parArrayR[i] + parArrayB[i];
                    }
                    else
                        throw new Exception("Non-conformable matrices");
                }
                else
                {
                    // With neither A nor B, only a nonzero scalar changes R. Otherwise R is left
                    // as it is.
                    if (scalar != 0.0)
                    {
                        for (int i = 0; i < parArrayR.Length; i++)
                            parArrayR[i] = parArrayR[i] + scalar;
                    }
                }
            }
        }
        /// <summary>
        /// Subtract array with array.
        /// </summary>
        public static void Subtract(ref double[] parArrayR, in double[]? parArrayA, in double[]? parArrayB = null, in double scalar = 0.0)
        {
            if (parArrayA != null)
            {
                if (parArrayB != null)
                {
                    if (parArrayA.Length == parArrayB.Length && parArrayA.Length == parArrayR.Length)
                    {
                        for (int i = 0; i < parArrayA.Length; i++)
                            parArrayR[i] = parArrayA[i] - parArrayB[i];
                    }
                    else
                        throw new Exception("Non-conformable matrices");
                }
                else
                {
                    // A with a nonzero scalar gives R = A - scalar. The loop runs over A's length,
                    // so R must be at least as long.
                    if (scalar != 0.0)
                    {
                        for (int i = 0; i < parArrayA.Length; i++)
                            parArrayR[i] = parArrayA[i] - scalar;
                    }
                    else
                    {
                        // Without a scalar, A is taken away from R rather than R from A: r = [5,
                        // 5] and a = [1, 2] give [4, 3]. The loop is bounded by A's length here.
                        for (int i = 0; i < parArrayA.Length; i++)
                            parArrayR[i] = parArrayR[i] - parArrayA[i];
                    }
                }
            }
            else
            {
                if (parArrayB != null)
                {
                    if (parArrayR.Length == parArrayB.Length)
                    {
                        for (int i = 0; i < parArrayR.Length; i++)
                            parArrayR[i] = parArrayR[i] - parArrayB[i];
                    }
                    else
                        throw new Exception("Non-conformable matrices");
                }
                else
                {
                    if (scalar != 0.0)
                    {
                        for (int i = 0; i < parArrayR.Length; i++)
                            parArrayR[i] = parArrayR[i] - scalar;
                    }
                }
            }
        }
    }
}
