using Pelrenia.Math.Matrix;

namespace Pelrenia.Objects.Crystallography
{
    /// <summary>One site as the valence routines see it, with its oxidation number and occupation.</summary>
    public readonly record struct BondValenceSite(BondSite Site, string Element, int Nox, double Occupation);
}
