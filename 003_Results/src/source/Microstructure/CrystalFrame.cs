/*
 * Builds a crystal frame from an optional results cell, holding the metric matrix from
 * CrystallographyMethods.Metric, a byte lattice code, and whether the cell was usable. Lattice
 * names map to codes, with monoclinic split by which angle departs from 90°. The stored metric and
 * code drive ToCartesian's conversion of lattice coordinates.
 */
namespace Pelrenia.Results.Microstructure;

using Pelrenia.Math;
using Pelrenia.Math.Matrix;

public sealed record MicrostructureCrystalFrame(iMatrix G, byte Lattice, bool HasCell)
{
    public static MicrostructureCrystalFrame Resolve(ResultsCell? cell)
    {
        // NaN lengths also fail the > 0 tests, so a missing length, a NaN angle or an unknown
        // lattice name falls through to the fallback below.
        if (cell is not null
            && cell.A.Value > 0 && cell.B.Value > 0 && cell.C.Value > 0
            && !double.IsNaN(cell.Alpha.Value) && !double.IsNaN(cell.Beta.Value) && !double.IsNaN(cell.Gamma.Value)
            && LatticeCode(cell.Lattice, cell.Alpha.Value, cell.Beta.Value, cell.Gamma.Value) is { } laue)
        {
            return new MicrostructureCrystalFrame(
                CrystallographyMethods.Metric(cell.A.Value, cell.B.Value, cell.C.Value,
                    cell.Alpha.Value, cell.Beta.Value, cell.Gamma.Value), laue, HasCell: true);
        }
        // The fallback is a unit cube with 90° angles and cubic code 6, flagged HasCell false.
        return new MicrostructureCrystalFrame(CrystallographyMethods.Metric(1d, 1d, 1d, 90d, 90d, 90d), 6, HasCell: false);
    }

    public static byte? LatticeCode(string? name, double alpha, double beta, double gamma) => name switch
    {
        "Triclinic" => 0,
        "Monoclinic" => (byte)(System.Math.Abs(beta - 90d) < 1e-6
            ? (System.Math.Abs(gamma - 90d) < 1e-6 ? (System.Math.Abs(alpha - 90d) < 1e-6 ? 10 : 12) : 11)
            : 10),
        "Orthorhombic" => 2,
        "Tetragonal" => 3,
        "Rhombohedral" => 4,
        "Hexagonal" => 5,
        "Cubic" => 6,
        _ => null
    };

    public static double[,] CartesianBasis(double[] lattice, string? latticeName) =>
        CrystallographyMethods.CartesianBasis(
            CrystallographyMethods.Metric(lattice[0], lattice[1], lattice[2], lattice[3], lattice[4], lattice[5]),
            JarvinenCode(lattice, latticeName));

    public static byte JarvinenCode(double[] lattice, string? latticeName)
    {
        bool hexAngles = System.Math.Abs(lattice[3] - 90d) < 1e-6 &&
            System.Math.Abs(lattice[4] - 90d) < 1e-6 &&
            System.Math.Abs(lattice[5] - 120d) < 1e-6;
        // A rhombohedral cell given with angles 90, 90, 120 is coded as hexagonal (5). Unknown
        // names become code 0.
        return LatticeCode(latticeName == "Rhombohedral" && hexAngles ? "Hexagonal" : latticeName, lattice[3], lattice[4], lattice[5]).GetValueOrDefault();
    }

    public BaseLibrary.Math.Point3D ToCartesian(BaseLibrary.Math.Point3D vector)
    {
        return new BaseLibrary.Math.Point3D(CrystallographyMethods.PointFromLatticeToCartesian(vector.PointToArray(), G, Lattice));
    }
}
