using System;
using System.Collections.Generic;
using Pelrenia;
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Diffraction;

/// <summary>
/// A filter foil (element and thickness in mm) in the beam: it scales each radiation by its transmission and, with
/// stepintensity (and stepwidth), adds the step of the white radiation at the K edge of the element.
/// </summary>
public class Filter : ObjectBase
{
    private static readonly PropertyType[][] _parametersType = [
        [PropertyType.String, PropertyType.Decimal],
        [PropertyType.String, PropertyType.Decimal, PropertyType.Decimal],
        [PropertyType.String, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal]
    ];
    private static readonly string[][] _parameterIdentifier = [
        ["element", "thickness"],
        ["element", "thickness", "stepintensity"],
        ["element", "thickness", "stepintensity", "stepwidth"]
    ];
    private static readonly (int, object, bool)[][] _parameterMin = [
        [(1, 0, false)], [(1, 0, false), (2, 0, true)], [(1, 0, false), (2, 0, true), (3, 0, true)]
    ];

    /// <summary>
    /// Densities of the elements (g/cm³), from python3-periodictable 1.6.0 (Debian).
    /// </summary>
    private static readonly Dictionary<string, double> densities = new(StringComparer.OrdinalIgnoreCase)
    {
        ["H"] = 0.0708, ["He"] = 0.122, ["Li"] = 0.534, ["Be"] = 1.848, ["B"] = 2.34, ["C"] = 2.2, ["N"] = 0.808, ["O"] = 1.14,
        ["F"] = 1.5, ["Ne"] = 1.207, ["Na"] = 0.971, ["Mg"] = 1.738, ["Al"] = 2.6989, ["Si"] = 2.33, ["P"] = 1.82, ["S"] = 2.07,
        ["Cl"] = 1.56, ["Ar"] = 1.4, ["K"] = 0.862, ["Ca"] = 1.55, ["Sc"] = 2.989, ["Ti"] = 4.54, ["V"] = 6.11, ["Cr"] = 7.19,
        ["Mn"] = 7.33, ["Fe"] = 7.874, ["Co"] = 8.9, ["Ni"] = 8.902, ["Cu"] = 8.96, ["Zn"] = 7.133, ["Ga"] = 5.904, ["Ge"] = 5.323,
        ["As"] = 5.73, ["Se"] = 4.79, ["Br"] = 3.12, ["Kr"] = 2.16, ["Rb"] = 1.532, ["Sr"] = 2.54, ["Y"] = 4.469, ["Zr"] = 6.506,
        ["Nb"] = 8.57, ["Mo"] = 10.22, ["Tc"] = 11.5, ["Ru"] = 12.41, ["Rh"] = 12.41, ["Pd"] = 12.02, ["Ag"] = 10.5, ["Cd"] = 8.65,
        ["In"] = 7.31, ["Sn"] = 7.31, ["Sb"] = 6.691, ["Te"] = 6.24, ["I"] = 4.93, ["Xe"] = 3.52, ["Cs"] = 1.873, ["Ba"] = 3.5,
        ["La"] = 6.145, ["Ce"] = 6.77, ["Pr"] = 6.773, ["Nd"] = 7.008, ["Pm"] = 7.264, ["Sm"] = 7.52, ["Eu"] = 5.244, ["Gd"] = 7.901,
        ["Tb"] = 8.23, ["Dy"] = 8.551, ["Ho"] = 8.795, ["Er"] = 9.066, ["Tm"] = 9.321, ["Yb"] = 6.966, ["Lu"] = 9.841, ["Hf"] = 13.31,
        ["Ta"] = 16.654, ["W"] = 19.3, ["Re"] = 21.02, ["Os"] = 22.57, ["Ir"] = 22.42, ["Pt"] = 21.45, ["Au"] = 19.3, ["Hg"] = 13.546,
        ["Tl"] = 11.85, ["Pb"] = 11.35, ["Bi"] = 9.747, ["Po"] = 9.32, ["Th"] = 11.72, ["Pa"] = 15.37, ["U"] = 18.95, ["Np"] = 20.25,
        ["Pu"] = 19.84, ["Am"] = 13.67, ["Cm"] = 13.51, ["Bk"] = 14
    };

    protected override PropertyType[][] ParametersType => _parametersType;
    protected override string[][] ParametersIdentifier => _parameterIdentifier;
    protected override (int, object, bool)[][] ParameterMin => _parameterMin;

    public Filter(ObjectFields fields) : base(fields) { }

    public string Element => Parameters[0].ValueString;

    public Node Thickness => Parameters[1].ValueDecimal;

    public Node StepIntensity => Parameters.Count > 2 ? Parameters[2].ValueDecimal : null;

    public Node StepWidth => Parameters.Count > 3 ? Parameters[3].ValueDecimal : null;

    /// <summary>
    /// The density of the element of the foil (g/cm³), NaN for an unknown element.
    /// </summary>
    public double Density => Element != null && densities.TryGetValue(Element, out double density) ? density : double.NaN;

    protected override void VerifyProcess()
    {
        if (double.IsNaN(Density))
            pools.ErrorsWrite(Line, 2410, ObjectClass, $"The filter element {Element} is not an element with a known density");
    }

    /// <summary>
    /// The step of the white radiation at the K edge, relative to the peak intensity (stepintensity) and with the
    /// width stepwidth; null without stepintensity or without a K edge.
    /// </summary>
    public FilterEdgeStep? EvaluateStep(CarrierToCalcule carrierCalc, IFilterTransmission filterTransmission)
    {
        if (StepIntensity is null)
            return null;
        double thickness = pools.EvaluateNode(Thickness, carrierCalc);
        if (filterTransmission.KEdge(Element, Density, thickness) is not FilterKEdge edge)
            return null;
        double height = pools.EvaluateNode(StepIntensity, carrierCalc);
        double width = StepWidth is null ? 0 : pools.EvaluateNode(StepWidth, carrierCalc);
        return new FilterEdgeStep(edge.LambdaK, height, width);
    }
}
