/*
 * Evaluates a rigid-body vector's parameters, held as expression nodes, into numbers. Evaluate
 * returns a fresh array on each call, while PreCalcule runs the base step and then fills the
 * cached array that Values exposes, so Values is null until PreCalcule has run once.
 */
namespace Pelrenia.Objects.Crystallography;

public abstract class RigidBodyVector : ObjectBase
{
    private double[]? _values;

    protected RigidBodyVector(ObjectFields fields) : base(fields)
    { }

    public override string SyntaxParent => "RigidBody";

    public IReadOnlyList<Pelrenia.Math.Nodes.Node> Nodes =>
        (Parameters is not null)
            ? [.. Parameters.Select(p => p.ValueDecimal)]
            : [];

    public double[] Values => _values!;

    public double[] Evaluate(CarrierToCalcule carrierCalc)
    {
        int count = Parameters?.Count ?? 0;
        var v = new double[count];
        for (int i = 0; i < count; i++)
            v[i] = pools.EvaluateNode(Parameters![i].ValueDecimal, carrierCalc);
        return v;
    }

    public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection? carrierRef)
    {
        base.PreCalcule(carrierCalc, carrierRef);
        int count = Parameters?.Count ?? 0;
        // The cached array is reused unless the parameter count changed, so repeated
        // precalculations do not allocate.
        if (_values is null || _values.Length != count)
            _values = new double[count];
        for (int i = 0; i < count; i++)
            _values[i] = pools.EvaluateNode(Parameters![i].ValueDecimal, carrierCalc, carrierRef);
    }
}
