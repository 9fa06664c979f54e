using System;

namespace Pelrenia.Objects.Profiles;

/// <summary>
/// 1-D lever-rule integrator used by equation-based (continuous-scan) axial profiles
/// to turn an analytic smearing density p(t) into a discrete <c>AxShape</c> on the
/// fine 2θ grid. Pure — no state.
/// </summary>
public static class FPAShapeBuilder
{
    /// <summary>
    /// Deposits mass from a dense oversample of the continuous centred density
    /// <paramref name="kernel"/> onto <paramref name="grid"/> by linear lever-rule: each
    /// fine subinterval's probability is split between the two bracketing grid
    /// nodes in proportion to distance, so the mass inside the grid is conserved
    /// rather than approximating the density at single nodes.
    /// </summary>
    /// <param name="grid">Uniform ascending grid.</param>
    /// <param name="shape">Output weights array, length <paramref name="grid"/>.Length (zeroed first).</param>
    /// <param name="supportLo">Density support lower bound.</param>
    /// <param name="supportHi">Density support upper bound.</param>
    /// <param name="oversample">Fine subintervals per grid interval (values below 1 count as 1).</param>
    /// <param name="kernel">The continuous un-normalised density p(t) to smear.</param>
    /// <returns><c>false</c> if the inputs are degenerate (non-increasing grid, empty/invalid
    /// support, or nothing to deposit) — <paramref name="shape"/> is left cleared.</returns>
    public static bool DepositLeverRule(double[] grid, double[] shape, double supportLo, double supportHi,
        int oversample, Func<double, double> kernel)
    {
        // The shape is cleared before any check, so every false return leaves all zeros.
        Array.Clear(shape);
        int n = grid.Length;
        if (n < 2 || shape.Length != n) return false;
        if (double.IsNaN(supportLo) || double.IsNaN(supportHi) || supportHi <= supportLo) return false;

        double x0 = grid[0];
        // The step comes from the endpoints only, so the grid must be uniform; interior points are
        // not checked.
        double step = (grid[n - 1] - x0) / (n - 1);
        if (step <= 0 || double.IsNaN(step)) return false;

        double lo = System.Math.Max(supportLo, x0);                 // clip the support to the grid
        double hi = System.Math.Min(supportHi, grid[n - 1]);
        if (hi <= lo) return false;

        // Fine subintervals cover only the clipped support, so a narrow support is sampled more
        // densely. With 2049 nodes and oversample 8 there are 16384 subintervals.
        int nFine = System.Math.Max(2, (n - 1) * System.Math.Max(1, oversample));
        double dt = (hi - lo) / nFine;
        bool deposited = false;
        for (int i = 0; i < nFine; i++)
        {
            double t = lo + (i + 0.5) * dt;                  // subinterval midpoint
            double p = kernel(t);
            // Non-positive or NaN density values deposit nothing.
            if (p <= 0 || double.IsNaN(p)) continue;
            double mass = p * dt;                            // midpoint quadrature

            // fractional position on the uniform grid, then split between the two nodes
            double pos = (t - x0) / step;
            int lower = (int)System.Math.Floor(pos);
            // Skips midpoints that floating error puts outside the grid.
            if (lower < 0 || lower >= n) continue;
            double frac = pos - lower;                       // [0,1)
            // Dividing by step makes the shape a density: the sum of shape times step equals the
            // integral of p over the clipped support.
            double dMass = mass / step;                      // normalise so support area = ∫p dt
            if (lower < n - 1)
            {
                shape[lower] += dMass * (1 - frac);
                shape[lower + 1] += dMass * frac;
                deposited = true;
            }
            else
            {
                // t falls on the final node: no right-hand node to split onto,
                // so deposit the whole mass on the final node.
                shape[n - 1] += dMass;
                deposited = true;
            }
        }
        return deposited;
    }
}
