using System;
using System.Collections.Concurrent;
using System.Numerics;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Spectrum buffers shared by the shape folds: a spectrum a fold gives back is cleared and
    /// handed out again to the next shape of the same length.
    /// </summary>
    public static class CompositionFoldArrays
    {
        /// <summary>
        /// Number of spare spectra kept for each length.
        /// </summary>
        private const int MaxKeptPerLength = 64;

        private static readonly ConcurrentDictionary<int, ConcurrentBag<Complex[]>> spare = new();

        /// <summary>
        /// A zeroed spectrum of the given length.
        /// </summary>
        public static Complex[] RentSpectrum(int length)
        {
            return spare.TryGetValue(length, out var bag) && bag.TryTake(out var spectrum) ? spectrum : new Complex[length];
        }

        /// <summary>
        /// Gives a spectrum back for reuse.
        /// </summary>
        public static void Return(Complex[] spectrum)
        {
            var bag = spare.GetOrAdd(spectrum.Length, _ => new ConcurrentBag<Complex[]>());
            if (bag.Count < MaxKeptPerLength)
            {
                Array.Clear(spectrum);
                bag.Add(spectrum);
            }
        }
    }
}
