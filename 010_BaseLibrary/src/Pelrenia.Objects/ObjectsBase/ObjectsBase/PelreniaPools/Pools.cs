using Pelrenia.Basic;
using Pelrenia.Math.Nodes;
using Pelrenia.ProcessCodeBasic;
using System.ComponentModel;
using BaseLibrary.DependencyInjection;
using BaseLibrary.Numbers;

namespace Pelrenia
{
    /// <summary>
    /// Classe que contém variáveis compartilhadas entre threads de Pelrenia
    /// </summary>
    public class Pools: IPools, IExecutionContext, IDiagnosticsSink, INodeRuntime, INodeContext, IVariablePool, IErrorSink
    {
        // ── Estado compartilhado de execução ──────────────────────────────────
        // O estado da rodada delega ao RunContext; erros, diagnósticos e
        // variáveis ficam no errorStore, no diagnosticsSink e no variablePool.
        private readonly RunContext runContext;
        private readonly IDiagnosticsSink diagnosticsSink;
        private readonly IErrorStore errorStore;

        /// <summary>
        /// Serviços numéricos da execução: a formatação numérica dos pontos de
        /// escrita lê este campo.
        /// </summary>
        public INumberServices NumberServices { get; private set; }

        /// <summary>
        /// Serviços de texto operacionais: init e configuração rodam uma vez no
        /// host, aqui, e a veia de execução lê estes campos.
        /// </summary>
        public IProcessTextServices TextServices { get; private set; }
        public Pelrenia.Objects.IPelreniaTextServices PelreniaTextServices { get; private set; }
        /// <summary>
        /// Guards variable-problem registration in the single-node AddErrorNodeCore. That method is
        /// the only place this lock is taken.
        /// </summary>
        private object addErrorVarLock = new();
        private readonly VariablePool variablePool = new();
        /// <summary>
        /// Construtor do pools
        /// </summary>
        public Pools(IProcessTextServices? processTextServices = null,
                     Pelrenia.Objects.IPelreniaTextServices? pelreniaTextServices = null,
                     INumberServices? numberServices = null,
                     RunContext? runContext = null,
                     IDiagnosticsSink? diagnosticsSink = null,
                     IErrorStore? errorStore = null)
        {
            // Omitted collaborators are created per instance. Two Pools built without arguments
            // share no error store, diagnostics or run state.
            this.runContext = runContext ?? new RunContext();
            this.diagnosticsSink = diagnosticsSink ?? new DiagnosticsSink();
            this.errorStore = errorStore ?? new ErrorStore();

            // Resolution order is the explicit argument, then the constant container, then an
            // ArgumentNullException. The constructor fails rather than leaving a null service.
            TextServices = processTextServices ?? BaseLibrary.DependencyInjection.Locator.ConstantContainer.Resolve<IProcessTextServices>() ?? throw new ArgumentNullException(nameof(processTextServices));
            PelreniaTextServices = pelreniaTextServices ?? BaseLibrary.DependencyInjection.Locator.ConstantContainer.Resolve<Pelrenia.Objects.IPelreniaTextServices>() ?? throw new ArgumentNullException(nameof(pelreniaTextServices));
            NumberServices = numberServices ?? BaseLibrary.DependencyInjection.Locator.ConstantContainer.Resolve<INumberServices>() ?? throw new ArgumentNullException(nameof(numberServices));

            // Both text services get the run context's cancel operation, so text work sees the
            // same cancellation as the run.
            TextServices.SetCancelTextOperation(CancelInTextOperation);
            PelreniaTextServices.SetCancelTextOperation(CancelInTextOperation);
            // Inversão de dependência: a pool é o único provedor do error store,
            // então registra o próprio drain como coletor das variáveis-problema.
            variablePool.SetErrorCollector(PushNodeErrors);
        }

        /// <summary>
        /// Lê o cancelamento assíncrono
        /// </summary>
        public bool CancelAsyncRead() => runContext.CancelAsyncRead();

        /// <summary>
        /// Alterar a propriedade de cancelamento user: assíncrona
        /// </summary>
        public void CancelAsyncWrite(bool value, bool byUser = true) => runContext.CancelAsyncWrite(value, byUser);

        /// <summary>
        /// Recebe propriedades de cancelamento
        /// </summary>
        public bool IsCancel => errorStore.Count != 0 || runContext.IsCancelRunPart ||
                                   (runContext.ErrorBarrierOn && StageBarrier.CurrentItemFailed(runContext));

        /// <summary>
        /// Cancelamento global: erro detectado ou usuário — sem o escopo por item
        /// que <see cref="IsCancel"/> aplica.
        /// </summary>
        public bool IsCancelGlobal => errorStore.Count != 0 || runContext.IsCancelRunPart;

        /// <summary>
        /// Aborto por cancelamento assíncrono.
        /// </summary>
        public bool IsCancelAsync => runContext.IsCancelAsync;

        /// <summary>
        /// Indica se a execução foi interrompida pelo usuário.
        /// </summary>
        public bool InterrupByUser => runContext.InterrupByUser;

        /// <summary>
        /// Prepara um ciclo de finalização após cancelamento pelo usuário: limpa
        /// os erros pendentes, o cancelamento da otimização e o cancelamento
        /// assíncrono, e renova o cancelamento paralelo.
        /// </summary>
        public void PrepareGracefulFinalizeAfterUserCancel()
        {
            // Errors are cleared first, so IsCancel and IsCancelGlobal no longer report true from
            // stale errors during the finalize pass.
            ErrorsClear();
            CancelOptimizationWrite(false);
            // byUser false, so clearing the async flag is not recorded as a user action.
            CancelAsyncWrite(false, byUser: false);
            // The parallel source is replaced, not reset, because a CancellationTokenSource cannot
            // be un-cancelled.
            SetCancelParallel(new CancellationTokenSource());
        }

        /// <summary>
        /// Indica se há cancelamento em paralelo
        /// </summary>
        public CancellationTokenSource CancelParallel => runContext.CancelParallel;
        /// <summary>
        /// Define valor de cancelamento paralelo
        /// </summary>
        public void SetCancelParallel(CancellationTokenSource value) => runContext.SetCancelParallel(value);

        /// <summary>
        /// Poder de leitura da extensão na pasta, caso contrário é escrita
        /// </summary>
        public bool IsReader => runContext.IsReader;

        public void SetIsReader(bool value) => runContext.SetIsReader(value);

        /// <summary>
        /// Trata a Jacobiana por ESD como sempre inválida (força o caminho secante).
        /// </summary>
        public bool DisableShapeReuse { get => runContext.DisableShapeReuse; set => runContext.DisableShapeReuse = value; }

        /// <summary>
        /// Desliga o cache separado.
        /// </summary>
        public bool DisableSeparateCache { get => runContext.DisableSeparateCache; set => runContext.DisableSeparateCache = value; }

        /// <summary>
        /// Gate mestre: desliga o caminho polido inteiro.
        /// </summary>
        public bool DisableMasterGate { get => runContext.DisableMasterGate; set => runContext.DisableMasterGate = value; }

        /// <summary>
        /// Desliga o cache da Jacobiana por ESD.
        /// </summary>
        public bool DisableShiftTanCache { get => runContext.DisableShiftTanCache; set => runContext.DisableShiftTanCache = value; }

        /// <summary>
        /// Tabela valence-bond escolhida na UI; vazia = default.
        /// </summary>
        public string BondValenceTablePath { get => runContext.BondValenceTablePath; set => runContext.BondValenceTablePath = value; }

        /// <summary>
        /// Perfilador de tempos de execução nomeados.
        /// </summary>
        public PelreniaProfiler Profiler => runContext.Profiler;

        /// <summary>
        /// Política de fold de macro-nodes.
        /// </summary>
        public ShapeFoldMode ShapeFoldMode { get => runContext.ShapeFoldMode; set => runContext.ShapeFoldMode = value; }

        /// <summary>
        /// Teto de bytes de pré-computação do fold.
        /// </summary>
        public long ShapeFoldLimitBytes { get => runContext.ShapeFoldLimitBytes; set => runContext.ShapeFoldLimitBytes = value; }

        /// <summary>
        /// Leitor da memória atual da máquina para o patamar dinâmico do fold.
        /// Null: sem leitura, o limite fica em ShapeFoldLimitBytes.
        /// </summary>
        public IMachineMemoryReader? MachineMemoryReader { get => runContext.MachineMemoryReader; set => runContext.MachineMemoryReader = value; }

        /// <summary>
        /// Estado do sistema de fold de shape.
        /// </summary>
        public ShapeFoldRunState ShapeFold => runContext.ShapeFold;

        // ── Configurações do motor e ganchos de teste ─────
        /// <summary>
        /// Substitui a razão de divergência da rede; null usa a constante.
        /// </summary>
        public double? LatticeDivergenceRatioOverride {
            get => runContext.LatticeDivergenceRatioOverride;
            set => runContext.LatticeDivergenceRatioOverride = value;
        }

        /// <summary>
        /// Override do ciclo de saída da secante; null usa a heurística.
        /// </summary>
        public int? ForcedSecantLambdaOutCycle {
            get => runContext.ForcedSecantLambdaOutCycle;
            set => runContext.ForcedSecantLambdaOutCycle = value;
        }

        /// <summary>Desliga a sombra robusta de ESD.</summary>
        public bool DisableRobustEsdShadow {
            get => runContext.DisableRobustEsdShadow;
            set => runContext.DisableRobustEsdShadow = value;
        }

        /// <summary>Gancho de teste: falha injetada na sombra robusta de ESD.</summary>
        public Action? RobustEsdShadowFault {
            get => runContext.RobustEsdShadowFault;
            set => runContext.RobustEsdShadowFault = value;
        }

        /// <summary>Gancho de teste: falha injetada no passo de resultados.</summary>
        public Action? ResultsPassFault {
            get => runContext.ResultsPassFault;
            set => runContext.ResultsPassFault = value;
        }

        /// <summary>Gancho de teste: falha injetada no AfterCalculation.</summary>
        public Action? AfterCalculationFault {
            get => runContext.AfterCalculationFault;
            set => runContext.AfterCalculationFault = value;
        }

        /// <summary>Gancho de teste: falha injetada na finalização após cancelamento do usuário.</summary>
        public Func<int, bool>? UserCancelFinalizeFault {
            get => runContext.UserCancelFinalizeFault;
            set => runContext.UserCancelFinalizeFault = value;
        }

        /// <summary>
        /// Indica se esta passada ESD é a corrigida.
        /// </summary>
        public bool IsCorrectedEsdPass => runContext.IsCorrectedEsdPass;
        public void SetCorrectedEsdPass(bool value) => runContext.IsCorrectedEsdPass = value;

        /// <summary>
        /// Indica se a inscrição carrega um ESD corrigido.
        /// </summary>
        public bool InscriptionHasCorrectedEsd { get => runContext.InscriptionHasCorrectedEsd; set => runContext.InscriptionHasCorrectedEsd = value; }

        /// <summary>
        /// Indica se o ESD robusto deve ser gravado na inscrição.
        /// </summary>
        public bool WriteRobustEsdToInscription { get => runContext.WriteRobustEsdToInscription; set => runContext.WriteRobustEsdToInscription = value; }

        /// <summary>
        /// Observador das colunas Jacobianas completas.
        /// </summary>
        public Action<FullJacobianColumn>? FullJacobianProbe {
            get => runContext.FullJacobianProbe;
            set => runContext.FullJacobianProbe = value;
        }

        /// <summary>Recoleta de limites de função em curso, ou null fora da recoleta.</summary>
        public FunctionLimitRecollection FunctionLimitRecollection {
            get => runContext.FunctionLimitRecollection;
            set => runContext.FunctionLimitRecollection = value;
        }

        /// <summary>Indica se a passada pula o canal de limite de função.</summary>
        public bool SkipFunctionLimitChannelInPass {
            get => runContext.SkipFunctionLimitChannelInPass;
            set => runContext.SkipFunctionLimitChannelInPass = value;
        }

        /// <summary>Log das falhas de variáveis durante a passada de ajuste. Null fora do log ativo.</summary>
        public FailedPassLog? FailedPassLog {
            get => runContext.FailedPassLog;
            set => runContext.FailedPassLog = value;
        }

        /// <summary>Indica se a extensão em execução tem um leitor dedicado de limites de função.</summary>
        public bool HasFunctionLimitReader {
            get => runContext.HasFunctionLimitReader;
            set => runContext.HasFunctionLimitReader = value;
        }

        /// <summary>Indica se a recoleta roda apenas com o leitor.</summary>
        public bool RecollectOnlyWithReader {
            get => runContext.RecollectOnlyWithReader;
            set => runContext.RecollectOnlyWithReader = value;
        }

        /// <summary>
        /// Barreira isolada dos canais de otimização. Null = comportamento legado.
        /// </summary>
        public OptimizationErrorBarrier OptimizationErrorBarrier {
            get => runContext.OptimizationErrorBarrier;
            set => runContext.OptimizationErrorBarrier = value;
        }

        public bool IsErrorBarrierActive => runContext.IsErrorBarrierActive;
        public void SetErrorBarrierPass(bool value) => runContext.SetErrorBarrierPass(value);

        /// <summary>Cerca de estágio: delega ao StageBarrier.</summary>
        public StageLoop BeginStageLoop(CalculationStage stage) => StageBarrier.Begin(runContext, stage);
        public void EndStageLoop(StageLoop loop) => StageBarrier.End(loop);

        /// <summary>
        /// Linhas de erros que são consideradas, por isso são passíveis de serem apagadas em cancelamento
        /// </summary>
        public List<int> Lines => runContext.Lines;

        /// <summary>
        /// Seta as linhas que são consideradas caso tenha cancelamento
        /// </summary>
        public void SetLines(List<int> lines) => runContext.SetLines(lines);
        /// <summary>
        /// String de localização da pasta dos arquivos .pelrenia.
        /// </summary>
        public string PelreniaFolder { get => runContext.PelreniaFolder; set => runContext.PelreniaFolder = value; }
        /// <summary>
        /// Limpa todas as variáveis
        /// </summary>
        public void Clear()
        {
            // Limpar a pool também zera os indicadores de simulação, para que
            // não fiquem de uma execução para a seguinte.
            VariablesClear();
            VariablesProblemClear();
            ErrorsClear();
            // The order resets stores and the terminal first, then run flags. Noise returns to
            // NaN, and OnlyCalculeNode to false, so a finalize-mode flag cannot leak into the next
            // run.
            SetLines(new());
            diagnosticsSink.ResetTerminalBuffer();
            CancelOptimizationWrite(false);
            SetNoise(double.NaN);
            SetIsSimulation(false);
            SetIsNoCalculeSimulation(false);
            SetIsOnlyCalculeSimulation(false);
            SetNoWriteSimulationXYEFiles(false);
            OnlyCalculeNode = false;
            ClearInscriptionRewriteCells();
        }

        // ── Registro de células-regravação da inscrição ──
        public void RegisterInscriptionRewriteCell(Pelrenia.Objects.ObjectBase cell) => runContext.RegisterInscriptionRewriteCell(cell);
        public void UnregisterInscriptionRewriteCell(Pelrenia.Objects.ObjectBase cell) => runContext.UnregisterInscriptionRewriteCell(cell);
        public IReadOnlyList<Pelrenia.Objects.ObjectBase> GetInscriptionRewriteCells() => runContext.GetInscriptionRewriteCells();
        public void ClearInscriptionRewriteCells() => runContext.ClearInscriptionRewriteCells();

        /// <summary>
        /// Coleção de erros da aplicação
        /// </summary>
        public IReadOnlyList<Error> ErrorsRead() => errorStore.Read();

        /// <summary>
        /// Retorna os erros como lista concreta.
        /// </summary>
        /// <returns>Lista de erros atual.</returns>
        public List<Error> ErrorsReadList() => errorStore.ReadList();

        /// <summary>
        /// Quantidade de erros da aplicação
        /// </summary>
        public int ErrorsCount() => errorStore.CountLocked();

        /// <summary>
        /// Escreve um erro na sessão
        /// </summary>
        public void ErrorsWrite(Error error) => ErrorsWrite(error.Line, error.Code, error.ObjectClass, error.MessageObject, error.Hint);

        /// <summary>
        /// Escreve um erro na sessão
        /// </summary>
        public void ErrorsWrite(int line, int code, string objectType, string MessageObject) => ErrorsWrite(line, code, objectType, MessageObject, null);

        /// <summary>
        /// Escreve um erro na sessão
        /// </summary>
        public void ErrorsWrite(int line, int code, string objectType, string MessageObject, int? hint)
        {
            // Durante a sonda de ESD as falhas são espúrias.
            if (Pelrenia.Math.Nodes.NodeMethods.InEsdProbe)
            {
                return;
            }
            // Recoleta de parâmetros com limite de função: varreduras de observação
            // que falham são esperadas.
            if (runContext.IsCollectingFunctionLimits)
            {
                return;
            }
            // Errors dropped by the two guards above are never stored. They do not count toward
            // IsCancel or IsCancelGlobal.
            errorStore.Write(line, code, objectType, MessageObject, hint);
        }

        /// <summary>
        /// Limpa todos os erros na aplicação
        /// </summary>
        public void ErrorsClear() => errorStore.Clear();

        /// <summary>
        /// Adiciona erro somente se não tiver erros de variáveis, do contrário segue como no
        /// <see cref="ErrorsWrite(int, int, string, string)"/>
        /// </summary>
        public void ErrorsWriteIfNoVariableProblem(int line, int code, string objectType, string message)
        {
            // Na otimização com barreira de estágio, o erro é diferido.
            if (IsOptimize && StageBarrier.CanDefer(runContext) &&
                StageBarrier.TryDefer(runContext, () => ErrorsWriteIfNoVariableProblem(line, code, objectType, message),
                    failsItem: !OnlyCalculeNode, late: true))
            {
                // The deferred closure calls this same method again. The VariablesProblemCount
                // check therefore runs at replay time, not now. The late flag is true here, unlike
                // the AddErrorNode deferrals.
                return;
            }
            // When any variable problem is pending, the error is dropped, so it does not add to
            // errorStore.Count or to IsCancel.
            if (VariablesProblemCount() == 0)
                ErrorsWrite(line, code, objectType, message);
        }

        /// <summary>
        /// Alertas não tem efeito de cancelamento
        /// </summary>
        public IReadOnlyList<Error> AlertsRead() => diagnosticsSink.AlertsRead();

        /// <summary>
        /// Quantidade de alertas
        /// </summary>
        public int AlertsCount() => diagnosticsSink.AlertsCount();
        /// <summary>
        /// Escrever alertas
        /// </summary>
        public void AlertsWrite(Error value)
        {
            // Recoleta de parâmetros com limite de função: mesmo motivo do
            // ErrorsWrite — alertas de observação em pontos não viáveis.
            if (runContext.IsCollectingFunctionLimits)
            {
                return;
            }
            // Alerts are suppressed only during recollection. Unlike errors, they are still
            // written during the ESD probe.
            diagnosticsSink.AlertsWrite(value);
        }

        /// <summary>
        /// Limpar alertas
        /// </summary>
        public void AlertsClear() => diagnosticsSink.AlertsClear();
        /// <summary>
        /// Escreve no terminal.
        /// </summary>
        /// <param name="parLevel">Nível da exibição</param>
        /// <param name="parMessage">Mensagem de inserção</param>
        public void TerminalWrite(in int parLevel, in string parMessage)
        {
            // Recoleta de parâmetros com limite de função: mesmo motivo do
            // ErrorsWrite — alertas de observação em pontos não viáveis.
            if (runContext.IsCollectingFunctionLimits)
            {
                return;
            }
            diagnosticsSink.TerminalWrite(parLevel, parMessage);
        }

        /// <summary>
        /// Calls made through the IDiagnosticsSink interface also go through the recollection guard
        /// instead of reaching the inner sink directly.
        /// </summary>
        void IDiagnosticsSink.TerminalWrite(in int parLevel, in string parMessage) => TerminalWrite(in parLevel, in parMessage);

        /// <summary>
        /// Informações do terminal, um notifier para UI.
        /// </summary>
        public string TerminalRead() => diagnosticsSink.TerminalRead();

        /// <summary>
        /// Subscribers attach to the inner sink. HasNotifierSubscribe reports that sink's state.
        /// </summary>
        public event PropertyChangedDelegate toComputerChanged { add => diagnosticsSink.toComputerChanged += value; remove => diagnosticsSink.toComputerChanged -= value; }

        public bool HasNotifierSubscribe() => diagnosticsSink.HasNotifierSubscribe();

        /// <summary>
        /// Escreve o facilitador, caso seja nulo. Inicializa a comunicação para a UI
        /// </summary>
        public void SetNotifierIfNull(IProgress<PelreniaProgressArgument> prog) => diagnosticsSink.SetNotifierIfNull(prog);

        public void ResetTerminalBuffer() => diagnosticsSink.ResetTerminalBuffer();

        /// <summary>
        /// Indicador de fit ou just calculation
        /// </summary>
        public bool IsOptimize => runContext.IsOptimize;

        /// <summary>
        /// Definir IsOptimize
        /// </summary>
        public void SetIsOptimize(bool value) => runContext.SetIsOptimize(value);
        /// <summary>
        /// Indica se é cálculo de derivadas finitas
        /// </summary>
        public bool IsDerivCalcule => runContext.IsDerivCalcule;

        public void SetIsDerivCalcule(bool value) => runContext.SetIsDerivCalcule(value);

        public bool CanWriteTerminalVarError { get => runContext.CanWriteTerminalVarError; set => runContext.CanWriteTerminalVarError = value; }

        /// <summary>
        /// Bruto: cancela erro e adiciona erro em nodes
        /// </summary>
        /// <param name="line">Linha do objeto</param>
        /// <param name="code">Código de erro</param>
        /// <param name="objectType">Objeto fonte do erro</param>
        /// <param name="objectMessage">Mensagem</param>
        /// <param name="levelTerminal"></param>
        /// <param name="nodes">Nodes associados ao erro</param>
        /// <param name="isFromOtherList">Indica chamada recursiva, que não escreve a mensagem de falta de variável</param>
        public bool AddErrorNode(int levelTerminal, int line, int code, string objectType, string objectMessage, IReadOnlyList<Node>? nodes, bool isFromOtherList = false)
        {
            // Durante a sonda de ESD as falhas são espúrias.
            if (Pelrenia.Math.Nodes.NodeMethods.InEsdProbe)
            {
                return false;
            }
            // Recoleta de parâmetros com limite de função: mesmo motivo do
            // ErrorsWrite — falhas de observação em pontos não viáveis.
            if (runContext.IsCollectingFunctionLimits)
            {
                return false;
            }
            // A null list records nothing and returns false, with no cancellation.
            if (nodes is null)
            {
                return false;
            }

            // Deferral is tried only during optimization and only when the barrier allows it.
            // Otherwise the core runs immediately.
            if (IsOptimize && StageBarrier.CanDefer(runContext))
            {
                // A null prediction skips deferral, so the core runs at once for that node shape.
                bool? wouldCancel = WouldCancel(nodes);
                if (wouldCancel.HasValue)
                {
                    // Example: a fit variable is reached and OnlyCalculeNode is false, so
                    // optFailure is true. With OnlyCalculeNode true, or with no fit variable
                    // reached, the deferred error does not fail the item.
                    bool optFailure = wouldCancel.Value && !OnlyCalculeNode;
                    if (StageBarrier.TryDefer(runContext,
                        () => AddErrorNodeCore(levelTerminal, line, code, objectType, objectMessage, nodes, isFromOtherList),
                        optFailure, late: false))
                    {
                        // When TryDefer accepts the closure, nothing is recorded now. The caller
                        // gets the predicted optFailure instead of the core's found flag.
                        return optFailure;
                    }
                }
            }
            return AddErrorNodeCore(levelTerminal, line, code, objectType, objectMessage, nodes, isFromOtherList);
        }

        /// <summary>
        /// Walks the nodes the way AddErrorNodeCore does and predicts its outcome without recording
        /// anything. It returns true as soon as a fit variable is reached, directly or through fit
        /// or dependent lists. It returns null when a node that is not a Variable has IsFit set but
        /// no dependents. It returns false when nothing fit is reached, including for an empty
        /// list.
        /// </summary>
        private static bool? WouldCancel(IReadOnlyList<Node> nodes)
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                bool? v;
                // A non-fit Variable is judged by its fit dependencies, never by its
                // VariablesDependent list, matching the branch order in AddErrorNodeCore.
                if (nodes[i] is Variable nV)
                    v = nV.IsFit ? true : WouldCancel(nV.GetVariablesFitDependence());
                else if (nodes[i].VariablesDependent is { Count: > 0 } d)
                    v = WouldCancel(d);
                else if (nodes[i].IsFit)
                    return null;
                else
                    continue;
                // Only true or null stop the scan. A false from one node lets the search go on to
                // the next node, so the first true or null found wins.
                if (v != false) return v;
            }
            return false;
        }

        private bool AddErrorNodeCore(int levelTerminal, int line, int code, string objectType, string objectMessage, IReadOnlyList<Node> nodes, bool isFromOtherList)
        {
            bool atLeastOneFound = false;
            // Outside optimization there is no per-variable attribution. One error per line and
            // message pair goes to the store, and the method returns false.
            if (!IsOptimize)
            {
                bool temErrobyLineAndmessageError = false;
                // Duplicates are matched on line and message only. The same text on the same line
                // with a different code or object type is not written again.
                for (int i = 0; i < ErrorsCount(); i++)
                {
                    if (ErrorsRead()[i].Line == line && ErrorsRead()[i].MessageError == objectMessage)
                    {
                        temErrobyLineAndmessageError = true;
                        break;
                    }
                }
                if (!temErrobyLineAndmessageError)
                {
                    // erros escritos na linha da execucao que causaram problema
                    ErrorsWrite(line, code, objectType, objectMessage);
                }
            }
            else
            {
                // Cada variável de ajuste alcançada recebe o erro pelo helper de um node.
                for (int i = 0; i < nodes.Count; i++)
                {
                    // List overload of the core. It records nothing itself. Each fit Variable goes
                    // to the single-node core, and the cancellation happens there. If no fit
                    // variable is reached, this overload never cancels the optimization.
                    if (nodes[i] is Variable v)
                    {
                        if (v.IsFit)
                        {
                            if (AddErrorNodeCore(levelTerminal, line, code, objectType, objectMessage, v))
                            {
                                atLeastOneFound = true;
                            }
                        }
                        else
                        {
                            // The recursive call passes true, so a nested list with no fit
                            // variable stays silent. Only the outermost call may write the
                            // terminal message.
                            IReadOnlyList<Variable> variablesFit = v.GetVariablesFitDependence();
                            if (AddErrorNodeCore(levelTerminal, line, code, objectType, objectMessage, variablesFit, true))
                            {
                                atLeastOneFound = true;
                            }
                        }
                    }
                    else if (nodes[i].VariablesDependent is { Count: > 0 } varsDep)
                    {
                        // nó não é Variable; caminhar adiante nas variáveis de dependência
                        if (AddErrorNodeCore(levelTerminal, line, code, objectType, objectMessage, varsDep, true))
                        {
                            atLeastOneFound = true;
                        }
                    }
                    else if (nodes[i].IsFit)
                    {
                        throw new Exception();
                    }
                }

                // The message is written only by a top-level call, only when no fit variable took
                // the error, and only if no variable problem is already pending. Once any variable
                // problem exists, these notices stop.
                if (!atLeastOneFound && !isFromOtherList && VariablesProblemCount() == 0)
                {
                    string message = "No variable directly associated with the error: " + ErrorMethods.GetErrorDescription(code) + ". " + objectMessage + string.Format(System.Globalization.CultureInfo.InvariantCulture, ". Line {0}.", line);
                    TerminalWrite(levelTerminal, message);
                }
            }
            return atLeastOneFound;
        }


        /// <summary>
        /// Bruto: cancela erro e adiciona erro em um node. Substitui o método <see cref="AddErrorNode(int, int, int, string, string, IReadOnlyList{Node}, bool)"/> quando se tem somente um Node
        /// </summary>
        /// <param name="line">Linha do objeto</param>
        /// <param name="code">Código de erro</param>
        /// <param name="objectType">Objeto fonte do erro</param>
        /// <param name="objectMessage">Mensagem</param>
        /// <param name="levelTerminal"></param>
        /// <param name="node">Node associado ao erro</param>
        public bool AddErrorNode(int levelTerminal, int line, int code, string objectType, string objectMessage, Node? node)
        {
            // A null node records nothing and returns false, before the probe and recollection
            // guards are even checked.
            if (node is null)
                return false;
            // Durante a sonda de ESD as falhas são espúrias.
            if (Pelrenia.Math.Nodes.NodeMethods.InEsdProbe)
            {
                return false;
            }
            // Recoleta de parâmetros com limite de função: varreduras que falham
            // são esperadas.
            if (runContext.IsCollectingFunctionLimits)
            {
                return false;
            }
            if (IsOptimize && StageBarrier.CanDefer(runContext))
            {
                // There is no reachability check here, unlike the list overload, because the
                // single-node core cancels whenever OnlyCalculeNode is false.
                bool optFailure = !OnlyCalculeNode;
                if (StageBarrier.TryDefer(runContext,
                    () => AddErrorNodeCore(levelTerminal, line, code, objectType, objectMessage, node),
                    optFailure, late: false))
                {
                    return optFailure;
                }
            }
            return AddErrorNodeCore(levelTerminal, line, code, objectType, objectMessage, node);
        }

        private bool AddErrorNodeCore(int levelTerminal, int line, int code, string objectType, string objectMessage, Node node)
        {
            bool atLeastOneFound = false;
            if (!IsOptimize)
            {
                bool temErrobyLineAndmessageError = false;
                for (int i = 0; i < ErrorsCount(); i++)
                {
                    if (ErrorsRead()[i].Line == line && ErrorsRead()[i].MessageError == objectMessage)
                    {
                        temErrobyLineAndmessageError = true;
                        break;
                    }
                }
                if (!temErrobyLineAndmessageError)
                {
                    // erros escritos na linha da execucao que causaram problema
                    ErrorsWrite(line, code, objectType, objectMessage);
                }
            }
            else
            {
                // O registro da variável-problema é feito sob a fechadura.
                lock (addErrorVarLock)
                {
                    if (node is Variable v)
                    {
                        if (v.IsFit)
                        {
                            // C# lock is reentrant on the same thread. The recursion through
                            // GetVariablesFitDependence and the list overload re-enters this lock
                            // without deadlock. The error is attached only when
                            // VariablesProblemAdd returns true.
                            if (variablePool.VariablesProblemAdd(v.IndexPoolVar))
                            {
                                ErrorNode errorNode = new ErrorNode(line, code,
                                    ErrorMethods.GetErrorDescription(code),
                                    objectType, objectMessage, null);
                                variablePool.SetErrorOptimizing(v.IndexPoolVar, errorNode);
                                // The channel-1 note is logged only for a variable newly added as
                                // a problem, and with the stage current at record time.
                                runContext.FailedPassLog?.NoteChannel1(v.IndexPoolVar, StageBarrier.CurrentStage);
                                atLeastOneFound = true;
                            }
                        }
                        else
                        {
                            IReadOnlyList<Variable> variablesFit = v.GetVariablesFitDependence();
                            for (int i = 0; i < variablesFit.Count; i++)
                            {
                                if (AddErrorNodeCore(levelTerminal, line, code, objectType, objectMessage,
                                        variablesFit[i]))
                                {
                                    atLeastOneFound = true;
                                }
                            }
                        }
                    }
                    else if (node.VariablesDependent is { Count: > 0 } varsDep)
                    {
                        // This passes isFromOtherList false, so the list overload may still write
                        // the "No variable directly associated" message from this path. The result
                        // is assigned rather than OR-ed, because no earlier branch ran.
                        atLeastOneFound = AddErrorNodeCore(levelTerminal, line, code, objectType, objectMessage,
                            varsDep, false);
                    }
                }
                // In optimization, every call that reaches here cancels unless OnlyCalculeNode is
                // set, even when no fit variable was found. This is why the single-node
                // AddErrorNode predicts optFailure as just !OnlyCalculeNode.
                if (!OnlyCalculeNode)
                {
                    // O registro do cancelamento no log precede o cancelamento.
                    runContext.FailedPassLog?.NoteCancel(StageBarrier.CurrentStage);
                    // The cancel note is logged before the flag is set, so the log records the
                    // stage even if readers react to the flag at once.
                    CancelOptimizationWrite(true);
                }
            }
            return atLeastOneFound;
        }

        public double EvaluateNode(Node node, CarrierToCalcule carrierCalc = null, CarrierReflection carrierRef = null, CarrierAlias carrierAlias = null)
        {
            // An async cancel short-circuits to NaN without evaluating the node. Any errors the
            // node tree already holds stay unpushed.
            if (runContext.IsCancelAsync)
                return double.NaN;

            double value = node.GetValue(carrierCalc, carrierRef, carrierAlias);
            // Errors are drained after the value is read, so the value returned may come from a
            // node that has just reported errors.
            if (node.HasErrorTree)
            {
                PushNodeErrors(node);
            }
            return value;
        }

        /// <summary>
        /// Descarrega os erros da árvore: erros do canal de linha vão ao error
        /// store; os demais são atribuídos às variáveis da raiz pelo AddErrorNode.
        /// </summary>
        public void PushNodeErrors(Node root)
        {
            // This is the collector registered in the constructor. Errors dropped by the ESD-probe
            // or recollection guards in ErrorsWrite and AddErrorNode are still cleared from the
            // tree.
            root.ForEachErroringNode(n =>
            {
                var errs = n.LocalErrors;
                if (errs is null) return;
                for (int i = 0; i < errs.Count; i++)
                {
                    var e = errs[i];
                    if (e.Channel == NodeErrorChannel.Line)
                    {
                        ErrorsWrite(e.Line, e.Code, e.ObjectType, e.Message);
                    }
                    else
                    {
                        // Non-line errors are attributed to root, not to the erroring node n. The
                        // variables credited are those reachable from the root of the tree.
                        AddErrorNode(e.Level, e.Line, e.Code, e.ObjectType, e.Message, root);
                    }
                }
            });

            // The tree is cleared only after every local error has been pushed. Calling
            // PushNodeErrors again on the same root does not repeat them.
            root.ClearErrorsTree();
        }

        /// <summary>
        /// The node is returned unchanged, with its build errors drained and cleared.
        /// </summary>
        public Node BuildNode(Node node)
        {
            // Drena os erros de construção do node para o error store.
            if (node.HasErrorTree)
            {
                PushNodeErrors(node);
            }
            return node;
        }

        public void BuildArray(Pelrenia.Math.ArrayDecimal array)
        {
            // Erros de construção do array e de seus nodes → drenar para o error store.
            PushArrayLocalErrors(array.LocalErrors);
            // The array's own errors are pushed and cleared before its nodes. Null slots are
            // skipped.
            array.ClearLocalErrors();

            for (int i = 0; i < array.Count; i++)
            {
                // Only nodes with an error tree are drained. Clean nodes cost one check each.
                Node? node = array.GetNode(i);
                if (node is not null && node.HasErrorTree)
                {
                    PushNodeErrors(node);
                }
            }
        }

        /// <summary>Sobrecarga para ArrayInteger: drena o LocalErrors do array no error store. ArrayInteger não tem nodes de dependência.</summary>
        public void BuildArray(Pelrenia.Math.ArrayInteger array)
        {
            PushArrayLocalErrors(array.LocalErrors);
            array.ClearLocalErrors();
        }

        /// <summary>Escreve os erros locais de um array no error store.</summary>
        private void PushArrayLocalErrors(IReadOnlyList<NodeError>? errs)
        {
            if (errs is null)
            {
                return;
            }
            for (int i = 0; i < errs.Count; i++)
            {
                NodeError e = errs[i];
                // Array errors always go to the line channel through ErrorsWrite, so they are
                // subject to the same probe and recollection guards.
                ErrorsWrite(e.Line, e.Code, e.ObjectType, e.Message);
            }
        }

        #region Variables
        public IReadOnlyDictionary<int, Variable> VariablesRead() => variablePool.VariablesRead();
        public Variable? VariablesRead(int varIndex) => variablePool.VariablesRead(varIndex);
        public Variable? VariablesReadNotThreadSafe(int i) => variablePool.VariablesReadNotThreadSafe(i);
        public double VariablesValue(int i, CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias, bool isVariableAlias)
        {
            return variablePool.VariablesValue(i, carrierCalc, carrierRef, carrierAlias, isVariableAlias);
        }
        public int VariablesCount() => variablePool.VariablesCount();
        public int VariablesGetIndex(Variable value) => variablePool.VariablesGetIndex(value);
        public bool VariablesIsNull(int i) => variablePool.VariablesIsNull(i);
        public bool VariablesContainsKey(int i) => variablePool.VariablesContainsKey(i);
        public bool VariablesContainsKeyNotThreadSafe(int i) => variablePool.VariablesContainsKeyNotThreadSafe(i);
        public string? VariablesIdentifier(int i) => variablePool.VariablesIdentifier(i);
        public bool VariablesTryAdd(Variable value) => variablePool.VariablesTryAdd(value);
        /// <summary>Escrita de payload nulo no slot.</summary>
        public void VariablesWriteNull(int i) => variablePool.VariablesWriteNull(i);
        public void VariablesRemove(Variable value) => variablePool.VariablesRemove(value);
        public void VariablesRemove(int i) => variablePool.VariablesRemove(i);
        /// <summary>Limpa todas as variáveis
        /// </summary>
        public void VariablesClear() => variablePool.VariablesClear();
        public void VariablesProcessKeyList() => variablePool.VariablesProcessKeyList();
        public int[] VariableKeys => variablePool.VariableKeys;

        /// <summary>Recalcula todas as variáveis.</summary>
        public void CalculeAllVariables() => variablePool.CalculeAllVariables();

        public void CalculeAllVariablesThatDependOf(int varIndexPool) => variablePool.CalculeAllVariablesThatDependOf(varIndexPool);
        public bool HasVariablesThatDependOf(int varIndexPool) => variablePool.HasVariablesThatDependOf(varIndexPool);
        public IReadOnlyList<Variable> VariablesProblemRead() => variablePool.VariablesProblemRead();
        public int VariablesProblemCount() => variablePool.VariablesProblemCount();
        public Variable? VariablesProblemRead(int i) => variablePool.VariablesProblemRead(i);
        public void VariablesProblemRemove(Variable value) => variablePool.VariablesProblemRemove(value);
        public void VariablesProblemRemove(int i) => variablePool.VariablesProblemRemove(i);
        public void VariablesProblemClear() => variablePool.VariablesProblemClear();
        public bool VariablesProblemContain(Variable value) => variablePool.VariablesProblemContain(value);
        public bool VariablesProblemContain(int indexPoolVar) => variablePool.VariablesProblemContain(indexPoolVar);
        #endregion

        #region Error Diversos

        /// <summary>Delega ao diagnosticsSink; assinatura inalterada.</summary>
        public void FunctionLimitParametersClear() => diagnosticsSink.FunctionLimitParametersClear();
        /// <summary>Delega ao diagnosticsSink; assinatura inalterada.</summary>
        public IReadOnlyList<(Node Node, byte Action, string Message)> FunctionLimitParametersRead() => diagnosticsSink.FunctionLimitParametersRead();
        /// <summary>Delega ao diagnosticsSink; assinatura inalterada.</summary>
        public void FunctionLimitParametersAdd(IEnumerable<Node> nodes, byte action, string message) =>
            diagnosticsSink.FunctionLimitParametersAdd(nodes, action, message);
        /// <summary>
        /// Sobrecarga que grava o estágio-fonte junto com a entrada de aviso.
        /// </summary>
        public void FunctionLimitParametersAdd(IEnumerable<Node> nodes, byte action, string message, CalculationStage stage) =>
            diagnosticsSink.FunctionLimitParametersAdd(nodes, action, message, stage);
        /// <summary>Leitura dos estágios-fonte das entradas de aviso.</summary>
        public IReadOnlyList<CalculationStage> FunctionLimitParameterStagesRead() => diagnosticsSink.FunctionLimitParameterStagesRead();
        /// <summary>Delega ao diagnosticsSink; assinatura inalterada.</summary>
        public int FunctionLimitParametersCount() => diagnosticsSink.FunctionLimitParametersCount();
        /// <summary>Delega ao diagnosticsSink; assinatura inalterada.</summary>
        public void FunctionLimitParametersTruncate(int count) => diagnosticsSink.FunctionLimitParametersTruncate(count);

        /// <summary>
        /// Registra um parâmetro de célula degenerado, exceto durante a recoleta de limites de função.
        /// </summary>
        public void DegenerateCellParameterAdd(int poolKey)
        {
            // Degenerate-cell parameters found during recollection are not recorded.
            if (runContext.IsCollectingFunctionLimits)
            {
                return;
            }
            diagnosticsSink.DegenerateCellParameterAdd(poolKey);
        }
        /// <summary>Delega ao diagnosticsSink; assinatura inalterada.</summary>
        public IReadOnlyCollection<int> DegenerateCellParametersRead() => diagnosticsSink.DegenerateCellParametersRead();
        /// <summary>Delega ao diagnosticsSink; assinatura inalterada.</summary>
        public void DegenerateCellParametersClear() => diagnosticsSink.DegenerateCellParametersClear();
        /// <summary>Delega ao diagnosticsSink; assinatura inalterada.</summary>
        public int DegenerateCellParametersCount() => diagnosticsSink.DegenerateCellParametersCount();

        /// <summary>Delega ao diagnosticsSink; assinatura inalterada.</summary>
        public int NodesProblemWithoutVariablesCount() => diagnosticsSink.NodesProblemWithoutVariablesCount();
        /// <summary>Delega ao diagnosticsSink; assinatura inalterada.</summary>
        public IReadOnlyList<(IEnumerable<Node> Nodes, string Message, byte Action)> NodesProblemWithoutVariablesRead() => diagnosticsSink.NodesProblemWithoutVariablesRead();
        /// <summary>Delega ao diagnosticsSink; assinatura inalterada.</summary>
        public void NodesProblemWithoutVariablesAdd(Node value, string message, byte action) => diagnosticsSink.NodesProblemWithoutVariablesAdd(value, message, action);
        /// <summary>Delega ao diagnosticsSink; assinatura inalterada.</summary>
        public void NodesProblemWithoutVariablesAdd(IEnumerable<Node> value, string message, byte action) => diagnosticsSink.NodesProblemWithoutVariablesAdd(value, message, action);
        /// <summary>Delega ao diagnosticsSink; assinatura inalterada.</summary>
        public void NodesProblemWithoutVariablesClear() => diagnosticsSink.NodesProblemWithoutVariablesClear();

        /// <summary>Registra os nodes cujo valor está fora do limite de função, com a mensagem de orientação ao usuário. Na otimização com barreira de estágio, o registro é diferido.</summary>
        public void ProcessNodeProblemsWhitoutVariables(IEnumerable<Node> nodes, string param, string name, byte errorType, double limitValue)
        {
            if (nodes is null) return;
            // The input is materialized once, because it is enumerated several times below and
            // captured by the deferred closure.
            Node[] nodesArray = nodes as Node[] ?? nodes.ToArray();
            if (nodesArray.Length == 0) return;
            // Fora da recoleta, a passada que pula o canal de limite de função não registra nada.
            if (runContext.SkipFunctionLimitChannelInPass && !runContext.IsCollectingFunctionLimits) return;

            // Variáveis dependentes dos nodes e as variáveis de ajuste envolvidas
            Variable[] variables = nodesArray.SelectMany(n => n.VariablesDependent ?? new List<Variable>()).Distinct().ToArray();
            // The fit set is the directly fit variables plus the fit dependencies of every
            // dependent variable, de-duplicated. CommitFunctionLimit checks pending variable
            // problems against this set.
            Variable[] variablesFitTemp = variables.Where(x => x.IsFit)
                .Concat(variables.SelectMany(x => x.GetVariablesFitDependence()))
                .Distinct().ToArray();

            // No limite "negativo ou zero", o zero só pesa quando nenhum node está abaixo de zero
            bool zeroTier = errorType == 3 && !nodesArray.Any(n => IsOutOfLimit(n.GetValue(null, null, null)));

            (string description, string adjustment, byte action) = DescribeFunctionLimit(errorType, limitValue);
            // Example: param "a", name "X", errorType 1 gives "The a of X is negative. Consider
            // slightly increasing its value". For type 4 with limitValue 0.12345, the G3 text
            // reads "less than 0.123".
            string message = $"The {param} of {name} is {description}. Consider slightly {adjustment} its value";

            // GetValue is evaluated again here, after the zeroTier pass, with null carriers.
            // Values must not depend on the carriers for the two passes to agree.
            Node[] nodesProblem = nodesArray.Where(x => IsCulprit(x.GetValue(null, null, null))).ToArray();
            if (nodesProblem.Length == 0) return;

            // A deferred function-limit commit passes failsItem false. It never fails the current
            // item, unlike the deferred error paths.
            if (IsOptimize && StageBarrier.CanDefer(runContext) &&
                StageBarrier.TryDefer(runContext, () => CommitFunctionLimit(nodesProblem, variablesFitTemp, IsCulprit, message, action),
                    failsItem: false, late: false))
            {
                return;
            }
            CommitFunctionLimit(nodesProblem, variablesFitTemp, IsCulprit, message, action);

            // Types 1, 3 and 4 all test val < 0 here; limitValue enters only the type-2 checks and
            // the message text. Type 2 fails on NaN, or on a value whose sign matches the sign of
            // limitValue.
            bool IsOutOfLimit(double val) =>
                ((errorType == 1 || errorType == 3 || errorType == 4) && val < 0) ||
                (errorType == 5 && val > 0) ||
                (errorType == 2 && NumbersMethods.IsNaN(val)) ||
                (errorType == 2 && limitValue < 0 && val < 0) ||
                (errorType == 2 && limitValue > 0 && val > 0);

            bool IsCulprit(double val) => IsOutOfLimit(val) || (zeroTier && val == 0);
        }

        /// <summary>Estágio registrado nas entradas de aviso: desconhecido sem barreira nem log de falhas.</summary>
        private CalculationStage TrackedStage
        {
            get
            {
                // Without an active barrier and without a failed-pass log, there is no stage to
                // report, so entries get Unknown.
                if (!runContext.IsErrorBarrierActive && runContext.FailedPassLog is null)
                {
                    return CalculationStage.Unknown;
                }
                return StageBarrier.CurrentStage;
            }
        }

        /// <summary>
        /// Grava o aviso de limite de função e, fora da recoleta e quando nenhuma
        /// variável-problema de ajuste está ela mesma fora do limite, registra os
        /// nodes (ou as variáveis de que dependem) como problemas sem variável.
        /// </summary>
        private void CommitFunctionLimit(Node[] nodesProblem, Variable[] variablesFitTemp, Func<double, bool> IsCulprit, string message, byte action)
        {
            // The warning entry is always written, even during recollection. Only the
            // problem-without-variables registration below is skipped there.
            diagnosticsSink.FunctionLimitParametersAdd(nodesProblem, action, message, TrackedStage);
            if (runContext.IsCollectingFunctionLimits)
            {
                return;
            }
            // If a pending problem variable that is also in the fit set is itself out of limit,
            // that variable already carries the failure. The nodes are then not registered a
            // second time.
            if (VariablesProblemRead().Intersect(variablesFitTemp).Any(x => IsCulprit(x.GetValue(null, null, null))))
            {
                return;
            }
            Node[] nodesWithoutVariables = nodesProblem.SelectMany<Node, Node>(x =>
            {
                List<Variable>? dependents = x.VariablesDependent;
                // A node that is just a variable decimal and has dependents is replaced by those
                // dependents. Any other node, or one with an empty or null list, is registered as
                // itself.
                if (!x.IsJustAVariableDecimal || dependents is null || dependents.Count == 0)
                {
                    return new[] { x };
                }
                return dependents.Select(y => (Node)y);
            }).ToArray();
            diagnosticsSink.NodesProblemWithoutVariablesAdd(nodesWithoutVariables, message, action);
        }

        /// <summary>
        /// Descrição do limite violado, verbo de ajuste sugerido e ação registrada.
        /// </summary>
        private static (string Description, string Adjustment, byte Action) DescribeFunctionLimit(byte errorType, double limitValue) => errorType switch
        {
            1 => ("negative", "increasing", (byte)0),
            3 => ("negative or zero", "increasing", (byte)0),
            4 => (string.Create(System.Globalization.CultureInfo.InvariantCulture, $"less than {limitValue:G3}"), "increasing", (byte)0),
            5 => (string.Create(System.Globalization.CultureInfo.InvariantCulture, $"greater than {limitValue:G3}"), "decreasing", (byte)1),
            2 => limitValue < 0 ? ("NaN", "increasing", (byte)0)
                : limitValue > 0 ? ("NaN", "decreasing", (byte)1)
                : ("NaN", "adjusting", (byte)2),
            _ => ("out of limits", "adjusting", (byte)2),
        };

        #endregion

        /// <summary>
        /// Contagem de threads em execução.
        /// </summary>
        /// <returns></returns>
        public int CountThreadsRead() => runContext.CountThreadsRead();

        public void CountThreadsWrite(int value) => runContext.CountThreadsWrite(value);

        // ── Covariância dos parâmetros ──
        public Pelrenia.Math.Nodes.ParameterCovariance ParameterCovarianceRead() => runContext.ParameterCovarianceRead();

        public void ParameterCovarianceWrite(Pelrenia.Math.Nodes.ParameterCovariance value) => runContext.ParameterCovarianceWrite(value);
        /// <summary>
        /// Define que pode escrever os detalhes da passagem, como a quantidade de componentes.
        /// </summary>
        public bool TerminalDetail => runContext.TerminalDetail;

        public void SetTerminalDetail(bool value) => runContext.SetTerminalDetail(value);

        /// <summary>
        /// Localização da pasta pelrenia, a que vai executar
        /// </summary>
        public string Folder => runContext.Folder;

        public void SetFolder(string value) => runContext.SetFolder(value);

        /// <summary>
        /// Indica se cancelou tudo pela otimização
        /// </summary>
        public bool isCancelOptimiation => runContext.isCancelOptimiation;
        /// <summary>
        /// Escreve o cancelamento pela otimização
        /// </summary>
        public void CancelOptimizationWrite(bool value) => runContext.CancelOptimizationWrite(value);

        public CancelTextOperation CancelInTextOperation => runContext.CancelInTextOperation;

        /// <summary>True enquanto a recoleta de limites de função varre os nodes de um parâmetro.</summary>
        public bool IsCollectingFunctionLimits => runContext.IsCollectingFunctionLimits;
        public void SetCollectingFunctionLimits(bool value) => runContext.SetCollectingFunctionLimits(value);

        /// <summary>Registra a restauração pendente do indicador de recoleta.</summary>
        public void RegisterFunctionLimitCollectionRestore(Action restore) => runContext.RegisterFunctionLimitCollectionRestore(restore);

        /// <summary>Medição da recoleta — snapshot da sessão atual.</summary>
        public FunctionLimitRecollectionStats FunctionLimitRecollectionStats => runContext.FunctionLimitRecollectionStats;
        /// <summary>Zera o snapshot da medição da recoleta.</summary>
        public void FunctionLimitRecollectionStatsClear() => runContext.FunctionLimitRecollectionStatsClear();
        /// <summary>Contabiliza um cubo examinado pela recoleta: tempo gasto e se bateu no teto de absurdo.</summary>
        public void FunctionLimitRecollectionCount(long ticks, bool absurd, bool absurdWithFunctionEntry) => runContext.FunctionLimitRecollectionCount(ticks, absurd, absurdWithFunctionEntry);


        /// <summary>
        /// Marca o ponto atual da recoleta como absurdo.
        /// </summary>
        public void MarkFunctionLimitPointAbsurd() => runContext.MarkFunctionLimitPointAbsurd();
        /// <summary>Indica se o ponto atual da recoleta foi marcado como absurdo.</summary>
        public bool IsFunctionLimitPointAbsurd => runContext.IsFunctionLimitPointAbsurd;

        /// <summary>
        /// Ruído da execução.
        /// </summary>
        public double Noise => runContext.Noise;
        public void SetNoise(double value) => runContext.SetNoise(value);

        /// <summary>
        /// Definido para calcular, mas não somar para cancelar ou parar. NÃO DEVE ser entendido como otimização.
        /// </summary>
        public bool IsSimulation => runContext.IsSimulation;

        public void SetIsSimulation(bool value) => runContext.SetIsSimulation(value);

        /// <summary>
        /// Definido para simulação sem cálculo. NÃO DEVE ser entendido como otimização.
        /// </summary>
        public bool IsNoCalculeSimulation => runContext.IsNoCalculeSimulation;

        public void SetIsNoCalculeSimulation(bool value) => runContext.SetIsNoCalculeSimulation(value);

        /// <summary>
        /// Definido para simulação que somente calcula. NÃO DEVE ser entendido como otimização.
        /// </summary>
        public bool IsOnlyCalculeSimulation => runContext.IsOnlyCalculeSimulation;

        public void SetIsOnlyCalculeSimulation(bool value) => runContext.SetIsOnlyCalculeSimulation(value);

        public bool NoWriteSimulationXYEFiles => runContext.NoWriteSimulationXYEFiles;

        public void SetNoWriteSimulationXYEFiles(bool value) => runContext.SetNoWriteSimulationXYEFiles(value);



        public bool IsCalculationProfileInPeak { get => runContext.IsCalculationProfileInPeak; set => runContext.IsCalculationProfileInPeak = value; }

        /// <summary>
        /// True apenas na passada final de finalização após cancelamento do usuário; nesse modo os erros não cancelam a otimização.
        /// </summary>
        public bool OnlyCalculeNode { get => runContext.OnlyCalculeNode; set => runContext.OnlyCalculeNode = value; }

        /// <summary>
        /// Limiar do fator de estrutura dos picos.
        /// </summary>
        public double StructureFactorThreshold
        {
            get => runContext.StructureFactorThreshold;
            set => runContext.StructureFactorThreshold = value;
        }

        /// <summary>
        /// Resolução da convolução.
        /// </summary>
        public int ConvResolution
        {
            get => runContext.ConvResolution;
            set => runContext.ConvResolution = value;
        }

        /// <summary>
        /// Indica recálculo do XSL.
        /// </summary>
        public bool IsXSLRecalcule { get => runContext.IsXSLRecalcule; }

        /// <summary>
        /// Signature of the toComputerChanged event forwarded from the diagnostics sink.
        /// </summary>
        public delegate void PropertyChangedDelegate(string property);
    }
}
