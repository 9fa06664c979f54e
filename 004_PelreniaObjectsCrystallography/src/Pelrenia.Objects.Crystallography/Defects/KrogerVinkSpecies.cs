namespace Pelrenia.Objects.Crystallography.Defects;

using System.Linq;

/// <summary>
/// What kind of defect a Kröger–Vink species is.
/// </summary>
public enum KrogerVinkKind
{
    /// <summary>
    /// An atom on a site of its own, such as Al on an aluminium site.
    /// </summary>
OnSite,

    /// <summary>
    /// A vacant site, V.
    /// </summary>
Vacancy,

    /// <summary>
    /// An atom put between the lattice sites, X_i.
    /// </summary>
Interstitial,

    /// <summary>
    /// An electron, e', which does not occupy a site.
    /// </summary>
Electron,

    /// <summary>
    /// An electron hole, h•, which does not occupy a site.
    /// </summary>
Hole
}

/// <summary>
/// A species of a reaction written with the Kröger–Vink notation, such as Al on an
/// aluminium site, a cation vacancy or a free electron, and the like. The effective
/// charge is relative to the perfect crystal.
/// </summary>
public sealed record KrogerVinkSpecies
{
    /// <summary>
    /// The dot of a Kröger–Vink charge mark.
    /// </summary>
public const string Dot = "•";
    /// <summary>
    /// The kind is not checked against Element and Site. The factories leave Element null for a
    /// vacancy and Site null for an interstitial, so a vacancy drops out of the mass balance and an
    /// interstitial out of the site balance.
    /// </summary>
    public KrogerVinkSpecies(KrogerVinkKind Kind, string? Element, string? Site, int EffectiveCharge)
    {
        this.Kind = Kind;
        this.Element = Element;
        this.Site = Site;
        this.EffectiveCharge = EffectiveCharge;
    }
    /// <summary>
    /// Neither Element nor Site is set, so electrons and holes count only toward the charge
    /// balance.
    /// </summary>
    public static KrogerVinkSpecies Electron { get; } = new(KrogerVinkKind.Electron, null, null, -1);

    public static KrogerVinkSpecies Hole { get; } = new(KrogerVinkKind.Hole, null, null, +1);

    /// <summary>
    /// What kind of defect the species is.
    /// </summary>
public KrogerVinkKind Kind { get; init; }

    /// <summary>
    /// The chemical species.
    /// </summary>
public string? Element { get; init; }

    /// <summary>
    /// The site in the lattice, such as Al in aluminium oxide.
    /// </summary>
public string? Site { get; init; }

    /// <summary>
    /// The effective charge in units of the elementary charge.
    /// </summary>
public int EffectiveCharge { get; init; }

    /// <summary>
    /// An atom on a site.
    /// </summary>
public static KrogerVinkSpecies OnSite(string element, string site, int effectiveCharge) =>
        new(KrogerVinkKind.OnSite, element, site, effectiveCharge);

    /// <summary>
    /// A vacancy on a site.
    /// </summary>
public static KrogerVinkSpecies Vacancy(string site, int effectiveCharge) =>
        new(KrogerVinkKind.Vacancy, null, site, effectiveCharge);

    /// <summary>
    /// An interstitial atom.
    /// </summary>
public static KrogerVinkSpecies Interstitial(string element, int effectiveCharge) =>
        new(KrogerVinkKind.Interstitial, element, null, effectiveCharge);

    /// <summary>
    /// Whether the species occupies a regular site of the lattice, which an interstitial, an electron or a hole do not.
    /// </summary>
public bool OccupiesSite =>
        Kind is KrogerVinkKind.OnSite or KrogerVinkKind.Vacancy;

    /// <summary>
    /// Each positive unit gives one dot and each negative unit one prime: +2 is "••" and −2 is
    /// "''". Zero gives "^x", and only this neutral mark carries the caret.
    /// </summary>
    public static string ChargeMark(int effectiveCharge) =>
        effectiveCharge switch
        {
            > 0 => string.Concat(Enumerable.Repeat(Dot, effectiveCharge)),
            < 0 => new string('\'', -effectiveCharge),
            _ => "^x"
        };

    /// <summary>
    /// The species in the Kröger–Vink notation, in ordinary text, such as Al_Al^x, V_O'', 
    /// Ca_i•, e' or h•.
    /// </summary>
public override string ToString()
    {
        var mark = ChargeMark(EffectiveCharge);
        // An electron or a hole prints a fixed mark whatever its EffectiveCharge, although value
        // equality of the record still compares the charge.
        return Kind switch
        {
            KrogerVinkKind.Electron => "e'",
            KrogerVinkKind.Hole => "h" + Dot,
            KrogerVinkKind.Vacancy => "V_" + Site + mark,
            KrogerVinkKind.Interstitial => Element + "_i" + mark,
            _ => Element + "_" + Site + mark
        };
    }
}
