using System.Collections.Generic;

namespace Pelrenia
{
    /// <summary>
    /// Log of the failures of the fitting passes: the stage at which a failure cancelled the pass, and the
    /// variables whose errors (channel 1) failed it, with their stage.
    /// </summary>
    public sealed class FailedPassLog
    {
        /// <summary>
        /// One lock guards both lists. The getters return copies taken under it, so a caller can
        /// enumerate them while other threads keep noting failures. Entries stay in the order they
        /// were noted.
        /// </summary>
        private readonly object sync = new();
        private readonly List<CalculationStage> cancels = new();
        private readonly List<(int PoolVarIndex, CalculationStage Stage)> channel1 = new();

        /// <summary>Stages at which a pass was cancelled, in order.</summary>
        public IReadOnlyList<CalculationStage> Cancels { get { lock (sync) return cancels.ToArray(); } }

        /// <summary>Variables (pool index) whose errors failed a pass, with the stage.</summary>
        public IReadOnlyList<(int PoolVarIndex, CalculationStage Stage)> Channel1 { get { lock (sync) return channel1.ToArray(); } }

        public void NoteCancel(CalculationStage stage)
        {
            lock (sync) cancels.Add(stage);
        }

        public void NoteChannel1(int poolVarIndex, CalculationStage stage)
        {
            lock (sync) channel1.Add((poolVarIndex, stage));
        }
    }
}
