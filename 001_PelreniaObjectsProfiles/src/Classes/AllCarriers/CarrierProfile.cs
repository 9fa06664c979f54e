using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Linq;
using BaseLibrary.Math;
using System.Runtime.CompilerServices;
using Pelrenia.Objects.ObjectsBase;
using Pelrenia.Objects.Profiles;

namespace Pelrenia.Objects.AllCarriers;
#pragma warning disable CA1416

/// <summary>
/// Holds one peak's profile data: per-profile infos for real and Fourier space, the fitted Voigt
/// and pseudo-Voigt results, and the input snapshots that tell whether those results are stale.
/// </summary>
public class CarrierProfile
{
    public double I;
    public bool hasProfileRad;
    public bool IsCalculationInPeak;
    public bool IsPeak;
    public bool hasVoigt;
    public bool hasPsVoigt;
    public bool hasPSVNoFFT;
    public bool hasMicroNoFFT;
    public int countRealNoSpecialConv;
    /// <summary>
    /// Position of the peak.
    /// </summary>
    public double xPeak;

    public Pelrenia.Objects.Profiles.CompositionFold? Fold;
    public int ProfilesTotal;
    public List<ProfileInfo> infos;
    public List<ProfileInfo> infosFT;
    public ProfileInfo infoResult;
    public List<ProfileBase> profiles;
    public List<ProfileBase> profilesFT;
    public List<VoigtianSize> voigtSizes;
    public List<ProfileInfo> infosVoigtSize;
    public ProfileInfo infoSizeResult;
    public VoigtianSize voigtSizeResult;
    public List<VoigtianStrain> voigtStrains;
    public List<ProfileInfo> infosVoigtStrain;
    public ProfileInfo infoStrainResult;
    public VoigtianStrain voigtStrainResult;
    public List<BellBase> psVoigts;
    public List<ProfileInfo> infosPsVoigt;
    public ProfileInfo infoPsVoigtResult;
    public psVoigt psVoigtResult;
    public List<BellBase> voigts;
    public List<ProfileInfo> infosVoigt;
    public ProfileInfo infoVoigtResult;
    public Voigt voigtResult;
    /// <summary>
    /// Snapshot of the fit inputs the current <see cref="psVoigtResult"/> and <see cref="voigtResult"/>
    /// were fitted from, compared in <see cref="SeparateInputsChanged"/>; <see langword="null"/> until the first call.
    /// </summary>
    private double[] _sepKey;
    /// <summary>
    /// Whether <see cref="psVoigtResult"/> and <see cref="voigtResult"/> are fitted from the last inputs.
    /// </summary>
    public bool separateValid;

    /// <summary>
    /// Snapshot of the fit inputs the current master profile result
    /// was fitted from, compared in <see cref="MasterInputsChanged"/>; <see langword="null"/> until the first call.
    /// </summary>
    private double[] _masterKey;
    /// <summary>
    /// Whether the master profile result is fitted from the last inputs.
    /// </summary>
    public bool masterValid;

    /// <summary>
    /// <see langword="true"/> when the fit inputs for separate profiles differ from
    /// those the current <see cref="psVoigtResult"/> and <see cref="voigtResult"/> were fitted from, so that they
    /// are stale &mdash; while recording the key as the latest with every call.
    /// </summary>
    public bool SeparateInputsChanged(scoped ReadOnlySpan<double> key) => InputsChanged(ref _sepKey, key);

    /// <summary>
    /// <see langword="true"/> when the fit inputs for master profiles differ from
    /// those the current master profile result was fitted from, so that it is stale &mdash;
    /// while recording the key as the latest with every call.
    /// </summary>
    public bool MasterInputsChanged(scoped ReadOnlySpan<double> key) => InputsChanged(ref _masterKey, key);

    /// <summary>
    /// Element by element comparison of <paramref name="key"/> and <paramref name="snap"/>, recording
    /// a new snapshot when they differ. A <c>NaN</c> matches a <c>NaN</c>, so a key that carries one
    /// compares unchanged with itself.
    /// </summary>
    private static bool InputsChanged(ref double[] snap, scoped ReadOnlySpan<double> key)
    {
        var prev = snap;
        // On the first call, or when the key length changes, the span is copied into a new array.
        // The span may point at stack memory, so it cannot be kept as it is.
        if (prev == null || prev.Length != key.Length)
        {
            snap = key.ToArray();
            return true;
        }
        for (int i = 0; i < key.Length; i++)
        {
            double now = key[i], was = prev[i];
            // NaN != NaN is always true, so the second clause stops a NaN that stays NaN from
            // counting as a change. NaN against a number still counts.
            if (now != was && (!double.IsNaN(now) || !double.IsNaN(was)))
            {
                // The lengths match here, so the existing array is overwritten in place. The whole
                // key is copied, including elements after the first difference.
                key.CopyTo(prev);
                return true;
            }
        }
        // When nothing changed, the snapshot is left as it was.
        return false;
    }
    public int IndexLambda = int.MinValue;
    /// <summary>
    /// Show readable value as in legend
    /// </summary>

    public string PeakToString()
    {
        // Takes the HKL of the first real-space info, or else of the first Fourier-space info. A
        // null or empty list makes the comparison false, so both missing gives null.
        int[] hkl = infos?.Count > 0 ? infos[0].HKL : infosFT?.Count > 0 ? infosFT[0].HKL : null;
        // Invariant culture keeps the decimal point fixed. G6 keeps six significant digits, so
        // 28.44271 prints as "28.4427".
        return hkl is not null ?
            string.Create(CultureInfo.InvariantCulture, $"Reflection ({hkl[0]} {hkl[1]} {hkl[2]}) at {xPeak:G6}")
          : string.Create(CultureInfo.InvariantCulture, $"Peak at {xPeak:G6}");
    }
}
