using System;
using System.Collections.Generic;

namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>
/// The hexagonal close packed stacking: one site with two positions per cell,
/// the second offset from the first by (1/3,-1/3,1/2) or its mirror. The
/// stacking spacing is c/2; stacking letters are read from the in-plane
/// coordinates of a site relative to the layer slip.
/// </summary>
internal sealed class HexStacking
{
    /// <summary>The slip frame: e1 in the basal plane, e2 along c, e3 = e1 × e2.</summary>
    public static readonly IReadOnlyList<DefectVector> Frame = BuildFrame();

    /// <summary>
    /// The same tolerance is used for the offset check in TryCreate and the letter match.
    /// </summary>
    private const double LetterTolerance = 0.0001;

    private readonly double t1x;
    private readonly double t1z;
    private readonly double t2x;
    private readonly double t2z;
    private readonly double determinant;

    private static IReadOnlyList<DefectVector> BuildFrame()
    {
        var e1 = new DefectVector(System.Math.Sqrt(3.0) / 2.0, -0.5, 0.0);
        var e2 = new DefectVector(0.0, 0.0, 1.0);

        return [e1, e2, e1.Cross(e2)];
    }

    /// <summary>The stacking spacing, c/2: the layer quantum.</summary>
    public double Spacing { get; }

    /// <summary>The in-plane shift between successive stacking layers, in the
    /// slip frame.</summary>
    public DefectVector Slip { get; }

    /// <summary>The nearest-neighbor distance.</summary>
    public double NearestNeighbor { get; }

    private HexStacking(DefectLattice lattice, double du, double dv)
    {
        double a = lattice.A;
        double c = lattice.C;
        Spacing = c / 2.0;

        (t1x, t1z) = InPlane(lattice.ToCartesian(1, 0, 0));
        (t2x, t2z) = InPlane(lattice.ToCartesian(0, 1, 0));
        var (shiftX, shiftZ) = InPlane(lattice.ToCartesian(du, dv, 0));
        Slip = new(shiftX, 0, shiftZ);
        // This is the determinant of the in-plane basis (t1, t2). It is nonzero because the a and
        // b axes at 120° are not collinear.
        determinant = t1x * t2z - t2x * t1z;

        // This takes the smaller of the in-plane distance a and the out-of-plane distance. For a =
        // 1 and c = 1.633, sqrt(1/3 + 0.667) ≈ 1.0, so both tie.
        NearestNeighbor = System.Math.Min(a, System.Math.Sqrt(a * a / 3.0 + c * c / 4.0));
    }

    private static (double X, double Z) InPlane(DefectVector cartesian)
        => (cartesian.Dot(Frame[0]), cartesian.Dot(Frame[2]));

    public static HexStacking? TryCreate(DefectLattice lattice)
    {
        // The cell must have a = b, α = β = 90° and γ = 120°. c is not constrained.
        if (lattice.Sites.Count != 1 || lattice.PositionsPerCell != 2
            || System.Math.Abs(lattice.A - lattice.B) > 1e-6
            || System.Math.Abs(lattice.Alpha - 90) > 1e-6
            || System.Math.Abs(lattice.Beta - 90) > 1e-6
            || System.Math.Abs(lattice.Gamma - 120) > 1e-6)
        {
            return null;
        }

        var site = lattice.Sites[0];

        // The second position offset by (1/3,-1/3,1/2) or its mirror.
        double[] first = site.Positions[0], second = site.Positions[1];
        double[] displacement = [second[0] - first[0], second[1] - first[1], second[2] - first[2]];

        // The matched offset fixes the sign of Slip. The mirror offset yields the opposite slip.
        if (DefectLattice.SameModuloLattice(displacement, [1.0 / 3.0, -1.0 / 3.0, 0.5], LetterTolerance))
        {
            return new(lattice, 1.0 / 3.0, -1.0 / 3.0);
        }

        if (DefectLattice.SameModuloLattice(displacement, [-1.0 / 3.0, 1.0 / 3.0, 0.5], LetterTolerance))
        {
            return new(lattice, -1.0 / 3.0, 1.0 / 3.0);
        }

        return null;
    }

    /// <summary>The stacking layer containing height <paramref name="y"/>.</summary>
    public int LayerOf(double y) => (int)System.Math.Round(y / Spacing);

    /// <summary>
    /// The stacking letter of a site in the slip frame: A, B or C by the number
    /// of layer slips that bring it onto an in-plane lattice translation, or
    /// '?' if none does.
    /// </summary>
    public char Letter(DefectVector p)
    {
        // The number of slips removed picks the letter (0 → A, 1 → B, 2 → C). The first match
        // wins.
        for (int copy = 0; copy < 3; copy++)
        {
            double px = p.X - copy * Slip.X;
            double pz = p.Z - copy * Slip.Z;

            // Cramer's rule solves (px, pz) = f1·t1 + f2·t2. A site is on the lattice when both f1
            // and f2 are integers.
            double f1 = (px * t2z - t2x * pz) / determinant;
            double f2 = (t1x * pz - px * t1z) / determinant;

            if (System.Math.Abs(f1 - System.Math.Round(f1)) < LetterTolerance
                && System.Math.Abs(f2 - System.Math.Round(f2)) < LetterTolerance)
            {
                return "ABC"[copy];
            }
        }

        return '?';
    }

    public IReadOnlyList<StackingLayer> Layers(IReadOnlyList<DefectAtom> atoms)
        => CloseStacking.LayersBy(atoms, Letter);
}
