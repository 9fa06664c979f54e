using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Objects.AllCarriers;
using static BaseLibrary.Math.MathMethods;

namespace Pelrenia.Objects.Profiles;

/// <summary>
/// LPSD axial profile for continuous scans. The analytic two-lobe aberration density,
/// taken around the true peak, is smeared onto a fine grid by linear lever-rule.
/// </summary>
public class LPSDContinuousScan : AxShapeFPABase
{
    private static PropertyType[][] _parametersType =
    [
        [PropertyType.Decimal, PropertyType.Decimal],
        [PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal]
    ];

    private static string[][] _parameterIdentifier =
    [
        ["phi", "depth"],
        ["phi", "depth", "lsample"]
    ];

    /// <summary>
    /// phi has to lie within the degree range; depth and lsample must not be negative.
    /// </summary>
    private static (int index, object value, bool strictMin)[][] _parameterMin =
    [
        [(0, DegreeExtension.DegreeMin, false), (1, 0d, false)],
        [(0, DegreeExtension.DegreeMin, false), (1, 0d, false), (2, 0d, false)]
    ];

    private static (int index, object value, bool strictMax)[][] _parameterMax =
    [
        [(0, DegreeExtension.DegreeMax, true), (1, DegreeExtension.STLMax, true)],
        [(0, DegreeExtension.DegreeMax, false), (1, DegreeExtension.STLMax, true)]
    ];

    protected override PropertyType[][] ParametersType => _parametersType;
    protected override string[][] ParametersIdentifier => _parameterIdentifier;
    protected override (int, object, bool)[][] ParameterMin => _parameterMin;
    protected override (int, object, bool)[][] ParameterMax => _parameterMax;

    private static PropertyType[] _propertyTypes =
    [
        PropertyType.Decimal, PropertyType.Decimal, PropertyType.Boolean, PropertyType.Boolean, PropertyType.Boolean
    ];

    private static string[] _propertyNames = ["locate", "width", "linkpsi", "linkphi", "space"];
    private static (int index, object value)[] _propertyDefault = [(3, false), (4, false)];

    /// <summary>Fine LPSD grid size.</summary>
    private const int FineGridPoints = 2049;

    /// <summary>
    /// Sub-bins per interval for the lever-rule smear.
    /// </summary>
    private const int Oversample = 8;

    public LPSDContinuousScan(ObjectFields fields, ProfileLevel level) : base(fields, level)
    {
    }

    protected override PropertyType[] PropertiesType => _propertyTypes;
    protected override string[] PropertyNames => _propertyNames;
    protected override (int, object)[] PropertyDefault => _propertyDefault;

    public override bool CanFFTSpace => false;
    public override bool CanRealSpace => true;

    /// <summary>Continuous-scan LPSD is a real-space smear.</summary>
    protected override bool? SpaceDefault => true;

    protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef,
        ProfileInfo info)
    {
        // H is set to NaN because this profile is carried by AxShape rather than a single width.
        if (!double.IsNaN(info.H)) info.H = double.NaN;

        double phi, rawDepth;
        double sampleWidthDeg = double.NaN;
        if (CanCalculateBefore)
        {
            phi = dParameters[0];
            rawDepth = dParameters[1];
            if (dParameters.Length > 2) sampleWidthDeg = dParameters[2];
        }
        else
        {
            phi = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierExp.carrierCalc, carrierRef);
            rawDepth = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierExp.carrierCalc, carrierRef);
            if (Parameters.Count > 2)
                sampleWidthDeg = pools.EvaluateNode(Parameters[2].ValueDecimal, carrierExp.carrierCalc, carrierRef);
        }

        // phi is replaced by the effective divergence for the peak position and sample width.
        // sampleWidthDeg stays NaN when only two parameters are given.
        phi = Pelrenia.Math.DiffractionMethods.FlatSpecimenEffectiveDivergenceDeg(
            info.xPeak, phi, sampleWidthDeg);

        // ShapeInputsChanged always runs first. The key holds the effective phi, not the raw
        // parameter. The other checks run only when it reports no change.
        bool shapeInputsChanged =
            info.ShapeInputsChanged([phi, rawDepth, info.xPeak]) ||
            !info.HasAxShape(FineGridPoints) ||
            pools.DisableShapeReuse;

        // The OR keeps the flag set once raised, until it is cleared elsewhere.
        info.AxShapeChanged |= shapeInputsChanged;

        if (!shapeInputsChanged) return;

        // xPeak is 2θ in degrees, so it is halved to give θ; depth is likewise halved to give psi.
        double thetaRad = Radians(info.xPeak / 2.0);   // bragg angle [rad]
        double phiRad = Radians(phi);
        double psiRad = Radians(rawDepth / 2.0);

        // Support returns NaN when tanθ, phi or psi is not positive. A null AxShape then makes
        // CalculeProfileNC return 0 everywhere.
        var (lo0, hi0) = LPSDContinuousScanMath.Support(thetaRad, phiRad, psiRad);
        if (double.IsNaN(lo0) || hi0 <= lo0)
        {
            info.AxShape = null;
            return;
        }

        // Pad the support by 8 % of its width on each side.
        double tail = 0.08 * (hi0 - lo0);
        double gridLo = lo0 - tail;
        double gridHi = hi0 + tail;
        int total = FineGridPoints;
        // 2049 points span 2048 intervals across the padded range, in radians.
        double step = (gridHi - gridLo) / (total - 1);

        var grid = new double[total];              // geometry: left untouched by lever-rule
        for (int i = 0; i < total; i++) grid[i] = gridLo + i * step;

        var shape = info.AxShapeBuffer(total);
        if (!LPSDContinuousScanMath.BuildLpsdShape(thetaRad, phiRad, psiRad, grid, shape, Oversample))
        {
            info.AxShape = null;
            return;
        }

        // The grid origin and step are stored only together with a valid shape, and are left as
        // before on failure.
        info.AxShape = shape;
        info.AxGrid0 = gridLo;
        info.AxStep = step;
    }

    protected override double CalculeProfileNC(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double x)
    {
        var shape = info.AxShape;
        if (shape == null) return 0;
        // map 2θ (deg) onto the radian grid coordinate, then linear-interpolate the
        // lever-rule shape.
        var coord = (Radians(x) - info.AxGrid0) / info.AxStep;
        // Outside the grid the profile is 0. A coord exactly on the last node returns that node's
        // value.
        if (coord < 0 || coord > shape.Length - 1) return 0;
        int f = (int)coord;
        if (f >= shape.Length - 1) return shape[shape.Length - 1];
        double frac = coord - f;
        return shape[f] * (1 - frac) + shape[f + 1] * frac;
    }
}

/// <summary>
/// Pure LPSD continuous-scan math: support, the two-lobe aberration density and its
/// cumulants, plus the lever-rule smear that turns the analytic density into a discrete
/// <c>AxShape</c>. All angles are in radians.
/// </summary>
public static class LPSDContinuousScanMath
{
    /// <summary>Support [lo, hi] of the aberration density (radians, t=0 is the peak).</summary>
    public static (double lo, double hi) Support(double thetaRad, double phi, double psi)
    {
        var tanT = System.Math.Tan(thetaRad);
        // A non-positive tanθ (2θ outside (0, 180) degrees) or a non-positive width gives no
        // support.
        if (tanT <= 0 || phi <= 0 || psi <= 0 || double.IsNaN(tanT)) return (double.NaN, double.NaN);

        var lo = -(phi * phi + phi * psi) / (2 * tanT);
        // The two upper bounds meet at psi = 2 phi, where both equal phi²/(2 tanθ), so the support
        // is continuous across the switch.
        var hi = psi <= 2 * phi
            ? psi * psi / (8 * tanT)
            : (-phi * phi + phi * psi) / (2 * tanT);
        return (lo, hi);
    }

    /// <summary>Two-lobe LPSD aberration value p(t) in radians.</summary>
    public static double AberrationValue(double t, double thetaRad, double phi, double psi)
    {
        var tanT = System.Math.Tan(thetaRad);
        if (tanT <= 0 || phi <= 0 || psi <= 0) return 0;

        var (lo, hi) = Support(thetaRad, phi, psi);
        if (double.IsNaN(lo) || t <= lo || t >= hi) return 0;

        var centre = psi * psi / 16.0 - t * tanT / 2.0;
        // A negative value under the root means no contributing range at this t.
        if (centre < 0) return 0;
        var half = System.Math.Sqrt(centre);
        var lo1 = System.Math.Max(-psi / 4.0 + half, psi / 4.0 - half);
        var hi1 = System.Math.Min(phi / 2.0, psi / 4.0 + half);
        if (hi1 <= 0) return 0;                         // guard log(0)

        // Clamp the inner bound to avoid the log singularity.
        var eps = psi * 1e-15;
        if (lo1 < eps) lo1 = eps;

        var pt = 2.0 * tanT / (phi * psi) * System.Math.Log(hi1 / lo1);
        return pt > 0 ? pt : 0;
    }

    /// <summary>Two-lobe LPSD cumulants: (C1, C2, C3, C4)
    /// with mean aberration C1 = -φ²/(6 tanθ). Radian convention like <see cref="Support"/>.</summary>
    public static (double c1, double c2, double c3, double c4) Cumulants(double thetaRad, double phi, double psi)
    {
        // There is no guard here: a tanθ of 0 gives infinite cumulants.
        var tanT = System.Math.Tan(thetaRad);
        var t2 = tanT * tanT;
        var t3 = t2 * tanT;
        var t4 = t2 * t2;

        var phi2 = phi * phi;
        var phi4 = phi2 * phi2;
        var phi6 = phi4 * phi2;
        var phi8 = phi4 * phi4;

        var psi2 = psi * psi;
        var psi4 = psi2 * psi2;

        var c1 = -phi2 / (6 * tanT);
        var c2 = 1.0 / t2 * (phi4 / 45 + phi2 * psi2 / 36);
        var c3 = -(1.0 / t3) * (2 * phi6 / 945 + phi4 * psi2 / 90);
        var c4 = -(1.0 / t4) * (2 * phi8 / 4725 - 2 * phi6 * psi2 / 945 - phi4 * psi4 / 5400);
        return (c1, c2, c3, c4);
    }

    /// <summary>
    /// Build <paramref name="shape"/> (cleared, same length as <paramref name="grid"/>) by
    /// lever-rule smearing the analytic density onto the supplied geometry grid. <paramref name="grid"/>
    /// is never modified. Returns <c>false</c> (shape left zeroed) when the support is invalid/empty.
    /// </summary>
    public static bool BuildLpsdShape(double thetaRad, double phi, double psi,
        double[] grid, double[] shape, int oversample = 8)
    {
        // Invalid input makes Support return NaN, and DepositLeverRule then returns false with a
        // zeroed shape.
        var (lo, hi) = Support(thetaRad, phi, psi);
        return FPAShapeBuilder.DepositLeverRule(grid, shape, lo, hi, oversample,
            t => AberrationValue(t, thetaRad, phi, psi));
    }
}
