namespace Pelrenia.Results;

using System.Collections.Generic;
using Pelrenia;

/// <summary>
/// Where every thermal choice was made, as indices into the nodes rather than into the groups of the
/// calculation.
/// </summary>
public sealed class ThermalModelChoices
{
    /// <summary>How many groups were chosen.</summary>
    public int GroupCount => Groups.Count;

    /// <summary>
    /// Site, neighbour and group members are indices into the nodes. A group's position in this
    /// list is what BondChoice.Group refers to.
    /// </summary>
    internal List<GroupChoice> Groups { get; } = [];
    internal Dictionary<(int Site, int Neighbor), BondChoice> Bonds { get; } = [];

    internal Dictionary<(int Site, int Neighbor), (int Anion, int Position)> AnionSide { get; } = [];
    internal List<List<int>> MixedGroups { get; } = [];

    /// <summary>The model choices of one group.</summary>
    internal sealed class GroupChoice
    {
        public List<string> Notes { get; } = [];

        public double PaulingStrength { get; init; }

        /// <summary>
        /// An empty array goes with the "uniform" label, so a group never given weights reports as
        /// uniform.
        /// </summary>
        public double[] Weights { get; set; } = [];

        public string WeightsLabel { get; set; } = "uniform";

        public ThermalBondModel Model { get; set; }
        public int TlsRank { get; set; }
        public bool ZeroLibration { get; set; }

        public int DataCount { get; set; }
        public int Site { get; init; }
        public List<int> Members { get; init; } = [];
    }

    internal sealed class BondChoice
    {
        public bool NeighborRides { get; init; }
        /// <summary>
        /// -1 in Group and GroupMember means the bond was never assigned to a group.
        /// </summary>
        public int Group { get; init; } = -1;
        public int GroupMember { get; init; } = -1;

        public bool RidingClamped { get; set; }
    }
}
