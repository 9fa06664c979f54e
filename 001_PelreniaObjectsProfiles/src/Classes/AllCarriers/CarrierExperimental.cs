/*
 * Holds one experiment's instrument and specimen settings as expression nodes and turns them into
 * plain numbers before peaks are computed. The setters store node references, flags and raw
 * values. Calcule then evaluates each node that is not peak-dependent through the pools bag and
 * writes the result to the matching d-prefixed value. When a node is absent or peak-dependent,
 * most of these values fall back to NaN. SetPools must be called before Calcule, since every
 * evaluation goes through pools. Calcule finishes by deriving the d-spacing range from the
 * radiation lines and the X limits, while UpdateGridIdentity tags the convolution grid with a
 * generation number.
 */
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.Atoms;
using Pelrenia.Objects.Profiles;
using Pelrenia.Results;
using System.Collections.Generic;
using System.Linq;

namespace Pelrenia.Objects.AllCarriers;

public class CarrierExperimental
{
    /// <summary>
    /// Starts with zero and displacement at 0, a relative cut-off of 0.005, NaN for both
    /// monochromator values so they read as unset, an absolute cut-off of 1e-12, a fresh
    /// calculation carrier and an empty radiation list.
    /// </summary>
    public CarrierExperimental()
        => (dZero, dDisplacement, dCutOff, dTwoThetaMono, dMonochromator, CutOffAbsolute, carrierCalc, carrierRad)
        = (0, 0, 0.005, double.NaN, double.NaN, 1e-12, new(), []);
    public bool ShapeFoldThisPass;
    public bool InstrumentShapeRefinable;
    public long ShapeFoldPhaseLimitBytes;
    public MachineMemorySnapshot ShapeFoldMachineShare;
    public List<WhiteSpectrum> WhiteSpectra;
    public FilterEdgeStep? FilterStep;
    /// <summary>
    /// Static, so every instance draws from the same counter in UpdateGridIdentity and no two
    /// carriers in the process receive the same generation number.
    /// </summary>
    static long s_gridGenerationSource;
    public int FTPoints;
    public double[] SC, LC, XNC;

    public ExperimentalAtomData AtomData { get; } = new();
    /// <summary>
    /// Reads straight through to AtomData.Elements on every access; it keeps no table of its own.
    /// </summary>
    public Dictionary<int, AtomInfo> AtomInfos => AtomData.Elements;

    /// <summary>Pool bag for this computation run, supplied via <see cref="SetPools"/>.</summary>
    public Pelrenia.IPools pools { get; private set; }
    public void SetPools(Pelrenia.IPools value) => pools = value;
    public EnumeratorProperty SurfaceRoughnessModel { get; private set; } = EnumeratorProperty.Suryanarayana1993;
    public EnumeratorProperty SpillOverModel { get; private set; } = EnumeratorProperty.Soboiyko2023;

    /// <summary>
    /// The last grid shape recorded by UpdateGridIdentity. The NaN and -1 starting values mean that
    /// no grid has been recorded yet.
    /// </summary>
    double gridSMax = double.NaN, gridXMax = double.NaN;
    double gridStep = double.NaN;
    int gridFTPoints = -1, gridXPoints = -1;

    public long GridGeneration { get; private set; }

    /// <summary>Advances the grid generation only when the grid shape changed.</summary>
    public void UpdateGridIdentity(double sMax, double xMax, int ftPoints, double step, int xPoints)
    {
        // The equality shortcut applies only after the first call, because while GridGeneration is
        // 0 a number is always drawn. Example: two calls with (10, 5, 512, 0.02, 251) keep the
        // same generation the second time, but changing the step to 0.01 draws a new one.
        if (GridGeneration != 0 && sMax == gridSMax && xMax == gridXMax
            && ftPoints == gridFTPoints && step == gridStep && xPoints == gridXPoints)
            return;
        gridSMax = sMax; gridXMax = xMax; gridFTPoints = ftPoints; gridStep = step; gridXPoints = xPoints;
        // Monotonic and atomic, so a generation id is never reused.
        GridGeneration = System.Threading.Interlocked.Increment(ref s_gridGenerationSource);
    }

    public CarrierToCalcule carrierCalc { get; private set; }
    public List<CarrierRadiation> carrierRad { get; private set; }
    /// <summary>Reference to a phase's profile list.</summary>
    public List<ProfileBase> Profiles { get; private set; }

    /// <summary>
    /// Each n-prefixed node below is the parameter expression stored by its setter. Its d-prefixed
    /// partner holds the value that Calcule last evaluated from it.
    /// </summary>
    public Node nZero { get; private set; }
    public double dZero { get; private set; }

    public Node nDisplacement { get; private set; }
    public double dDisplacement { get; private set; }

    public Node[] nShiftTanCoef { get; private set; }
    public double[] dShiftTanCoef { get; private set; }
    /// <summary>
    /// True only when every shift-tangent coefficient node is peak-independent and the execution
    /// context has not disabled the cache. In that case dShiftTanCoef holds one value set that
    /// serves all peaks.
    /// </summary>
    public bool dShiftTanCoefUsable { get; private set; }

    public Node nCutOff { get; private set; }
    public double dCutOff { get; private set; }

    public Node nProfileXMax { get; private set; }
    public double dProfileXMax { get; private set; }
    public double dConvolutionXMax { get; private set; }
    public double dConvolutionSMax { get; private set; }

    public Node nTwoThetaMono { get; private set; }
    public double dTwoThetaMono { get; set; }

    public Node nMonochromator { get; private set; }
    public double dMonochromator { get; set; }

    public Node nUSystematic { get; private set; }
    public double dUSystematic { get; private set; }
    public bool HasUSystematic => nUSystematic != null;

    public double CutOffAbsolute { get; private set; }

    public Node nPK { get; private set; }
    public double dPK { get; set; }

    public Node nAlpha { get; private set; }
    public double dAlpha { get; set; }

    public Node nMuT { get; private set; }
    public double dMuT { get; set; }
    // When set, MuT is scaled by the sample absorption coefficient; otherwise the raw value is used.
    public bool IsSpecimenThicknessEffective { get; private set; }

    /// <summary>
    /// These are Sabine absorption terms computed from dMuR in Calcule. They are NaN whenever dMuR
    /// is not cached.
    /// </summary>
    public double dAL { get; private set; }
    public double dAB { get; private set; }

    public Node nMuR { get; private set; }
    public double dMuR { get; set; }
    public Node nCapillaryRadius { get; private set; }
    /// <summary>
    /// When set, GetCapillaryMuR multiplies the evaluated MuR node by the sample absorption
    /// coefficient and by the capillary radius.
    /// </summary>
    public bool IsCapillaryRelativeMu { get; private set; }

    public bool IsCapillaryIntensity { get; private set; }
    public bool IsCapillaryShift { get; private set; }

    public Node nDispL { get; private set; }
    public double dDispL { get; set; }

    public Node nDispV { get; private set; }
    public double dDispV { get; set; }

    public Node nAbsFunction { get; private set; }
    public double dAbsFunction { get; set; }

    public Node nSurfaceRoughnessP { get; private set; }
    public Node nSurfaceRoughnessQ { get; private set; }

    public Node nSpillOverLSample { get; private set; }
    public Node nSpillOverDivergence { get; private set; }
    public Node nSpillOverEdge { get; private set; }

    public Node nFlatSpecimenAlphaDiv { get; private set; }
    public Node nFlatSpecimenLSample { get; private set; }

    public double DiffractometerRadius { get; private set; }
    public Node EquatorialDivergence { get; private set; }
    public double dEquatorialDivergence { get; private set; }
    public Node AxialDivergent { get; private set; }
    public double dAxialDivergent { get; private set; }
    public bool IsVDS { get; private set; }
    public DiffractometerSymmetry Symmetry { get; protected set; }
    public SampleGeomety Sample { get; protected set; }

    public bool IsASF { get; set; }

    public double AbsortionCoefficientSample { get; private set; }
    public double AbsortionCoefficientSampleEsd { get; private set; }

    /// <summary>
    /// Converts the X range into a d-spacing range using the first wavelength entry of each
    /// radiation line. It pairs XMax with the shortest wavelength for dMin and XMin with the
    /// longest wavelength for dMax. If either X limit is NaN, nothing changes.
    /// </summary>
    public void GetdInterval()
    {
        if (!double.IsNaN(carrierCalc.XMin.X) && !double.IsNaN(carrierCalc.XMax.X))
        {
            double minRad = double.MaxValue;
            double maxRad = double.MinValue;
            // Only non-white lines count, unless every line is white.
            bool hasNonWhite = false;
            for (int i = 0; i < carrierRad.Count; i++)
            {
                if (!carrierRad[i].IsWhite)
                {
                    hasNonWhite = true;
                    if (minRad > carrierRad[i].Radiation[0]) minRad = carrierRad[i].Radiation[0];
                    if (maxRad < carrierRad[i].Radiation[0]) maxRad = carrierRad[i].Radiation[0];
                }
            }

            // When all lines are white (or the list is empty), the scan is repeated over every
            // line so that the range still gets wavelengths.
            if (hasNonWhite == false)
            {
                for (int i = 0; i < carrierRad.Count; i++)
                {
                    if (minRad > carrierRad[i].Radiation[0]) minRad = carrierRad[i].Radiation[0];
                    if (maxRad < carrierRad[i].Radiation[0]) maxRad = carrierRad[i].Radiation[0];
                }
            }

            carrierCalc.dMin = DiffractionMethods.CalculeDBragg(carrierCalc.XMax.X, minRad);
            carrierCalc.dMax = DiffractionMethods.CalculeDBragg(carrierCalc.XMin.X, maxRad);
        }
    }

    /// <summary>
    /// Swaps in the given arrays only when a reference differs. The calculation carrier then shares
    /// these arrays with the caller rather than holding copies.
    /// </summary>
    public void SetXYERef(ref double[][] x, ref double[][] y, ref double[][] e)
    {
        if (carrierCalc.X != x) carrierCalc.X = x;
        if (carrierCalc.Y != y) carrierCalc.Y = y;
        if (carrierCalc.E != e) carrierCalc.E = e;
    }

    public void SetSteps(double[] value) { carrierCalc.Steps = value; }
    public void SetStepCN(double value) { carrierCalc.StepCN = value; }
    public void SetCutOffAbsolute(double value) { CutOffAbsolute = value; }
    /// <summary>
    /// Like the other node setters, this stores only the reference. The d-prefixed value does not
    /// change until Calcule runs again.
    /// </summary>
    public void SetZero(Node value) { if (nZero != value) nZero = value; }
    public void SetShiftTanCoef(Node[] value) { if (nShiftTanCoef != value) nShiftTanCoef = value; }
    public void SetDisplacement(Node value) { if (nDisplacement != value) nDisplacement = value; }
    public void SetCutOff(Node value) { if (nCutOff != value) nCutOff = value; }
    public void SetProfileXMax(Node value) => nProfileXMax = value;
    public void SetConvolutionSMax(double value) => dConvolutionSMax = value;
    public void SetTwoThetaMono(Node value) { if (nTwoThetaMono != value) nTwoThetaMono = value; }
    public void SetMonochromator(Node value) { if (nMonochromator != value) nMonochromator = value; }
    public void SetUSystematic(Node value) { if (nUSystematic != value) nUSystematic = value; }
    public void SetPK(Node value) { if (nPK != value) nPK = value; }
    public void SetAlpha(Node value) { if (nAlpha != value) nAlpha = value; }
    public void SetMuT(Node value) { if (nMuT != value) nMuT = value; }
    public void SetSpecimenThicknessEffective(bool value) { if (IsSpecimenThicknessEffective != value) IsSpecimenThicknessEffective = value; }
    public void SetMuR(Node value) { if (nMuR != value) nMuR = value; }
    public void SetCapillaryRadius(Node value) { if (nCapillaryRadius != value) nCapillaryRadius = value; }
    public void SetCapillaryRelativeMu(bool value) { if (IsCapillaryRelativeMu != value) IsCapillaryRelativeMu = value; }
    public void SetAbsFunction(Node value) { if (nAbsFunction != value) nAbsFunction = value; }

    public void SetSurfaceRoughness(Node p, Node q, EnumeratorProperty model)
    {
        if (nSurfaceRoughnessP != p) nSurfaceRoughnessP = p;
        if (nSurfaceRoughnessQ != q) nSurfaceRoughnessQ = q;
        if (SurfaceRoughnessModel != model) SurfaceRoughnessModel = model;
    }

    public void SetSpillOver(Node lsample, Node divergence, Node edge, EnumeratorProperty model)
    {
        if (nSpillOverLSample != lsample) nSpillOverLSample = lsample;
        if (nSpillOverDivergence != divergence) nSpillOverDivergence = divergence;
        if (nSpillOverEdge != edge) nSpillOverEdge = edge;
        if (SpillOverModel != model) SpillOverModel = model;
    }

    public void SetFlatSpecimen(Node alphadiv, Node lsample)
    {
        if (nFlatSpecimenAlphaDiv != alphadiv) nFlatSpecimenAlphaDiv = alphadiv;
        if (nFlatSpecimenLSample != lsample) nFlatSpecimenLSample = lsample;
    }

    public void SetIsCapillaryIntensity(bool value) { if (IsCapillaryIntensity != value) IsCapillaryIntensity = value; }
    public void SetIsCapillaryShift(bool value) { if (IsCapillaryShift != value) IsCapillaryShift = value; }
    public void SetDispL(Node value) { if (nDispL != value) nDispL = value; }
    public void SetDispV(Node value) { if (nDispV != value) nDispV = value; }
    public void SetVDS(bool value) { if (IsVDS != value) IsVDS = value; }
    public void SetDiffractometerRadius(double value) { DiffractometerRadius = value; }
    public void SetEquatorialDivergence(double value) { dEquatorialDivergence = value; }
    public void SetAxialDivergent(double value) { dAxialDivergent = value; }
    public void SetSymmetry(DiffractometerSymmetry value) { Symmetry = value; }
    public void SetSample(SampleGeomety value) { Sample = value; }
    public void SetCarrierAlias(CarrierToCalcule value) => carrierCalc = value;
    public void SetProfilesRef(List<ProfileBase> value) { if (Profiles != value) Profiles = value; }

    public void SetAbsortionCoefficientSample(double value) { AbsortionCoefficientSample = value; }
    public void SetAbsortionCoefficientSampleEsd(double value) { AbsortionCoefficientSampleEsd = value; }

    /// <summary>Reorders carrierRad so the peak-weight radiation is first.</summary>
    public void ReorderRadiation()
    {
        // Does nothing on an empty list, so carrierCalc.Lambda keeps its previous value.
        if (carrierRad.Count > 0)
        {
            // Looks for any later line whose weight, Radiation[1], is strictly greater than the
            // first line's weight. If none is found, the order is kept as it is, so lines of equal
            // weight are not re-sorted.
            int k = 0;
            for (int i = 1; i < carrierRad.Count; i++)
                if (carrierRad[i].Radiation[1] > carrierRad[k].Radiation[1])
                {
                    k = i;
                    break;
                }

            // Sorts by descending weight, breaking ties by shorter wavelength, and builds a new
            // list. Anyone still holding the old list reference does not see the new order.
            // Example: weights [0.5, 1.0] become [1.0, 0.5], while [1.0, 0.5, 0.5] is left
            // untouched.
            if (k != 0)
                carrierRad = carrierRad
                    .OrderByDescending(c => c.Radiation[1])
                    .ThenBy(c => c.Radiation[0])
                    .ToList();

            // The leading line's wavelength becomes the calculation wavelength.
            carrierCalc.Lambda = carrierRad[0].Radiation[0];
        }
    }
    /// <summary>
    /// Returns NaN when no MuR node is set. In relative mode, a missing radius node makes the whole
    /// product 0. Example: node 0.5, coefficient 20 and radius 0.05 give 0.5 × 20 × 0.05 = 0.5.
    /// </summary>
    public double GetCapillaryMuR(CarrierReflection carrierRef)
    {
        if (nMuR == null)
            return double.NaN;

        double val = pools.EvaluateNode(nMuR, carrierCalc, carrierRef);
        if (IsCapillaryRelativeMu)
            val *= AbsortionCoefficientSample * (nCapillaryRadius == null ? 0 : pools.EvaluateNode(nCapillaryRadius, carrierCalc, carrierRef));

        return val;
    }

    /// <summary>
    /// Returns NaN without a node, or the raw node value when thickness scaling is off. With
    /// scaling on, it returns NaN if the sample coefficient is NaN, zero or negative; otherwise it
    /// returns the coefficient times the node value, so 20 × 0.1 = 2.
    /// </summary>
    public double GetSpecimenMuT(CarrierReflection carrierRef)
    {
        if (nMuT == null)
            return double.NaN;

        if (!IsSpecimenThicknessEffective)
            return pools.EvaluateNode(nMuT, carrierCalc, carrierRef);

        if (AbsortionCoefficientSample <= 0 || double.IsNaN(AbsortionCoefficientSample))
            return double.NaN;

        return AbsortionCoefficientSample * pools.EvaluateNode(nMuT, carrierCalc, carrierRef);
    }

    /// <summary>
    /// pools is cast to IExecutionContext to read the shift-tangent cache flag, so any pools object
    /// that lacks that interface makes the cast throw.
    /// </summary>
    public void Calcule(CarrierReflection carrierRef)
    {
        // This is the pattern used for most terms below. A peak-independent node is evaluated once
        // here; an absent or peak-dependent node leaves NaN as the marker that no cached value
        // exists. The NaN check only skips a redundant write.
        if (nTwoThetaMono != null && !nTwoThetaMono.IsPeakDependent)
            dTwoThetaMono = pools.EvaluateNode(nTwoThetaMono, carrierCalc, carrierRef);
        else if (!double.IsNaN(dTwoThetaMono))
            dTwoThetaMono = double.NaN;
        if (nMonochromator != null && !nMonochromator.IsPeakDependent)
            dMonochromator = pools.EvaluateNode(nMonochromator, carrierCalc, carrierRef);
        else if (!double.IsNaN(dMonochromator))
            dMonochromator = double.NaN;
        // USystematic defaults to 0 when not supplied — semantically "no offset".
        dUSystematic = nUSystematic == null ? 0 : pools.EvaluateNode(nUSystematic, carrierCalc, carrierRef);
        if (nZero != null && !nZero.IsPeakDependent)
            dZero = pools.EvaluateNode(nZero, carrierCalc, carrierRef);
        else if (!double.IsNaN(dZero))
            dZero = double.NaN;

        // The value array is reused when its length matches and reallocated otherwise. Every
        // coefficient is evaluated even when it is peak-dependent, but in that case the set is
        // marked unusable.
        if (nShiftTanCoef != null && nShiftTanCoef.Length > 0)
        {
            if (dShiftTanCoef == null || dShiftTanCoef.Length != nShiftTanCoef.Length)
                dShiftTanCoef = new double[nShiftTanCoef.Length];

            bool usable = true;
            for (int i = 0; i < nShiftTanCoef.Length; i++)
            {
                if (nShiftTanCoef[i].IsPeakDependent) usable = false;
                dShiftTanCoef[i] = pools.EvaluateNode(nShiftTanCoef[i], carrierCalc, carrierRef);
            }
            dShiftTanCoefUsable = usable && !((Pelrenia.IExecutionContext)pools).DisableShiftTanCache;
        }
        else
        {
            dShiftTanCoef = null;
            dShiftTanCoefUsable = false;
            // An empty coefficient array is also dropped to null.
            if (nShiftTanCoef != null)
                nShiftTanCoef = null;
        }
        if (nDisplacement != null && !nDisplacement.IsPeakDependent)
            dDisplacement = pools.EvaluateNode(nDisplacement, carrierCalc, carrierRef);
        else if (!double.IsNaN(dDisplacement))
            dDisplacement = double.NaN;
        if (nPK != null && !nPK.IsPeakDependent)
            dPK = pools.EvaluateNode(nPK, carrierCalc, carrierRef);
        else if (!double.IsNaN(dPK))
            dPK = double.NaN;
        if (nAlpha != null && !nAlpha.IsPeakDependent)
            dAlpha = pools.EvaluateNode(nAlpha, carrierCalc, carrierRef);
        else if (!double.IsNaN(dAlpha))
            dAlpha = double.NaN;
        // Goes through GetSpecimenMuT, so the thickness scaling and its NaN rules apply to the
        // cached value as well.
        if (nMuT != null && !nMuT.IsPeakDependent)
            dMuT = GetSpecimenMuT(carrierRef);
        else if (!double.IsNaN(dMuT))
            dMuT = double.NaN;

        // Unlike the other terms, MuR and both Sabine terms are reset to NaN unconditionally
        // whenever MuR is not cached.
        if (nMuR != null && !nMuR.IsPeakDependent)
        {
            dMuR = GetCapillaryMuR(carrierRef);
            dAL = DiffractionMethods.SabineAL(dMuR);
            dAB = DiffractionMethods.SabineAB(dMuR);
        }
        else
        {
            dMuR = double.NaN;
            dAL = double.NaN;
            dAB = double.NaN;
        }

        if (nDispL != null && !nDispL.IsPeakDependent)
            dDispL = pools.EvaluateNode(nDispL, carrierCalc, carrierRef);
        else if (!double.IsNaN(dDispL))
            dDispL = double.NaN;
        if (nDispV != null && !nDispV.IsPeakDependent)
            dDispV = pools.EvaluateNode(nDispV, carrierCalc, carrierRef);
        else if (!double.IsNaN(dDispV))
            dDispV = double.NaN;

        if (nAbsFunction != null && !nAbsFunction.IsPeakDependent)
            dAbsFunction = pools.EvaluateNode(nAbsFunction, carrierCalc, carrierRef);
        else if (!double.IsNaN(dAbsFunction))
            dAbsFunction = double.NaN;

        // The constructor's default of 0.005 lasts only until the first Calcule call without a
        // peak-independent cut-off node, which overwrites it with NaN.
        if (nCutOff != null && !nCutOff.IsPeakDependent)
            dCutOff = pools.EvaluateNode(nCutOff, carrierCalc, carrierRef);
        else if (!double.IsNaN(dCutOff))
            dCutOff = double.NaN;
        if (nProfileXMax != null && !nProfileXMax.IsPeakDependent)
            dProfileXMax = pools.EvaluateNode(nProfileXMax, carrierCalc, carrierRef);
        else if (!double.IsNaN(dProfileXMax))
            dProfileXMax = double.NaN;

        // A profile XMax of exactly 0 becomes positive infinity, so it places no limit. A NaN
        // value stays NaN.
        if (dProfileXMax == 0)
            dProfileXMax = double.PositiveInfinity;

        // The d-spacing range is refreshed last, using the current X limits and radiation list.
        GetdInterval();
    }
}
