using BaseLibrary.Collections;

namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>Cell repetition counts along A, B and C.</summary>
public sealed record DefectCellCounts(int A, int B, int C);

/// <summary>Lattice parameters and angles for a (possibly triclinic) defect cell.</summary>
public sealed record DefectCrystalCell(double A, double B, double C, double Alpha, double Beta, double Gamma);
