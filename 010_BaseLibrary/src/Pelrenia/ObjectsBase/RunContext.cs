/*
 * Holds the settings and shared flags for one calculation run. These cover simulation and
 * optimization modes, convolution resolution, cancellation, a function-limit collection window,
 * the error-barrier phase, cells registered for rewriting, and shape-fold tuning. The record
 * structs above carry memory, input and decision data for the shape-fold engine. Most setters
 * write only when the value changes. Shared state is guarded per field, with reader/writer locks,
 * monitor locks, volatile or Interlocked, so no single lock covers the whole object. Restore
 * actions must be registered while the collection window is open, because closing the window runs
 * them and empties the list.
 */
using BaseLibrary;
using BaseLibrary.Collections;
using Pelrenia.Basic;
using System;
using System.Collections.Generic;
using System.Threading;
using Pelrenia.Math.Nodes;
using Pelrenia.ProcessCodeBasic;
using Pelrenia.Objects;
using System.Linq;

namespace Pelrenia
{
    /// <summary>
    /// Machine RAM snapshot used by the shape-fold engine.
    /// </summary>
    public readonly record struct MachineMemorySnapshot(
        long MemoryLoadBytes,
        long HighMemoryLoadThresholdBytes,
        long TotalAvailableMemoryBytes,
        long HeapSizeBytes,
        double AgeMilliseconds = 0)
    {
        /// <summary>
        /// Empty is the default value, so every field is zero, including AgeMilliseconds.
        /// </summary>
        public static MachineMemorySnapshot Empty => default;

        /// <summary>
        /// The share of this snapshot for one of several phases: the available memory
        /// and the heap size are divided by the number of phases. No effect for a
        /// single phase.
        /// </summary>
        public MachineMemorySnapshot ShareOf(int phases) =>
            phases > 1
                ? this with
                {
                    TotalAvailableMemoryBytes = TotalAvailableMemoryBytes / phases,
                    HeapSizeBytes = HeapSizeBytes / phases,
                }
                : this;
    }

    /// <summary>All inputs the engine reads to reach its decision. Pure data.</summary>
    public readonly record struct ShapeFoldInputs(
        ShapeFoldMode Mode,
        bool AlreadyEngaged,
        bool InstrumentShapeRefinable,
        long EstimatedShapeBytes,
        long LimitBytes,
        MachineMemorySnapshot Machine);

    /// <summary>The engine's decision and the reason for it.</summary>
    public readonly record struct ShapeFoldDecision(
        bool Engaged,
        ShapeFoldReason Reason)
    {
        public static ShapeFoldDecision Off => new ShapeFoldDecision(false, ShapeFoldReason.None);
    }

    /// <summary>
    /// One instance carries mutable run state that several threads read while a calculation runs.
    /// </summary>
    public class RunContext : IExecutionContext
    {
        /// <summary>
        /// Raw stored resolution. Only the ConvResolution setter also records the previous value in
        /// convResolutionLast; writing this field directly does not.
        /// </summary>
        public int _convResolution;
        /// <summary>
        /// Value that _convResolution held before the most recent change through the ConvResolution
        /// setter; IsXSLRecalcule compares the two.
        /// </summary>
        private int convResolutionLast;

        // Reading PelreniaFolder falls back to the application's base directory when it is not set.
        private string _pelreniaFolder;

        /// <summary>
        /// A null, empty or whitespace-only value falls back to the application base directory when
        /// read. The setter stores whatever it is given.
        /// </summary>
        public string PelreniaFolder
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_pelreniaFolder)) return AppDomain.CurrentDomain.BaseDirectory;
                return _pelreniaFolder;
            }
            set => _pelreniaFolder = value;
        }


        /// <summary>
        /// Because NaN never equals NaN, the guard never skips a call while Noise is NaN; the
        /// assignment then simply runs again.
        /// </summary>
        public void SetNoise(double value)
        {
            if (Noise == value) return;
            Noise = value;
        }
        /// <summary>
        /// Starts as NaN and stays so until SetNoise assigns a value.
        /// </summary>
        public double Noise { get; private set; } = double.NaN;

        public bool IsSimulation { get; private set; } = false;
        /// <summary>
        /// Like the other SetIs… methods, this only assigns when the value differs; no other work
        /// is triggered.
        /// </summary>
        public void SetIsSimulation(bool value)
        {
            if (IsSimulation == value) return;
            IsSimulation = value;
        }

        public bool IsNoCalculeSimulation { get; private set; } = false;
        public void SetIsNoCalculeSimulation(bool value)
        {
            if (IsNoCalculeSimulation == value) return;
            IsNoCalculeSimulation = value;
        }

        public bool IsOnlyCalculeSimulation { get; private set; } = false;
        public void SetIsOnlyCalculeSimulation(bool value)
        {
            if (IsOnlyCalculeSimulation == value) return;
            IsOnlyCalculeSimulation = value;
        }

        public bool NoWriteSimulationXYEFiles { get; private set; } = false;
        public void SetNoWriteSimulationXYEFiles(bool value)
        {
            if (NoWriteSimulationXYEFiles == value) return;
            NoWriteSimulationXYEFiles = value;
        }

        private bool _isProfileInPeak;
        /// <summary>
        /// The stored value only counts outside simulation. Example: with IsSimulation true,
        /// setting this to false still reads back true.
        /// </summary>
        public bool IsCalculationProfileInPeak
        {
            get => IsSimulation || _isProfileInPeak;
            set => _isProfileInPeak = value;
        }

        public int ConvResolution
        {
            get
            {
                // Simulation forces a resolution of 30 on read, whatever is stored. The setter
                // still updates the stored value underneath.
                if (IsSimulation) return 30;
                return _convResolution;
            }
            set
            {
                // Equal values return early, so convResolutionLast is overwritten only on a real
                // change.
                if (_convResolution == value) return;
                // Example: stored 10, set 20, so last becomes 10, current 20, and IsXSLRecalcule
                // is true. Setting 20 again returns at the guard and leaves both untouched.
                convResolutionLast = _convResolution;
                _convResolution = value;
            }
        }

        /// <summary>
        /// Compares the raw fields, not the simulation value of 30. Both start at 0, so this is
        /// false until the first change. After a change the guard ensures the two differ.
        /// </summary>
        public bool IsXSLRecalcule => !(convResolutionLast == _convResolution);

        public bool IsOptimize { get; private set; } = false;
        public void SetIsOptimize(bool value)
        {
            if (IsOptimize == value) return;
            IsOptimize = value;
        }

        public bool IsDerivCalcule { get; private set; } = false;
        public void SetIsDerivCalcule(bool value)
        {
            if (IsDerivCalcule == value) return;
            IsDerivCalcule = value;
        }

        public bool OnlyCalculeNode { get; set; } = false;

        public double StructureFactorThreshold { get; set; }

        public bool IsReader { get; private set; } = false;
        public void SetIsReader(bool value)
        {
            if (IsReader == value) return;
            IsReader = value;
        }

        public List<int> Lines { get; private set; } = new();
        /// <summary>
        /// Stores the caller's list reference as given and accepts null. Later changes the caller
        /// makes to that list show through Lines.
        /// </summary>
        public void SetLines(List<int> lines)
            => Lines = lines;

        public bool TerminalDetail { get; private set; } = false;
        public void SetTerminalDetail(bool value)
        {
            if (TerminalDetail == value) return;
            TerminalDetail = value;
        }



        /// <summary>
        /// Null until SetFolder is called.
        /// </summary>
        public string Folder { get; private set; }
        public void SetFolder(string value)
        {
            if (Folder == value) return;
            Folder = value;
        }

        public PelreniaProfiler Profiler { get; } = new PelreniaProfiler();


        /// <summary>
        /// Accessed only through CountThreadsRead and CountThreadsWrite, which hold
        /// countThreadsLock.
        /// </summary>
        private int CountThreads;
        private readonly ReaderWriterLockSlim countThreadsLock = new ReaderWriterLockSlim();
        public int CountThreadsRead()
        {
            countThreadsLock.EnterReadLock();
            try
            {
                return CountThreads;
            }
            finally
            {
                countThreadsLock.ExitReadLock();
            }
        }
        public void CountThreadsWrite(int value)
        {
            countThreadsLock.EnterWriteLock();
            try
            {
                CountThreads = value;
            }
            finally
            {
                countThreadsLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Volatile reference: readers see the most recently published instance without a lock.
        /// Callers replace the whole object rather than mutating it through here.
        /// </summary>
        private volatile ParameterCovariance parameterCovariance;
        public ParameterCovariance ParameterCovarianceRead()
            => parameterCovariance;
        public void ParameterCovarianceWrite(ParameterCovariance value)
            => parameterCovariance = value;

        /// <summary>
        /// Public field. IsCancelAsync and IsCancelRunPart read it without the lock; only
        /// CancelAsyncRead takes the read lock.
        /// </summary>
        public bool cancelAsync;
        private readonly ReaderWriterLockSlim cancelAsyncLock = new();
        public bool CancelAsyncRead()
        {
            cancelAsyncLock.EnterReadLock();
            try
            {
                return cancelAsync;
            }
            finally
            {
                cancelAsyncLock.ExitReadLock();
            }
        }
        /// <summary>
        /// Passing false clears the flag but leaves CancelParallel cancelled, since a
        /// CancellationTokenSource cannot be reset. A fresh source must be supplied through
        /// SetCancelParallel before cancellable parallel work runs again.
        /// </summary>
        public void CancelAsyncWrite(bool value, bool byUser = true)
        {
            cancelAsyncLock.EnterWriteLock();
            try
            {
                cancelAsync = value;
                // byUser is recorded on every write, including when value is false.
                InterrupByUser = byUser;
                // Keep the token in step with the flag whenever cancellation is requested.
                if (cancelAsync) CancelParallel.Cancel();
            }
            finally
            {
                cancelAsyncLock.ExitWriteLock();
            }
        }
        public bool IsCancelAsync => cancelAsync;

        public bool InterrupByUser { get; private set; }
        /// <summary>
        /// Starts as a fresh source. SetCancelParallel replaces it without disposing the old one
        /// and without touching cancelAsync.
        /// </summary>
        public CancellationTokenSource CancelParallel { get; private set; } = new();
        public void SetCancelParallel(CancellationTokenSource value)
        {
            CancelParallel = value;
        }

        private bool _isCancelOptimization = false;

        private readonly ReaderWriterLockSlim cancelOptimizationLock = new();
        /// <summary>
        /// Read under cancelOptimizationLock. IsCancelRunPart only looks at it while IsOptimize is
        /// true.
        /// </summary>
        public bool isCancelOptimiation
        {
            get
            {
                cancelOptimizationLock.EnterReadLock();
                try
                {
                    return _isCancelOptimization;
                }
                finally
                {
                    cancelOptimizationLock.ExitReadLock();
                }
            }
        }
        /// <summary>
        /// Fija la cancelación de la optimización y la propaga al objeto CancelTextOperation
        /// </summary>
        public void CancelOptimizationWrite(bool value)
        {
            // The two locks are taken one after the other, never nested. A reader can therefore
            // briefly see the new flag before SetCanceling has reached the text operation.
            cancelOptimizationLock.EnterWriteLock();
            try
            {
                _isCancelOptimization = value;
            }
            finally
            {
                cancelOptimizationLock.ExitWriteLock();
            }
            cancelInTextOperationLock.EnterWriteLock();
            try
            {
                _cancelInTextOperation.SetCanceling(value);
            }
            finally
            {
                cancelInTextOperationLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// One instance lives as long as the context. The getter's read lock only covers fetching
        /// the reference, not the caller's later use of it.
        /// </summary>
        private readonly CancelTextOperation _cancelInTextOperation = new CancelTextOperation();
        private readonly ReaderWriterLockSlim cancelInTextOperationLock = new();
        public CancelTextOperation CancelInTextOperation
        {
            get
            {
                cancelInTextOperationLock.EnterReadLock();
                try
                {
                    return _cancelInTextOperation;
                }
                finally
                {
                    cancelInTextOperationLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Example: IsOptimize false with optimization cancel set and cancelAsync false gives
        /// false. cancelAsync true gives true in every case. cancelAsync is read here without its
        /// lock.
        /// </summary>
        public bool IsCancelRunPart => ((IsOptimize && isCancelOptimiation) || cancelAsync);

        // ---- Function-limit collection mode ------
        // While the collection window is open, absurd points are flagged; restore actions
        // registered during the window run when it ends.
        private readonly List<Action> functionLimitCollectionRestores = new();

        /// <summary>
        /// Second phase, besides the collection window, in which MarkFunctionLimitPointAbsurd
        /// records a point.
        /// </summary>
        private volatile bool errorBarrierPass;

        // volatile: read without a lock by callers polling the flag.
        private volatile bool isCollectingFunctionLimits;
        public bool IsCollectingFunctionLimits => isCollectingFunctionLimits;
        public void SetCollectingFunctionLimits(bool value)
        {
            // Opening the window clears the absurd flag before it becomes visible as open. Closing
            // runs the restores while IsCollectingFunctionLimits still reads true, because the
            // flag is cleared after them.
            if (value)
                functionLimitPointAbsurd = false;
            else
                // Ending the collection window runs the recorded restore actions.
                RunFunctionLimitCollectionRestores();
            isCollectingFunctionLimits = value;
        }

        /// <summary>
        /// Records an action to run when the collection window ends, restoring whatever
        /// the window swapped. Actions run in reverse registration order at window end.
        /// </summary>
        public void RegisterFunctionLimitCollectionRestore(Action restore)
        {
            // The list itself is the monitor for registration and for the snapshot in
            // RunFunctionLimitCollectionRestores.
            lock (functionLimitCollectionRestores)
                functionLimitCollectionRestores.Add(restore);
        }


        private void RunFunctionLimitCollectionRestores()
        {
            Action[] restores;
            lock (functionLimitCollectionRestores)
            {
                // The snapshot and the clear happen under the lock, and the actions run outside
                // it. Actions registered while they run land in the list for the next window. If
                // one throws, the remaining ones are skipped and the list is already empty.
                restores = functionLimitCollectionRestores.ToArray();
                functionLimitCollectionRestores.Clear();
            }
            // Reverse order: with A, B and C registered, C runs first, then B, then A.
            for (int i = restores.Length - 1; i >= 0; i--)
                restores[i]();
        }

        // volatile like isCollectingFunctionLimits: set from other threads, so the latest value
        // must be visible.
        private volatile bool functionLimitPointAbsurd;
        public bool IsFunctionLimitPointAbsurd => functionLimitPointAbsurd;
        /// <summary>
        /// Outside both the collection window and the barrier pass, the call does nothing. Once
        /// set, the flag stays true until a new window or barrier pass begins.
        /// </summary>
        public void MarkFunctionLimitPointAbsurd()
        {
            if (isCollectingFunctionLimits || errorBarrierPass)
                functionLimitPointAbsurd = true;
        }

        /// <summary>
        /// Inicia o termina la fase del barrier: al iniciarla resetea el flag.
        /// </summary>
        public void SetErrorBarrierPass(bool value)
        {
            // Ending the pass leaves the flag as it is, so callers can still inspect it
            // afterwards.
            if (value)
                functionLimitPointAbsurd = false;
            errorBarrierPass = value;
        }

        /// <summary>
        /// These four counters accumulate across calls until FunctionLimitRecollectionStatsClear
        /// resets them; no lock guards them.
        /// </summary>
        private int functionLimitRecollections;
        private long functionLimitRecollectionTicks;
        private int functionLimitAbsurdRecollections;
        private int functionLimitAbsurdWithFunctionEntry;

        /// <summary>
        /// Builds a new value from the current counters on every read.
        /// </summary>
        public FunctionLimitRecollectionStats FunctionLimitRecollectionStats
            => new FunctionLimitRecollectionStats(functionLimitRecollections, functionLimitRecollectionTicks,
                functionLimitAbsurdRecollections, functionLimitAbsurdWithFunctionEntry);

        public void FunctionLimitRecollectionStatsClear()
        {
            functionLimitRecollections = 0;
            functionLimitRecollectionTicks = 0;
            functionLimitAbsurdRecollections = 0;
            functionLimitAbsurdWithFunctionEntry = 0;
        }

        /// <summary>
        /// Example: calls with (100, true, false) and then (50, true, true) give 2 recollections,
        /// 150 ticks, 2 absurd and 1 absurd with function entry. The two booleans are counted
        /// independently.
        /// </summary>
        public void FunctionLimitRecollectionCount(long ticks, bool absurd, bool absurdWithFunctionEntry)
        {
            functionLimitRecollections++;
            functionLimitRecollectionTicks += ticks;
            if (absurd)
                functionLimitAbsurdRecollections++;
            if (absurdWithFunctionEntry)
                functionLimitAbsurdWithFunctionEntry++;
        }

        /// <summary>
        /// Conjunto de celdas cuyo valor será reescrito por el barrier.
        /// </summary>
        private readonly object inscriptionRewriteLock = new();
        /// <summary>
        /// Guarded by inscriptionRewriteLock. Registration prevents duplicates, so each cell
        /// appears at most once.
        /// </summary>
        private readonly List<Pelrenia.Objects.ObjectBase> inscriptionRewriteCells = new();
        public void RegisterInscriptionRewriteCell(Pelrenia.Objects.ObjectBase cell)
        {
            // A null cell is ignored, and so is a cell already in the list, by a linear Contains
            // check.
            if (cell == null) return;
            lock (inscriptionRewriteLock)
            {
                if (!inscriptionRewriteCells.Contains(cell))
                    inscriptionRewriteCells.Add(cell);
            }
        }
        public void UnregisterInscriptionRewriteCell(Pelrenia.Objects.ObjectBase cell)
        {
            if (cell == null) return;
            lock (inscriptionRewriteLock)
                inscriptionRewriteCells.Remove(cell);
        }
        /// <summary>
        /// Returns an array copy made under the lock, so callers can iterate without holding it
        /// while others register or remove cells.
        /// </summary>
        public IReadOnlyList<Pelrenia.Objects.ObjectBase> GetInscriptionRewriteCells()
        {
            lock (inscriptionRewriteLock)
                return inscriptionRewriteCells.ToArray();
        }
        public void ClearInscriptionRewriteCells()
        {
            lock (inscriptionRewriteLock)
                inscriptionRewriteCells.Clear();
        }

        // ---- ShapeFold context ---------------------------------------------
        public ShapeFoldRunState ShapeFold { get; } = new();

        /// <summary>
        /// These switches use volatile backing fields so that a change made on one thread is seen
        /// by others reading without a lock.
        /// </summary>
        private volatile bool _disableShapeReuse;
        public bool DisableShapeReuse { get => _disableShapeReuse; set => _disableShapeReuse = value; }
        private volatile bool _disableSeparateCache;
        public bool DisableSeparateCache { get => _disableSeparateCache; set => _disableSeparateCache = value; }
        private volatile bool _disableMasterGate;
        public bool DisableMasterGate { get => _disableMasterGate; set => _disableMasterGate = value; }
        private volatile bool _disableShiftTanCache;
        public bool DisableShiftTanCache { get => _disableShiftTanCache; set => _disableShiftTanCache = value; }

        private volatile string _bondValenceTablePath;
        public string BondValenceTablePath { get => _bondValenceTablePath; set => _bondValenceTablePath = value; }
        public bool WriteRobustEsdToInscription { get; set; } = true;

        private volatile ShapeFoldMode _shapeFoldMode;
        public ShapeFoldMode ShapeFoldMode { get => _shapeFoldMode; set => _shapeFoldMode = value; }

        /// <summary>
        /// Defaults to 4294967296 bytes (2^32). Interlocked keeps 64-bit reads and writes whole on
        /// platforms where they are not atomic.
        /// </summary>
        private long _shapeFoldLimitBytes = 4294967296L;
        public long ShapeFoldLimitBytes
        {
            get => Interlocked.Read(ref _shapeFoldLimitBytes);
            set => Interlocked.Exchange(ref _shapeFoldLimitBytes, value);
        }

        private volatile IMachineMemoryReader _machineMemoryReader = new GcMachineMemoryReader();
        public IMachineMemoryReader MachineMemoryReader
        {
            get => _machineMemoryReader;
            // Assigning null installs a new GcMachineMemoryReader, so the getter never returns
            // null.
            set => _machineMemoryReader = value ?? new GcMachineMemoryReader();
        }

        public double? LatticeDivergenceRatioOverride { get; set; }

        public int? ForcedSecantLambdaOutCycle { get; set; }

        public bool DisableRobustEsdShadow { get; set; }

        public bool IsCorrectedEsdPass { get; set; }

        public void SetCorrectedEsdPass(bool value) => IsCorrectedEsdPass = value;

        public bool InscriptionHasCorrectedEsd { get; set; }

        /// <summary>
        /// These fault and probe delegates are null until assigned, and nothing here invokes them.
        /// </summary>
        public Action RobustEsdShadowFault { get; set; }

        public Action ResultsPassFault { get; set; }

        public Action AfterCalculationFault { get; set; }

        public Func<int, bool> UserCancelFinalizeFault { get; set; }

        public Action<FullJacobianColumn> FullJacobianProbe { get; set; }

        public FunctionLimitRecollection FunctionLimitRecollection { get; set; }

        private volatile bool _hasFunctionLimitReader = true;
        public bool HasFunctionLimitReader { get => _hasFunctionLimitReader; set => _hasFunctionLimitReader = value; }

        private volatile bool _recollectOnlyWithReader = true;
        public bool RecollectOnlyWithReader { get => _recollectOnlyWithReader; set => _recollectOnlyWithReader = value; }
        private volatile bool _skipFunctionLimitChannelInPass;
        public bool SkipFunctionLimitChannelInPass { get => _skipFunctionLimitChannelInPass; set => _skipFunctionLimitChannelInPass = value; }

        /// <summary>
        /// Volatile reference, null until a log is assigned.
        /// </summary>
        private volatile FailedPassLog _failedPassLog;
        public FailedPassLog FailedPassLog { get => _failedPassLog; set => _failedPassLog = value; }

        /// <summary>
        /// The error barrier this run applies. Setting it also sets the derived
        /// <see cref="ErrorBarrierOn"/> switch.
        /// </summary>
        public OptimizationErrorBarrier OptimizationErrorBarrier
        {
            get => _optimizationErrorBarrier;
            // Every write also recomputes _errorBarrierOn, so the two always agree once the setter
            // has run.
            set { _optimizationErrorBarrier = value; _errorBarrierOn = value != OptimizationErrorBarrier.Off; }
        }
        private OptimizationErrorBarrier _optimizationErrorBarrier;


        /// <summary>
        /// true ⟺ <see cref="OptimizationErrorBarrier"/> is not Off. Derived, never settable.
        /// </summary>
        public bool ErrorBarrierOn => _errorBarrierOn;
        /// <summary>
        /// Starts true. Until the setter runs, this does not follow from the initial value of
        /// _optimizationErrorBarrier.
        /// </summary>
        private volatile bool _errorBarrierOn = true;

        /// <summary>
        /// Example: barrier on and optimizing gives true, but false while the function-limit
        /// collection window is open or when not optimizing.
        /// </summary>
        public bool IsErrorBarrierActive => _errorBarrierOn && IsOptimize && !isCollectingFunctionLimits;

        /// <summary>
        /// Defaults to true.
        /// </summary>
        public bool CanWriteTerminalVarError { get; set; } = true;
    }
}
