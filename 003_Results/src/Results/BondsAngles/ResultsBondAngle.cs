/*
 * Holds one bond angle, Neighbor1–Central–Neighbor2, as a report row. Beside the angle it keeps
 * its deviation, corrected deviation, symmetry codes, and the site, position and cell-shift
 * indices of each peer. AngleNumber wraps the angle and both deviations in a NumberESD shown to
 * two decimals. ToString gives a tab-separated invariant-culture line.
 */
using System;
using System.Globalization;
using BaseLibrary.Numbers;

namespace Pelrenia.Results
{
    public class ResultsBondAngle : IResults
    {
        public string CentralLabel { get; set; }
        public string CentralType { get; set; }
        public string Neighbor1Label { get; set; }
        public string Neighbor2Label { get; set; }

        // True when the peer atom has no label of its own (falls back to type). The
        // label column is then blank in reports.
        public bool CentralUnlabeled { get; set; }
        public bool Neighbor1Unlabeled { get; set; }
        public bool Neighbor2Unlabeled { get; set; }

        public double Angle { get; set; }
        /// <summary>
        /// Deviations default to NaN so a value never filled differs from a real zero deviation.
        /// </summary>
        public double AngleEsd { get; set; } = Double.NaN;
        public string EsdSource { get; set; } = string.Empty;
        public double AngleEsdCorrected { get; set; } = Double.NaN;
        public string Symmetry1 { get; set; }
        public string Symmetry2 { get; set; }

        /// <summary>
        /// Site and position indices start at -1 until assigned.
        /// </summary>
        public int CentralSiteIndex { get; set; } = -1;
        public int Neighbor1SiteIndex { get; set; } = -1;
        public int Neighbor1PositionIndex { get; set; } = -1;
        /// <summary>
        /// Each shift is a three-element integer array, zero in every component until set.
        /// </summary>
        public int[] Neighbor1Shift { get; set; } = new int[3];
        public int Neighbor2SiteIndex { get; set; } = -1;
        public int Neighbor2PositionIndex { get; set; } = -1;
        public int[] Neighbor2Shift { get; set; } = new int[3];

        /// <summary>
        /// A new NumberESD is built on every read, so later changes to Angle or either deviation
        /// show up in it.
        /// </summary>
        public NumberESD AngleNumber => new NumberESD(Angle, AngleEsd, "F2")
        {
            ESDCorrected = AngleEsdCorrected
        };

        public override string ToString()
        {
            var nfi = CultureInfo.InvariantCulture;
            // Example: O1 and O2 around Si1 at 109.4712 give O1-Si1-O2, a tab, then 109.47.
            return string.Format(nfi, "{0}-{1}-{2}\t{3:F2}",
                Neighbor1Label, CentralLabel, Neighbor2Label, Angle);
        }

        public ResultsBondAngle()
        {
        }
    }
}
