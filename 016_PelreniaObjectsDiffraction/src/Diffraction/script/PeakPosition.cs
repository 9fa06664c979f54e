using System.Linq;
using System.Runtime.CompilerServices;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Diffraction;

/// <summary>
/// Computes the precise shifted Bragg angle (2θ) for a located peak, applying all
/// experiment-shift corrections (zero offset, tanΘ polynomial, displacement, capillary
/// absorption, flat-specimen curvature) to the peak position.
///
/// <para>
/// Every parameter is resolved to its current numeric value <b>once</b> per call via
/// <see cref="Resolve"/>, and the resolved values are then handed down through the call chain.
/// </para>
/// </summary>
public static class PeakPosition
{
    public enum DisplacementMode : byte { None, FlatSample, Capillary }

    //===================================================================
    // Resolved shift inputs
    //===================================================================

    /// <summary>
    /// All the resolved (already-evaluated) values the shift formula needs.
    /// Evaluated once by <see cref="Resolve"/>; passed by <c>in</c> reference thereafter so
    /// nothing is recomputed per peak.
    /// </summary>
    public readonly record struct ShiftInputs(
        double Shift, double Zero, double[] TanCoef,
        DisplacementMode Mode, double Displacement,
        double DispL, double DispV,
        bool HasCapillaryShift, double CapillaryMuR,
        bool HasFlatSpecimen = false, double FlatAlphaDiv = double.NaN, double FlatLSample = double.NaN);

    //===================================================================
    // Resolve — gathers ALL inputs
    //===================================================================

    /// <summary>
    /// Evaluates every node the shift formula needs — once — and packs the numeric values into a
    /// <see cref="ShiftInputs"/>.  Also resolves the capillary µR for the given reflection.
    /// <para>
    /// Every node is evaluated through the carrier's node pools with the carrier's own
    /// calculation context, so the values reflect the variable values at the time of the call.
    /// </para>
    /// <para>
    /// While an ESD probe is running, the precomputed tan-coefficients are not used and the
    /// tan-coefficient nodes are evaluated instead.
    /// </para>
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ShiftInputs Resolve(
        CarrierExperimental carrierExp,
        CarrierReflection carrierRef,
        Node? nShift)
    {
        // A missing shift node contributes zero rather than failing.
        double shift = nShift is null
            ? 0.0
            : carrierExp.pools.EvaluateNode(nShift, carrierExp.carrierCalc, carrierRef);

        double Zero = carrierExp.nZero is null
            ? 0.0
            : carrierExp.pools.EvaluateNode(carrierExp.nZero, carrierExp.carrierCalc, carrierRef);

        // tan-coefficients: prefer the precomputed dShiftTanCoef when usable and no ESD probe
        // is running; otherwise evaluate the nShiftTanCoef nodes.
        double[]? tanCoef = carrierExp.dShiftTanCoefUsable && carrierExp.dShiftTanCoef is not null && !NodeMethods.InEsdProbe
            ? carrierExp.dShiftTanCoef
            : carrierExp.nShiftTanCoef is null
                ? null
                : carrierExp.nShiftTanCoef.Select(x => carrierExp.pools.EvaluateNode(x, carrierExp.carrierCalc, carrierRef)).ToArray();

        // displacement
        DisplacementMode mode;
        double disp, dispL, dispV;
        // Flat-sample displacement wins when both nDisplacement and nDispL are set, so the
        // capillary nodes are then ignored.
        if (carrierExp.nDisplacement is not null)
        {
            mode    = DisplacementMode.FlatSample;
            disp    = carrierExp.pools.EvaluateNode(carrierExp.nDisplacement, carrierExp.carrierCalc, carrierRef);
            // The unused mode's fields stay NaN. ComputeDisplacement reads only the fields of the
            // selected mode, so these are never summed.
            dispL   = dispV = double.NaN;
        }
        else if (carrierExp.nDispL is not null)
        {
            mode    = DisplacementMode.Capillary;
            dispL   = carrierExp.pools.EvaluateNode(carrierExp.nDispL, carrierExp.carrierCalc, carrierRef);
            dispV   = carrierExp.pools.EvaluateNode(carrierExp.nDispV, carrierExp.carrierCalc, carrierRef);
            disp    = double.NaN;
        }
        else
        {
            mode    = DisplacementMode.None;
            dispL   = dispV = disp = double.NaN;
        }

        // capillary absorption µR, resolved against the per-call carrierRef.
        bool hasCap = carrierExp.nMuR is not null && carrierExp.IsCapillaryShift;
        // µR applies only when the node exists and IsCapillaryShift is set. Otherwise it stays NaN
        // and HasCapillaryShift keeps it out of the sum.
        double cMu = hasCap ? carrierExp.GetCapillaryMuR(carrierRef) : double.NaN;

        // FlatSpecimen curvature correction (alphaDiv / Lsample), resolved per-call like the capillary µR.
        bool hasFlat = carrierExp.nFlatSpecimenAlphaDiv is not null;
        double flatAlphaDiv = hasFlat
            ? carrierExp.pools.EvaluateNode(carrierExp.nFlatSpecimenAlphaDiv!, carrierExp.carrierCalc, carrierRef)
            : double.NaN;
        // LSample is evaluated only together with alphaDiv. If alphaDiv is set but its LSample
        // node is absent, NaN is what reaches FlatSpecimenShiftDeg.
        double flatLSample = hasFlat && carrierExp.nFlatSpecimenLSample is not null
            ? carrierExp.pools.EvaluateNode(carrierExp.nFlatSpecimenLSample!, carrierExp.carrierCalc, carrierRef)
            : double.NaN;

        return new ShiftInputs(
            shift, Zero, tanCoef, mode, disp, dispL, dispV,
            hasCap, cMu,
            hasFlat, flatAlphaDiv, flatLSample);
    }

    //===================================================================
    // Static helpers — shift/displacement/Bragg from resolved inputs
    //===================================================================

    /// <summary>
    /// Computes the total experiment shift for position <paramref name="xPeak"/>:
    /// <code>shift + Zero + Σtan_i·tanθ^i + displacement + capillary + flatSpecimen</code>
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double ComputeShift(double xPeak, in ShiftInputs s)
    {
        // A null TanCoef array means neither source was available, and the tan term then
        // contributes zero.
        double shiftTan = s.TanCoef is not null
            ? DiffractionMethods.ShiftPolynomialTan(xPeak, s.TanCoef)
            : 0.0;

        double disp = ComputeDisplacement(xPeak, in s);

        double shift = s.Shift + shiftTan + s.Zero + disp;
        // The flat-specimen term is added here rather than in ComputeDisplacement, so the
        // displacement-only result excludes it.
        if (s.HasFlatSpecimen)
        {
            shift += DiffractionMethods.FlatSpecimenShiftDeg(xPeak, s.FlatAlphaDiv, s.FlatLSample);
        }

        return shift;
    }

    /// <summary>
    /// Computes only the displacement + capillary-absorption part of the experiment shift
    /// (excludes the zero offset, tanΘ polynomial, and FlatSpecimen curvature correction)
    /// for position <paramref name="xPeak"/>.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double ComputeDisplacement(double xPeak, in ShiftInputs s)
    {
        // Mode None falls to the default arm and contributes no displacement, though capillary
        // absorption may still be added.
        double disp = s.Mode switch
        {
            DisplacementMode.FlatSample => DiffractionMethods.Displacement(xPeak, s.Displacement),
            DisplacementMode.Capillary  => DiffractionMethods.DisplacementCapillary(xPeak, s.DispL, s.DispV),
            _ => 0.0,
        };

        if (s.HasCapillaryShift)
        {
            disp += DiffractionMethods.ShiftCapillaryMu(xPeak, s.CapillaryMuR);
        }

        return disp;
    }

    /// <summary>
    /// Converts a resolved interplanar spacing to the shifted Bragg angle (2θ).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double ComputeBragg(double d, double radiation, double shiftAll)
    {
        // The shift is added to the 2θ angle after conversion and is never applied to d. For
        // example, a 30.0° Bragg angle with a −0.02° shift gives 29.98°.
        return DiffractionMethods.Calcule2ThetaBragg(d, radiation) + shiftAll;
    }

    //===================================================================
    // Convenience overloads working directly on the carriers
    //===================================================================

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double CalculeShift(
        CarrierExperimental carrierExp,
        CarrierReflection carrierRef,
        Node nShift)
    {
        // Corrections are evaluated at the unshifted peak position held by carrierRef, not at the
        // shifted result.
        double xPeak = carrierRef.xPeak;
        ShiftInputs s = Resolve(carrierExp, carrierRef, nShift);
        return ComputeShift(xPeak, in s);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static double Calcule(
        CarrierExperimental carrierExp,
        CarrierReflection carrierRef,
        Node nShift,
        double radiation,
        double d,
        double shiftAll = double.NaN)
    {
        // NaN is the "not supplied" sentinel, so a caller cannot pass NaN as a real shift. A
        // supplied value is used as-is and must already belong to this carrierRef.
        if (double.IsNaN(shiftAll))
        {
            shiftAll = CalculeShift(carrierExp, carrierRef, nShift);
        }
        return ComputeBragg(d, radiation, shiftAll);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static double Calcule(
        CarrierExperimental carrierExp,
        CarrierReflection carrierRef,
        Node nShift,
        Node nX,
        double shiftAll = double.NaN)
    {
        // Same NaN sentinel as the other overload. Any non-NaN value skips Resolve entirely.
        if (double.IsNaN(shiftAll))
        {
            shiftAll = CalculeShift(carrierExp, carrierRef, nShift);
        }
        // Unlike the d-based overload, this one skips the Bragg conversion. The value of nX is
        // used directly as the unshifted position.
        return carrierExp.pools.EvaluateNode(nX, carrierExp.carrierCalc, carrierRef) + shiftAll;
    }
}
