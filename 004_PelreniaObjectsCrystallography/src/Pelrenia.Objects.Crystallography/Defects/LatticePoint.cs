namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>One point of the cell-filling lattice: its parent-cell site, its element,
/// the shifted fractional position and the position in the frame of the cell domain.</summary>
internal readonly record struct LatticePoint(int Site, string Element, double[] Fractional, DefectVector Position);
