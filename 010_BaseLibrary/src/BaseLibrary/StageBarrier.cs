using System.Collections.Concurrent;
using BaseLibrary.Numbers;

namespace Pelrenia;

// First-failure-wins semantics for the parallel simulation. Failures raised
// inside a barrier loop are not thrown where they happen: they are buffered
// with a merge path and a stage, and the outermost barrier loop replays them
// sequentially, sorted, once the loop has ended.
//
// Merge order is fixed by the loop tree, not by which thread reports first:
//
//     path = outer loop prefix ..., then this loop's own item key,
//            then this item's own occurrence counter.
//
// Tail (late) bubbles sort after all others, then by stage, then by path, with
// an ancestor before its subtree.

// One open (item, stage) barrier scope. A barrier loop holds the buffer of its
// root; a non-barrier loop defers nothing itself.
public sealed class StageLoop {

  /// <summary>
  /// This is created on first Add. Only the root's buffer receives entries, because TryDefer always
  /// adds to loop.Root.
  /// </summary>
  private List<DeferredError> buffer;
  /// <summary>
  /// Worker threads set this flag and End reads it on another thread.
  /// </summary>
  private volatile bool anyFailed;
  private readonly object bufferLock = new();

  internal StageLoop(RunContext owner, CalculationStage stage, StageLoop parent,
                     long[] prefix, bool barrier) {
    // Nested loops share their root's Root, so one buffer collects the whole tree.
    Owner = owner; Stage = stage; Parent = parent; Root = parent?.Root ?? this;
    Prefix = prefix; Barrier = barrier;
  }

  internal RunContext Owner { get; }
  internal CalculationStage Stage { get; }
  internal StageLoop Parent { get; }
  internal StageLoop Root { get; }
  internal long[] Prefix { get; }
  internal bool Barrier { get; }
  internal bool AnyFailed => anyFailed;
  internal void MarkFailed() => anyFailed = true;

  internal void Add( DeferredError entry ) {
    lock ( bufferLock ) ( buffer ??= new() ).Add( entry );
  }

  internal DeferredError[] TakeSorted() {
    lock ( bufferLock ) {
      if ( buffer == null || buffer.Count == 0 ) return [];
      var items = buffer.ToArray();
      // Cleared so that a later call returns empty instead of replaying twice.
      buffer.Clear();
      Array.Sort( items, DeferredError.Order );
      return items;
    }
  }
}

// One buffered bubble: an ordered replay, its merge slot, and its stage.
public sealed class DeferredError {

  private readonly Action replay;

  internal long[] Path { get; set; } = [];

  internal DeferredError( Action replay ) => this.replay = replay;

  // The stage the bubble was raised in.
  internal CalculationStage Stage { get; set; }

  // A bubble raised on the sequential tail, which must merge after every
  // buffered parallel bubble, independent of its stage and path.
  internal bool Late { get; init; }

  internal void Replay() => replay();

  internal static readonly Comparison<DeferredError> Order = ( a, b ) => {
    // Tail bubbles last.
    var result = a.Late.CompareTo( b.Late );
    if ( result != 0 ) return result;

    // The stage is the outer key.
    result = a.Stage.CompareTo( b.Stage );
    if ( result != 0 ) return result;
    // [0,2,5] sorts before [0,3], and [0,3,1] sorts before its descendant [0,3,1,2,0].
    var len = System.Math.Min( a.Path.Length, b.Path.Length );
    for ( int i = 0 ; i < len ; i++ ) {
      result = a.Path[i].CompareTo( b.Path[i] );
      if ( result != 0 ) return result;
    }
    return a.Path.Length.CompareTo( b.Path.Length ); // ancestor before its subtree
  };
}

// Per-thread barrier bookkeeping and entry points. [ThreadStatic] gives each
// worker its own loop stack with no synchronization, because the stack only ever
// holds this thread's own loops.
public static class StageBarrier {

  [ThreadStatic] private static StageLoop t_loop;
  [ThreadStatic] private static long t_key;
  [ThreadStatic] private static CalculationStage t_stage;
  [ThreadStatic] private static long t_seq;
  [ThreadStatic] private static bool t_failed;
  [ThreadStatic] private static bool t_replaying;

  public static CalculationStage CurrentStage { get => t_stage; }

  public static StageScope Stage( CalculationStage stage ) {
    var previous = t_stage;
    t_stage = stage;
    return new StageScope( previous );
  }

  /// <summary>
  /// A null loop yields a default scope whose Dispose does nothing. Otherwise the thread's state is
  /// saved for restore, and seq and failed restart for the new item.
  /// </summary>
  public static ItemScope Enter( StageLoop loop, long key ) {
    if ( loop is null ) return default;
    var scope = new ItemScope( loop, t_loop, t_key, t_stage, t_seq, t_failed );
    t_loop = loop;
    t_key = key;
    t_stage = loop.Stage;
    t_seq = 0;
    t_failed = false;
    return scope;
  }

  internal static bool CurrentItemFailed( RunContext owner ) =>
    t_failed && t_loop is { } loop && ReferenceEquals( loop.Owner, owner );

  // Deferring is possible only inside a barrier loop of the same owner, and never
  // while a flush is replaying: the replay must not defer into the buffer it is
  // draining.
  internal static bool CanDefer( RunContext owner ) =>
    t_loop is { } loop && loop.Barrier && ReferenceEquals( loop.Owner, owner ) && !t_replaying;

  internal static StageLoop Begin( RunContext owner, CalculationStage stage ) {
    var active = owner.IsErrorBarrierActive;
    // Null means nothing is tracked. Enter and End accept null and do nothing.
    if ( !active && owner.FailedPassLog is null ) return null;

    StageLoop parent;
    // A current loop of a different owner is ignored, so this loop becomes a new root.
    parent = t_loop is { } current && ReferenceEquals( current.Owner, owner )
      ? current
      : null;

    // A root prefix is [0]. Each nesting appends the enclosing item's key and a seq, e.g. root [0]
    // and item key 7 give [0,7,0].
    var prefix = parent is null
      ? new long[1]
      : new long[parent.Prefix.Length + 2];

    if ( parent is not null ) {
      Array.Copy( parent.Prefix, prefix, parent.Prefix.Length );
      prefix[prefix.Length - 2] = t_key;
      // This shares t_seq with TryDefer, so nested loops and bubbles within one item get distinct,
      // ordered slots.
      prefix[prefix.Length - 1] = t_seq++;
    }

    return new StageLoop( owner, stage, parent, prefix,
      active && ( parent is null || parent.Barrier ) );
  }

  internal static void End( StageLoop loop ) {
    if ( loop is null || !loop.Barrier ) return;

    if ( loop.Parent is not null ) {
      // The failure reaches the enclosing item only when End runs inside that parent's item on
      // this thread. Nested barriers never flush; only the root does.
      if ( loop.AnyFailed && ReferenceEquals( t_loop, loop.Parent ) ) {
        t_failed = true;
        loop.Parent.MarkFailed();
      }
      return;
    }

    Flush( loop );
  }

  // false means nothing deferred: a non-parallel run, sequential code, or specs.
  internal static bool TryDefer( RunContext owner, Action replay, bool failsItem,
                                 bool late = false ) {
    if ( !CanDefer( owner ) ) return false;

    var loop = t_loop;
    // A prefix of [0,7,0] with key 3 and seq 1 gives the path [0,7,0,3,1].
    var path = new long[loop.Prefix.Length + 2];
    Array.Copy( loop.Prefix, path, loop.Prefix.Length );
    path[path.Length - 2] = t_key;
    path[path.Length - 1] = t_seq++;

    loop.Root.Add( new DeferredError( replay ) {
      Path = path, Stage = t_stage, Late = late,
    } );

    if ( failsItem ) {
      t_failed = true;
      loop.MarkFailed();
    }
    return true;
  }

  private static void Flush( StageLoop root ) {
    var items = root.TakeSorted();
    if ( items.Length == 0 ) return;

    // Replayed sequentially on this thread (so the backtrace names this call
    // site), and never re-captured: the replay must not defer into the buffer
    // it is draining.
    var replaying = t_replaying;
    t_replaying = true;
    try {
      // Each replay runs under its own recorded stage, so CurrentStage matches where it was
      // raised.
      foreach ( var entry in items ) using ( Stage( entry.Stage ) ) {
        entry.Replay();
      }
    }
    finally {
      t_replaying = replaying;
    }

    // Replay first, so the cancellation below sees results already replaced by
    // the surviving failures.
    var owner = root.Owner;
    // Cancels only once per run, for an optimize run with a failed item. The logged stage is that
    // of the last entry in sorted order.
    if ( root.AnyFailed && owner.IsOptimize && !owner.isCancelOptimiation ) {
      // Recorded only on a stage boundary that actually cancels.
      owner.FailedPassLog?.NoteCancel( items[items.Length - 1].Stage );
      owner.CancelOptimizationWrite( true );
    }
  }

  public readonly struct StageScope : IDisposable {
    private readonly CalculationStage previous;
    internal StageScope( CalculationStage previous ) => this.previous = previous;
    /// <summary>
    /// Nested scopes must be disposed in reverse order, or an outer stage is restored too early.
    /// </summary>
    public void Dispose() => StageBarrier.t_stage = previous;
  }

  public readonly struct ItemScope : IDisposable {
    private readonly StageLoop loop;
    private readonly StageLoop previousLoop;
    private readonly long previousKey;
    private readonly CalculationStage previousStage;
    private readonly long previousSeq;
    private readonly bool previousFailed;
    internal ItemScope( StageLoop loop, StageLoop previousLoop, long previousKey,
                        CalculationStage previousStage, long previousSeq,
                        bool previousFailed ) {
      this.loop = loop;
      this.previousLoop = previousLoop;
      this.previousKey = previousKey;
      this.previousStage = previousStage;
      this.previousSeq = previousSeq;
      this.previousFailed = previousFailed;
    }
    public void Dispose() {
      // A default scope from a null loop leaves the thread state untouched.
      if ( loop is null ) return;
      StageBarrier.t_loop = previousLoop;
      StageBarrier.t_key = previousKey;
      StageBarrier.t_stage = previousStage;
      StageBarrier.t_seq = previousSeq;
      StageBarrier.t_failed = previousFailed;
    }
  }
}
