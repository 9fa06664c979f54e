using System.Buffers;
using BaseLibrary.Collections;
using Pelrenia.Crystallography;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;

namespace Pelrenia.Objects.Crystallography;

// How a rigid-body group relates to the cell's symmetry.
public static class RigidBodySymmetry
{
    // How close two equal positions must agree, in Angstrom, after correction by a symmetry operation.
    public const double PositionCoincidence = 0.01;

    // The site symmetry of the origin: the operations of the space group that leave the origin's position
    // unchanged. Without operations only the identity is returned.
    public static IReadOnlyList<SymmetryOperation> Stabilizer(SpaceGroupOperations? operations, double[] originFrac)
    {
        // Identity with zero translation, so callers always get at least one operation.
        return operations is null
            ? [new SymmetryOperation(new int[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } }, new double[3])]
            : operations.GetSiteSymmetry(originFrac[0], originFrac[1], originFrac[2]).Operations;
    }

    public static RigidBodyConstraints Constraints(double[,] m, IReadOnlyList<SymmetryOperation> stabilizer)
    {
        // Stabilizer rotations are taken through m before the shift, rotation and strain
        // projectors are built from them.
        IReadOnlyList<double[,]> cart = RigidBodyMath.CartesianOperations(m, stabilizer.Select(Rotation));
        return new RigidBodyConstraints(RigidBodyMath.Constraint(RigidBodyMath.ShiftProjector(cart)),
            RigidBodyMath.Constraint(RigidBodyMath.RotationProjector(cart)),
            RigidBodyMath.Constraint(RigidBodyMath.StrainProjector(cart)));
    }

    /// <summary>
    /// Copies the rotation part R of the operation into doubles for matrix arithmetic.
    /// </summary>
    public static double[,] Rotation(SymmetryOperation op)
    {
        var result = new double[3, 3];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                result[i, j] = op.R(i, j);
        return result;
    }

    // The space group's operations, in the ITA order.
    public static IReadOnlyList<SymmetryOperation> ItaOperations(SpaceGroupInfo group)
    {
        // Reconciling puts the operations in ITA order, so list index k is ITA operation k+1.
        // Codes rely on that numbering.
        return SymmetryOperationsReconciler.Reconcile(SpaceGroupOperations.FromSpaceGroup(group).Operations,
            ItaSymmetryOperations.Default.For(group.Index)).Ordered;
    }

    // The operation and cell translation a symop code names; succeeds trivially when the code is empty.
    public static bool TryOperation(IReadOnlyList<SymmetryOperation> itaOperations, string code,
        out SymmetryOperation? operation, out int[] shift)
    {
        operation = null;
        shift = new int[3];
        // An empty code gives a null operation and zero shift.
        if (string.IsNullOrWhiteSpace(code)) return true;
        // An operation index past the end of the list fails rather than throwing.
        if (!CellGeometry.TryParseCode(code, out CellGeometry.OperationCode? parsed, out _)
            || parsed!.Value.Operation >= itaOperations.Count)
            return false;
        operation = itaOperations[parsed.Value.Operation];
        shift = parsed.Value.Shift;
        return true;
    }

    public static double[] Representative(SymmetryOperation op, int[] shift, double[] image)
    {
        // Undo the operation and its cell translation: the position the image came from.
        double[,] rotation = Rotation(op);
        // The image is R·p + t + shift, so p = R⁻¹(image − t − shift). With identity R, t = (0.5,
        // 0.5, 0), shift (1, 0, 0) and image (1.7, 0.6, 0.2), p is (0.2, 0.1, 0.2).
        return RigidBodyMath.Mul(RigidBodyMath.Inverse(rotation),
        [
            image[0] - op.T(0) - shift[0],
            image[1] - op.T(1) - shift[1],
            image[2] - op.T(2) - shift[2]
        ]);
    }

    // The fractional position a refined vector states from the origin, carried back through the operation
    // and cell translation when an operation is given.
    public static double[] WrittenPosition(double[,] mInverse, double[] originFrac, double[] vector,
        SymmetryOperation? op, int[] shift)
    {
        // The vector is turned into a fractional offset through mInverse before it is added to the
        // origin.
        double[] cartesian = RigidBodyMath.Mul(mInverse, vector);
        var fractional = new[]
        {
            originFrac[0] + cartesian[0],
            originFrac[1] + cartesian[1],
            originFrac[2] + cartesian[2]
        };
        return op is null ? fractional : Representative(op, shift, fractional);
    }

    // The code of the (operation, shift) that carries the written position onto the image: each of the
    // ITA operations, shifted by whole cells, applied to the written position until it reaches the image.
    // Empty when no operation with a shift of at most four cells does.
    public static string ImageCode(IReadOnlyList<SymmetryOperation> itaOperations, double[] written, double[] image)
    {
        for (int operation = 0; operation < itaOperations.Count; operation++)
        {
            (double rx, double ry, double rz) = itaOperations[operation].ApplyToPointRaw(written[0], written[1], written[2]);
            double dx = image[0] - rx, dy = image[1] - ry, dz = image[2] - rz;
            // Every component of the difference must be a whole number of cells to within 1e-6.
            if (System.Math.Abs(dx - System.Math.Round(dx)) >= 1e-6 || System.Math.Abs(dy - System.Math.Round(dy)) >= 1e-6
                || System.Math.Abs(dz - System.Math.Round(dz)) >= 1e-6)
                continue;
            int sx = (int) System.Math.Round(dx), sy = (int) System.Math.Round(dy), sz = (int) System.Math.Round(dz);
            // The code is the 1-based operation number followed by each shift plus 5, so shifts
            // −4..4 become digits 1..9. Operation index 2 with shift (−1, 0, 1) gives "3_456".
            if (System.Math.Abs(sx) <= 4 && System.Math.Abs(sy) <= 4 && System.Math.Abs(sz) <= 4)
                return $"{operation + 1}_{5 + sx}{5 + sy}{5 + sz}";
        }
        return string.Empty;
    }

    public static NearestImageResult ResolveNearestImage(SpaceGroupOperations? operations,
        IReadOnlyList<SymmetryOperation> itaOperations, IReadOnlyList<SymmetryOperation> stabilizer,
        double[] origin, double[] written, iMatrix g)
    {
        if (operations is null)
        {
            // Without operations only lattice translations apply, and the minimum-image offset
            // from the origin fixes the image.
            double[] nearest = CrystallographyMethods.MinimumImageDelta(
            [
                written[0] - origin[0], written[1] - origin[1], written[2] - origin[2]
            ], g);
            var image = new[] { origin[0] + nearest[0], origin[1] + nearest[1], origin[2] + nearest[2] };
            return Chosen(NearestImageStatus.Unique, itaOperations, written, image, []);
        }

        var o = (origin[0], origin[1], origin[2]);
        var w = (written[0], written[1], written[2]);
        (double distance, (double X, double Y, double Z) position) = operations.NearestImageDistance(o, w, g);
        var position0 = new[] { position.X, position.Y, position.Z };
        // The written position already coincides with its nearest image.
        if (distance < 1e-6)
            return Chosen(NearestImageStatus.Unique, itaOperations, written, position0, []);
        // Every image within PositionCoincidence of the nearest distance counts as tied.
        var neighbors = operations.GetNeighbors(o, w, g, distance + PositionCoincidence);
        if (neighbors.Count <= 1)
            return Chosen(NearestImageStatus.Unique, itaOperations, written, position0, []);
        double[][] multiplicities = neighbors.Select(n => new[] { n.Item1.Item1, n.Item1.Item2, n.Item1.Item3 }).ToArray();
        string[] codes = multiplicities.Select(c => ImageCode(itaOperations, written, c)).ToArray();
        // Sorting by CodeKey makes the choice among ties deterministic: lowest operation, then
        // translation, with uncoded images last.
        int[] order = Enumerable.Range(0, multiplicities.Length).OrderBy(i => CodeKey(codes[i])).ToArray();
        string[] tiedCodes = order.Select(i => codes[i]).ToArray();
        // Ties not related by site symmetry are Ambiguous. They get operation −1 and no code, but
        // still report the first sorted image.
        if (!RelatedBySiteSymmetry(multiplicities, origin, stabilizer, g))
            return new NearestImageResult(NearestImageStatus.Ambiguous, -1, new int[3],
                multiplicities[order[0]], string.Empty, tiedCodes);
        // Tied images are equivalent under the site symmetry, so the first in code order stands
        // for all of them.
        return Chosen(NearestImageStatus.TiedBySiteSymmetry, itaOperations, written,
            multiplicities[order[0]], tiedCodes);

    }

    // Whether every tied nearest image lifts back to the same origin by a rotation of the site symmetry,
    // down to rounding.
    private static bool RelatedBySiteSymmetry(double[][] candidates, double[] origin,
        IReadOnlyList<SymmetryOperation> stabilizer, iMatrix g)
    {
        double[] firstDelta =
        [
            candidates[0][0] - origin[0], candidates[0][1] - origin[1], candidates[0][2] - origin[2]
        ];
        // Every candidate must match one of these rotated copies of the first candidate's offset.
        double[][] lifts = stabilizer.Select(s => RigidBodyMath.Mul(Rotation(s), firstDelta)).ToArray();
        foreach (double[] candidate in candidates)
        {
            bool matched = false;
            foreach (double[] lift in lifts)
            {
                var delta = new[]
                {
                    lift[0] + origin[0] - candidate[0],
                    lift[1] + origin[1] - candidate[1],
                    lift[2] + origin[2] - candidate[2]
                };
                // The distance is measured through the metric g and compared with the coincidence
                // tolerance.
                if (System.Math.Sqrt(CrystallographyMethods.QuadraticForm(delta, g)) < PositionCoincidence)
                {
                    matched = true;
                    break;
                }
            }
            if (!matched) return false;
        }
        return true;
    }

    // An ordering of the codes by operation and cell translation; an empty or unreadable code sorts last.
    private static (int operation, int a, int b, int c) CodeKey(string code)
    {
        // The length check sends an empty code to the end whatever TryParseCode returns for it.
        return CellGeometry.TryParseCode(code, out CellGeometry.OperationCode? c, out _)
            && code.Length > 0
                ? (c!.Value.Operation, c.Value.A, c.Value.B, c.Value.C)
                : (int.MaxValue, 0, 0, 0);
    }

    private static NearestImageResult Chosen(NearestImageStatus status, IReadOnlyList<SymmetryOperation> itaOperations,
        double[] written, double[] image, string[] tiedCodes)
    {
        string code = ImageCode(itaOperations, written, image);
        // When no operation reaches the image, the result keeps the image with operation −1, zero
        // translation and an empty code.
        return CellGeometry.TryParseCode(code, out CellGeometry.OperationCode? c, out _) && code.Length > 0
            ? new NearestImageResult(status, c!.Value.Operation, c.Value.Shift, image, code, tiedCodes)
            : new NearestImageResult(status, -1, new int[3], image, string.Empty, tiedCodes);
    }
}

/// <summary>
/// Operation is a zero-based ITA index or −1, and Code is empty exactly when Operation is −1.
/// </summary>
public sealed record NearestImageResult(NearestImageStatus Status, int Operation, int[] Translation, double[] Image,
    string Code, string[] TiedCodes);

// The allowed shift, rotation and strain of the rigid body.
public sealed record RigidBodyConstraints(RigidBodyConstraint Shift, RigidBodyConstraint Rotation, RigidBodyConstraint Strain);
