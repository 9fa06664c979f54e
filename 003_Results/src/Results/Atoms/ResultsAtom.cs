using System;
using System.Globalization;
using BaseLibrary.Numbers;

namespace Pelrenia.Results
{
    /// <summary>
    /// One atom occurrence in a refined cell. It carries the coordinates, thermal terms and pattern
    /// shares that the fitting report fills in.
    /// </summary>
    public class ResultsAtom : IResults
    {
        private string _label;
        private string _type;
        private int _multiplicity;
        private char _wyckorf;
        private string _symmetry;
        /// <summary>
        /// Starts as an empty array rather than null, although the setter accepts null.
        /// </summary>
        private double[][] _allPositions = Array.Empty<double[]>();

        public string Label { get { return _label; } set { _label = value; } }
        public string Type { get { return _type; } set { _type = value; } }
        /// <summary>
        /// NumberESD values carry a value together with its standard uncertainty. ToString reads
        /// the NumberText of X, Y and Z.
        /// </summary>
        public NumberESD X { get; set; }
        public NumberESD Y { get; set; }
        public NumberESD Z { get; set; }
        public NumberESD Occupation { get; set; }
        public NumberESD Uiso { get; set; }
        public NumberESD Fn1 { get; set; }
        public NumberESD Fn2 { get; set; }

        /// <summary>
        /// Observed diffraction intensity of the pattern pixels belonging to this atom.
        /// Unit: the intensity scale of the measured diffractogram (I_pattern = y − b).
        /// The pattern is partitioned into disjoint peak windows, each assigned to the
        /// site atom whose reflections dominate it. The share is Σ I_pattern over the
        /// atom's window divided by Σ I_pattern over the whole pattern. If several atoms
        /// share a window, each window total is split among them in proportion to their
        /// point-wise weight, so the shares over all atoms add to exactly one. Defaults
        /// to NaN until the fitting report fills it from the observed pattern and
        /// calculated profile.
        /// </summary>
        public double PatternShare { get; set; } = double.NaN;

        /// <summary>
        /// One-sigma standard uncertainty of <see cref="PatternShare"/>,
        /// σ = ½·[(y − b)/y²]·√(Σ_{i∈atom}[(z_i − b)² + s_y²])·√(Σ_i y_i²).
        /// The diffractogram is y = (z − b)/s_y with σ_{y_i}=s_y; for each atom it
        /// evaluates one half times the base-subtracted intensity divided by the square
        /// of the observed intensity, times the atom-window RSS of (z_i − b)² + s_y²,
        /// times the total-pattern RSS of observed intensities. There is no residual
        /// normalization and no anti-conservative base term; the finite sum over the
        /// window is the conservative analogue of the continuum
        /// ∫_window[(z−b)² + s_y²] dy. The observed intensity y=z/s_y is rescaled from
        /// the fit to the total-pattern sum of observed intensities only when the atom
        /// window focuses more than 5% of that sum; for ordinary windows both scales are
        /// unchanged. In the limits of a known reference value,
        /// PatternShareEsdCorrected = PatternShareEsd.
        /// </summary>
        public double PatternShareEsd { get; set; } = Double.NaN;

        /// <summary>
        /// One-sigma standard uncertainty of <see cref="PatternShare"/> with reference
        /// correction. Equals <see cref="PatternShareEsd"/> when the settings file has
        /// no reference for the atom's site, so σ_ref = 0.
        ///   σ_ref(A)   = ½ / Σ_j (1/σ_j)²                                  — 1/Σw_j
        ///   σ_diff(A)  = PatternShareEsd, the diffractogram propagation expression above
        ///   σ²_corr(A) = [ σ_ref(A) · c_ref(A) / (1 − c_ref(A))
        ///                / Σ_j c_ref(j) ]² + σ²_diff(A)
        /// c_ref(A) is fitted PatternShare / reference value (commensurate with A's
        /// Result3D). c_ref(j) is the same ratio for every atom (L0, L1, …) sharing A's
        /// site. Σw_j is the summed information of the atom's weighted reflections.
        /// </summary>
        public double PatternShareEsdCorrected { get; set; } = Double.NaN;

        /// <summary>
        /// Electron share = Σ_i [(I_i + b) · f_i] / Σ_j [(I_j + b) · f_j], where f_i is
        /// formfactor2 or formfactor4 according to the belonging, and b is background.
        /// </summary>
        public double ElectronShare { get; set; } = Double.NaN;

        /// <summary>
        /// Share of observed intensity won by the atom's indicator reflection.
        /// Defaults to NaN until the fitting report fills it.
        /// </summary>
        public double MostSensitiveShare { get; set; } = Double.NaN;

        /// <summary>
        /// One-sigma standard uncertainty of <see cref="MostSensitiveShare"/>, the
        /// binomial standard error of one Bernoulli realization,
        ///   σ(s) = sqrt[ s · (1 − s) / D ],
        /// where s is <see cref="MostSensitiveShare"/>, i.e. rate of success/falures of
        /// the test that the indicator reflection wins the highest share of observed
        /// intensity relative to the background, and D is the number of diffractogram
        /// points with positive observed intensity. Defaults to NaN until the fitting
        /// report fills it from the observed diffractogram.
        /// </summary>
        public double MostSensitiveShareEsd { get; set; } = Double.NaN;

        /// <summary>
        /// One-sigma standard uncertainty of <see cref="MostSensitiveShare"/> with
        /// reference correction. Equals <see cref="MostSensitiveShareEsd"/> when the
        /// settings file has no reference for the atom's site, so σ_ref = 0.
        ///   σ_ref(A)  = ½ / Σ_j (1/σ_j)²                                  — 1/Σw_j
        ///   σ_diff(A) = PatternShareEsd(A)                                 — σ(PatternShare)
        ///   σ²_corr(A) = [ σ_ref(A) · c_ref(A) / (1 − c_ref(A))
        ///                / Σ_j c_ref(j) ]² + σ_diff(A)²
        /// c_ref(A) is fitted PatternShare / reference value (commensurate with A's
        /// Result3D). c_ref(j) is the same ratio for every indicator-winner site j
        /// (L0, L1, …) sharing A's site. Σw_j is the summed information
        /// of the indicator-winner site's weighted reflections. σ_diff(A) is
        /// <see cref="PatternShareEsd"/>, the binomial standard error of one
        /// Bernoulli realization around PatternShare.
        /// </summary>
        public double MostSensitiveShareEsdCorrected { get; set; } = Double.NaN;

        /// <summary>
        /// 1-based index of the unit-cell site this atom is an occurrence of (the
        /// position of <c>cell.Type[atomIndex]</c> in the aggregated result). Site-level
        /// reference values and weights of the settings file are indexed by this same
        /// number. Defaults to -1 until the fitting report fills it.
        /// </summary>
        public int SiteIndex { get; set; } = -1;
        public int Multiplicity { get { return _multiplicity; } set { _multiplicity = value; } }
        /// <summary>
        /// A Wyckoff position is held as a single letter.
        /// </summary>
        public char Wyckoff { get { return _wyckorf; } set { _wyckorf = value; } }
        public string Symmetry { get { return _symmetry; } set { _symmetry = value; } }
        public double[][] AllPositions { get { return _allPositions; } set { _allPositions = value; } }
        /// <summary>
        /// Falls back to Type when Label is null, empty or whitespace.
        /// </summary>
        public string DisplayLabel => !string.IsNullOrWhiteSpace(Label) ? Label : Type;

        /// <summary>
        /// Strongest reflection: the one that contributes the most intensity to the atom's
        /// pattern share and is not affected by any overlapping reflection, per the most
        /// sensitive reflections of the most sensitive region (<c>SHJarvinen</c>). Stored in
        /// ascending order. Null only when no eligible reflection exists.
        /// </summary>
        public int[] MostSensitiveHKL { get; set; }

        //if first label is number and letter than this is element
        public bool IsSiteElement { get; set; }

        // Site-level quantities — applicable only when IsSiteElement is true.
        // SiteFraction: standalone crystallographic site occupancy, populated from the
        //               owning cell's occupancy format (.cif _atom_site_occupancy/_occupancy;
        //               .mpr Occupation column; .inp sof) by the buildKey+parValCell pipeline.
        //               NaN for non-site atoms.
        public NumberESD SiteFraction { get; set; }

        // UTotalIsotropic: standalone isotropic-equivalent total U, populated by the
        //                  report's anisotropic-U expansion (UanisTotal → Uiso identity).
        //                  NaN for non-site atoms or sites without total U anisotropy.
        public NumberESD UTotal { get; set; }

        // Total anisotropic U matrix [U11, U22, U33, U12, U13, U23], populated by the
        //                  report's anisotropic-U expansion (the rescaled companion of
        //                  UanisTotal, with the same source and column convention).
        //                  Null until the report has scaled it.
        public double[] UanisTotal { get; set; }

        // Standalone thermal split when the source file carries independent static terms.
        public NumberESD UStatic { get; set; }
        /// <summary>
        /// These thermal split members have no initializer, so the arrays stay null until the
        /// source file supplies them.
        /// </summary>
        public NumberESD UStaticCorrelated { get; set; }
        public double[] UanisStatic { get; set; }
        public double[] UanisStaticCorrelated { get; set; }
        public NumberESD DebyeTemperature { get; set; }
        public double[] Uanis { get; set; }

        /// <summary>
        /// Defaults to an empty string and empty array, not null, so callers can read them without
        /// null checks.
        /// </summary>
        public string DebyeTemperatureVariable { get; set; } = string.Empty;
        public double[][] PositionRotations { get; set; } = Array.Empty<double[]>();

        /// <summary>
        /// True when any static term or a Debye temperature is present. UTotal, UanisTotal and
        /// Uanis are not considered.
        /// </summary>
        public bool HasUDecomposition =>
            UStatic.HasValue ||
            UStaticCorrelated.HasValue ||
            UanisStatic != null ||
            UanisStaticCorrelated != null ||
            DebyeTemperature.HasValue;

        public ResultsAtom()
        {
            // Explicitly zero, the same value as the int default.
            Multiplicity = 0;
        }

        public override string ToString()
        {
            var nfi = CultureInfo.InvariantCulture;
            // Invariant culture keeps decimal points regardless of locale. The output is
            // tab-separated type and coordinates, without Label.
            return string.Format(nfi, "{0}\t{1}\t{2}\t{3}", Type, X.NumberText, Y.NumberText, Z.NumberText);
        }
    }

}
