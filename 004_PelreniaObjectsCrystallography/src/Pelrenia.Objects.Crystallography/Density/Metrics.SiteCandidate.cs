/*
 * Groups the per-line bond-valence sites that share a position into mixed-occupancy groups, and
 * checks whether the frozen state still matches the current refined values. MixedGroups is filled
 * lazily by the valence, thermal and site-binding code, and MixedGroupOf reads that cache.
 * WarnIfFrozenChanged runs under the lock. It rebuilds the 3.5 cutoff shell and the nearest images
 * from the current values and writes one warning per difference, leaving the frozen state
 * unchanged.
 */
namespace Pelrenia.Objects.Crystallography;
using System.Collections.Generic;
using System.Linq;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;

    public sealed partial class CellGeometry
    {
    #region Mixed sites and frozen-state checks

    /// <summary>The groups of two or more sites at the same position.</summary>
    private static int[][] MixedGroups(List<BondValenceSite> sites)
    {
        var groups = new List<int[]>();
        var taken = new bool[sites.Count];
        // Greedy pass: each site not yet claimed collects the later sites close to it, and only a
        // group of two or more claims its members.
        for (var c = 0; c < sites.Count; c++)
        {
            if (taken[c]) continue;
            var group = new List<int> { c };
            // Closeness is tested against site c alone, not chained. With positions 0, 0.0008 and
            // 0.0016 on one axis, site 0 takes site 1 but not site 2.
            for (var e = c + 1; e < sites.Count; e++)
                if (SameSite(sites[c].Site.Positions[0], sites[e].Site.Positions[0]))
                    group.Add(e);
            // A lone site stays unclaimed, and it is not single-site work, so it adds no group.
            if (group.Count < 2) continue;
            foreach (var k in group)
                taken[k] = true;
            groups.Add(group.ToArray());
        }
        return groups.ToArray();
    }

    /// <summary>True when the two positions coincide within 0.001.</summary>
    private static bool SameSite(double[] a, double[] b)
        => System.Math.Abs(a[0] - b[0]) < 0.001 && System.Math.Abs(a[1] - b[1]) < 0.001 && System.Math.Abs(a[2] - b[2]) < 0.001;

    /// <summary>The mixed group a line belongs to, null when it is a single site or the groups are not known yet.</summary>
    public int[]? MixedGroupOf(int line)
    {
        var groups = mixedGroups;
        if (groups is null)
            return null;
        // Returns the first group that lists the line, or null when the line belongs to no group.
        return groups.FirstOrDefault(g => g.Contains(line));
    }

    /// <summary>
    /// Warns when the frozen bond-valence shell, or the nearest images chosen
    /// for a distance or an angle, differ from the ones the current refined
    /// values would give.
    /// </summary>
    public void WarnIfFrozenChanged()
    {
        lock (gate)
        {
            // Without frozen positions nothing has been evaluated yet, so there is nothing frozen
            // to compare.
            if (bindings.Count == 0 || frozenPositions is null || cell.Lattice is null || pools.IsCancel)
                return;
            // The roots are refreshed first so that the coordinates and cell parameters read below
            // are the current refined values.
            foreach (var binding in bindings.Values)
                Refresh(binding);
            var p = new double[6];
            cell.Lattice.EvaluateCellParameters(p);
            var metric = CrystallographyMethods.BuildMetric(p);
            var x = Coordinates();

            if (frozenShell is not null)
            {
                var sites = ValenceSites(x);
                // Same cutoff as every other Freeze call, so a difference reflects moved atoms
                // rather than another radius.
                var current = BondValenceMethods.Freeze(cell.BondValence, sites, metric, 3.5);
                for (var i = 0; i < sites.Count; i++)
                {
                    if (SameContacts(frozenShell.Sites[i], current.Sites[i])) continue;
                    var level = 1;
                    var text = "WARNING: the frozen bond-valence shell of \"" + sites[i].Site.Label + "\" changed during the refinement; rerun to update the restraint";
                    pools.TerminalWrite(ref level, ref text);
                }
            }

            foreach (var (node, binding) in bindings)
            {
                var nearest = binding.Nearest;
                // Bindings placed by symmetry codes never set Nearest, and an empty array means no
                // partner was found, so there is nothing to compare.
                if (nearest is null || nearest.Length == 0) continue;
                if (node.Kind == CellFunctionKind.Distance)
                {
                    var center = PositionOf(binding.Atoms[0], 0, x, new int[3]);
                    // Image is a record struct, so the comparison is by frozen position index and
                    // by the A, B and C translation.
                    if (NearestImage(center, binding.Atoms[1], x, metric) != nearest[0])
                    {
                        var level = 1;
                        var text = $"WARNING: the nearest \"{node.Arguments[1]}\" to \"{node.Arguments[0]}\" in {node.Name} (line {node.Line}) changed during the refinement; rerun to update it";
                        pools.TerminalWrite(ref level, ref text);
                    }
                }
                else if (node.Kind == CellFunctionKind.Angle)
                {
                    var middle = PositionOf(binding.Atoms[1], 0, x, new int[3]);
                    // Both outer images must still match, or one warning covers the angle.
                    if (NearestImage(middle, binding.Atoms[0], x, metric) == nearest[0]
                        && NearestImage(middle, binding.Atoms[2], x, metric) == nearest[1])
                        continue;
                    var level = 1;
                    var text = $"WARNING: the nearest atoms around \"{node.Arguments[1]}\" in {node.Name} (line {node.Line}) changed during the refinement; rerun to update them";
                    pools.TerminalWrite(ref level, ref text);
                }
            }
        }
    }

    /// <summary>True when the two shells hold the same set of contacts.</summary>
    private static bool SameContacts(FrozenContact[]? a, FrozenContact[]? b)
    {
        // Two missing shells count as equal, and one missing shell counts as a change.
        if (a is null || b is null)
            return a is null && b is null;
        static (int, int, int, int, int) Key(FrozenContact c) => (c.NeighborSite, c.PositionIndex, c.A, c.B, c.C);
        // The contacts are compared as sets of keys, so order and repeated contacts are ignored.
        return a.Select(Key).ToHashSet().SetEquals(b.Select(Key));
    }
    #endregion
    }
