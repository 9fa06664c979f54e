/*
 * Declares the option sets for the execution context: calculation stages, function-limit
 * recollection, the optimization error barrier, and shape-fold mode and reason.
 */
namespace Pelrenia;

public enum CalculationStage : byte
{
    Unknown = 0,
    Experimental = 1,
    Cell = 2,
    Phase = 3,
    Reflection = 4,
    CalculateYc = 5,
    /// <summary>
    /// Reuses Cell's value 2, so Precalculation and Cell compare equal and cannot be told apart at
    /// runtime.
    /// </summary>
    Precalculation = Cell,
}

public enum FunctionLimitRecollection
{
    Default = 0,
    Never = 1,
    Always = 2,
    Compare = 3,
}

public enum OptimizationErrorBarrier
{
    Default = 0,
    Off = 1,
    On = 2,
}

public enum ShapeFoldMode
{
    Auto = 0,
    Never = 1,
    Always = 2,
}

public enum ShapeFoldReason
{
    None = 0,
    FixedLimit = 1,
    MachineMemory = 2,
    Forced = 3,
}
