/*
 * Holds the mutable per-peak state that profile methods read and write: position and index range,
 * widths, intensities, sampled values on the data, convolution and Fourier grids, and caches.
 * Numeric results start as NaN until a Calcule step fills them. An axial shape array can be
 * released to free memory while its length is kept. A snapshot of shape inputs lets callers skip a
 * recompute when nothing changed.
 */
using System;
using System.Globalization;
using Pelrenia.Enumerators;
using System.Numerics;

namespace Pelrenia.Objects.Profiles;
using BaseLibrary.Numbers;

public class ProfileInfo
{
    public bool ProfileCalculated;

    public double[] Y;
    public double xPeak;
    public int IndexXPeak;
    public int IndexLambda;
    public int indexXYE;
    public double xMin;
    public double xMax;
    public int IndexXMin;
    public int IndexXMax;
    public string Type;
    public ProfileLevel Level;
    public double Step;
    public double I0 = double.NaN;
    public double Beta = double.NaN;
    public double Area = double.NaN;
    public double H = double.NaN;
    public double HS = double.NaN;
    public double StepCN;
    public double Fwhm = double.NaN;
    public Complex[] YFT;
    public double multS2X;
    public double[] YNC;
    public Complex[] YNCResult;
    public double[] HPartial;
    public double[] HSPartial;
    public double Split;
    public double[] C;
    public double k = double.NaN;
    public double I0Left = double.NaN;
    public double I0Rigth = double.NaN;
    public double eta = double.NaN;
    public double DSpacing = double.NaN;
    public int[] HKL;

    /// <summary>
    /// Assigning AxShape clears the released state, so HasAxShape goes back to checking the live
    /// array.
    /// </summary>
    private double[] _axShape;
    public bool AxShapeChanged = true;
    public double[] AxShape
    {
        get => _axShape;
        set
        {
            _axShape = value;
            AxShapeReleased = false;
        }
    }
    public bool AxShapeReleased { get; private set; }
    /// <summary>
    /// After ReleaseAxShape the array is gone but its length is remembered, so a check for that
    /// same length still succeeds.
    /// </summary>
    public bool HasAxShape(int length)
        => AxShapeReleased ? _releasedAxShapeLength == length : _axShape?.Length == length;
    public void ReleaseAxShape()
    {
        // With no array held there is nothing to release, and AxShapeReleased keeps its current
        // value.
        if (_axShape is null)
            return;
        _releasedAxShapeLength = _axShape.Length;
        _axShape = null;
        AxShapeReleased = true;
    }
    public void ForgetReleasedAxShape() => AxShapeReleased = false;
    /// <summary>
    /// Reuses the cached array only when its length matches; otherwise it returns a new zeroed
    /// array without storing it.
    /// </summary>
    public double[] AxShapeBuffer(int length)
    {
        double[] buffer = _axShape;
        return buffer?.Length != length ? new double[length] : buffer;
    }
    private int _releasedAxShapeLength;
    public double AxGrid0;       // grid start the cached shape was computed on
    public double AxStep;        // grid step the cached shape was computed on

    private double[] _shapeSnap;
    internal System.ReadOnlySpan<double> ShapeSnapshot => _shapeSnap;
    /// <summary>
    /// Stores a copy of inputs and returns true on the first call or when the count changes.
    /// Otherwise it returns true only if some value differs, and then all inputs overwrite the
    /// snapshot. NaN matches NaN here, so a snapshot of [1, NaN] followed by [1, NaN] gives false,
    /// while [1, 2] gives true.
    /// </summary>
    public bool ShapeInputsChanged(params System.ReadOnlySpan<double> inputs)
    {
        double[] snap = _shapeSnap;
        if (snap is null || snap.Length != inputs.Length)
        {
            _shapeSnap = inputs.ToArray();
            return true;
        }
        for (int i = 0; i < inputs.Length; i++)
        {
            // x != x is true only for NaN → skip the no-op change on those bit-patterns.
            double cur = inputs[i], p = snap[i];
            if (cur != p && !(double.IsNaN(cur) && double.IsNaN(p)))
            {
                inputs.CopyTo(snap);
                return true;
            }
        }
        return false;
    }
    public bool ForceShapeRecompute;
    public bool YFTStale;
    public bool ShapeEverComputed;
    public bool ShapeRecomputed = true;

    public long YGridGeneration;
    public long YFTGridGeneration;
    public long ResultGridGeneration;
    private ProfileBase _profile;
    private CarrierAliasProfile _carrierAliasProfile;
    public ProfileBase Profile
    {
        get => _profile;
        set
        {
            if (_profile != value)
                _profile = value;
        }
    }
    public CarrierAliasProfile CarrierAliasProfile
    {
        get => _carrierAliasProfile;
        set
        {
            if (_carrierAliasProfile != value)
                _carrierAliasProfile = value;
        }
    }

    public ProfileInfo(ProfileBase prof)
    {
        Profile = prof;
    }
    /// <summary>
    /// With HKL set, prints its first three indices and the position to six significant digits in
    /// invariant culture; HKL must then hold at least three entries.
    /// </summary>
    public string PeakToString()
    {
        if (HKL is not null)
            return string.Create(CultureInfo.InvariantCulture, $"Reflection ({HKL[0]} {HKL[1]} {HKL[2]}) at {xPeak:G6}");
        return string.Create(CultureInfo.InvariantCulture, $"Peak at {xPeak:G6}");
    }
}
