/*
 * Stores the variables of a run keyed by pool index, together with the list of variables being
 * refined, and guards each with its own ReaderWriterLockSlim. VariablesProcessKeyList snapshots
 * the keys, sorts them in VariableCanonicalOrder with null slots last, and stores them in
 * VariableKeys. It must run after variables are added and before CalculeAllVariables walks those
 * keys, first the variables without dependencies and then the dependent ones. VariablesProblemAdd
 * keeps the refinement list sorted in the same canonical order by binary-search insertion.
 * ParameterCovariance bundles keys, active flags and a covariance matrix whose sizes are checked
 * to match.
 */
using System.Linq;
using System.Threading;

namespace Pelrenia.Math.Nodes
{
    /// <summary>
    /// Entries line up by position: Keys[i], Active[i] and Covariance[i] describe the same
    /// parameter. Only the outer length of Covariance is checked against the key count.
    /// </summary>
    public sealed class ParameterCovariance
    {
        public ParameterCovariance(
            IReadOnlyList<int> keys,
            IReadOnlyList<bool> active,
            double[][] covariance,
            double highCorrelationLimit)
        {
            ArgumentNullException.ThrowIfNull(keys);
            ArgumentNullException.ThrowIfNull(active);
            ArgumentNullException.ThrowIfNull(covariance);
            if (active.Count != keys.Count ||
                covariance.Length != keys.Count)
                throw new ArgumentException(
                    "Keys, active flags and covariance must have the same size.");
            Keys = keys;
            Active = active;
            Covariance = covariance;
            HighCorrelationLimit = highCorrelationLimit;
        }

        public IReadOnlyList<int> Keys { get; }

        public IReadOnlyList<bool> Active { get; }

        public double[][] Covariance { get; }

        public double HighCorrelationLimit { get; }

        /// <summary>
        /// Init-only flag; false unless set in an object initializer.
        /// </summary>
        public bool FullFinalPoint { get; init; }
    }

    public static class VariableCanonicalOrder
    {
        /// <summary>
        /// Nulls sort last. Then non-implicit variables come before implicit ones (false &lt;
        /// true), then IndexSinText, Line and ordinal Identifier apply in turn, and IndexPoolVar
        /// breaks the remaining ties. Two distinct pooled variables therefore compare equal only if
        /// they share a pool index.
        /// </summary>
        public static int Compare(Variable a, Variable b)
        {
            if (ReferenceEquals(a, b))
                return 0;
            if (a == null)
                return 1;
            if (b == null)
                return -1;
            int result = a.IsImplicit.CompareTo(b.IsImplicit);
            if (result != 0)
                return result;
            result = a.IndexSinText.CompareTo(b.IndexSinText);
            if (result != 0)
                return result;
            result = a.Line.CompareTo(b.Line);
            if (result != 0)
                return result;
            result = string.CompareOrdinal(a.Identifier, b.Identifier);
            return result != 0 ? result : a.IndexPoolVar.CompareTo(b.IndexPoolVar);
        }

        public static IComparer<Variable> Comparer { get; }
            = Comparer<Variable>.Create(Compare);
    }

    public class VariablePool : IVariablePool
    {
        ///VARIABLES TEXTSYSTEM
        private Dictionary<int, Variable> Variables = new Dictionary<int, Variable>();
        /// <summary>
        /// Recursion is allowed so a thread that already holds this lock can take it again, as a
        /// nested VariablesValue call during a value evaluation would need.
        /// </summary>
        private ReaderWriterLockSlim variablesLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Equation on prblem
        /// </summary>
        private List<Variable> VariablesProblem = new List<Variable>();
        private ReaderWriterLockSlim variablesProblemLock = new ReaderWriterLockSlim();


        // Optional error collector
        private System.Action<Node> errorCollector;
        public void SetErrorCollector(System.Action<Node> collector) => errorCollector = collector;
        /// <summary>
        /// Returns the pool's own dictionary, not a copy; the lock is held only while the reference
        /// is fetched.
        /// </summary>
        public System.Collections.Generic.IReadOnlyDictionary<int, Variable> VariablesRead()
        {
            variablesLock.EnterReadLock();
            try
            {
                return Variables;
            }
            finally
            {
                variablesLock.ExitReadLock();
            }
        }
        public Variable VariablesRead(int varIndex)
        {
            variablesLock.EnterReadLock();
            try
            {
                // An absent key throws KeyNotFoundException; this is not the same as a present key
                // with a null value.
                return Variables[varIndex];
            }
            finally
            {
                variablesLock.ExitReadLock();
            }
        }
        /// <summary>
        /// Same read as VariablesRead(int) without taking variablesLock.
        /// </summary>
        public Variable VariablesReadNotThreadSafe(int i) => Variables[i];
        public double VariablesValue(int i, CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias, bool isVariableAlias)
        {
            variablesLock.EnterReadLock();
            try
            {
                // The per-variable monitor lets only one thread evaluate a given variable at a
                // time, while other variables are still evaluated in parallel under the shared
                // read lock.
                lock (Variables[i])
                {
                    double value = Variables[i].GetValue(carrierCalc, carrierRef, carrierAlias);
                    // After evaluation, a variable carrying an error tree is passed to the
                    // optional collector; the value is returned either way.
                    if (Variables[i].HasErrorTree)
                        errorCollector?.Invoke(Variables[i]);
                    return value;
                }
            }
            finally
            {
                variablesLock.ExitReadLock();
            }
        }
        public int VariablesCount()
        {
            variablesLock.EnterReadLock();
            try
            {
                return Variables.Count;
            }
            finally
            {
                variablesLock.ExitReadLock();
            }
        }
        public int VariablesGetIndex(Variable value)
        {
            variablesLock.EnterReadLock();
            try
            {
                // Linear search by value; a variable not in the pool throws a plain Exception.
                foreach (var pair in Variables)
                    if (pair.Value == value) return pair.Key;
                throw new System.Exception();
            }
            finally
            {
                variablesLock.ExitReadLock();
            }
        }
        public bool VariablesIsNull(int i)
        {
            variablesLock.EnterReadLock();
            try
            {
                // True only for a present key whose slot was nulled (see VariablesWriteNull); an
                // absent key throws.
                return Variables[i] == null;
            }
            finally
            {
                variablesLock.ExitReadLock();
            }
        }
        public bool VariablesContainsKey(int i)
        {
            variablesLock.EnterReadLock();
            try
            {
                return Variables.ContainsKey(i);
            }
            finally
            {
                variablesLock.ExitReadLock();
            }
        }
        public bool VariablesContainsKeyNotThreadSafe(int i) => Variables.ContainsKey(i);
        public string VariablesIdentifier(int i)
        {
            variablesLock.EnterReadLock();
            try
            {
                // A null slot gives a null identifier; an absent key throws.
                return Variables[i] != null ? Variables[i].Identifier : null;
            }
            finally
            {
                variablesLock.ExitReadLock();
            }
        }
        public bool VariablesTryAdd(Variable value)
        {
            variablesLock.EnterWriteLock();
            try
            {
                // Keyed by the variable's own IndexPoolVar; a duplicate index returns false and
                // keeps the existing entry.
                return Variables.TryAdd(value.IndexPoolVar, value);
            }
            finally
            {
                variablesLock.ExitWriteLock();
            }
        }
        public void VariablesWriteNull(int i)
        {
            variablesLock.EnterWriteLock();
            try
            {
                // Keeps the key with a null value, unlike VariablesRemove, so the key stays in
                // VariableKeys and sorts after the non-null entries.
                Variables[i] = null;
            }
            finally
            {
                variablesLock.ExitWriteLock();
            }
        }
        public void VariablesRemove(Variable value)
        {
            variablesLock.EnterWriteLock();
            try
            {
                Variables.Remove(value.IndexPoolVar);
            }
            finally
            {
                variablesLock.ExitWriteLock();
            }
        }
        public void VariablesRemove(int i)
        {
            variablesLock.EnterWriteLock();
            try
            {
                Variables.Remove(i);
            }
            finally
            {
                variablesLock.ExitWriteLock();
            }
        }
        public void VariablesClear()
        {
            variablesLock.EnterWriteLock();
            try
            {
                Variables.Clear();
            }
            finally
            {
                variablesLock.ExitWriteLock();
            }
        }
        /// <summary>
        /// Procces the list of keys
        /// </summary>
        public void VariablesProcessKeyList()
        {
            variablesLock.EnterReadLock();
            try
            {
                var keys = Variables.Keys.ToArray();

                System.Array.Sort(
                    keys,
                    (x, y) =>
                    {
                        Variable a = Variables[x];
                        Variable b = Variables[y];

                        if (a == null || b == null)
                            return a == null && b == null ? x.CompareTo(y) : a == null ? 1 : -1;

                        return VariableCanonicalOrder.Compare(a, b);
                    });

                VariableKeys = keys;
            }
            finally
            {
                variablesLock.ExitReadLock();
            }
        }
        /// <summary>
        /// Array of variables keys in the pools
        /// </summary>
        public int[] VariableKeys { get; private set; }

        /// <summary>
        /// Calculates all variables contained in pool
        /// </summary>
        public void CalculeAllVariables()
        {
            // Independent variables are pre-calculated first so that dependents, handled in the
            // second pass, find them ready; internal-dependent variables are skipped in both
            // passes. The loops read Variables without the lock and need VariableKeys built and
            // every key still present.
            for (int i = 0; i < VariableKeys.Length; i++)
            {
                if (Variables[VariableKeys[i]] != null && !Variables[VariableKeys[i]].IsInternalDependent)
                {
                    if (Variables[VariableKeys[i]].VariablesDependent == null ||
                        Variables[VariableKeys[i]].VariablesDependent.Count == 0)
                    {
                        Variables[VariableKeys[i]].PreCalculeNode();
                    }
                }
            }
            for (int i = 0; i < VariableKeys.Length; i++)
            {
                if (Variables[VariableKeys[i]] != null && !Variables[VariableKeys[i]].IsInternalDependent
                    && Variables[VariableKeys[i]].VariablesDependent != null && Variables[VariableKeys[i]].VariablesDependent.Count > 0)
                {
                    Variables[VariableKeys[i]].PreCalculeNode();
                }
            }
        }
        public void CalculeAllVariablesThatDependOf(int varIndexPool)
        {
            // Finds every variable that lists varIndexPool as a dependency, then pre-calculates
            // and evaluates each with null carriers and recurses on its own index. For a chain
            // where c depends on b and b depends on a, a call with a's index recalculates b, then
            // c.
            var validesVar = Variables.Where(x => x.Value != null && x.Value.VariablesDependent != null
            && x.Value.VariablesDependent.Any(y => y != null && y.IndexPoolVar == varIndexPool)).Select(y => y.Value).ToArray();
            for (int i = 0; i < validesVar.Length; i++)
            {
                if (validesVar[i] != null)
                {
                    validesVar[i].PreCalculeNode();
                    validesVar[i].GetValue(null, null, null);
                    CalculeAllVariablesThatDependOf(validesVar[i].IndexPoolVar);
                }
            }
        }
        public bool HasVariablesThatDependOf(int varIndexPool)
        {
            // Reads Variables without taking variablesLock.
            foreach (var variable in Variables.Values)
            {
                var dependents = variable?.VariablesDependent;
                if (dependents == null)
                    continue;
                for (int j = 0; j < dependents.Count; j++)
                {
                    var dependent = dependents[j];
                    if (dependent != null &&
                        dependent.IndexPoolVar == varIndexPool)
                        return true;
                }
            }

            return false;
        }
        public IReadOnlyList<Variable> VariablesProblemRead()
        {
            variablesProblemLock.EnterReadLock();
            try
            {
                // Returns a copy, so callers can enumerate while other threads change the list.
                return VariablesProblem.ToArray();
            }
            finally
            {
                variablesProblemLock.ExitReadLock();
            }
        }
        public int VariablesProblemCount()
        {
            variablesProblemLock.EnterReadLock();
            try
            {
                return VariablesProblem.Count;
            }
            finally
            {
                variablesProblemLock.ExitReadLock();
            }
        }
        public Variable VariablesProblemRead(int i)
        {
            variablesProblemLock.EnterReadLock();
            try
            {
                return VariablesProblem[i];
            }
            finally
            {
                variablesProblemLock.ExitReadLock();
            }
        }
        /// <summary>
        /// Adds a new variable to refine in the program, if the variable contain a dependency the dependency is looked up and refined
        /// </summary>
        /// <param name="indexPool">Index of variable in the pools</param>
        public bool VariablesProblemAdd(int indexPool)
        {
            variablesProblemLock.EnterWriteLock();
            try
            {
                Variable variable = VariablesRead(indexPool);
                if (variable.IsFit)
                {
                    if (!VariablesProblem.Contains(variable))
                    {
                        // Re-read by pool index so the stored instance is the one currently held
                        // in Variables.
                        InsertProblemCanonical(VariablesRead(variable.IndexPoolVar));
                        return true;
                    }
                }
                else if (variable.VariablesDependent?.Count > 0)
                {
                    bool hadOne = false;
                    var dependencies = variable.GetVariablesFitDependence();
                    for (int j = 0; j < dependencies.Count; j++)
                    {
                        if (dependencies[j].IsFit && !VariablesProblem.Contains(dependencies[j]))
                        {
                            InsertProblemCanonical(
                                VariablesRead(dependencies[j].IndexPoolVar));
                            if (!hadOne)
                                hadOne = true;
                        }
                    }
                    return hadOne;
                }
                return false;
            }
            finally
            {
                variablesProblemLock.ExitWriteLock();
            }
        }
        public void SetErrorOptimizing(int indexPool, ErrorNode errorTemp)
        {
            variablesProblemLock.EnterWriteLock();
            try
            {
                // Calls run one at a time because the problem write lock is held while the
                // variable's error is set.
                VariablesRead(indexPool).SetErrorOptimizing(errorTemp);
            }
            finally
            {
                variablesProblemLock.ExitWriteLock();
            }
        }
        public void VariablesProblemRemove(Variable value)
        {
            variablesProblemLock.EnterWriteLock();
            try
            {
                VariablesProblem.Remove(value);
            }
            finally
            {
                variablesProblemLock.ExitWriteLock();
            }
        }
        public void VariablesProblemRemove(int i)
        {
            variablesProblemLock.EnterWriteLock();
            try
            {
                // An out-of-range index throws; the first element equal to the one at that index
                // is removed.
                VariablesProblem.Remove(VariablesProblem[i]);
            }
            finally
            {
                variablesProblemLock.ExitWriteLock();
            }
        }
        public void VariablesProblemClear()
        {
            variablesProblemLock.EnterWriteLock();
            try
            {
                VariablesProblem.Clear();
            }
            finally
            {
                variablesProblemLock.ExitWriteLock();
            }
        }
        public bool VariablesProblemContain(Variable value)
        {
            variablesProblemLock.EnterWriteLock();
            try
            {
                // Matches the same instance or any listed variable whose Identifier is equal,
                // case-sensitively, so a different variable with the same name also counts.
                return VariablesProblem.Contains(value) || VariablesProblem.Any(x => x.Identifier == value.Identifier);
            }
            finally
            {
                variablesProblemLock.ExitWriteLock();
            }
        }
        public bool VariablesProblemContain(int indexPoolVar)
        {
            variablesProblemLock.EnterWriteLock();
            try
            {
                // Matches by pool index only.
                return VariablesProblem.Any(x => x.IndexPoolVar == indexPoolVar);
            }
            finally
            {
                variablesProblemLock.ExitWriteLock();
            }
        }

        private void InsertProblemCanonical(Variable variable)
        {
            // BinarySearch needs the list sorted by this comparer, which holds because every
            // insertion goes through here. A negative result is the complement of the insertion
            // point, so found = -3 gives index 2.
            int found = VariablesProblem.BinarySearch(
                variable,
                VariableCanonicalOrder.Comparer);
            int index = found < 0 ? ~found : found;
            VariablesProblem.Insert(index, variable);
        }
    }
}
