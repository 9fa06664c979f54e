namespace Pelrenia;

/// <summary>
/// Limit-recollection (absurd value -> again) counters of one scan (single or whole constraint matrix)
/// </summary>
/// <param name="Recollections">{count} - limit recollections performed</param>
/// <param name="Ticks">{ticks} - stopwatch ticks spent in limit recollection</param>
/// <param name="AbsurdRecollections">{count} - recollections issued with an absurd errornous value</param>
/// <param name="AbsurdWithFunctionEntry">
/// absurd recollections for which the value dependency graph reaches the FunctionEntry column
/// </param>
public readonly record struct FunctionLimitRecollectionStats(int Recollections, long Ticks, int AbsurdRecollections, int AbsurdWithFunctionEntry);
