/*
 * Holds one distance from a central atom to a neighbour, as a report row. It keeps the deviation
 * and corrected deviation, the symmetry code, and the neighbour's site, position and lattice-shift
 * indices. DistanceNumber wraps it in a NumberESD shown to four decimals, and ToString writes a
 * tab-separated invariant-culture line.
 */
using System;
using System.Globalization;
using BaseLibrary.Numbers;

namespace Pelrenia.Results
{
    public class ResultsBondDistance : IResults
    {
        public string CentralLabel { get; set; }
        public string CentralType { get; set; }
        public string NeighborLabel { get; set; }
        public string NeighborType { get; set; }

        // True when the peer atom has no label of its own (falls back to type). The
        // label column is then blank in reports.
        public bool CentralUnlabeled { get; set; }
        public bool NeighborUnlabeled { get; set; }

        public double Distance { get; set; }
        public double DistanceEsd { get; set; } = Double.NaN;
        public string EsdSource { get; set; } = string.Empty;
        public double DistanceEsdCorrected { get; set; } = Double.NaN;
        public string Symmetry { get; set; }

        /// <summary>
        /// Indices start at -1 and LatticeShift at three zeros until assigned.
        /// </summary>
        public int CentralSiteIndex { get; set; } = -1;
        public int NeighborSiteIndex { get; set; } = -1;
        public int NeighborPositionIndex { get; set; } = -1;
        public int[] LatticeShift { get; set; } = new int[3];

        /// <summary>
        /// Rebuilt on each read, so it reflects the current Distance and both deviations.
        /// </summary>
        public NumberESD DistanceNumber => new NumberESD(Distance, DistanceEsd, "F4")
        {
            ESDCorrected = DistanceEsdCorrected
        };

        public override string ToString()
        {
            var nfi = CultureInfo.InvariantCulture;
            // Example: Fe1, O3, 1.98765 and symmetry x,y,z give Fe1-O3, a tab, 1.9877, a tab, then
            // x,y,z.
            return string.Format(nfi, "{0}-{1}\t{2:F4}\t{3}",
                CentralLabel, NeighborLabel, Distance, Symmetry);
        }
    }
}
