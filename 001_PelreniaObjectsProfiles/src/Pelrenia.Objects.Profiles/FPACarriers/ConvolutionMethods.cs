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
            for (int i = 0; i < result.Length; i++)
            {
                double acc = 0;
                for (int t = 0; t < kernel.Length; t++)
                {
                    int j = i + mid - t;
                    if (kernel[t] != 0 && j >= 0 && j < y.Length)
                        acc += kernel[t] * y[j];
                }
                result[i] = acc / sum;
            }
        }
    }
}
