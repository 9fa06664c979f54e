/*
 * Turns a list of decimal-node parameters into numbers. GetEs evaluates every node against the
 * given carriers. TryWriteShapeKey writes carrier-free values into a shared key buffer and flags
 * any node that is null or depends on the peak. Both walk Parameters in index order, so output
 * entry i always belongs to parameter i.
 */
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;

namespace Pelrenia.Objects.Profiles;

public class LanvonoParameters : ObjectBase
{
    private static readonly bool[] _dependences;
    private static readonly PropertyType[][] _parametersType = [[PropertyType.Decimal, PropertyType.Decimal, PropertyType.Infinity]];
    private static readonly string[][] _parameterIdentifier = [["es"]];

    protected override int TerminalLevel => 4;
    
    protected override bool[] Dependences => _dependences;
    protected override PropertyType[][] ParametersType => _parametersType;
    protected override string[][] ParametersIdentifier => _parameterIdentifier;
    public int CountParameters => Parameters?.Count ?? 0;

    public LanvonoParameters(ObjectFields fields) : base(fields)
    {
    }

    /// <summary>
    /// Returns an empty array when Parameters is null or empty, so callers can index the result
    /// without a null check.
    /// </summary>
    internal double[] GetEs(CarrierToCalcule? carrierCalc, CarrierReflection? carrierRef)
    {
        if (Parameters == null || Parameters.Count == 0)
            return [];

        var es = new double[Parameters.Count];

        for (int i = 0; i < Parameters.Count; i++)
        {
            es[i] = pools.EvaluateNode(Parameters[i].ValueDecimal, carrierCalc, carrierRef, null);
        }

        return es;
    }
    
    internal int ShapeKeyCount => Parameters?.Count ?? 0;

    /// <summary>
    /// Writes ShapeKeyCount values starting at key[k] and leaves k just past the last one, so key
    /// must have that much room. Example: three parameters, the second peak-dependent, and k = 5.
    /// It fills key[5], puts NaN in key[6], fills key[7], ends with k = 8 and returns false.
    /// </summary>
    internal bool TryWriteShapeKey(Span<double> key, ref int k)
    {
        bool isIConstant = true;
        for (int i = 0; i < ShapeKeyCount; i++)
        {
            Node node = Parameters[i].ValueDecimal;
            if (node is null || node.IsPeakDependent)
            {
                isIConstant = false;
                key[k++] = double.NaN;
            }
            else
                key[k++] = pools.EvaluateNode(node, null, null, null);
        }
        return isIConstant;
    }


    internal List<Node> GetNodeParameters()
    {
        return Parameters.Select(p => p.ValueDecimal).ToList();
    }
}
