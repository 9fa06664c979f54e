namespace Pelrenia.Objects
{
    /// <summary>
    /// What the last refinement did: the cycles run, the best cycle and its chi², and whether the variables of the best
    /// cycle were restored without recomputing the pattern with them.
    /// </summary>
    public sealed record LastRunInfo(int Cycles, int BestCycle, double BestChi2, bool BestCycleNotRecomputed);
}
