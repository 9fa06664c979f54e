/*
 * Holds one element's share in the composed model as a plain set of settable values, with no logic
 * of its own.
 */
using System.Collections.Generic;

namespace Pelrenia.Results
{
    /// <summary>
    /// The share of an element in the composed model
    /// </summary>
    public sealed class ResultsElementShare
    {
        public string Element { get; set; } = string.Empty;
        public int AtomicNumber { get; set; }
        public int Multiplicity { get; set; }
        public List<string> Labels { get; set; } = new List<string>();
        /// <summary>
        /// The four share values start as NaN, so a share that is never set reads as NaN rather
        /// than zero.
        /// </summary>
        public double PatternShare { get; set; } = double.NaN;
        public double PatternShareEsd { get; set; } = double.NaN;
        public double PatternShareEsdCorrected { get; set; } = double.NaN;
        public double ElectronShare { get; set; } = double.NaN;

    }
}
