namespace Pelrenia.Objects
{
    using System;

    public static class ExecutionModeExtensions
    {
        /// <summary>
        /// 'M', 'W', 'S', 'I' are the command-line modes; the others are the
        /// interpreter's own requests after a run.
        /// </summary>
        public static ExecutionMode ToExecutionMode(char mode)
        {
            return mode switch
            {
                'M' => ExecutionMode.Marathon,
                'W' => ExecutionMode.Walking,
                'S' => ExecutionMode.Step,
                'I' => ExecutionMode.Interpret,
                'Z' => ExecutionMode.Reset,
                'D' => ExecutionMode.Derivatives,
                'R' => ExecutionMode.Results,
                'P' => ExecutionMode.PhaseData,
                'B' => ExecutionMode.BackgroundData,
                'H' => ExecutionMode.ReflectionData,
                'L' => ExecutionMode.WhiteRadiationData,
                _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown execution mode")
            };
        }
    }
}
