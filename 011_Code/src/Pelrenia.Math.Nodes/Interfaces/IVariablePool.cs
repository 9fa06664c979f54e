/*
 * Read-side view of a variable pool keyed by int: the key order, lookups and null checks by key,
 * identifiers, and value evaluation from the three carrier objects.
 */
namespace Pelrenia.Math.Nodes
{
    public interface IVariablePool
    {
        int[] VariableKeys { get; }
        IReadOnlyDictionary<int, Variable> VariablesRead();
        Variable VariablesRead(int i);
        int VariablesCount();
        bool VariablesIsNull(int i);

        string VariablesIdentifier(int key);
        bool VariablesContainsKey(int i);
        double VariablesValue(int i, CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias, bool isVariableAlias);
    }
}
