using System;
using System.Collections.Generic;
using System.Linq;
using Pelrenia.Objects.Atoms;

namespace Pelrenia.Objects.Crystallography
{
    /// <summary>
    /// Distance criterion for pairs of elements, from covalent-radii sums.
    /// Pairs use their sum times the bond tolerance; when both members are cations the sum is scaled by
    /// <see cref="BondGeometryMethods.ShortContactFraction"/>. Cation and anion roles come from the
    /// <see cref="IBondValenceTable"/>.
    /// </summary>
    public sealed class BondPairCriterion
    {
        /// <summary>
        /// An element can be a cation toward one partner and an anion toward another, which gives
        /// Cation | Anion. Only a pure Cation counts in the both-cations test.
        /// </summary>
        [Flags]
        private enum Role { None = 0, Cation = 1, Anion = 2 }

        private readonly Dictionary<string, (Role Role, double Radius)> sites =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Criterion for bonds among the given elements.</summary>
        public BondPairCriterion(IEnumerable<string> elements)
            : this(BondValenceTable.Embedded, elements)
        {
        }

        /// <summary>
        /// Table-selected criterion for bonds among the given elements.
        /// </summary>
        public BondPairCriterion(IBondValenceTable table, IEnumerable<string> elements)
        {
            ArgumentNullException.ThrowIfNull(table);
            ArgumentNullException.ThrowIfNull(elements);
            // Symbols are merged without regard to case, so "FE" and "Fe" share one entry.
            var distinct = elements.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            foreach (var element in distinct)
            {
                var role = Role.None;
                foreach (var other in distinct)
                {
                    // Each element is also tested against itself.
                    if (CoordinationShellCriterion.TryGetCationAnionRoles(table, element, other, out var cation))
                    {
                        role |= cation ? Role.Cation : Role.Anion;
                    }
                }

                var info = AtomicWeight.AtomicInfos.FirstOrDefault(
                    a => string.Equals(a.Symbol, element, StringComparison.OrdinalIgnoreCase));
                // An unknown symbol gets radius 0, which sends MaximumDistance back to the
                // geometric cutoff.
                sites[element] = (role, (info == null) ? 0.0 : AtomicWeight.GetCovalentRadius(info.AtomicNumber));
            }
        }

        /// <summary>The pair criterion, or the geometric cutoff when the pair has no roles or radii.</summary>
        public double MaximumDistance(string first, string second, double geometricCutoff,
            double tolerance = BondGeometryMethods.DefaultTolerance)
        {
            // !(x > 0.0) also rejects a NaN radius.
            if (!sites.TryGetValue(first, out var a) || !sites.TryGetValue(second, out var b)
                || (a.Role == Role.None) || (b.Role == Role.None) || !(a.Radius > 0.0) || !(b.Radius > 0.0))
            {
                return geometricCutoff;
            }
            // Two cations of radius 1.45 give 2.9 * 0.75 = 2.175; any other role pairing uses the
            // tolerance.
            return (a.Radius + b.Radius) * ((a.Role == Role.Cation) && (b.Role == Role.Cation)
                ? BondGeometryMethods.ShortContactFraction : tolerance);
        }
    }
}
