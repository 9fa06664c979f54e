/*
 * Defines the contracts for a calculation run's shared state. IPools joins the execution-context,
 * diagnostics, node, variable and error interfaces into one object, and adds node evaluation and
 * building, variable recalculation and stage-loop bracketing. IExecutionContext carries run flags,
 * cancellation, thread counts, function-limit recollection, error-barrier and shape-fold settings,
 * plus settable delegate hooks. IErrorStore, IMachineMemoryReader and the progress struct are the
 * smaller pieces these members pass around.
 */
using Pelrenia.Results;
using System;
using System.Collections.Generic;
using System.Threading;
using Pelrenia.Math.Nodes;

namespace Pelrenia;

/// <summary>
/// A single implementer serves every inherited interface, so one instance can be handed wherever
/// any of those narrower views is expected.
/// </summary>
public interface IPools : IExecutionContext, IDiagnosticsSink, INodeRuntime, INodeContext, IVariablePool, IErrorSink
{
    Objects.IPelreniaTextServices PelreniaTextServices { get; }

    void PrepareGracefulFinalizeAfterUserCancel();

    void Clear();

    /// <summary>
    /// Begin returns a StageLoop for the given stage, and EndStageLoop takes a StageLoop back as
    /// its argument.
    /// </summary>
    StageLoop BeginStageLoop(CalculationStage stage);

    void EndStageLoop(StageLoop loop);

    bool IsCancelGlobal { get; }

    // --- pool writes with error recording ---

    void ErrorsWriteIfNoVariableProblem(int line, int code, string objectType, string message);

    // --- expression evaluation

    double EvaluateNode(Node node, CarrierToCalcule carrierCalc = null, CarrierReflection carrierRef = null, CarrierAlias carrierAlias = null);

    void PushNodeErrors(Node root);

    Node BuildNode(Node node);
    void BuildArray(Pelrenia.Math.ArrayDecimal array);
    void BuildArray(Pelrenia.Math.ArrayInteger array);

    void CalculeAllVariables();
    void CalculeAllVariablesThatDependOf(int varIndexPool);
    bool HasVariablesThatDependOf(int varIndexPool);

    // --- errors ---

    void ErrorsClear();
    int ErrorsCount();
    /// <summary>
    /// ErrorsRead exposes a read-only view, while ErrorsReadList returns a List&lt;Error&gt; that
    /// callers can modify.
    /// </summary>
    IReadOnlyList<Error> ErrorsRead();
    List<Error> ErrorsReadList();

    void ErrorsWrite(Error error);
    /// <summary>
    /// The hint is nullable, so an error can be written without one by passing null.
    /// </summary>
    void ErrorsWrite(int line, int code, string objectType, string MessageObject, int? hint);

    void ProcessNodeProblemsWhitoutVariables(IEnumerable<Node> nodes, string param, string name, byte errorType, double limitValue);

    // --- variables ---

    bool VariablesContainsKeyNotThreadSafe(int i);
    int VariablesGetIndex(Variable value);
    Variable VariablesReadNotThreadSafe(int i);
    void VariablesRemove(int i);
    void VariablesRemove(Variable value);
    bool VariablesTryAdd(Variable value);
    void VariablesWriteNull(int i);
    void VariablesClear();
    void VariablesProcessKeyList();
    void VariablesProblemClear();
    /// <summary>
    /// Membership can be tested either by the Variable itself or by its integer pool index.
    /// </summary>
    bool VariablesProblemContain(Variable value);
    bool VariablesProblemContain(int indexPoolVar);
    int VariablesProblemCount();
    IReadOnlyList<Variable> VariablesProblemRead();
    Variable VariablesProblemRead(int i);
    void VariablesProblemRemove(int i);
    void VariablesProblemRemove(Variable value);
}

public interface IDiagnosticsSink
{
    /// <summary>
    /// Both parameters are passed with in, so the callee receives them read-only and cannot
    /// reassign the caller's values.
    /// </summary>
    void TerminalWrite(in int parLevel, in string parMessage);
    string TerminalRead();

    event Pools.PropertyChangedDelegate toComputerChanged;
    bool HasNotifierSubscribe();
    /// <summary>
    /// The progress sink reports PelreniaProgressArgument values, whose only content is a Terminal
    /// string.
    /// </summary>
    void SetNotifierIfNull(IProgress<PelreniaProgressArgument> prog);
    void ResetTerminalBuffer();

    void AlertsClear();
    int AlertsCount();
    IReadOnlyList<Error> AlertsRead();
    void AlertsWrite(Error value);

    void FunctionLimitParametersClear();

    /// <summary>
    /// Each returned entry pairs one node with an action byte and a message, while the Add
    /// overloads below take a whole sequence of nodes with a single shared action and message.
    /// </summary>
    IReadOnlyList<(Node Node, byte Action, string Message)> FunctionLimitParametersRead();

    void FunctionLimitParametersAdd(IEnumerable<Node> nodes, byte action, string message);

    /// <summary>
    /// This overload also takes a CalculationStage; the stages are read back through their own list
    /// below, not inside the tuples.
    /// </summary>
    void FunctionLimitParametersAdd(IEnumerable<Node> nodes, byte action, string message, CalculationStage stage);

    IReadOnlyList<CalculationStage> FunctionLimitParameterStagesRead();

    int FunctionLimitParametersCount();

    void FunctionLimitParametersTruncate(int count);

    void DegenerateCellParameterAdd(int poolKey);

    /// <summary>
    /// Returned as a collection, not a list, so callers can enumerate and count the keys but not
    /// index them.
    /// </summary>
    IReadOnlyCollection<int> DegenerateCellParametersRead();
    void DegenerateCellParametersClear();
    int DegenerateCellParametersCount();

    void NodesProblemWithoutVariablesAdd(Node value, string message, byte action);
    void NodesProblemWithoutVariablesAdd(IEnumerable<Node> value, string message, byte action);
    void NodesProblemWithoutVariablesClear();
    int NodesProblemWithoutVariablesCount();
    /// <summary>
    /// Unlike the function-limit entries, each entry here keeps its group of nodes together as one
    /// IEnumerable with a single message and action.
    /// </summary>
    IReadOnlyList<(IEnumerable<Node> Nodes, string Message, byte Action)> NodesProblemWithoutVariablesRead();
}

public interface IExecutionContext
{
    /// <summary>
    /// Many settings expose a get-only property paired with a Set method, so writes through this
    /// interface go through the method; others expose a plain setter.
    /// </summary>
    double Noise { get; }
    void SetNoise(double value);

    bool IsSimulation { get; }
    void SetIsSimulation(bool value);

    bool IsNoCalculeSimulation { get; }
    void SetIsNoCalculeSimulation(bool value);

    bool IsOnlyCalculeSimulation { get; }
    void SetIsOnlyCalculeSimulation(bool value);

    bool NoWriteSimulationXYEFiles { get; }
    void SetNoWriteSimulationXYEFiles(bool value);

    bool IsCalculationProfileInPeak { get; set; }

    int ConvResolution { get; set; }

    bool IsXSLRecalcule { get; }

    bool IsOptimize { get; }
    void SetIsOptimize(bool value);

    bool IsDerivCalcule { get; }
    void SetIsDerivCalcule(bool value);

    bool OnlyCalculeNode { get; set; }

    double StructureFactorThreshold { get; set; }

    bool CanWriteTerminalVarError { get; set; }

    void SetIsReader(bool value);

    /// <summary>
    /// The getter returns the List&lt;int&gt; itself, so callers can change its contents without
    /// calling SetLines.
    /// </summary>
    List<int> Lines { get; }
    void SetLines(List<int> lines);

    bool TerminalDetail { get; }
    void SetTerminalDetail(bool value);

    string Folder { get; }
    void SetFolder(string value);

    string PelreniaFolder { get; set; }

    // --- parallelism

    int CountThreadsRead();
    void CountThreadsWrite(int value);
    ParameterCovariance ParameterCovarianceRead();
    void ParameterCovarianceWrite(ParameterCovariance value);

    bool CancelAsyncRead();
    /// <summary>
    /// byUser defaults to true, so a caller that passes only the flag records the change with
    /// byUser set.
    /// </summary>
    void CancelAsyncWrite(bool value, bool byUser = true);
    bool IsCancelAsync { get; }

    bool InterrupByUser { get; }
    /// <summary>
    /// Exposing the CancellationTokenSource lets holders call Cancel on it or hand its Token to
    /// parallel work.
    /// </summary>
    CancellationTokenSource CancelParallel { get; }
    void SetCancelParallel(CancellationTokenSource value);
    bool isCancelOptimiation { get; }
    /// <summary>
    /// With no argument, the value written is false.
    /// </summary>
    void CancelOptimizationWrite(bool value = false);

    Pelrenia.ProcessCodeBasic.CancelTextOperation CancelInTextOperation { get; }

    // --- function-limit recollection pass

    bool IsCollectingFunctionLimits { get; }

    void SetCollectingFunctionLimits(bool value);

    void RegisterFunctionLimitCollectionRestore(Action restore);

    // --- recollection statistics

    FunctionLimitRecollectionStats FunctionLimitRecollectionStats { get; }

    void FunctionLimitRecollectionStatsClear();

    /// <summary>
    /// Takes an elapsed time as a long tick count plus two flags for the point being counted.
    /// </summary>
    void FunctionLimitRecollectionCount(long ticks, bool absurd, bool absurdWithFunctionEntry);

    void MarkFunctionLimitPointAbsurd();

    bool IsFunctionLimitPointAbsurd { get; }

    // --- error barrier

    void SetErrorBarrierPass(bool value);
    bool IsErrorBarrierActive { get; }

    // --- inscription rewrite cells

    void RegisterInscriptionRewriteCell(Objects.ObjectBase cell);
    void UnregisterInscriptionRewriteCell(Objects.ObjectBase cell);
    IReadOnlyList<Objects.ObjectBase> GetInscriptionRewriteCells();
    void ClearInscriptionRewriteCells();

    bool DisableShapeReuse { get; set; }

    bool DisableSeparateCache { get; set; }

    bool DisableMasterGate { get; set; }

    bool DisableShiftTanCache { get; set; }

    string BondValenceTablePath { get; set; }

    Basic.PelreniaProfiler Profiler { get; }

    // --- shape fold

    ShapeFoldMode ShapeFoldMode { get; set; }

    /// <summary>
    /// Typed as long, so the limit can go beyond int range.
    /// </summary>
    long ShapeFoldLimitBytes { get; set; }

    /// <summary>
    /// Settable, so the memory source can be swapped for any IMachineMemoryReader implementation.
    /// </summary>
    IMachineMemoryReader MachineMemoryReader { get; set; }

    ShapeFoldRunState ShapeFold { get; }

    Action RobustEsdShadowFault { get; set; }

    Action ResultsPassFault { get; set; }

    Action AfterCalculationFault { get; set; }

    /// <summary>
    /// The hook receives an int and returns a bool to its caller.
    /// </summary>
    Func<int, bool> UserCancelFinalizeFault { get; set; }

    /// <summary>
    /// Nullable, so null leaves it unset.
    /// </summary>
    double? LatticeDivergenceRatioOverride { get; set; }

    int? ForcedSecantLambdaOutCycle { get; set; }

    /// <summary>
    /// The probe is handed each FullJacobianColumn it is invoked with.
    /// </summary>
    Action<FullJacobianColumn> FullJacobianProbe { get; set; }

    FunctionLimitRecollection FunctionLimitRecollection { get; set; }

    bool SkipFunctionLimitChannelInPass { get; set; }

    FailedPassLog FailedPassLog { get; set; }

    bool HasFunctionLimitReader { get; set; }

    bool RecollectOnlyWithReader { get; set; }

    OptimizationErrorBarrier OptimizationErrorBarrier { get; set; }

    bool DisableRobustEsdShadow { get; set; }

    void SetCorrectedEsdPass(bool value);

    bool InscriptionHasCorrectedEsd { get; set; }

    bool WriteRobustEsdToInscription { get; set; }
}

/// <summary>
/// Write takes the same five arguments as the five-argument IPools.ErrorsWrite overload. The count
/// is available both as a property and as the CountLocked method.
/// </summary>
public interface IErrorStore
{
    int Count { get; }
    int CountLocked();
    IReadOnlyList<Error> Read();
    List<Error> ReadList();
    void Write(int line, int code, string objectType, string messageObject, int? hint);
    void Clear();
}

/// <summary>
/// A single Read method that returns a MachineMemorySnapshot.
/// </summary>
public interface IMachineMemoryReader
{
    MachineMemorySnapshot Read();
}

/// <summary>
/// Being a struct, each report is copied by value and carries only the Terminal string.
/// </summary>
public struct PelreniaProgressArgument
{
    public string Terminal;
}
