namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>The local deformation of one crystal atom.</summary>
/// <param name="Strain">The Biot strain, E = U − I, of the polar decomposition of the deformation gradient.</param>
/// <param name="Lagrange">The Lagrange finite strain, E = ½ (Fᵀ·F − I), of the same gradient.</param>
/// <param name="Rotation">The rigid rotation of the deformation gradient, F = R·U, as a rotation vector.</param>
/// <param name="Matched">The number of neighbour pairs that decided the deformation gradient.</param>
/// <param name="Rejected">The number of neighbours that matched no template vector within the admission distance.</param>
/// <param name="Template">Which orientation of the template explained the crystal better.</param>
/// <remarks>
/// Any of the tensors is NaN where the atom has too few admitted neighbours, the template is not of full
/// rank, or C = Fᵀ·F is not positive definite. <see cref="Undefined" /> is exactly that.
/// </remarks>
public sealed record AtomStrainMeasure(SymmetricTensor Strain, SymmetricTensor Lagrange, DefectVector Rotation, int Matched, int Rejected, StrainTemplate Template)
{
    /// <summary>The atom with no admitted estimate: NaN tensors and a None template.</summary>
    public static readonly AtomStrainMeasure Undefined = new AtomStrainMeasure(SymmetricTensor.NaN, SymmetricTensor.NaN, new DefectVector(double.NaN, double.NaN, double.NaN), 0, 0, StrainTemplate.None);
}
