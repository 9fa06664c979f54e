/*
 * Turns a list of expression parameters into a numeric vector whose slot 0 is always 1 and whose
 * slot i holds parameter i-1. AfterProcess scans the parameters and properties for expressions
 * that depend on the peak position or on the reflection, and sets IsCalculateBefore only when none
 * do. When it is set, PreCalcule evaluates the vector once into a cached field, and GetdParameters
 * and TryWriteShapeKey reuse that cache. Otherwise GetdParameters evaluates the parameters on
 * every call. AfterProcess must run before PreCalcule, and PreCalcule before any read of the
 * cache.
 */
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles;

public class SHParameters : ObjectBase
{
    private static readonly bool[] _dependences = new bool[] { false, false, false, false, false, false, true, true, true };
    private static PropertyType[][] _parametersType = new PropertyType[][] { new PropertyType[] { PropertyType.Decimal, PropertyType.Infinity } };

    private static string[][] _parameterIdentifier = new string[][] { new string[] { "SHPar" } };

    private static readonly PropertyType[] _propertiesType = new PropertyType[] { PropertyType.Boolean };

    private static string[] _propertyNames = new string[] { "IsRelativeParameters" };

    private static (int, object)[] _propertyDefault = new (int, object)[]
    {
    };

    private double[] dParameters;

    protected override int TerminalLevel => 4;
    protected override bool[] Dependences => _dependences;
    protected override PropertyType[][] ParametersType => _parametersType;
    protected override string[][] ParametersIdentifier => _parameterIdentifier;
    protected override PropertyType[] PropertiesType => _propertiesType;
    protected override string[] PropertyNames => _propertyNames;

    protected override (int, object)[] PropertyDefault => _propertyDefault;

    public bool IsXPeakDependent { get; protected set; }
    public virtual bool IsHKLDependent { get; protected set; }
    public virtual bool IsCalculateBefore { get; protected set; }
    /// <summary>
    /// The extra slot is the leading constant 1: with three parameters the vector is [1, p0, p1,
    /// p2], of length 4.
    /// </summary>
    public int CountParameters => Parameters.Count + 1;
    /// <summary>
    /// Reports whether the length of the parameter vector changed at the last PreCalcule, so
    /// callers can tell when buffers sized from it must be rebuilt.
    /// </summary>
    public bool ChangedAmountParameters { get; private set; }

    /// <summary>
    /// -1 means no count has been recorded yet. It is updated only on the path where PreCalcule
    /// does not cache.
    /// </summary>
    private int countParametersPrev = -1;

    public SHParameters(ObjectFields fields) : base(fields)
    {
    }

    protected override void AfterProcess()
    {
        // The flags are gathered locally and published together at the end, so the public
        // properties are never left half updated.
        bool xPeakFlag = false, hklFlag = false;
        if (Parameters != null)
            foreach (var pb in Parameters)
            {
                // Stops scanning once both dependencies are found, since further items cannot
                // change the result.
                if (xPeakFlag && hklFlag)
                    break;
                if (pb is PropertyDecimal pd && pd.ValueDecimal != null)
                {
                    if (pd.ValueDecimal.IsXPeakDependent)
                        xPeakFlag = true;
                    if (pd.ValueDecimal.IsHKLDependent)
                        hklFlag = true;
                }
                else if (pb is PropertyArrayDecimal pr && pr.ValueArrayFloat != null && pr.ValueArrayFloat.IsXPeakDependent)
                {
                    if (pr.ValueArrayFloat.IsXPeakDependent)
                        xPeakFlag = true;
                    if (pr.ValueArrayFloat.IsHKLDependent)
                        hklFlag = true;
                }
            }
        if (Properties != null)
            foreach (var pb in Properties)
            {
                if (xPeakFlag && hklFlag)
                    break;
                if (pb is PropertyDecimal pd && pd.ValueDecimal != null && pd.ValueDecimal.IsHKLDependent)
                {
                    if (!xPeakFlag && pd.ValueDecimal.IsXPeakDependent)
                        xPeakFlag = true;
                    if (!hklFlag && pd.ValueDecimal.IsHKLDependent)
                        hklFlag = true;
                }
                else if (pb is PropertyArrayDecimal pr && pr.ValueArrayFloat != null && pr.ValueArrayFloat.IsHKLDependent)
                {
                    if (!xPeakFlag && pr.ValueArrayFloat.IsXPeakDependent)
                        xPeakFlag = true;
                    if (!hklFlag && pr.ValueArrayFloat.IsHKLDependent)
                        hklFlag = true;
                }
                if (xPeakFlag && hklFlag)
                    break;
            }

        IsXPeakDependent = xPeakFlag;
        IsHKLDependent = hklFlag;
        // Caching is allowed only when nothing depends on the peak position or on the reflection,
        // because then the values are the same for every peak of one calculation.
        IsCalculateBefore = !IsXPeakDependent && !IsHKLDependent;
    }

    public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
    {
        base.PreCalcule(carrierCalc, carrierRef);

        // Without a cache the field is dropped. On the first call the previous count is -1, so
        // ChangedAmountParameters keeps its value. After that it compares counts: a previous 3 and
        // a current 4 gives true. A null list counts as -1.
        if (Parameters == null || !IsCalculateBefore)
        {
            dParameters = null;
            if (countParametersPrev != -1)
            {
                ChangedAmountParameters = (Parameters?.Count ?? -1) != countParametersPrev;
            }
            countParametersPrev = Parameters?.Count ?? -1;
            return;
        }

        // The array is reused when its length still matches. Otherwise it is reallocated and the
        // change is flagged, so a steady parameter set reports false on every later call.
        if (dParameters == null)
        {
            dParameters = new double[CountParameters];
            ChangedAmountParameters = true;
        }
        else if (dParameters.Length != CountParameters)
        {
            dParameters = new double[CountParameters];
            ChangedAmountParameters = true;
        }
        else
            ChangedAmountParameters = false;

        dParameters[0] = 1;
        // Slot i is parameter i-1 evaluated against the current calculation and reflection
        // carriers.
        for (int i = 1; i < dParameters.Length; i++)
            dParameters[i] = pools.EvaluateNode(Parameters[i - 1].ValueDecimal, carrierCalc, carrierRef);
    }

    internal double[] GetdParameters(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
    {
        // Returns the cached array itself, not a copy, so its contents change at the next
        // PreCalcule.
        if (IsCalculateBefore)
            return dParameters;

        // The dependent path allocates a fresh vector per call, laid out like the cache with 1 in
        // slot 0.
        double[] dp = new double[CountParameters];
        dp[0] = 1;
        for (int i = 1; i < dp.Length; i++)
            dp[i] = pools.EvaluateNode(Parameters[i - 1].ValueDecimal, carrierCalc, carrierRef);

        return dp;
    }

    /// <summary>
    /// The number of key slots this object fills, which excludes the leading constant 1.
    /// </summary>
    internal int ShapeKeyCount => Parameters?.Count ?? 0;

    internal bool TryWriteShapeKey(Span<double> key, ref int k)
    {
        int n = ShapeKeyCount;
        // The cache is trusted only if its length is n+1, that is, if it was built for the current
        // parameter count.
        bool precomputed = IsCalculateBefore && dParameters != null && dParameters.Length == n + 1;
        // Writes n values and always advances k by n. With n=2 and k=5 it fills key[5] and key[6]
        // and leaves k at 7. Each value is NaN when nothing is cached.
        for (int i = 0; i < n; i++)
            key[k++] = precomputed ? dParameters[i + 1] : double.NaN;
        return precomputed;
    }

    /// <summary>
    /// Returns the unevaluated expression nodes in parameter order.
    /// </summary>
    internal List<Node> GetNodeParameters() =>
        Parameters.Select(p => p.ValueDecimal).ToList();
}
