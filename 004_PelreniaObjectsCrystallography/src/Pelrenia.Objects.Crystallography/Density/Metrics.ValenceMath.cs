namespace Pelrenia.Objects.Crystallography;
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;

    public sealed partial class CellGeometry
        {
        #region Bond valence math

        /// <summary>
        /// One bond-valence site per result line of the Cell, at the refined coordinates: the label,
        /// ion and frozen positions of its atom, its element, oxidation state and occupation (times
        /// the fraction for an element of a site).
        /// </summary>
        private List<BondValenceSite> ValenceSites(double[][] x)
            {
            // The positions are frozen only once. Here just their count per atom is read, so each
            // site keeps the same number of positions on every call even as x changes.
            frozenPositions ??= FreezePositions(x);
            var sites = new List<BondValenceSite>();
            foreach (var (atom, a, e) in cell.ResultLines())
                {
                // Positions are rebuilt from the current x with a zero translation, index for
                // index with the frozen list, so a contact's PositionIndex keeps pointing at the
                // same image.
                var positions = Enumerable.Range(0, frozenPositions[a].Length).Select(p => PositionOf(a, p, x, [0, 0, 0])).ToArray();
                // A negative e marks a line for the whole atom, which takes its own ion, atomic
                // number and oxidation state. Otherwise the line takes those of element e of the
                // site.
                var (ion, z, nox) = e < 0 ? (atom.ScateringFactor.Item1, atom.ScateringFactor.Item2, atom.NoxForBondValence)
                    : (atom.Elements[e].IonType, atom.Elements[e].AtomicNumber, atom.Elements[e].ScateringFactor.Valence);
                // An atomic number missing from the table gives an empty symbol rather than
                // failing.
                var element = Pelrenia.Objects.Atoms.AtomicWeight.AtomicInfos.FirstOrDefault(i => i.AtomicNumber == z)?.Symbol ?? string.Empty;
                // The occupation of an element line is the site occupation times its fraction,
                // e.g. 0.8 × 0.25 = 0.2.
                sites.Add(new BondValenceSite(new BondSite(atom.Label ?? string.Empty, ion, z, positions, !string.IsNullOrEmpty(atom.Label), x[a]),
                    element, nox, e < 0 ? Occupation(a) : Occupation(a) * Fraction(atom.Elements[e])));
                }
            return sites;
            }
        /// <summary>Evaluates a bond-valence function, with a diagnostic when its thermal correction is unknown.</summary>
        private double Valence(CellFunctionNode node, Binding binding, double[][] x, iMatrix g, out string? error, ref int code)
            {
            error = null;
            var value = Valence(node.Kind, node.IsThermal, binding, x, g);
            // Only the thermal form reports a NaN. A NaN without the thermal correction is
            // returned with no diagnostic, and code is left as the caller passed it.
            if (node.IsThermal && double.IsNaN(value))
                {
                var text = "the differential thermal correction of " + node.Name + " is unknown for a bond of the frozen coordination shell (the U or the mass of one of the atoms is not defined, or the bond is seen only from the anion)";
                code = 2210;
                error = text;
                }
            return value;
            }

        /// <summary>
        /// Evaluates a bond-valence function over the frozen coordination shell:
        /// the global instability index, the bond-valence sum or the expected
        /// valence of a site (occupancy-weighted over a mixed group), or, from the
        /// bond distances of its shell, their mean, their number or their mean
        /// relative deviation.
        /// # Arguments
        /// 1) kind: The function.
        /// 2) isThermal: Whether the distances carry the thermal correction.
        /// 3) binding: The atoms of the function.
        /// 4) x: The fractional coordinates.
        /// 5) g: The metric of the refined cell.
        /// # Returns
        /// 1) double: The value, NaN when not defined.
        /// </summary>
        private double Valence(CellFunctionKind kind, bool isThermal, Binding binding, double[][] x, iMatrix g)
            {
            // Sites are rebuilt on every call, while the shell, the first contacts and the mixed
            // groups are kept from the first call. So the order and count of result lines must not
            // change between calls.
            var sites = ValenceSites(x);
            // The shell is frozen at the first call. Later calls measure the same contacts at the
            // new x and g, so no bond enters or leaves the shell.
            frozenShell ??= BondValenceMethods.Freeze(cell.BondValence, sites, g, 3.5);
            frozenFirstPerSite ??= FirstContactPerSite(frozenShell, sites);
            mixedGroups ??= MixedGroups(sites);
            var sums = new double[sites.Count];
            // The thermal path needs thermal to be set.
            if (isThermal)
                BondValenceShell.EvaluateShifted(frozenShell, sites, g, sums, thermal!.Delta);
            else
                BondValenceShell.Evaluate(frozenShell, sites, g, sums);

            // The instability index covers every site, so the binding is not read.
            if (kind == CellFunctionKind.InstabilityIndex)
                return GlobalInstability(sites, sums);

            // Only the first atom of the binding selects the site.
            var atomLine = FirstLineOf(binding.Atoms[0]);
            var mixedGroup = MixedGroupOf(atomLine);

            if (kind == CellFunctionKind.BondValence)
                return mixedGroup is { } mixedSum ? Weighted(sites, mixedSum, k => sums[k])
                    : sums[atomLine];
            if (kind == CellFunctionKind.ExpectedValence)
                return mixedGroup is { } mixedExpected ? Weighted(sites, mixedExpected, k => sites[k].Nox)
                    : sites[atomLine].Nox;

            var shell = mixedGroup is { } group ? MixedUnionShell(group, sites) : ShellOf(atomLine);
            // An empty shell returns NaN here, since Average throws on an empty sequence.
            if (shell.Count == 0)
                return double.NaN;
            var distances = isThermal
                ? shell.Select(c => ContactDistance(sites, c.Site, c.Contact, g) + ThermalDelta(c.Site, c.Column)).ToArray()
                : shell.Select(c => ContactDistance(sites, c.Site, c.Contact, g)).ToArray();
            // Sorting fixes the order of the sums, so the value of a mixed group does not depend
            // on the order of its members.
            if (mixedGroup is not null)
                distances = [.. distances.OrderBy(d => d)];

            var mean = distances.Average();
            // Example for the relative deviation: distances 2.0 and 2.2 give mean 2.1 and (0.1 +
            // 0.1) / (2 × 2.1) ≈ 0.048.
            return kind switch
                {
                // The mean bond distance.
                CellFunctionKind.MeanDistance => mean,
                // The number of bonds.
                CellFunctionKind.BondValenceCoordination => distances.Length,
                // The mean absolute deviation from the mean distance, over the mean.
                _ => distances.Sum(d => System.Math.Abs(d - mean)) / (distances.Length * mean),
                };
            }

        /// <summary>The first contacts of one line of the frozen shell, with their index in it.</summary>
        private List<(int Site, int Column, FrozenContact Contact)> ShellOf(int site)
            {
            // Needs the shell frozen by Valence first. A null or empty line gives no contacts.
            var shell = frozenShell!.Sites[site];
            if (shell is null || shell.Length == 0)
                return [];
            // The column is the index in the full line of the frozen shell, and the thermal shift
            // is looked up by it.
            return frozenFirstPerSite![site].Select(k => (site, k, shell[k])).ToList();
            }

        /// <summary>
        /// The coordination of a mixed-occupancy group: the union of its members'
        /// first contacts, without repeating a neighbour position already taken.
        /// </summary>
        private List<(int Site, int Column, FrozenContact Contact)> MixedUnionShell(int[] group, List<BondValenceSite> sites)
            {
            // Members come in group order, so when two members reach the same neighbour position
            // and translation, the earlier member's contact is kept.
            var union = group.SelectMany(ShellOf).ToList();
            return BondValenceMethods.FirstContactPerSite(union.Count, k => (union[k].Contact.NeighborSite, union[k].Contact.PositionIndex, union[k].Contact.A, union[k].Contact.B, union[k].Contact.C), sites).Select(k => union[k]).ToList();
            }

        /// <summary>The distance from a site to one contact of its frozen shell.</summary>
        private static double ContactDistance(List<BondValenceSite> sites, int member, FrozenContact contact, iMatrix g)
            {
            var a = sites[member].Site.Positions[0];
            var b = sites[contact.NeighborSite].Site.Positions[contact.PositionIndex];
            // The neighbour image is its position plus the whole-cell shift A, B, C. The quadratic
            // form with g gives the squared length in the refined cell.
            return System.Math.Sqrt(CrystallographyMethods.QuadraticForm([b[0] + contact.A - a[0], b[1] + contact.B - a[1], b[2] + contact.C - a[2]], g));
            }

        /// <summary>The first contact per neighbour position of every line of the frozen shell.</summary>
        private static int[][] FirstContactPerSite(FrozenValenceShell frozen, List<BondValenceSite> sites)
            => frozen.Sites.Select(shell => shell is null ? null! : BondValenceMethods.FirstContactPerSite(shell.Length,
                k => (shell[k].NeighborSite, shell[k].PositionIndex, shell[k].A, shell[k].B, shell[k].C), sites).ToArray()).ToArray();

        /// <summary>The occupation-weighted mean of a value over a mixed group, NaN when the total occupation is not positive or a value is not finite.</summary>
        private static double Weighted(List<BondValenceSite> sites, int[] group, Func<int, double> value)
            {
            var total = group.Sum(k => sites[k].Occupation);
            // The negated test also catches a NaN total.
            if (!(total > 0d) || group.Any(k => !double.IsFinite(value(k))))
                return double.NaN;
            // Example: occupations 0.6 and 0.4 with sums 2.0 and 3.0 give (1.2 + 1.2) / 1.0 = 2.4.
            return group.Sum(k => sites[k].Occupation * value(k)) / total;
            }

        /// <summary>The global instability index: the root mean square of the difference between the bond-valence sum and the absolute oxidation state, over the single sites and, weighted, over the mixed groups.</summary>
        private double GlobalInstability(List<BondValenceSite> sites, double[] sums)
            {
            var sum = 0d;
            var count = 0;
            // Members of a mixed group are left out of the single-site terms and enter once, as
            // the weighted group.
            var paired = new bool[sites.Count];
            foreach (var group in mixedGroups!)
                foreach (var k in group)
                    paired[k] = true;
            for (var k = 0; k < sites.Count; k++)
                if (!paired[k] && double.IsFinite(sums[k]))
                    {
                    // Taking the absolute oxidation state lets an anion's positive sum be compared
                    // with it.
                    var d = sums[k] - System.Math.Abs(sites[k].Nox);
                    sum += d * d;
                    count++;
                    }
            foreach (var group in mixedGroups)
                {
                var occupied = Weighted(sites, group, k => sums[k]);
                var expected = Weighted(sites, group, k => sites[k].Nox);
                // A group whose weighted sum is not finite adds nothing and is not counted.
                if (!double.IsFinite(occupied))
                    continue;
                var d = occupied - System.Math.Abs(expected);
                sum += d * d;
                count++;
                }
            // Example: two single sites off by 0.1 and 0.3 give √((0.01 + 0.09) / 2) ≈ 0.224. With
            // nothing counted the index is NaN.
            return count > 0 ? System.Math.Sqrt(sum / count) : double.NaN;
            }
        #endregion
        }
