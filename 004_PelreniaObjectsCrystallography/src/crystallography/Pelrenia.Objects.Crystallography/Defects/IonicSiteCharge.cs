namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>
/// The charge on one ionic lattice site: the site's label and element, its
/// signed integer charge, its number of positions per unit cell, its occupancy
/// and the source of the charge, so an analysis can either require a
/// stoichiometric entry (sum of charge × positions = 0) or flag a defective
/// one.
/// </summary>
public sealed record IonicSiteCharge(
    string Label,
    string Element,
    int Charge,
    int Positions,
    double Occupancy,
    string Source);
