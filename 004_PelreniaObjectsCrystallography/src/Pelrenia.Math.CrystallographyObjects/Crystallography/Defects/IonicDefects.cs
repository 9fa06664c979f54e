namespace Pelrenia.Objects.Crystallography.Defects {
    /// <summary>
    /// What a point-defect build is asked for: the kind of defect, the cells,
    /// the site, the species, the dopant and its compensation, and the
    /// charges the reader gives.
    /// </summary>
    public sealed record IonicDefectRequest(IonicDefectKind Kind) {
        /// <summary>
        /// Default of 3 when the caller sets nothing.
        /// </summary>
        public int BlockCells { get; init; } = 3;

        public DefectCellCounts? Cells { get; init; }

        public int MaxAtoms { get; init; } = 3000;

        public DefectVector? Site { get; init; }

        /// <summary>
        /// Entries such as O=-2;Na=+1, one site or element per entry, separated by ';'.
        /// </summary>
        public string? ChargeOverrides { get; init; }

        public string? Species { get; init; }

        public string? Dopant { get; init; }

        public string? HostElement { get; init; }

        public ChargeCompensation? Mechanism { get; init; }

        public double? Concentration { get; init; }

        /// <summary>
        /// True unless the caller turns it off.
        /// </summary>
        public bool Associated { get; init; } = true;

        public int Seed { get; init; } = 1;

        public double? Separation { get; init; }

        public bool LocalizedElectronic { get; init; } = true;

        public bool RelaxByCharge { get; init; }
    }

    /// <summary>
    /// One kind of defect: its notation, how many there are and its effective charge.
    /// </summary>
    public sealed record IonicDefectCount(string Notation, int Count, int EffectiveCharge);

    /// <summary>
    /// What a point-defect build made: the reaction, the defects counted, the
    /// charge of each site and the balance of the charges.
    /// </summary>
    public sealed class IonicDefectSummary {
        public string Reaction { get; init; } = string.Empty;

        /// <summary>
        /// These lists default to empty arrays, not null, so readers can enumerate them without a
        /// null check.
        /// </summary>
        public IReadOnlyList<IonicDefectCount> Counts { get; init; } = Array.Empty<IonicDefectCount>();

        public IReadOnlyList<IonicSiteCharge> SiteCharges { get; init; } = Array.Empty<IonicSiteCharge>();

        /// <summary>
        /// NaN until set. Test it with double.IsNaN, because NaN never equals itself, not even NaN.
        /// </summary>
        public double EffectiveConcentration { get; init; } = double.NaN;

        public int ChargeBalance { get; init; }

        /// <summary>The delocalized electrons the defects put into the cell.</summary>
        public int DelocalizedElectrons { get; init; }

        public int DelocalizedHoles { get; init; }
    }
}
