/*
 * Finds bonded neighbors and bond angles for scatterers in a periodic cell, working in fractional
 * coordinates and measuring lengths through the metric tensor g. Compute takes each site's first
 * position as a center and scans every position of every site, over a block of lattice
 * translations, against a distance gate. For metal pairs the gate comes from a per-site metallic
 * shell distance; for other pairs it comes from covalent radii and a BondPairCriterion. Contacts
 * that pass the gate but fail the pair criterion are recorded during the scan and removed from
 * both lists only after sorting. CoordinationShell swaps a chosen position to the front, runs
 * Compute, and keeps only the rows for that site. OperationCode labels each contact with a
 * symmetry code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrenia.Crystallography;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;
using Pelrenia.Objects.Atoms;
using Pelrenia.Results;

namespace Pelrenia.Objects.Crystallography
{
    /// <summary>
    /// One scatterer as the bond builder sees it: its position list, its label and element.
    /// The label is optional. The declared position is carried along when the source declares one.
    /// </summary>
    public readonly struct BondSite
    {
        /// <summary>report label, "" for a site without one.</summary>
        public readonly string Label;
        /// <summary>element symbol.</summary>
        public readonly string Type;
        /// <summary>atomic number, 0 when unknown.</summary>
        public readonly short AtomicNumber;
        /// <summary>position list, at least one entry.</summary>
        public readonly double[][] Positions;
        /// <summary>whether <see cref="Label"/> was present in the source.</summary>
        public readonly bool HasLabel;
        /// <summary>the declared position, null when the source declares none.</summary>
        public readonly double[] Declared;

        /// <summary>
        /// Stores the arguments as given, so Positions keeps the caller's array. CoordinationShell
        /// therefore builds a new BondSite around a cloned array instead of reordering the
        /// positions in place.
        /// </summary>
        public BondSite(string label, string type, short atomicNumber, double[][] positions, bool hasLabel = true,
                        double[] declared = null)
        {
            Label = label;
            Type = type;
            AtomicNumber = atomicNumber;
            Positions = positions;
            HasLabel = hasLabel;
            Declared = declared;
        }
    }

    /// <summary>
    /// The generic bond geometry core for a periodic cell, fractional coordinates with the metric tensor.
    /// </summary>
    public static class BondGeometryMethods
    {
        /// <summary>Factor applied to the sum of covalent radii.</summary>
        public const double DefaultTolerance = 1.15;
        /// <summary>
        /// Contacts shorter than this are skipped. This drops the center itself, which the scan
        /// reaches as d = 0 when the neighbor is the same site, position 0 and shift (0,0,0).
        /// </summary>
        private const double MinBondDistance = 0.4;
        /// <summary>
        /// Caps the search at ±5 cells on each axis, at most 11³ = 1331 translations per position.
        /// </summary>
        private const int MaxShift = 5;
        /// <summary>
        /// Added to the metallic shell distance so that a metal neighbor lying exactly on the shell
        /// still passes the gate despite rounding.
        /// </summary>
        private const double MetallicShellTolerance = 0.000001;
        /// <summary>A cation-cation bond must stay below this fraction of the sum of their radii.</summary>
        public const double ShortContactFraction = 0.75;
        /// <summary>Report code prefix for a neighbor no symmetry operation accounts for.</summary>
        public const string UnmatchedCodePrefix = "?";

        /// <summary>
        /// A difference between a contact and a transformed declared position counts as a pure
        /// lattice translation when each of its components is within this of an integer.
        /// </summary>
        private const double OperationMatchTolerance = 0.000001;

        /// <summary>
        /// Bond distances from each site to the neighbors found in the surrounding cells, and the
        /// angles between every unordered pair of those neighbors. g is the metric tensor.
        /// </summary>
        public static void Compute(IReadOnlyList<BondSite> sites, iMatrix g,
            List<ResultsBondDistance> distances, List<ResultsBondAngle> angles,
            double tolerance = DefaultTolerance, IReadOnlyList<SymmetryOperation> operations = null)
        {
            // Uses the embedded bond valence table for the cation and anion roles and for the
            // metallic shells.
            Compute(BondValenceTable.Embedded, sites, g, distances, angles, tolerance, operations);
        }

        /// <summary>
        /// Table-selected form of <see cref="Compute(IReadOnlyList{BondSite},iMatrix,List{ResultsBondDistance},List{ResultsBondAngle},double,IReadOnlyList{SymmetryOperation})"/>.
        /// </summary>
        public static void Compute(IBondValenceTable table, IReadOnlyList<BondSite> sites, iMatrix g,
            List<ResultsBondDistance> distances, List<ResultsBondAngle> angles,
            double tolerance = DefaultTolerance, IReadOnlyList<SymmetryOperation> operations = null)
        {
            // A null table throws before the outputs are touched. The two lists must be non-null,
            // and they are cleared so that every early return leaves them empty.
            ArgumentNullException.ThrowIfNull(table);
            distances.Clear();
            angles.Clear();
            if ((sites == null) || (sites.Count == 0) || (g == null))
            {
                return;
            }

            // the shortest basis vector, over the metric tensor
            double basis = System.Math.Min(
                System.Math.Sqrt(g[0, 0]),
                System.Math.Min(System.Math.Sqrt(g[1, 1]), System.Math.Sqrt(g[2, 2])));
            // A negative diagonal entry of g gives NaN here, and a zero basis would divide by zero
            // in the shift formula below, so both return with empty results. Example: diagonal 25,
            // 36, 49 gives basis 5.
            if ((basis <= 0.0) || double.IsNaN(basis))
            {
                return;
            }

            // covalent radii
            double[] radius = new double[sites.Count];
            // A site whose covalent radius is not positive is skipped both as a center and as a
            // neighbor.
            for (int s = 0; s < sites.Count; s++)
            {
                radius[s] = AtomicWeight.GetCovalentRadius(sites[s].AtomicNumber);
            }

            // Finite only for metal sites that have positions; NaN for every other site.
            var metallicShellDistances = MetallicShellDistances(table, sites, g);
            var siteSymbols = sites.Select(s => ElementSymbol(s.AtomicNumber)).ToArray();
            // Built once over all site symbols. The criterion removes duplicate symbols itself, so
            // repeated elements cost nothing extra.
            var criteria = new BondPairCriterion(table, siteSymbols);
            // Keys for contacts that lie inside the search box but beyond the pair criterion. They
            // are collected during the scan and filtered out after sorting.
            var rejected = new HashSet<(int Center, int Neighbor, int Position, int A, int B, int C)>();
            for (var ci = 0; ci < sites.Count; ci++)
            {
                var positions = sites[ci].Positions;
                if ((positions == null) || (positions.Length == 0) || (radius[ci] <= 0.0))
                {
                    continue;
                }

                // Only the first position of a site acts as a center. Other positions are reached
                // through CoordinationShell, which moves the requested one into slot 0.
                var center = positions[0];
                var connections = new List<(double[] Position, string Symbol, string Operation, int Index,
                                            int Site, int[] Shift)>();
                for (var ni = 0; ni < sites.Count; ni++)
                {
                    if (radius[ni] <= 0.0)
                    {
                        continue;
                    }

                    // The shell gate is used only when the center has a finite shell distance (so
                    // it is a metal) and the neighbor is also a metal. Otherwise the gate is the
                    // radii sum times tolerance, e.g. (0.7 + 0.6) × 1.15 = 1.495.
                    var gate = double.IsFinite(metallicShellDistances[ci])
                        && MetalElements.IsMetal(sites[ni].AtomicNumber)
                        ? metallicShellDistances[ci] + MetallicShellTolerance
                        : (radius[ci] + radius[ni]) * tolerance;
                    // Falls back to the gate itself when either element has no cation or anion
                    // role, or no radius.
                    var loose = criteria.MaximumDistance(siteSymbols[ci], siteSymbols[ni], gate, tolerance);
                    var box = System.Math.Max(gate, loose);
                    // Enough whole cells to cover the box along the shortest axis, plus one.
                    // Example: box 3.0 and basis 5 give Ceiling(0.6) + 1 = 2, so a, b and c each
                    // run from -2 to 2 (125 cells).
                    var shift = System.Math.Min((int)System.Math.Ceiling(box / basis) + 1, MaxShift);
                    var neighbors = sites[ni].Positions;
                    // A null position list gives zero iterations instead of throwing.
                    for (var p = 0; p < (neighbors?.Length ?? 0); p++)
                    {
                        var q = neighbors[p];
                        for (var a = -shift; a <= shift; a++)
                        {
                            for (var b = -shift; b <= shift; b++)
                            {
                                for (var c = -shift; c <= shift; c++)
                                {
                                    // Fractional vector from the center to the image of position p
                                    // translated by (a, b, c).
                                    var d = new[] { q[0] + a - center[0], q[1] + b - center[1], q[2] + c - center[2] };
                                    // Length is the square root of dᵀ g d.
                                    var distance = System.Math.Sqrt(CrystallographyMethods.QuadraticForm(d, g));
                                    if ((distance < MinBondDistance) || (distance > box))
                                    {
                                        continue;
                                    }

                                    // This can happen only when the gate exceeds the pair
                                    // criterion. The contact is still added to both distances and
                                    // connections, so its angles are computed too; the later
                                    // filter removes both.
                                    if (distance > loose)
                                    {
                                        rejected.Add((ci, ni, p, a, b, c));
                                    }

                                    // Computed before the row is built so that the same code is
                                    // used for the distance and for every angle that includes this
                                    // contact.
                                    var operationCode = OperationCode(
                                        sites[ci], sites[ni], p, a, b, c, operations);
                                    distances.Add(new ResultsBondDistance
                                    {
                                        CentralLabel = sites[ci].Label,
                                        CentralType = sites[ci].Type,
                                        NeighborLabel = sites[ni].Label,
                                        NeighborType = sites[ni].Type,
                                        CentralUnlabeled = !sites[ci].HasLabel,
                                        NeighborUnlabeled = !sites[ni].HasLabel,
                                        Distance = distance,
                                        Symmetry = operationCode,
                                        CentralSiteIndex = ci,
                                        NeighborSiteIndex = ni,
                                        NeighborPositionIndex = p,
                                        LatticeShift = new[] { a, b, c },
                                    });
                                    // The neighbor image in fractional coordinates next to the
                                    // center, not wrapped into the cell, so the angle routine sees
                                    // the actual bonded geometry.
                                    connections.Add((new[] { center[0] + d[0], center[1] + d[1], center[2] + d[2] },
                                        sites[ni].Label, operationCode, p, ni, new[] { a, b, c }));
                                }
                            }
                        }
                    }
                }

                // angles between every pair of connections, in degrees
                for (var i = 0; i < connections.Count; i++)
                {
                    // j starts after i, so each unordered pair is used once: n connections give
                    // n(n-1)/2 angles.
                    for (var j = i + 1; j < connections.Count; j++)
                    {
                        var degrees = CrystallographyMethods.CalculeBondAngle(center,
                            connections[i].Position, connections[j].Position, g, false);
                        // Angles that come out undefined are dropped rather than reported.
                        if (double.IsNaN(degrees))
                        {
                            continue;
                        }

                        angles.Add(new ResultsBondAngle
                        {
                            CentralLabel = sites[ci].Label,
                            CentralType = sites[ci].Type,
                            Neighbor1Label = connections[i].Symbol,
                            Neighbor2Label = connections[j].Symbol,
                            CentralUnlabeled = !sites[ci].HasLabel,
                            Neighbor1Unlabeled = !sites[connections[i].Site].HasLabel,
                            Neighbor2Unlabeled = !sites[connections[j].Site].HasLabel,
                            Angle = degrees,
                            Symmetry1 = connections[i].Operation,
                            Symmetry2 = connections[j].Operation,
                            CentralSiteIndex = ci,
                            Neighbor1SiteIndex = connections[i].Site,
                            Neighbor1PositionIndex = connections[i].Index,
                            Neighbor1Shift = connections[i].Shift,
                            Neighbor2SiteIndex = connections[j].Site,
                            Neighbor2PositionIndex = connections[j].Index,
                            Neighbor2Shift = connections[j].Shift,
                        });
                    }
                }
            }

            // Ordinal order by central label, so unlabeled sites ("") come first, then ascending
            // distance. List.Sort is not stable, so rows that tie on both keys may come out in any
            // order.
            distances.Sort((x, y) =>
            {
                int c = string.CompareOrdinal(x.CentralLabel, y.CentralLabel);
                return (c != 0) ? c : x.Distance.CompareTo(y.Distance);
            });
            // Same ordering for angles, by central label and then ascending angle.
            angles.Sort((x, y) =>
            {
                int c = string.CompareOrdinal(x.CentralLabel, y.CentralLabel);
                return (c != 0) ? c : x.Angle.CompareTo(y.Angle);
            });

            // remove neighbors that exceed the pair criterion but fall inside the search box
            if (rejected.Count > 0)
            {
                // A row is matched by its exact image: center site, neighbor site, position and
                // the full lattice shift.
                bool IsRejected(int center, int neighbor, int position, int[] shift) =>
                    rejected.Contains((center, neighbor, position, shift[0], shift[1], shift[2]));
                // Drops each distance row whose contact was marked as rejected.
                distances.RemoveAll(d => IsRejected(d.CentralSiteIndex, d.NeighborSiteIndex,
                    d.NeighborPositionIndex, d.LatticeShift));
                // An angle is dropped when either of its two arms is a rejected contact.
                angles.RemoveAll(a => IsRejected(a.CentralSiteIndex, a.Neighbor1SiteIndex,
                                                 a.Neighbor1PositionIndex, a.Neighbor1Shift)
                    || IsRejected(a.CentralSiteIndex, a.Neighbor2SiteIndex,
                                  a.Neighbor2PositionIndex, a.Neighbor2Shift));
            }
        }

        /// <summary>
        /// The geometry around one position of one site. The position list is rotated so that the
        /// requested position lands first and Compute is reused unchanged.
        /// Rows about other sites are dropped; position indexes of the site are given back in the original order.
        /// </summary>
        public static void CoordinationShell(IReadOnlyList<BondSite> sites, iMatrix g, int site, int position,
            List<ResultsBondDistance> distances, List<ResultsBondAngle> angles,
            double tolerance = DefaultTolerance, IReadOnlyList<SymmetryOperation> operations = null)
        {
            // Same as the table-selected overload, using the embedded table.
            CoordinationShell(BondValenceTable.Embedded, sites, g, site, position,
                distances, angles, tolerance, operations);
        }

        /// <summary>
        /// Table-selected form of <see cref="CoordinationShell(IReadOnlyList{BondSite},iMatrix,int,int,List{ResultsBondDistance},List{ResultsBondAngle},double,IReadOnlyList{SymmetryOperation})"/>.
        /// </summary>
        public static void CoordinationShell(IBondValenceTable table, IReadOnlyList<BondSite> sites, iMatrix g,
            int site, int position, List<ResultsBondDistance> distances, List<ResultsBondAngle> angles,
            double tolerance = DefaultTolerance, IReadOnlyList<SymmetryOperation> operations = null)
        {
            // Maps a position index in the swapped list back to the original order, and only for
            // the requested site. Example: with position 3, index 0 maps to 3, index 3 maps to 0,
            // and every other index is unchanged.
            int Back(int neighborSite, int s)
            {
                if ((neighborSite != site) || (position == 0))
                {
                    return s;
                }
                if (s == 0)
                {
                    return position;
                }
                return (s == position) ? 0 : s;
            }

            // The outputs are cleared first, so every guard below returns with empty lists.
            distances.Clear();
            angles.Clear();
            // An empty site list is caught by the upper-bound check on site.
            if ((sites == null) || (g == null) || (site < 0) || (site >= sites.Count))
            {
                return;
            }

            var positions = sites[site].Positions;
            if ((positions == null) || (position < 0) || (position >= positions.Length))
            {
                return;
            }

            var working = sites;
            if (position != 0)
            {
                // Only the clone is swapped, so the caller's position array keeps its order.
                var rotated = (double[][])positions.Clone();
                (rotated[0], rotated[position]) = (positions[position], positions[0]);
                var central = sites[site];
                // A copy of the site list, so that only the working list sees the rotated site.
                var copy = sites.ToArray();
                copy[site] = new BondSite(central.Label, central.Type, central.AtomicNumber, rotated,
                    central.HasLabel, central.Declared);
                working = copy;
            }

            var allDistances = new List<ResultsBondDistance>();
            var allAngles = new List<ResultsBondAngle>();
            // Operations are passed on only for position 0. For any other position, OperationCode
            // falls back to plain translation codes, which are cleared below anyway.
            Compute(table, working, g, allDistances, allAngles, tolerance,
                position == 0 ? operations : null);

            // Compute measures every site, but only rows centered on the requested site are kept.
            // Their sorted order from Compute is preserved.
            foreach (var r in allDistances)
            {
                if (r.CentralSiteIndex != site)
                {
                    continue;
                }
                // Only neighbors on the requested site had their indexes swapped, so only they are
                // mapped back.
                r.NeighborPositionIndex = Back(r.NeighborSiteIndex, r.NeighborPositionIndex);

                // the symmetry code refers to position zero, so it is cleared once another position is reported
                if (position != 0)
                {
                    r.Symmetry = string.Empty;
                }
                distances.Add(r);
            }
            foreach (var r in allAngles)
            {
                if (r.CentralSiteIndex != site)
                {
                    continue;
                }
                r.Neighbor1PositionIndex = Back(r.Neighbor1SiteIndex, r.Neighbor1PositionIndex);
                r.Neighbor2PositionIndex = Back(r.Neighbor2SiteIndex, r.Neighbor2PositionIndex);
                // Both angle codes are cleared for the same reason as the distance code.
                if (position != 0)
                {
                    r.Symmetry1 = string.Empty;
                    r.Symmetry2 = string.Empty;
                }
                angles.Add(r);
            }
        }

        /// <summary>
        /// The geometric shell distance of each metal site; NaN for the other sites.
        /// </summary>
        private static double[] MetallicShellDistances(IBondValenceTable table, IReadOnlyList<BondSite> sites,
            iMatrix g)
        {
            // Every entry starts as NaN, which Compute reads as "no metallic shell".
            var distances = new double[sites.Count];
            Array.Fill(distances, double.NaN);
            // Built lazily, only when the first metal site with positions is found, and then
            // shared by every later metal site.
            List<BondValenceSite> valenceSites = null;
            for (var index = 0; index < sites.Count; index++)
            {
                // A non-metal, or a metal without positions, keeps NaN.
                if (!MetalElements.IsMetal(sites[index].AtomicNumber)
                    || (sites[index].Positions == null) || (sites[index].Positions.Length == 0))
                {
                    continue;
                }

                // Every site enters the list, with an oxidation number of 0 and an occupation of
                // 1.0.
                valenceSites ??= sites.Select(site => new BondValenceSite(site, ElementSymbol(site.AtomicNumber),
                    0, 1.0)).ToList();
                // The shell distance for this site index, computed against the whole list of
                // sites.
                distances[index] = BondValenceMethods.GeometricShellDistance(table, index, valenceSites, g, 3.5);
            }
            return distances;
        }

        /// <summary>The IUPAC symbol for an atomic number, via the embedded periodic table.</summary>
        private static string ElementSymbol(short atomicNumber)
        {
            // Direct lookup when the table entry at atomicNumber - 1 has that atomic number, e.g.
            // 8 at index 7. Otherwise a linear search is used.
            var info = (atomicNumber >= 1) && (atomicNumber <= AtomicWeight.AtomicInfos.Length)
                && (AtomicWeight.AtomicInfos[atomicNumber - 1].AtomicNumber == atomicNumber)
                ? AtomicWeight.AtomicInfos[atomicNumber - 1]
                : AtomicWeight.AtomicInfos.FirstOrDefault(i => i.AtomicNumber == atomicNumber);
            // Unknown atomic numbers, including 0, give "". BondPairCriterion gives such a symbol
            // no role, so its pairs fall back to the geometric cutoff.
            return info?.Symbol ?? string.Empty;
        }

        /// <summary>
        /// Which symmetry operation carries the neighbor from its declared position onto the reported contact.
        /// Without operations or declared positions, the translation code is returned; a contact no
        /// operation accounts for gets the translation code behind <see cref="UnmatchedCodePrefix"/>.
        /// </summary>
        internal static string OperationCode(BondSite center, BondSite neighbor, int p, int a, int b, int c,
            IReadOnlyList<SymmetryOperation> operations)
        {
            // Without operations, or without a declared position on either site, only the position
            // index and the shift can describe the contact.
            if ((operations == null) || (operations.Count == 0)
                || (center.Declared == null) || (neighbor.Declared == null))
            {
                return SymmetryCode(p, a, b, c);
            }

            // the contact, moved onto the center's declared cell
            var x = center.Positions[0];
            // Working position p of the neighbor, which the contact image was built from.
            var q = neighbor.Positions[p];
            var y = neighbor.Declared;
            // The rounded term is the whole-cell offset between the center's declared and working
            // positions. Example: declared 0.2 and working 1.2 give Round(-1.0) = -1, which moves
            // the contact back by one cell.
            var tx = q[0] + a + System.Math.Round(center.Declared[0] - x[0]);
            var ty = q[1] + b + System.Math.Round(center.Declared[1] - x[1]);
            var tz = q[2] + c + System.Math.Round(center.Declared[2] - x[2]);
            for (var index = 0; index < operations.Count; index++)
            {
                // The operation applied to the neighbor's declared position. It matches when the
                // contact differs from the result only by an integer translation.
                var transformed = operations[index].ApplyToPointRaw(y[0], y[1], y[2]);
                var x0 = tx - transformed.Item1;
                var y0 = ty - transformed.Item2;
                var z0 = tz - transformed.Item3;
                // The first operation that matches wins, so the order of operations decides the
                // code. Example: the third operation with offsets (1, 0, -1) gives "3_645".
                if ((System.Math.Abs(x0 - System.Math.Round(x0)) < OperationMatchTolerance)
                    && (System.Math.Abs(y0 - System.Math.Round(y0)) < OperationMatchTolerance)
                    && (System.Math.Abs(z0 - System.Math.Round(z0)) < OperationMatchTolerance))
                {
                    // operation index+1, then the translation, base 5
                    return $"{index + 1}_{5 + (int)System.Math.Round(x0)}"
                         + $"{5 + (int)System.Math.Round(y0)}{5 + (int)System.Math.Round(z0)}";
                }
            }

            // Example: position 0 with no shift and no matching operation gives "?1_555".
            return UnmatchedCodePrefix + SymmetryCode(p, a, b, c);
        }

        /// <summary>
        /// Example: position index 1 with shift (1, 0, -1) gives "2_654".
        /// </summary>
        private static string SymmetryCode(int positionIndex, int a, int b, int c)
        {
            // position index + 1 followed by the translation: 1_555, 2_655.
            return $"{positionIndex + 1}_{5 + a}{5 + b}{5 + c}";
        }
    }
}
