/*
 * Computes a preferred-orientation intensity factor as k times a spherical-harmonic series whose
 * coefficients are refinable parameters. SetSymmetry configures the harmonic generator for a Laue
 * group, lattice and axis choice, and checks that the number of coefficients fits. PreCalcule then
 * evaluates k, the coefficients and the specimen angle into fields shared by the later calls.
 * CalculeIntensity uses those fields to score each reflection. GetResults3DData exposes the same
 * function over sample angles as a pole-density surface.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Pelrenia;
using Pelrenia.Crystallography;
using Pelrenia.Crystallography.Symbols;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Results;
using static System.Math;

namespace Pelrenia.Objects.Diffraction;

/// <summary>
/// Parameters hold the "cs" harmonic coefficients, while Properties hold k at index 0 and
/// SpecimenAngle at index 1.
/// </summary>
public class POSphericalHarmonic : PreferredOrientationBase
{
    #region Class variables

    /// <summary>
    /// Evaluated coefficient buffer: element 0 is fixed to 1 and elements 1..n hold the evaluated
    /// Parameters, so its length is Parameters.Count + 1.
    /// </summary>
    private double[] dCs;
    /// <summary>
    /// Evaluated SpecimenAngle; set to 0 when the property is absent or left at its default.
    /// </summary>
    private double dAlpha;

    private Laue laue;
    private byte axisChoice; //0 = Axis K normal to the reflection surface. 1 = Axis K parallel to the Z axis.
    private byte lattice;
    /// <summary>
    /// Multiplier used instead of the harmonic value when that value is NaN or negative, so the
    /// returned factor stays positive.
    /// </summary>
    private const double PreferredOrientationFloor = 0.0001;

    #endregion Class variables

    #region Object variables

    protected override PropertyType[][] ParametersType => _parametersType;
    protected override string[][] ParametersIdentifier => _parameterIdentifier;
    protected override PropertyType[] PropertiesType => _propertiesType;
    protected override string[] PropertyNames => _propertyNames;
    protected override (int, object)[] PropertyDefault => _propertyDefault;
    protected override (int, object, bool)[] PropertyMin => _propertyMin;
    protected override (int, object, bool)[] PropertyMax => _propertyMax;

    //The k parameter is the first parameter of the list, calculated by the base constructor.
    public override Node nK => Properties[0].ValueDecimal;
    private Node alpha => Properties[1].ValueDecimal;
    public override int KIndex => 0; // k parameter is the first parameter (index 0) of the list

    #region Define Parameters

    private static PropertyType[][] _parametersType = {
        new PropertyType[] { PropertyType.Decimal, PropertyType.Infinity },};

    private static string[][] _parameterIdentifier = {
        new string[] { "cs" },};

    #endregion Define Parameters

    #region Define Properties

    private static readonly PropertyType[] _propertiesType =
    [
        PropertyType.Decimal,
        PropertyType.Decimal
    ];

    private static string[] _propertyNames =
    [
        "k",
        "SpecimenAngle"
    ];


    /// <summary>
    /// k defaults to 1.0; SpecimenAngle has no default, and PreCalcule maps that default state to
    /// an angle of 0.
    /// </summary>
    private static (int, object)[] _propertyDefault =
    [
        (0, 1.0),
        (1, null!)
    ];

    private static (int, object, bool)[] _propertyMin =
    [
        (0, 0.0, true),
        (1, null!, false)
    ];

    private static (int, object, bool)[] _propertyMax =
    [
        (0, null!, false),
        (1, null!, false)
    ];

    #endregion Define Properties

    #endregion Object variables

    /// <summary>
    /// Creates the generator only if none is assigned yet, so an existing instance is kept.
    /// </summary>
    public POSphericalHarmonic(ObjectFields fields) : base(fields)
    {
        //Spherical harmonic generator
        sh ??= new SHJarvinen();
    }

#pragma warning disable CS8600,CS8602
    /// <summary>
    /// Reconfigures the generator only when the Laue group, lattice, axis choice or coefficient
    /// count differs from the last call, or on the first call.
    /// </summary>
    public void SetSymmetry(Laue? lauePar, byte lattice, byte axisChoice)
    {
        if (lauePar == null)
        {
            ((IErrorSink)pools).ErrorsWrite(Line, 4120, ObjectClass, $"It is necessary Laue symmetry group");
            return;
        }

        bool isDifferent = laue != lauePar;
        // Early exit if already managing the same Laue
        if (!isDifferent && !isFirstTime && this.axisChoice == axisChoice && this.lattice == lattice && sh.IndicesCount == Parameters.Count - 1 + 1)
            return;

        laue = lauePar.Value;
        this.lattice = lattice;

        // Manages Laue
        sh.SetSymmetry(SGMethods.GetLaueIndex(laue), lattice, axisChoice);
        // Validates the coefficient count against the new symmetry; on cancel the axis choice and
        // first-time flag stay unchanged, so the next call does not take the early exit.
        processSHParameters();
        if (((INodeContext)pools).IsCancel)
            return;

        //if any conditions changes than lets asume a brand new object
        if (isFirstTime | isDifferent | this.axisChoice != axisChoice)
            this.axisChoice = axisChoice;

        if (isFirstTime)
            isFirstTime = false;
    }

    /// <summary>
    /// The count passed includes the fixed leading coefficient, so the error message subtracts one
    /// to report how many user parameters are needed.
    /// </summary>
    private void processSHParameters()
    {
        var result = sh.ProcessIndexFromLaue(Parameters.Count + 1);
        if (!result.Success)
        {
            // On failure the result may carry the (indices, order) pair that is expected; without
            // it both fall back to 0.
            var (indices, order) = result.Object is null ? (0, 0) : ((int, int))result.Object;
            string msg = $"Spherical harmonic for Laue group \"{SGMethods.GetLaueString(laue)}\" of order {order} must have {indices - 1} parameters";
            pools.ErrorsWrite(Line, 1132, ObjectClass, msg, indices - 1);
            return;
        }
    }
#pragma warning restore CS8600,CS8602

    private bool isFirstTime = true;

    //algorithm according to Jarvinen 1993.
    public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
    {
        if (((INodeContext)pools).IsCancel)
            return;

        base.PreCalcule(carrierCalc, carrierRef);

        // The buffer is reallocated only when the coefficient count changed, and in that case the
        // count is validated again first.
        if (dCs is null)
            dCs = new double[Parameters.Count + 1]; // +1 to store 1 as first parameter.
        else if (dCs.Length != Parameters.Count + 1)
        {
            processSHParameters();
            if (((INodeContext)pools).IsCancel)
                return;
            dCs = new double[Parameters.Count + 1]; // +1 to store 1 as first parameter.
        }

        // With three parameters, dCs becomes [1, c1, c2, c3].
        dCs[0] = 1;
        
        //Converts and stores the decimal values into dCs.
        for (int i = 0; i < Parameters.Count; i++)
            dCs[i + 1] = pools.EvaluateNode(Parameters[i].ValueDecimal, carrierCalc, carrierRef);


        if (alpha is null || Properties[1].IsDefault)
            dAlpha = 0;
        else
            dAlpha = pools.EvaluateNode(alpha, carrierCalc, carrierRef);
    }

    public override double CalculeIntensity(CarrierToCalcule carrierCalc, CarrierPhase carrierPha, CarrierReflection carrierRef)
    {
        if (carrierRef.HKL is null)
            return 0;

        //zero check
        if (dCs is null || dCs.Length == 0)
            return 1;

        //If dAlpha was not evaluated, it is evaluated here.
        double k = dK;
        if (double.IsNaN(dAlpha))
            dAlpha = pools.EvaluateNode(alpha, carrierCalc, carrierRef);

        // If dK was not correctly managed by the base.PreCalcule, then attempt to evaluate it here.
        if (double.IsNaN(k))
            k = pools.EvaluateNode(nK, carrierCalc, carrierRef);

        // A non-positive or unevaluable k stops the calculation and reports an error against the
        // first parameter.
        if (double.IsNaN(k) || k <= 0)
        {
            ((IErrorSink)pools).AddErrorNode(TerminalLevel, Line, 2220, ObjectClass, $"The k property of POSphericalHarmonic must be more than zero. Current: {k}", Parameters[0].ValueDecimal);
            return double.NaN;
        }

        var cs = dCs;
        if (cs is null || cs.Length == 0)
            cs = new double[Parameters.Count - 1];

        //Calculate Spherical Harmonic for this HKL
        string? p1 = null;
        double pos = sh.CalculeSH(carrierRef.HKL, cs, dAlpha, carrierRef.d, carrierPha.G, carrierPha.GS, axisChoice);

        if (!string.IsNullOrWhiteSpace(p1))
            ((IErrorSink)pools).AddErrorNode(TerminalLevel, Line, 2220, ObjectClass, p1, Parameters.Skip(1).Select(x => x.ValueDecimal).ToList(), false);

        // For k = 2: pos = 1.5 gives 3, while pos = -0.3 or NaN gives 2 × 0.0001 = 0.0002.
        return double.IsNaN(pos) || pos < 0 ? k * PreferredOrientationFloor : k * pos;
    }

    /// <summary>
    /// Falls back to evaluating k and alpha without a reflection when PreCalcule left them as NaN,
    /// and returns null if k is not positive.
    /// </summary>
    public override Results3DData[] GetResults3DData(CarrierToCalcule carrierCalc, iMatrix G, iMatrix GS
        , byte lattice, byte axisChoice, byte laue)
    {
        if (double.IsNaN(dAlpha))
            dAlpha = pools.EvaluateNode(alpha, carrierCalc);

        double dKLocal = dK;
        if (double.IsNaN(dKLocal))
            dKLocal = pools.EvaluateNode(nK, carrierCalc);

        if (double.IsNaN(dKLocal) || dKLocal <= 0)
        {
            ((IErrorSink)pools).AddErrorNode(TerminalLevel, Line, 2220, ObjectClass, $"The k property of POSphericalHarmonic must be more than zero. Current: {dKLocal}", Parameters[0].ValueDecimal);
            return null;
        }

        var cslocal = dCs;
        if (cslocal is null || cslocal.Length == 0)
            cslocal = new double[Parameters.Count - 1];

        // The surface function closes over k, the coefficient array and alpha as they are when
        // this method runs, and feeds the generator cos(theta) and phi. Unlike CalculeIntensity,
        // it applies no floor.
        var results3DData = new Results3DData((theta, phi) =>

            dKLocal * sh.CalculeSHFromAngles(Cos(theta), phi, cslocal, dAlpha)
        )
        {
            Label = "Preferred Orientation",
            Description = $"Spherical Harmonic PO \"{SGMethods.GetLaueString((Laue)laue)}\" order {sh.Order}",
            TypeData = Results.ResultsEnumerators.Data3DType.Theoretical,
            Quantity = Results3DQuantity.PoleDensity
        };

        // Passes the metric matrix, lattice and axis choice along with the generator, so the plot
        // uses the same orientation frame as the fit.
        results3DData.SetLatticeInfo(G, lattice, axisChoice, sh);
        return [results3DData];
    }
}
