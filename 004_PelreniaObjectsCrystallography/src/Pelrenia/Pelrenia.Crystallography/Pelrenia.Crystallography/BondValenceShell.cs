using System;
using System.Collections.Generic;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;

namespace Pelrenia.Objects.Crystallography;

/// <summary>The immutable bond-valence data of one contact.</summary>
public readonly record struct FrozenContact(
    int NeighborSite,
    int PositionIndex,
    int A,
    int B,
    int C,
    bool HasParameters,
    double R0,
    double BParameter,
    string Pair,
    string Label);

/// <summary>
/// The neighbor structure of a bond-valence summation, cached between evaluations.
/// </summary>
public sealed record FrozenValenceShell(double Cutoff, FrozenContact[][] Sites);

/// <summary>
/// Computes the bond-valence sums of a whole configuration from its frozen shell.
/// </summary>
public static class BondValenceShell
{
    /// <summary>
    /// Evaluates the sums of a frozen configuration at one point of the refinement.
    /// </summary>
    /// <param name="frozen">The cached neighbor structure.</param>
    /// <param name="sites">The evaluated sites, indexed as in the frozen cache.</param>
    /// <param name="g">The metric matrix used for the contact distances.</param>
    /// <param name="sums">The output array, one entry per site. Sites without bond-valence
    /// parameters are set to <see cref="double.NaN"/>.</param>
    /// <exception cref="ArgumentNullException">Any argument is null.</exception>
    /// <exception cref="ArgumentException">The arrays have mismatching lengths.</exception>
    public static void Evaluate(
        FrozenValenceShell frozen,
        IReadOnlyList<BondValenceSite> sites,
        iMatrix g,
        double[] sums) =>
        Evaluate(frozen, sites, g, sums, null);

    /// <summary>
    /// Evaluates the sums with a shift added to every individual contact distance.
    /// </summary>
    /// <param name="delta">
    /// One shift per site and per neighbor, with the same jagged shape as
    /// <c>FrozenValenceShell.Sites</c>. Each shift is added to the contact distance before the
    /// exponential.
    /// </param>
    /// <exception cref="ArgumentException">The shift array has a mismatching length.</exception>
    public static void EvaluateShifted(
        FrozenValenceShell frozen,
        IReadOnlyList<BondValenceSite> sites,
        iMatrix g,
        double[] sums,
        double[][] delta)
    {
        ArgumentNullException.ThrowIfNull(delta);
        if (delta.Length != sites.Count)
        {
            throw new ArgumentException("The thermal correction must have one entry per site.");
        }
        Evaluate(frozen, sites, g, sums, delta);
    }

    /// <summary>
    /// A null delta means no shift is applied; EvaluateShifted passes only a non-null delta with
    /// one row per site.
    /// </summary>
    private static void Evaluate(
        FrozenValenceShell frozen,
        IReadOnlyList<BondValenceSite> sites,
        iMatrix g,
        double[] sums,
        double[][] delta)
    {
        ArgumentNullException.ThrowIfNull(frozen);
        ArgumentNullException.ThrowIfNull(sites);
        ArgumentNullException.ThrowIfNull(sums);

        // All three arrays share the site index, and each contact's NeighborSite indexes sites as
        // well.
        if (frozen.Sites.Length != sites.Count || sums.Length != sites.Count)
        {
            throw new ArgumentException(
                "The frozen shell, the sites and the output must have one entry per site.");
        }

        for (int site = 0; site < sites.Count; site++)
        {
            FrozenContact[] neighbors = frozen.Sites[site];
            // A null row marks a site without bond-valence parameters.
            if (neighbors == null)
            {
                sums[site] = double.NaN;
                continue;
            }

            // The site itself always uses its first position; the neighbor uses the position
            // stored in the contact.
            double[] position = sites[site].Site.Positions[0];
            double[] shift = delta?[site];
            // A missing or mis-sized shift row gives NaN for that site instead of throwing; only
            // the outer length is checked up front.
            if (delta != null && (shift == null || shift.Length != neighbors.Length))
            {
                sums[site] = double.NaN;
                continue;
            }
            double sum = 0d;
            bool parameterized = false;

            for (int n = 0; n < neighbors.Length; n++)
            {
                FrozenContact contact = neighbors[n];
                if (!contact.HasParameters)
                {
                    continue;
                }

                BondValenceSite neighbor = sites[contact.NeighborSite];
                double[] neighborPosition = neighbor.Site.Positions[contact.PositionIndex];
                // A, B and C are integer cell translations that place the neighbor's image.
                double[] offset =
                {
                    neighborPosition[0] + contact.A - position[0],
                    neighborPosition[1] + contact.B - position[1],
                    neighborPosition[2] + contact.C - position[2],
                };

                double distance = System.Math.Sqrt(CrystallographyMethods.QuadraticForm(offset, g));
                if (shift != null)
                {
                    // The shift is added to the distance after the square root, not to its square.
                    distance += shift[n];
                }
                // Example: R0 1.60, distance 1.70, B 0.37, occupation 0.5 gives 0.5 ×
                // exp(-0.10/0.37) ≈ 0.5 × 0.763 ≈ 0.382.
                sum += neighbor.Occupation * System.Math.Exp((contact.R0 - distance) / contact.BParameter);
                parameterized = true;
            }

            // An empty row, or one with no parameterized contact, yields NaN rather than 0.
            sums[site] = parameterized ? sum : double.NaN;
        }
    }
}
