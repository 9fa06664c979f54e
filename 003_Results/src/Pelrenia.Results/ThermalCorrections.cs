namespace Pelrenia.Results;

using System;
using System.Collections.Generic;
using System.Linq;
using Pelrenia.Math.Matrix;

/// <summary>
/// Thermal-motion corrections for measured Uij tensors: riding correction,
/// isotropic libration fit, Cruickshank librational displacement, rigid-bond
/// projection and a 20-parameter TLS least-squares fit.
/// </summary>
public static class ThermalCorrections
{
    /// <summary>Relative-eigenvalue cutoff for the TLS fit: eigen-modes with
    /// λₘ ≤ rel·λmax are dropped from the solution.</summary>
    public const double TlsRankTolerance = 1e-10;

    /// <summary>Eigenvector loading above which a parameter on a dropped mode
    /// is reported as indeterminate.</summary>
    public const double IndeterminateLoading = 0.3;

    /// <summary>
    /// Riding correction: the difference of the rider and anchor values
    /// divided by their distance.
    /// </summary>
    /// <param name="distance">d in Å.</param>
    /// <param name="uRider">Value at the rider site.</param>
    /// <param name="uAnchor">Value at the anchor site.</param>
    /// <returns>(uRider − uAnchor) / d; not finite when d = 0.</returns>
    public static double Riding ( double distance, double uRider, double uAnchor ) =>
        (uRider - uAnchor) / distance;

    /// <summary>
    /// Isotropic libration from the weighted least-squares fit of
    /// u = G·(2/3·r²) + c. <paramref name="zeroLibration"/> returns the
    /// weighted mean c with G = 0 (the fit without the r² regressor).
    /// </summary>
    /// <param name="r">Distances.</param>
    /// <param name="u">Observed value at each point.</param>
    /// <param name="w">Weight per point.</param>
    /// <param name="zeroLibration">G = 0, Beq = c.</param>
    /// <returns>(Beq, G); (NaN, NaN) when the system is singular or has no weight.</returns>
    public static (double Beq, double G) IsotropicLibration ( IReadOnlyList<double> r,
        IReadOnlyList<double> u, IReadOnlyList<double> w,
        bool zeroLibration = false )
    {
        // u and w must hold at least r.Count entries.
        double s = 0, sr = 0, sr2 = 0, su = 0, sru = 0;
        for (int i = 0; i < r.Count; i++)
        {
            // This is the regressor x = 2/3·r², not r². For r = 1.5 Å, x = 1.5.
            double r2 = 2.0 * (1.0 / 3.0) * r[i] * r[i];
            s += w[i]; sr += w[i] * r2; sr2 += w[i] * r2 * r2;
            su += w[i] * u[i]; sru += w[i] * r2 * u[i];
        }
        if (zeroLibration)
            return s > 0 ? (su / s, 0.0) : (double.NaN, double.NaN);
        // Cramer's rule on the 2×2 normal equations. det is zero when all weighted points share
        // one x value, so the slope G is undefined.
        double det = s * sr2 - sr * sr;
        // The singularity threshold is relative to s·sr2, with a floor of 1, so it scales with the
        // weights and distances.
        return Math.Abs(det) > 1e-14 * Math.Max(1.0, s * sr2)
            ? ((sr2 * su - sr * sru) / det, (s * sru - sr * su) / det)
            : (double.NaN, double.NaN);
    }

    /// <summary>
    /// Cruickshank librational displacement sᵢ = ½[tr(L)·rᵢ − (L·r)ᵢ].
    /// </summary>
    /// <param name="l">Librational 3×3 tensor.</param>
    /// <param name="r">Centre-to-atom vector (Å).</param>
    /// <returns>The three librational displacements sᵢ.</returns>
    public static double[] Cruickshank ( double[,] l, ReadOnlySpan<double> r )
    {
        // r must have at least three elements.
        double tr = l[0, 0] + l[1, 1] + l[2, 2];
        var s = new double[3];
        for (int i = 0; i < 3; i++)
        {
            double g = tr * r[i];
            for (int j = 0; j < 3; j++)
                g -= l[i, j] * r[j];
            s[i] = 0.5 * g;
        }
        return s;
    }

    /// <summary>Hirshfeld rigid-bond statistic ΔH = n·Uᴀ·n − n·Uʙ·n.</summary>
    public static double HirshfeldDelta ( ReadOnlySpan<double> n, double[,] uA, double[,] uB ) =>
        Project(n, uA) - Project(n, uB);

    /// <summary>n·U·n.</summary>
    public static double Project ( ReadOnlySpan<double> n, double[,] u )
    {
        double s = 0;
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                s += n[i] * u[i, j] * n[j];
        return s;
    }

    /// <summary>
    /// TLS model tensor U = T + H·S + (H·S)ᵗ + H·L·Hᵗ, with H the
    /// antisymmetric matrix of the position vector.
    /// </summary>
    /// <param name="p">20 parameters: T (6), L (6) then S (8).</param>
    /// <param name="r">Position vector relative to the centre (Å).</param>
    /// <returns>The model U tensor.</returns>
    public static double[,] TlsU ( ReadOnlySpan<double> p, ReadOnlySpan<double> r )
    {
        double[,] t = Sym(p[0], p[1], p[2], p[3], p[4], p[5]);
        double[,] l = Sym(p[6], p[7], p[8], p[9], p[10], p[11]);
        double[,] s = SMatrix(p);
        // h·x = x × r for any vector x.
        double[,] h = { { 0, r[2], -r[1] }, { -r[2], 0, r[0] }, { r[1], -r[0], 0 } };
        var u = new double[3, 3];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
            {
                double v = t[i, j];
                for (int a = 0; a < 3; a++)
                {
                    // The second product is (H·S)ᵀ[i,j], so the result stays symmetric.
                    v += h[i, a] * s[a, j] + s[a, i] * h[j, a];
                    for (int b = 0; b < 3; b++)
                        v += h[i, a] * l[a, b] * h[j, b];
                }
                u[i, j] = v;
            }
        return u;
    }

    /// <summary>Libration tensor L (any consistent units in, same out).</summary>
    public static double[,] LMatrix ( ReadOnlySpan<double> p ) => Sym(p[6], p[7], p[8], p[9], p[10], p[11]);

    /// <summary>Screw tensor S.</summary>
    public static double[,] SMatrix ( ReadOnlySpan<double> p ) => new double[,]
    {
        { p[12], p[14], p[15] }, { p[16], p[13], p[17] }, { p[18], p[19], -p[12] - p[13] },
    };

    /// <summary>
    /// The argument order matches Six and the T/L parameter layout: 11, 22, 33, 12, 13, 23.
    /// </summary>
    private static double[,] Sym ( double a11, double a22, double a33, double a12, double a13, double a23 ) => new double[,]
    {
        { a11, a12, a13 }, { a12, a22, a23 }, { a13, a23, a33 },
    };

    /// <summary>
    /// Weighted least-squares TLS fit. The normal matrix is diagonalised;
    /// eigen-modes with λₘ ≤ rel·λmax (or outside the requested rank) are
    /// dropped, and parameters loading more than
    /// <see cref="IndeterminateLoading"/> on a dropped mode are reported as
    /// indeterminate. WR is the relative weighted residual
    /// √(Σ w(Uobs − Umod)² / Σ w Uobs²).
    /// </summary>
    /// <param name="r">Position vectors, one per tensor record.</param>
    /// <param name="u">Observed U, one per tensor record.</param>
    /// <param name="w">Per-record weight.</param>
    /// <param name="keepRank">Keep exactly this many modes instead of the
    /// eigenvalue cutoff; null = standard cutoff.</param>
    public static TlsFit FitTls ( IReadOnlyList<double[]> r, IReadOnlyList<double[,]> u, IReadOnlyList<double> w,
        int? keepRank = null )
    {
        int n = r.Count;
        // TlsU is linear in p, so evaluating it at unit vector eₖ gives design column k. m[k][z]
        // holds the six derivatives of record z with respect to parameter k.
        var m = new double[20][][];
        var p = new double[20];
        for (int k = 0; k < 20; k++)
        {
            Array.Clear(p);
            p[k] = 1.0;
            m[k] = new double[n][];
            for (int z = 0; z < n; z++)
                m[k][z] = Six(TlsU(p, r[z]));
        }

        // Off-diagonal components appear twice in the full tensor. Doubling their weight makes the
        // six-component sum equal the sum over all nine entries.
        var d = new[] { 1.0, 1, 1, 2, 2, 2 };
        var mtm = new double[20, 20];
        var mtt = new double[20];
        for (int z = 0; z < n; z++)
        {
            double[] o = Six(u[z]);
            for (int a = 0; a < 6; a++)
            {
                double ww = w[z] * d[a];
                for (int k = 0; k < 20; k++)
                {
                    double zk = m[k][z][a];
                    // Zero derivatives add nothing to either sum, so skipping them only saves
                    // work.
                    if (zk == 0) continue;
                    mtt[k] += ww * zk * o[a];
                    for (int q = 0; q < 20; q++)
                        mtm[k, q] += ww * zk * m[q][z][a];
                }
            }
        }

        // From here the code treats lam as ascending: lam[^1] is the largest eigenvalue, and the
        // lowest 20 − keep modes are the ones dropped.
        MatrixMethods.SymmetricEigen(new MatrixArrays(mtm), out double[] lam, out MatrixArrays v);
        double max = lam.Length > 0 ? lam[^1] : 0.0;
        // With no records every sum is zero, so max is 0, keep is 0, and every mode is dropped.
        int keep = keepRank ?? lam.Count(x => x > TlsRankTolerance * max);

        var param = new double[20];
        var indet = new SortedSet<int>();
        for (int m2 = 0; m2 < 20; m2++)
        {
            // Non-positive eigenvalues are also dropped even inside the kept rank, since dividing
            // by them is undefined.
            if (m2 < 20 - keep || !(lam[m2] > 0.0))
            {
                // One dropped mode can flag several parameters. The SortedSet removes duplicates
                // and reports names in fit order.
                for (int k = 0; k < 20; k++)
                    if (Math.Abs(v[k, m2]) > IndeterminateLoading)
                        indet.Add(k);
            }
            else
            {
                // Pseudo-inverse solution: param = Σ (vₘ·b / λₘ)·vₘ over the kept modes only, so
                // dropped directions contribute zero.
                double proj = 0;
                for (int k = 0; k < 20; k++)
                    proj += v[k, m2] * mtt[k];
                proj /= lam[m2];
                for (int k = 0; k < 20; k++)
                    param[k] += proj * v[k, m2];
            }
        }

        // The residual uses the same doubled off-diagonal weights as the fit.
        double num = 0, den = 0;
        for (int z = 0; z < n; z++)
        {
            double[] o = Six(u[z]);
            double[] mod = Six(TlsU(param, r[z]));
            for (int a = 0; a < 6; a++)
            {
                double ww = w[z] * d[a];
                num += ww * (o[a] - mod[a]) * (o[a] - mod[a]);
                den += ww * o[a] * o[a];
            }
        }

        // Rank reports keep, the number of modes allowed by the cutoff or by keepRank.
        return new TlsFit(param, keep, den > 0 ? Math.Sqrt(num / den) : double.NaN,
            indet.Select(k => TlsParameterNames[k]).ToList());
    }

    /// <summary>Parameter labels in fit order: T₁₁ T₂₂ T₃₃ T₁₂ T₁₃ T₂₃ L₁₁ L₂₂ L₃₃ L₁₂ L₁₃ L₂₃ S₁₁ S₂₂ S₁₂ S₁₃ S₂₁ S₂₃ S₃₁ S₃₂.</summary>
    public static IReadOnlyList<string> TlsParameterNames { get; } =
    [
        "T11", "T22", "T33", "T12", "T13", "T23",
        "L11", "L22", "L33", "L12", "L13", "L23",
        "S11", "S22", "S12", "S13", "S21", "S23", "S31", "S32",
    ];

    /// <summary>Symmetric tensor → (X₁₁ X₂₂ X₃₃ X₁₂ X₁₃ X₂₃).</summary>
    public static double[] Six ( double[,] m ) => [m[0, 0], m[1, 1], m[2, 2], m[0, 1], m[0, 2], m[1, 2]];
}

/// <summary>
/// Result of the TLS fit: 20 parameters in T, L then S order, the number of
/// modes kept, the relative weighted residual WR, and the names of parameters
/// that load appreciably on dropped modes and are therefore indeterminate.
/// </summary>
public sealed record TlsFit ( double[] Parameters, int Rank, double WR, IReadOnlyList<string> Indeterminate );
