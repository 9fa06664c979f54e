/*
 * Collects diagnostics from concurrent work in five separate stores: terminal text, alerts,
 * function-limit entries with their stages, degenerate cell parameter keys, and node problems.
 * Each store has its own lock object, so a writer to one store never waits on another. Every read
 * returns an array copy taken under the lock, which a caller may walk while other threads keep
 * adding. Terminal writes are also reported to the progress notifier and raise toComputerChanged
 * with "Terminal". The two function-limit lists must stay the same length, index for index.
 */
using System.Text;
using Pelrenia.Math.Nodes;

namespace Pelrenia
{
    /// <summary>
    /// Saídas de diagnóstico da execução: o terminal (com o notificador da UI), os alertas, os parâmetros
    /// que atingiram um limite de função, os parâmetros de célula degenerados e os nós com problema sem
    /// variáveis. Compartilhado entre threads.
    /// </summary>
    public class DiagnosticsSink : IDiagnosticsSink
    {
        private readonly object terminalLock = new();
        private readonly StringBuilder terminal = new();
        /// <summary>
        /// Read and set outside any lock; once SetNotifierIfNull has stored a non-null value, that
        /// value is kept.
        /// </summary>
        private IProgress<PelreniaProgressArgument> notifier;

        private readonly object alertsLock = new();
        private readonly List<Error> alerts = new();

        private readonly object functionLimitLock = new();
        /// <summary>
        /// Parallel with functionLimitStages: entry i here was recorded at stage i there. For that
        /// reason every add, clear and truncate changes both lists under functionLimitLock.
        /// </summary>
        private readonly List<(Node Node, byte Action, string Message)> functionLimitParameters = new();
        private readonly List<CalculationStage> functionLimitStages = new();

        private readonly object degenerateLock = new();
        /// <summary>
        /// A set, so a repeated key is stored once and the count is the number of distinct keys.
        /// </summary>
        private readonly HashSet<int> degenerateCellParameters = new();

        private readonly object nodesProblemLock = new();
        private readonly List<(IEnumerable<Node> Nodes, string Message, byte Action)> nodesProblemWithoutVariables = new();

        public event Pools.PropertyChangedDelegate toComputerChanged;

        /// <summary>
        /// Escreve uma linha no terminal, recuada pelo nível, e a envia ao notificador
        /// </summary>
        public void TerminalWrite(in int parLevel, in string parMessage)
        {
            // Negative levels clamp to zero tabs; level 2 with "done" gives "\t\tdone" followed by
            // the newline.
            string text = new string('\t', System.Math.Max(parLevel, 0)) + parMessage + Environment.NewLine;
            lock (terminalLock)
            {
                terminal.Append(text);
            }
            // The notifier and the event are called after the lock is released, so their handlers
            // do not run while terminalLock is held.
            notifier?.Report(new PelreniaProgressArgument { Terminal = text });
            toComputerChanged?.Invoke("Terminal");
        }

        public string TerminalRead()
        {
            // Returns everything written since the last ResetTerminalBuffer.
            lock (terminalLock) return terminal.ToString();
        }

        public bool HasNotifierSubscribe() => notifier != null;

        public void SetNotifierIfNull(IProgress<PelreniaProgressArgument> prog)
        {
            // Later calls are ignored once a notifier is set; passing null while none is set
            // leaves it unset.
            notifier ??= prog;
        }

        public void ResetTerminalBuffer()
        {
            lock (terminalLock) terminal.Clear();
        }

        public void AlertsClear()
        {
            lock (alertsLock) alerts.Clear();
        }

        public int AlertsCount()
        {
            lock (alertsLock) return alerts.Count;
        }

        public IReadOnlyList<Error> AlertsRead()
        {
            lock (alertsLock) return alerts.ToArray();
        }

        public void AlertsWrite(Error value)
        {
            lock (alertsLock) alerts.Add(value);
        }

        public void FunctionLimitParametersClear()
        {
            lock (functionLimitLock)
            {
                functionLimitParameters.Clear();
                functionLimitStages.Clear();
            }
        }

        public IReadOnlyList<(Node Node, byte Action, string Message)> FunctionLimitParametersRead()
        {
            lock (functionLimitLock) return functionLimitParameters.ToArray();
        }

        /// <summary>
        /// Stamps the entries with StageBarrier.CurrentStage, as read at the moment of the call.
        /// </summary>
        public void FunctionLimitParametersAdd(IEnumerable<Node> nodes, byte action, string message)
            => FunctionLimitParametersAdd(nodes, action, message, StageBarrier.CurrentStage);

        public void FunctionLimitParametersAdd(IEnumerable<Node> nodes, byte action, string message, CalculationStage stage)
        {
            lock (functionLimitLock)
            {
                // The nodes are enumerated while the lock is held. Each node becomes its own entry
                // sharing the action, message and stage, and an empty sequence adds nothing.
                foreach (Node node in nodes)
                {
                    functionLimitParameters.Add((node, action, message));
                    functionLimitStages.Add(stage);
                }
            }
        }

        public IReadOnlyList<CalculationStage> FunctionLimitParameterStagesRead()
        {
            lock (functionLimitLock) return functionLimitStages.ToArray();
        }

        public int FunctionLimitParametersCount()
        {
            lock (functionLimitLock) return functionLimitParameters.Count;
        }

        /// <summary>
        /// Descarta as entradas além das primeiras <paramref name="count"/>
        /// </summary>
        public void FunctionLimitParametersTruncate(int count)
        {
            lock (functionLimitLock)
            {
                // A count below zero clears both lists, and a count at or above the current size
                // changes nothing. With five entries, Truncate(3) removes entries 3 and 4 from
                // both lists.
                if (count < 0) count = 0;
                if (count < functionLimitParameters.Count)
                {
                    functionLimitParameters.RemoveRange(count, functionLimitParameters.Count - count);
                    functionLimitStages.RemoveRange(count, functionLimitStages.Count - count);
                }
            }
        }

        public void DegenerateCellParameterAdd(int poolKey)
        {
            lock (degenerateLock) degenerateCellParameters.Add(poolKey);
        }

        public IReadOnlyCollection<int> DegenerateCellParametersRead()
        {
            // The copy follows the set's enumeration order, not the order in which keys were
            // added.
            lock (degenerateLock) return degenerateCellParameters.ToArray();
        }

        public void DegenerateCellParametersClear()
        {
            lock (degenerateLock) degenerateCellParameters.Clear();
        }

        public int DegenerateCellParametersCount()
        {
            lock (degenerateLock) return degenerateCellParameters.Count;
        }

        public void NodesProblemWithoutVariablesAdd(Node value, string message, byte action)
            => NodesProblemWithoutVariablesAdd(new[] { value }, message, action);

        public void NodesProblemWithoutVariablesAdd(IEnumerable<Node> value, string message, byte action)
        {
            // The sequence is stored as given, without being enumerated here.
            lock (nodesProblemLock) nodesProblemWithoutVariables.Add((value, message, action));
        }

        public void NodesProblemWithoutVariablesClear()
        {
            lock (nodesProblemLock) nodesProblemWithoutVariables.Clear();
        }

        public int NodesProblemWithoutVariablesCount()
        {
            lock (nodesProblemLock) return nodesProblemWithoutVariables.Count;
        }

        public IReadOnlyList<(IEnumerable<Node> Nodes, string Message, byte Action)> NodesProblemWithoutVariablesRead()
        {
            // The array copies the tuples, but the node sequences inside them are the ones that
            // were added.
            lock (nodesProblemLock) return nodesProblemWithoutVariables.ToArray();
        }
    }
}
