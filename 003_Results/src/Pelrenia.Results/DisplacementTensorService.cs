/*
 * Turns each atom of a cell into Cartesian displacement tensors. The cell's six parameters and
 * lattice select a Jarvinen code and build one AdpFrame, which is shared by every atom. For each
 * atom, a six-component U is chosen: the anisotropic values, or an isotropic value converted
 * through the frame. That U is split into total, thermal and static parts and rotated for each
 * position. DisplacementTensor.FromCartesian then attaches the eigensystem to each tensor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibrary.Numbers;
using Pelrenia.Results.Microstructure;
using Pelrenia.Math;
using MatrixArrays = Pelrenia.Math.Matrix.MatrixArrays;
using MatrixMethods = Pelrenia.Math.Matrix.MatrixMethods;

namespace Pelrenia.Results;

/// <summary>
/// Production <see cref="IDisplacementTensorService"/>: per-atom displacement tensors for a cell.
/// </summary>
public sealed class DisplacementTensorService : IDisplacementTensorService
{
    public DisplacementTensors Compute(ResultsCell cell)
    {
        // The order a, b, c, α, β, γ matters because AdpFrame.Create reads these values by index.
        var cifCell = new[] { cell.A.Value, cell.B.Value, cell.C.Value, cell.Alpha.Value, cell.Beta.Value, cell.Gamma.Value };
        var jCode = MicrostructureCrystalFrame.JarvinenCode(cifCell, cell.Lattice);
        var frame = AdpFrame.Create(cifCell[0], cifCell[1], cifCell[2], cifCell[3], cifCell[4], cifCell[5], jCode);

        var results = new List<AtomDisplacementResult>(cell.Atoms.Count);
        for (var row = 0; row < cell.Atoms.Count; row++)
        {
            // The row index is stored in each result so results stay matched to cell.Atoms even
            // when an atom is unusable.
            results.Add(Compute(row, cell.Atoms[row], frame));
        }
        return new DisplacementTensors(results);
    }

    private static AtomDisplacementResult Compute(int row, ResultsAtom atom, AdpFrame frame)
    {
        var hasUdecomposition = atom.HasUDecomposition;
        // Precedence runs from the first six Uanis values, to Uiso converted by the frame, to
        // null.
        var u = frame is not null
            ? atom.Uanis is { Length: >= 6 } a ? a[..6] : Finite(atom.Uiso) ? frame.IsotropicUcif(atom.Uiso.Value) : null
            : null;
        // An atom with no finite, non-zero U gets a result flagged unusable with no positions,
        // instead of throwing.
        if (frame is null || u is null || !IsUsable(u))
        {
            return new AtomDisplacementResult(row, false, hasUdecomposition, atom.DebyeTemperature, Array.Empty<PositionDisplacement>());
        }

        // Without Uanis, the isotropic UTotal is used; with Uanis, UanisTotal is used. Either
        // falls back to u, which makes maximumOverlap all zeros.
        var total = atom.Uanis is not { Length: >= 6 }
            ? Finite(atom.UTotal) ? frame.IsotropicUcif(atom.UTotal.Value) : u
            : atom.UanisTotal is { Length: >= 6 } ta ? ta[..6] : u;
        var staticRandom = Part(atom.UanisStatic, atom.UStatic, frame);
        var staticCorrelated = Part(atom.UanisStaticCorrelated, atom.UStaticCorrelated, frame);
        var maximumOverlap = new double[6];
        for (var k = 0; k < 6; k++)
        {
            maximumOverlap[k] = total[k] - u[k];
        }
        // Missing static parts become zero arrays so AdpParts always gets four six-vectors. The
        // null originals still decide which tensors are reported.
        var parts = new AdpParts(total, staticRandom ?? new double[6], staticCorrelated ?? new double[6], maximumOverlap);

        var thermal = hasUdecomposition ? parts.Thermal : null;
        double[]? totalIdle = null;
        // The idle sum exists once either static part is given, and a missing one counts as zero.
        // For example, a random part alone gives idle equal to that random part.
        if (staticRandom is not null || staticCorrelated is not null)
        {
            totalIdle = new double[6];
            for (var k = 0; k < 6; k++)
            {
                totalIdle[k] = parts.StaticRandom[k] + parts.StaticCorrelated[k];
            }
        }

        // At least one position is always produced. A null AllPositions gives n = 1 with the
        // identity rotation.
        var n = System.Math.Max(atom.AllPositions?.Length ?? 0, 1);
        var positions = new List<PositionDisplacement>(n);
        for (var pos = 0; pos < n; pos++)
        {
            // Only a nine-element rotation is applied. Positions beyond PositionRotations, or with
            // malformed entries, use the identity and report hasRot false.
            var rotation = pos < atom.PositionRotations.Length ? atom.PositionRotations[pos] : null;
            var hasRot = rotation is { Length: 9 };
            var rot = hasRot ? (ReadOnlySpan<double>)rotation! : AdpFrame.Identity;
            positions.Add(new PositionDisplacement(
                pos,
                hasRot,
                Tensor(frame, total, rot),
                thermal is null ? null : Tensor(frame, thermal, rot),
                totalIdle is null ? null : Tensor(frame, totalIdle, rot),
                staticRandom is null ? null : Tensor(frame, staticRandom, rot),
                staticCorrelated is null ? null : Tensor(frame, staticCorrelated, rot)));
        }

        return new AtomDisplacementResult(row, true, hasUdecomposition, atom.DebyeTemperature, positions);
    }

    private static double[]? Part(double[]? anisotropic, NumberESD isotropic, AdpFrame frame)
    {
        // Only the first six anisotropic components are kept, and longer arrays are truncated.
        if (anisotropic is { Length: >= 6 } a) return a[..6];
        return Finite(isotropic) ? frame.IsotropicUcif(isotropic.Value) : null;
    }

    private static bool Finite(NumberESD n) => n.HasValue && double.IsFinite(n.Value);

    /// <summary>
    /// Returns false on any NaN or infinity, and also when all six values are zero, so a zero U is
    /// unusable.
    /// </summary>
    private static bool IsUsable(double[] u6)
    {
        var any = false;
        foreach (var v in u6)
        {
            if (!double.IsFinite(v)) return false;
            any |= v != 0d;
        }
        return any;
    }

    private static DisplacementTensor Tensor(AdpFrame frame, double[] u6, ReadOnlySpan<double> rotation)
        => DisplacementTensor.FromCartesian(frame.CartAtPosition(u6, rotation));
}

/// <summary>
/// A 3×3 displacement tensor in Cartesian Å² with its eigensystem, from <c>MatrixMethods.SymmetricEigen</c>.
/// </summary>
public sealed record DisplacementTensor(double[,] Cartesian, double[] Eigenvalues, double[][] Axes, bool IsPositiveDefinite)
{
    /// <summary>U_eq = (Uxx + Uyy + Uzz)/3.</summary>
    public double Ueq => (Cartesian[0, 0] + Cartesian[1, 1] + Cartesian[2, 2]) / 3d;

    /// <summary>Eigenvalues[2] / Eigenvalues[0] (undefined when not positive definite).</summary>
    public double Anisotropy => IsPositiveDefinite ? Eigenvalues[2] / Eigenvalues[0] : double.NaN;

    /// <summary>The Cartesian (xx, yy, zz, xy, xz, yz).</summary>
    public double[] Cartesian6 => [Cartesian[0, 0], Cartesian[1, 1], Cartesian[2, 2], Cartesian[0, 1], Cartesian[0, 2], Cartesian[1, 2]];

    public static DisplacementTensor FromCartesian(double[,] cartesian)
    {
        MatrixMethods.SymmetricEigen(new MatrixArrays(cartesian), out var values, out var vectors, 50);
        // The eigenvectors are the columns of vectors, so axis e is column e.
        var axes = Enumerable.Range(0, 3).Select(e => new[] { vectors[0, e], vectors[1, e], vectors[2, e] }).ToArray();
        // All three eigenvalues must be strictly positive; Anisotropy returns NaN otherwise.
        var positive = values.All(v => v > 0d);
        return new DisplacementTensor(cartesian, values, axes, positive);
    }
}
