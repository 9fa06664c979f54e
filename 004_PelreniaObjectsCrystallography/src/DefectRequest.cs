using System;
using System.Collections.Generic;
using System.Linq;
using Pelrenia.Math;

namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>
/// A 3-vector in the native coordinate frame of the defect module.  A value type.
/// </summary>
public readonly record struct DefectVector(double X, double Y, double Z) {
	/// <summary>
	/// Same value as default(DefectVector). Equality is by component, so either compares equal.
	/// </summary>
	public static readonly DefectVector Zero = new(0d, 0d, 0d);

	public static DefectVector operator +(DefectVector u, DefectVector v) => new(u.X + v.X, u.Y + v.Y, u.Z + v.Z);
	public static DefectVector operator -(DefectVector u, DefectVector v) => new(u.X - v.X, u.Y - v.Y, u.Z - v.Z);
	public static DefectVector operator -(DefectVector u) => new(-u.X, -u.Y, -u.Z);
	public static DefectVector operator *(double s, DefectVector u) => new(s * u.X, s * u.Y, s * u.Z);
	/// <summary>
	/// Gives the same result as the scalar-first form, so the scalar may sit on either side.
	/// </summary>
	public static DefectVector operator *(DefectVector u, double s) => new(s * u.X, s * u.Y, s * u.Z);
	/// <summary>
	/// Double division never throws. Dividing by 0 gives ±Infinity, or NaN for a zero component.
	/// </summary>
	public static DefectVector operator /(DefectVector u, double s) => new(u.X / s, u.Y / s, u.Z / s);

	public double Dot(DefectVector v) => X * v.X + Y * v.Y + Z * v.Z;
	/// <summary>
	/// Right-handed: (1,0,0) × (0,1,0) = (0,0,1). Swapping the operands flips the sign, because u ×
	/// v = -(v × u).
	/// </summary>
	public DefectVector Cross(DefectVector v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
	/// <summary>
	/// Square root of the self dot product. For example, (3,4,0) has length 5.
	/// </summary>
	public double Length => System.Math.Sqrt(Dot(this));
	/// <summary>
	/// The zero vector has no direction: 0/0 gives NaN in every component, with no exception.
	/// Callers must rule out a zero length first.
	/// </summary>
	public DefectVector Normalized() => this / Length;
	/// <summary>
	/// Symmetric, because the difference only changes sign. For example, (1,1,0) to (4,5,0) is 5.
	/// </summary>
	public double DistanceTo(DefectVector v) => (this - v).Length;
}

/// <summary>
/// One requested defect.  Construction starts from the defaults noted on each property, and a request names the
/// species and overrides whatever it needs.  An immutable record - build with an object initializer or <c>with</c>.
/// </summary>
public sealed record DefectRequest(DefectKind Kind) {
	/// <summary>The defect species.</summary>
	public DefectKind Kind { get; init; } = Kind;
	/// <summary>Cell counts of the defect region.</summary>
	public DefectCellCounts Cells { get; init; }
	/// <summary>Atoms per block edge.  Default 4.</summary>
	public int BlockCells { get; init; } = 4;
	/// <summary>Poisson's ratio for the elasticity.  Default 0.3.</summary>
	public double Poisson { get; init; } = 0.3d;
	/// <summary>Core cut-out radius.  <c>null</c> when unset.</summary>
	public double? CoreRadius { get; init; }
	/// <summary>Core cut-out radius as a factor.  <c>null</c> when unset.</summary>
	public double? CoreRadiusFactor { get; init; }
	/// <summary>Core centre in native defect coordinates.  <c>null</c> when unset.</summary>
	public DefectVector? CorePosition { get; init; }
	/// <summary>Snap the core against an atom.  Default on.</summary>
	public bool SnapCore { get; init; } = true;
	/// <summary>Interstitial volume radius ratio.  <c>null</c> when unset.</summary>
	public double? RadiusRatio { get; init; }
	/// <summary>Substitutional element symbol.</summary>
	public string SubstitutionalElement { get; init; }
	/// <summary>Interstitial element symbol.  Default <c>C</c>.</summary>
	public string InterstitialElement { get; init; } = "C";
	/// <summary>Interstitial atom radius.  <c>null</c> when unset.</summary>
	public double? InterstitialRadius { get; init; }
	/// <summary>Site kind the interstitial is pinned to.</summary>
	public string VoidKind { get; init; }
	/// <summary>Relax the vacancy.  Default off.</summary>
	public bool RelaxVacancy { get; init; }
	/// <summary>Relax a shell around the defect.  Default on.</summary>
	public bool RelaxNeighbours { get; init; } = true;
	/// <summary>Hard cap on pooled atoms.  Default 3000.</summary>
	public int MaxAtoms { get; init; } = 3000;
	/// <summary>Dislocation circuit half-size.  Default 3.</summary>
	public int CircuitHalfSize { get; init; } = 3;

	/// <summary>
	/// The site the species makes its edit at.  <c>null</c> when unset.
	/// </summary>
	public DefectVector? Site { get; init; }

	/// <summary>
	/// A site kept within a void.  <c>null</c> by default.
	/// </summary>
	public DefectVector? VoidSite { get; init; }

	/// <summary>
	/// Further defects from the same build.  <c>null</c> by default.
	/// </summary>
	public IReadOnlyList<DefectRequest> Defects { get; init; }

	/// <summary>
	/// Index of the primary defect among the members.
	/// </summary>
	public int PrimaryDefect { get; init; }
}

/// <summary>
/// One defect as a build product: its kind, centre, origin and frame, and the atoms it holds.
/// </summary>
public sealed record DefectMember(DefectKind Kind, DefectVector Center, DefectVector Origin, IReadOnlyList<DefectVector> Frame, IReadOnlyList<int> Atoms);

/// <summary>
/// One site a void build leaves behind: its kind and position.
/// </summary>
public sealed record DefectVoidSite(string Kind, DefectVector Position);
