using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Diffraction;

/// <summary>
/// Continuum (white) X-ray background added to a powder pattern: a Kramers' law spectrum of the
/// tube over the [lambdamin, lambdamax] window, shaped by an optional filter absorption edge and
/// an optional detector efficiency drop.
///
/// Parameters (filter and detector are optional groups):
///   0: lambdamin   1: lambdamax   2: intensity   3: broadening   [detectorabs]   [filteredge, filtertau]
/// </summary>
public class WhiteRadiation : ObjectBase
{
    /// <summary>
    /// Magnitude of a filter's mass absorption jump below its edge wavelength.
    /// </summary>
    private const double FilterJump = 7.0;

    protected override int TerminalLevel => 3;

    protected override PropertyType[][] ParametersType => _parametersType;

    protected override string[][] ParametersIdentifier => _parameterIdentifier;

    protected override (int, object, bool)[][] ParameterMin => _parameterMin;

    /// <summary>
    /// The three tables have one row per layout of 4, 5, 6 or 7 parameters, and rows must stay
    /// aligned. The parameter count alone selects the layout, so 5 always means detector only and 6
    /// always means filter only.
    /// </summary>
    private static PropertyType[][] _parametersType =
    [
        new PropertyType[4],
        new PropertyType[5],
        new PropertyType[6],
        new PropertyType[7]];

    private static string[][] _parameterIdentifier =
    [
        ["lambdamin", "lambdamax", "intensity", "broadening"],                                          // 4
        ["lambdamin", "lambdamax", "intensity", "broadening", "detectorabs"],                           // +detector
        ["lambdamin", "lambdamax", "intensity", "broadening", "filteredge", "filtertau"],               // +filter
        ["lambdamin", "lambdamax", "intensity", "broadening", "detectorabs", "filteredge", "filtertau"]];// +both

    /// <summary>
    /// Every row gives a minimum of 0 for each position of the layout at the same index in the
    /// identifier table.
    /// </summary>
    private static (int, object, bool)[][] _parameterMin =
    [
        [(0, 0, false), (1, 0, false), (2, 0, false), (3, 0, true)],
        [(0, 0, false), (1, 0, false), (2, 0, false), (3, 0, true), (4, 0, true)],
        [(0, 0, false), (1, 0, false), (2, 0, false), (3, 0, true), (4, 0, false), (5, 0, true)],
        [(0, 0, false), (1, 0, false), (2, 0, false), (3, 0, true), (4, 0, true), (5, 0, false), (6, 0, true)]];

    #region Parameters

    private Node nLambdaMin => Parameters[0].ValueDecimal; //parameter 0 defines lambdamin  (angstroms)
    private Node nLambdaMax => Parameters[1].ValueDecimal; //parameter 1 defines lambdamax  (angstroms)
    private Node nIntensity => Parameters[2].ValueDecimal; //parameter 2 defines intensity
    private Node nBroadening => Parameters[3].ValueDecimal; //parameter 3 defines broadening (degrees)
    private bool HasDetector => Parameters.Count == 5 || Parameters.Count == 7; //5th parameter defines detectorabs
    private bool HasFilter => Parameters.Count == 6 || Parameters.Count == 7;   //filter edge and tau defined
    private Node? nDetectorAbs => HasDetector ? Parameters[4].ValueDecimal : null;
    /// <summary>
    /// When the detector is also present (7 parameters), the filter pair moves up by one index,
    /// from 4/5 to 5/6.
    /// </summary>
    private Node? nFilterEdge => Parameters.Count switch { 6 => Parameters[4].ValueDecimal, 7 => Parameters[5].ValueDecimal, _ => null };
    private Node? nFilterTau => Parameters.Count switch { 6 => Parameters[5].ValueDecimal, 7 => Parameters[6].ValueDecimal, _ => null };
    #endregion

    public WhiteRadiation(ObjectFields fields) : base(fields) { }

    protected override void VerifyProcess()
    {
        base.VerifyProcess();

        // The check is skipped when either bound is null or evaluates to NaN. Equal bounds are
        // rejected as an empty window.
        if (!Parameters[0].IsNull && !Parameters[1].IsNull) //lambdamin, lambdamax
        {
            double lmin = pools.EvaluateNode(nLambdaMin);
            double lmax = pools.EvaluateNode(nLambdaMax);
            if (!Double.IsNaN(lmin) && !Double.IsNaN(lmax) && lmax <= lmin)
            {
                ((IErrorSink)pools).ErrorsWrite(Line, 1142, ObjectClass, "WhiteRadiation: lambdamax must be greater than lambdamin (the continuum window cannot be empty).");
            }
        }
    }

    public override void PreCalculateNode() { base.PreCalculateNode(); }

    public void PreCalcule(Pelrenia.CarrierToCalcule carrierCalc) { base.PreCalcule(carrierCalc, null); }

    /// <summary>
    /// Appends this block's white spectrum for a data point. Called separately so that
    /// several WhiteRadiation sources accumulate into the same point's spectrum list.
    /// </summary>
    public void RegisterSpectrum(CarrierExperimental carrierExp)
    {
        var cc = carrierExp.carrierCalc;

        double lambdaMin = pools.EvaluateNode(nLambdaMin, cc);
        double lambdaMax = pools.EvaluateNode(nLambdaMax, cc);
        double intensity = pools.EvaluateNode(nIntensity, cc);
        double broadening = pools.EvaluateNode(nBroadening, cc);
        // Absent optional groups become 0. The math helpers treat an edge, tau or detector value
        // of 0 or less as no filter or no detector.
        double detAbs = nDetectorAbs is null ? 0.0 : pools.EvaluateNode(nDetectorAbs, cc);
        double edge = nFilterEdge is null ? 0.0 : pools.EvaluateNode(nFilterEdge, cc);
        double tau = nFilterTau is null ? 0.0 : pools.EvaluateNode(nFilterTau, cc);

        // Runtime values can differ from those checked at verification, so an invalid window or an
        // intensity of 0 or less adds nothing and reports no error.
        if (Double.IsNaN(lambdaMin) || Double.IsNaN(lambdaMax) || Double.IsNaN(intensity) || lambdaMax <= lambdaMin || intensity <= 0.0)
            return;

        // Negative or NaN broadening and detector absorption are clamped to 0; for the detector
        // this means full efficiency.
        if (Double.IsNaN(broadening) || broadening < 0.0) broadening = 0.0;
        if (Double.IsNaN(detAbs) || detAbs < 0.0) detAbs = 0.0;

        var pc = carrierExp;
        (pc.WhiteSpectra ??= []).Add(new WhiteSpectrum(lambdaMin, lambdaMax, intensity, edge, tau, FilterJump, broadening, detAbs));
    }
}
