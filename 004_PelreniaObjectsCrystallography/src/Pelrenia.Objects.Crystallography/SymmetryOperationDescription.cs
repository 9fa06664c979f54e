namespace Pelrenia.Crystallography;

/// <summary>
/// Describes a crystallographic symmetry operation.
/// </summary>
public sealed record SymmetryOperationDescription(
	SymmetryOperation Operation,
	SymmetryElementKind Kind,
	int RotationType,
	int Order,
	int Sense,
	int[] Direction,
	double[] Intrinsic,
	double[] LocationPart,
	string Symbol,
	string Location,
	string GeometricDescription,
	string Name );
