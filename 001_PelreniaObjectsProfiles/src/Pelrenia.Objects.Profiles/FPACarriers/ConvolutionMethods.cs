namespace Pelrenia.Objects.FPACarriers
{
    /// <summary>
    /// Real-space convolutions of a profile with an FPA kernel sampled on the same centred grid.
    /// </summary>
    public static class ConvolutionMethods
    {
        /// <summary>
        /// result[i] = Σ y[j]·kernel[mid + i − j] / Σ kernel, with the kernel origin at
        /// mid = (kernel.Length − 1) / 2, so the area of y is kept. A kernel without area
        /// leaves y unchanged.
        /// </summary>
        public static void NormalizedConvolution(double[] kernel, double[] y, double[] result)
        {
            double sum = 0;
            for (int t = 0; t < kernel.Length; t++)
                sum += kernel[t];

            if (sum == 0 || !double.IsFinite(sum))
            {
                y.CopyTo(result, 0);
                return;
            }

            int mid = (kernel.Length - 1) / 2;
            // Only the support of the kernel that falls on y contributes.
            int first = Array.FindIndex(kernel, k => k != 0), last = Array.FindLastIndex(kernel, k => k != 0);
            for (int i = 0; i < result.Length; i++)
            {
                double acc = 0;
                for (int t = System.Math.Max(first, i + mid - y.Length + 1); t <= System.Math.Min(last, i + mid); t++)
                {
                    if (kernel[t] != 0)
                        acc += kernel[t] * y[i + mid - t];
                }
                result[i] = acc / sum;
            }
        }
    }
}
