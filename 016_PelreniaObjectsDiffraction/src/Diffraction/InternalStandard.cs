using Pelrenia;
using Pelrenia.Enumerators;

namespace Pelrenia.Objects.Diffraction;

/// <summary>
/// Marks its Phase as the internal standard of the quantitative analysis: the weight percent of the standard added to
/// the sample and the crystallinity of the standard (1 when not written).
/// </summary>
public class InternalStandard : ObjectBase
{
    private static readonly PropertyType[][] _parametersType = [[PropertyType.Decimal], [PropertyType.Decimal, PropertyType.Decimal]];
    private static readonly string[][] _parameterIdentifier = [["wt"], ["wt", "cryst"]];
    private static readonly (int, object, bool)[][] _parameterMin = [[(0, 0, false)], [(0, 0, false), (1, 0, false)]];
    private static readonly (int, object, bool)[][] _parameterMax = [[(0, 100, false)], [(0, 100, false), (1, 1, true)]];

    protected override PropertyType[][] ParametersType => _parametersType;
    protected override string[][] ParametersIdentifier => _parameterIdentifier;
    protected override (int, object, bool)[][] ParameterMin => _parameterMin;
    protected override (int, object, bool)[][] ParameterMax => _parameterMax;

    public InternalStandard(ObjectFields fields) : base(fields) { }

    public double WeightPercent => Parameters[0].ValueDecimal.GetValue();

    public double Crystallinity => Parameters.Count > 1 ? Parameters[1].ValueDecimal.GetValue() : 1;
}
