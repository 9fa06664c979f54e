namespace Pelrenia;

// Mutable, synchronized run state backing the shape fold decisions.
public sealed class ShapeFoldRunState {

  private readonly object gate = new();

  /// <summary>
  /// Starts at 1 and only grows, so a changed value means BeginCommand has run since it was read.
  /// </summary>
  private long generation = 1;
  private bool engaged;
  private ShapeFoldReason firstReason;
  private int engagedAtPass;
  private int phasesEngaged;
  private int passCount;
  private int foldedPassCount;
  private long releasedThisPass;
  private long lastPassReleased;
  private long releasedTotal;
  private MachineMemorySnapshot lastMachine;
  private long lastEstimate;

  public long Generation => Interlocked.Read( ref generation );
  public bool Engaged {
    get {
      lock ( gate ) {
        return engaged;
      }
    }
  }

  // Start of a new command: advances the generation and resets all counters.
  public void BeginCommand() {
    lock ( gate ) {
      generation++;
      engaged = false;
      firstReason = ShapeFoldReason.None;
      engagedAtPass = 0;
      phasesEngaged = 0;
      passCount = 0;
      foldedPassCount = 0;
      // CountReleased writes this field without the gate, so the reset must also be atomic.
      Interlocked.Exchange( ref releasedThisPass, 0 );
      lastPassReleased = 0;
      releasedTotal = 0;
      lastMachine = default;
      lastEstimate = 0;
    }
  }

  public void BeginPass( bool foldThisPass, MachineMemorySnapshot machine, long estimateBytes ) {
    lock ( gate ) {
      // This commits the previous pass's released count before the pass counter moves. Before the
      // first pass, releases still reach the total but not lastPassReleased.
      ClosePassLocked();
      passCount++;
      if ( foldThisPass ) foldedPassCount++;
      lastMachine = machine;
      lastEstimate = estimateBytes;
    }
  }

  public void Engage( ShapeFoldReason reason ) {
    lock ( gate ) {
      if ( engaged ) return;
      engaged = true;
      // This is 0 when the run engages before any BeginPass.
      engagedAtPass = passCount;
      // Engage and EngagePhase share firstReason, so the reason from whichever came first is kept.
      if ( firstReason == ShapeFoldReason.None ) firstReason = reason;
    }
  }

  // A phase folded its nested Data. This counts the phase and records the first
  // reason, but does not engage the run itself.
  public void EngagePhase( ShapeFoldReason reason ) {
    lock ( gate ) {
      phasesEngaged++;
      if ( firstReason == ShapeFoldReason.None ) firstReason = reason;
    }
  }

  // Counted per released node on the hot path, so it uses Interlocked instead of
  // the run gate; the gate is only taken at pass boundaries.
  public void CountReleased() => Interlocked.Increment( ref releasedThisPass );

  private void ClosePassLocked() {
    var released = Interlocked.Exchange( ref releasedThisPass, 0 );
    if ( passCount > 0 ) lastPassReleased = released;
    releasedTotal += released;
  }

  // Immutable snapshot of the current state.
  public ShapeFoldReport GetReport() {
    lock ( gate ) {
      // Include the in-flight (uncommitted) count without resetting it.
      var pending = Interlocked.Read( ref releasedThisPass );
      // Engaged is true if the run or any phase engaged. With 100 released in committed passes and
      // 5 pending, ReleasedTotal is 105 and LastPassReleased is 5.
      return new ShapeFoldReport(
        engaged || phasesEngaged > 0, firstReason, engaged, engagedAtPass, phasesEngaged,
        passCount, foldedPassCount, pending > 0 ? pending : lastPassReleased,
        releasedTotal + pending, lastMachine, lastEstimate );
    }
  }
}

// Immutable report data.
public readonly record struct ShapeFoldReport(
  bool Engaged,
  ShapeFoldReason Reason,
  bool RunEngaged,
  int EngagedAtPass,
  int PhasesEngaged,
  int Passes,
  int FoldedPasses,
  long LastPassReleased,
  long ReleasedTotal,
  MachineMemorySnapshot LastMachine,
  long LastEstimateBytes
);
