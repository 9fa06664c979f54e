namespace Pelrenia;

// Adaptive shape folding policy. Decides from the run's mode, a fixed byte limit
// and the GC's view of machine memory whether nested Data is folded. All
// fractions are 0..1.
//
// Machine signals are memory-load measures only: MemoryLoadBytes vs. the GC's
// HighMemoryLoadThresholdBytes, and heap plus the shape estimate vs.
// TotalAvailableMemoryBytes. CPU usage is not considered.
public static class ShapeFoldPolicy {

  // When no signal is usable (no configured limit, no readable machine metrics),
  // protecting the host from OOM beats optimizing.
  public const long DefaultLimitBytes = (long) ( 4L * 1024 * 1024 * 1024 ); // 4 GB

  // Machine memory trigger as a fraction of the GC high-memory-load target. Below
  // the target the collector still has headroom, so folding would only cost speed.
  public const double MachineLoadFraction = 0.9;

  // Machine memory trigger as a fraction of total available memory. Kept high so
  // normally large, but healthy, optimization runs do not fold just because they
  // are large; pressure is decided by the GC memory-load signal first.
  public const double AvailableMemoryFraction = 0.9;

  /// <summary>
  /// Checks run in a fixed order and the first match wins and sets the reason. Mode comes first,
  /// then stickiness, the calibration guard, the fixed limit, machine load and available memory.
  /// </summary>
  public static ShapeFoldDecision Decide( in ShapeFoldInputs i ) {
    // Never wins even over a run that has already engaged.
    if ( i.Mode == ShapeFoldMode.Never ) return ShapeFoldDecision.Off;
    if ( i.Mode == ShapeFoldMode.Always ) return new ShapeFoldDecision( true, ShapeFoldReason.Forced );

    // Sticky for the remainder of the run: once folding starts, keep folding.
    if ( i.AlreadyEngaged ) return new ShapeFoldDecision( true, ShapeFoldReason.None );

    // Calibration guard: the shape threshold must never hide an instrumented
    // boundary, or it changes optimization candidate discovery from a memory-only
    // decision into a behavior change.
    if ( i.InstrumentShapeRefinable ) return ShapeFoldDecision.Off;

    // A limit of zero or less disables this check. An estimate equal to the limit already folds.
    if ( i.LimitBytes > 0 && i.EstimatedShapeBytes >= i.LimitBytes )
      return new ShapeFoldDecision( true, ShapeFoldReason.FixedLimit );

    var m = i.Machine;
    // With a high-load threshold of 10 GB, folding starts once the machine load reaches 9 GB.
    if ( m.HighMemoryLoadThresholdBytes > 0
         && m.MemoryLoadBytes >= MachineLoadFraction * (double) m.HighMemoryLoadThresholdBytes )
      return new ShapeFoldDecision( true, ShapeFoldReason.MachineMemory );

    // With 16 GB available, folding starts once heap plus estimate reaches 14.4 GB.
    if ( m.TotalAvailableMemoryBytes > 0
         && m.HeapSizeBytes + i.EstimatedShapeBytes
            >= AvailableMemoryFraction * (double) m.TotalAvailableMemoryBytes )
      return new ShapeFoldDecision( true, ShapeFoldReason.MachineMemory );

    return ShapeFoldDecision.Off;
  }
}
