namespace Pelrenia;

// Reads machine memory pressure from the .NET GC's own view (GCMemoryInfo):
//   - MemoryLoadBytes vs. HighMemoryLoadThresholdBytes (machine load)
//   - HeapSizeBytes vs. TotalAvailableMemoryBytes (managed heap usage)
// The age of the reading is the time since the GC's Index was first seen to
// change, i.e. how long the reported values have been unchanged.
public sealed class GcMachineMemoryReader : IMachineMemoryReader {

  private readonly object gate = new();
  private long lastIndex = -1;
  private long lastIndexSeenAt; // tick at which the current Index was first observed

  public MachineMemorySnapshot Read() {
    var info = GC.GetGCMemoryInfo();

    // Index == 0 means no collection has completed yet in this process, so the
    // GC's embedded snapshot holds no valid machine metrics for us to read.
    // Treating it as all-zeros lets the policy's own positivity guards
    // (HighMemoryLoadThresholdBytes > 0, TotalAvailableMemoryBytes > 0) skip
    // machine checks entirely.
    if ( info.Index == 0 ) return MachineMemorySnapshot.Empty;

    var now = Environment.TickCount64;
    double age;

    // Read can run on several threads, so the Index check and the seen-at tick must change
    // together.
    lock ( gate ) {
      // lastIndex starts at -1, so the first reading always counts as a new Index and reports age
      // 0.
      if ( info.Index != lastIndex ) {
        lastIndex = info.Index;
        lastIndexSeenAt = now;
      }
      // In milliseconds. For example, Index first seen at tick 1000 and read again at tick 1500
      // gives an age of 500.
      age = now - lastIndexSeenAt;
    }
    var machineView = new MachineMemorySnapshot(
      info.MemoryLoadBytes,
      info.HighMemoryLoadThresholdBytes,
      info.TotalAvailableMemoryBytes,
      info.HeapSizeBytes,
      age);
    return machineView;
  }
}
