using System;
using System.Diagnostics;

namespace Pelrenia.Basic;

/// <summary>
/// One shared clock, whose start is fixed when this type initializes.
/// </summary>
public static class PelreniaStatic
{
    /// <summary> Stopwatch </summary>
    public static ProcessClock SW { get; } = new ProcessClock();
}

/// <summary>
/// Has no reset, so Elapsed always counts from construction.
/// </summary>
public sealed class ProcessClock
{
    // Based on the timestamp at the creation of the class
    readonly long start = Stopwatch.GetTimestamp();

    // It computes the elapsed time efficiently and immediately following a request
    public TimeSpan Elapsed => Stopwatch.GetElapsedTime(start);
}
