namespace Pelrenia
{
    /// <summary>
    /// Options of the engine's parallel loops: all processors, cancelled with the pools' parallel token.
    /// </summary>
    public static class EngineParallel
    {
        public static ParallelOptions Options(this IPools pools)
            => new ParallelOptions
            {
                MaxDegreeOfParallelism = Environment.ProcessorCount,
                CancellationToken = pools.CancelParallel?.Token ?? CancellationToken.None,
            };
    }
}
