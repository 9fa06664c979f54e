/*
 * Declares what a pool of nodes exposes: cancel and reader flags, error recording, integer-keyed
 * variable lookup and evaluation to a double, terminal output and text services.
 */
using System.Collections.Generic;
using Pelrenia.ProcessCodeBasic;

namespace Pelrenia.Math.Nodes;

public interface IPoolNode
{
    bool IsCancel { get; }

    /// <summary>
    /// Keys are plain ints, and they are the same kind of key taken by the Variables lookups below.
    /// </summary>
    int[] VariableKeys { get; }

    bool IsReader { get; }

    void ErrorsWrite(Error error);

    void ErrorsWrite(int line, int code, string objectType, string MessageObject);

    bool AddErrorNode(int levelTerminal, int line, int code, string objectType, string objectMessage, IReadOnlyList<Node> nodes, bool isFromOtherList = false);

    bool AddErrorNode(int levelTerminal, int line, int code, string objectType, string objectMessage, Node node);

    IReadOnlyDictionary<int, Variable> VariablesRead();

    Variable VariablesRead(int i);

    int VariablesCount();

    bool VariablesIsNull(int i);

    string VariablesIdentifier(int key);

    bool VariablesContainsKey(int i);

    /// <summary>
    /// The result is a double computed with the calculation, reflection and alias carriers passed
    /// in, so callers must supply all three.
    /// </summary>
    double VariablesValue(int i, CarrierToCalcule carrierCalc, CarrierReflection carrierRef, CarrierAlias carrierAlias, bool isVariableAlias);

    /// <summary>
    /// Both parameters are passed by read-only reference with `in`.
    /// </summary>
    void TerminalWrite(in int parLevel, in string parMessage);

    IProcessTextServices TextServices { get; }
}
