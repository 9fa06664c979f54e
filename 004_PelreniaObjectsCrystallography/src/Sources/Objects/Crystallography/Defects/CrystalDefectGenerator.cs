/*
 * Holds the nested data types the generator uses for each placed defect and for ionic charge
 * bookkeeping. Placed carries a defect request with its origin and frame, plus the geometry for
 * its kind. Most of Placed's members are init-only, but Center, Strength, DumbbellHalf, Site and
 * NeighborRadius can change after creation.
 */
namespace Pelrenia.Objects.Crystallography.Defects;

public sealed partial class CrystalDefectGenerator : IDefectAnimationGenerator, ICrystalDefectGenerator, IIonicDefectGenerator
{
    /// <summary>
    /// Groups one defect reaction with its dopant and compensating placements and its electron and
    /// hole counts.
    /// </summary>
    private sealed record IonicUnit(
        DefectReaction Reaction,
        IReadOnlyList<IonicPlacement> Dopants,
        IReadOnlyList<IonicPlacement> Compensators,
        int Electrons,
        int Holes);

    private sealed class Placed
    {
        public required DefectRequest Item { get; init; }

        public required DefectVector Origin { get; init; }

        public required IReadOnlyList<DefectVector> Frame { get; init; }

        /// <summary>
        /// True only for edge and screw dislocations; Edge then tells the two apart.
        /// </summary>
        public bool IsLine => Item.Kind is DefectKind.EdgeDislocation or DefectKind.ScrewDislocation;

        /// <summary>
        /// Covers the five point-like kinds, so a kind matching neither IsLine nor IsSite falls
        /// into neither group.
        /// </summary>
        public bool IsSite => Item.Kind is DefectKind.Vacancy or DefectKind.Interstitial or DefectKind.SubstitutionalLarger or DefectKind.SubstitutionalSmaller
            or DefectKind.DumbbellInterstitial;

        public DefectVector Center { get; set; }

        public double Strength { get; set; }

        public bool Edge => Item.Kind == DefectKind.EdgeDislocation;

        public DefectVector Core { get; init; }

        public double B { get; init; }

        public double CoreRadius { get; init; }

        public DefectVector Burgers { get; init; }

        public DislocationGeometry Geometry { get; init; }

        public VoidAnalysis Analysis { get; init; }

        public Pelrenia.Results.ResultsAtom Void { get; init; }

        public bool FaceCentered { get; init; }

        public DefectVector DumbbellHalf { get; set; }

        /// <summary>
        /// Starts at -1 and keeps that value until code assigns a site index.
        /// </summary>
        public int Site { get; set; } = -1;

        /// <summary>
        /// Stays NaN until set, and any comparison against NaN is false.
        /// </summary>
        public double NeighborRadius { get; set; } = double.NaN;

        /// <summary>
        /// Created once per instance and never replaced, so callers fill it in place.
        /// </summary>
        public List<int> Atoms { get; } = new List<int>();

        public string BurgersText { get; init; } = string.Empty;

        public double Nearest { get; init; } = double.NaN;

        public double[] Place { get; init; } = Array.Empty<double>();

        public string Element { get; init; } = string.Empty;

        public double Radius { get; init; } = double.NaN;
    }

    /// <summary>One chemical species of the host: its charge and how many of its atoms one formula unit carries.</summary>
    private sealed record IonicSpecies(string Element, int Charge, int PerCell, int PerUnit);

    /// <summary>The host's own chemistry made countable: its species, its formula unit, and the ionic roll of its sites.</summary>
    private sealed record IonicHost(
        IReadOnlyList<IonicSpecies> Species,
        DefectFormula Formula,
        IReadOnlyList<IonicSiteCharge> Sites)
    {
        /// <summary>
        /// Uses exact, case-sensitive string equality and returns the first match, or null when no
        /// species matches.
        /// </summary>
        public IonicSpecies Of(string element)
            => Species.FirstOrDefault(s => s.Element == element);
    }
}
