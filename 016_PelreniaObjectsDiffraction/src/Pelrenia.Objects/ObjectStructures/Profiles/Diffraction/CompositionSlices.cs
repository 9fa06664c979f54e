namespace Pelrenia.Objects.Diffraction;

using System;
using System.Linq;
using Pelrenia.Objects.Atoms;
using Pelrenia.Objects.Crystallography;

/// <summary>
/// The slice structures of a composition distribution: N clones of the mother, one per composition of the
/// grid, weighted by a CompositionDistribution, together with their weights, volume-weighted fractions and the
/// snapshot used to add the derivatives with respect to the distribution's center, width and skew.
/// </summary>
internal sealed class CompositionSlices
{
    /// <summary>
    /// The slice structures, one per composition of the grid, empty until the first build.
    /// </summary>
    private Phase[] slices = Array.Empty<Phase>();

    /// <summary>
    /// The weights of the slices in the profile: the profile's weights, normalized to add to 1 over the grid.
    /// </summary>
    private double[] weights = Array.Empty<double>();

    /// <summary>
    /// The fractions of the slices: the weights divided by each slice's squared cell volume and normalized to
    /// add to 1, or the weights themselves when a weighted slice has no valid volume.
    /// </summary>
    private double[] fractions = Array.Empty<double>();

    /// <summary>
    /// The cell volume of each slice per the most recent volume evaluation, and whether the weighted slices all
    /// have a finite positive volume.
    /// </summary>
    private double[] volumes = Array.Empty<double>();
    /// <summary>
    /// Starts true, so VolumeWeighted divides by the volumes until ComputeFractions finds an
    /// invalid one.
    /// </summary>
    private bool volumesValid = true;

    /// <summary>
    /// The derivatives of the fractions with respect to the center, the width and the skew at the most recent
    /// snapshot.
    /// </summary>
    private readonly double[][] baseFractionDerivatives =
    {
        Array.Empty<double>(), Array.Empty<double>(), Array.Empty<double>(),
    };

    /// <summary>
    /// The number of compositions of the grid.
    /// </summary>
    public int Count => slices.Length;

    /// <summary>
    /// A slice structure.
    /// </summary>
    public Phase this[int k] => slices[k];

    /// <summary>
    /// The weights of the compositions in the profile.
    /// </summary>
    public ReadOnlySpan<double> Weights => weights;

    /// <summary>
    /// The fractions of the slices out of these weights and the volumes of the most recent evaluation.
    /// </summary>
    public ReadOnlySpan<double> Fractions => fractions;

    /// <summary>
    /// The cell volume of each slice per the most recent volume evaluation.
    /// </summary>
    public ReadOnlySpan<double> Volumes => volumes;

    /// <summary>
    /// The slice of the most weighted composition (largest fraction).
    /// </summary>
    public int Heaviest { get; private set; }

    /// <summary>
    /// The fields of the mother without the distribution objects: the same description as a clone of the mother.
    /// </summary>
    internal static ObjectFields SliceFields(ObjectFields mother) =>
        mother with { Children = mother.Children
            ?.Where(c => !string.Equals(c.ObjectClass, "CompositionDistribution", StringComparison.OrdinalIgnoreCase))
            .ToList() };

    /// <summary>
    /// Updates the slices from the mother's fields: one structure per composition, resizing the weights,
    /// fractions and volumes when the number of compositions changes.
    /// </summary>
    public void Build(ObjectFields mother, int count, IPools pools)
    {
        // The slices are built from the mother's fields without any child whose class is
        // CompositionDistribution, matched ignoring case.
        var fields = SliceFields(mother);
        // Every build invalidates the snapshot, since the slice buffers may no longer match the
        // captured copies.
        snapshotReady = false;

        // Array.Resize keeps the existing phases up to the new count and adds nulls. The other
        // arrays are new and zeroed, and dropping buffers prevents a snapshot until ClearedBuffer
        // has handed out a buffer for every slice.
        if (slices.Length != count)
        {
            Array.Resize(ref slices, count);
            weights = new double[count];
            fractions = new double[count];
            volumes = new double[count];
            buffers = null;
            Heaviest = 0;
        }
        // New slices are created and marked as composition slices; existing ones are updated in
        // place from the same fields.
        for (int i = 0; i < count; i++)
            if (slices[i] is null)
            {
                slices[i] = new Phase(fields);
                slices[i].MarkAsCompositionSlice();
            }
            else slices[i].Update(fields);
        // The cell of every slice is unregistered from the inscription rewriter at each build.
        for (int i = 0; i < count; i++)
            if (slices[i].Cell is { } cell) pools.UnregisterInscriptionRewriteCell(cell);
        // One set of rigid-body references shared by the cells of every slice.
        var sharedReferences = new RigidBodyReferenceSet();
        // A new set at every build, shared by the cells of all slices.
        for (int i = 0; i < count; i++) slices[i].Cell?.ShareRigidBodyReferences(sharedReferences);
    }

    /// <summary>
    /// Evaluates the profile's weights of the slices with the current variables, at the profile's evaluation.
    /// </summary>
    public bool ComputeWeights(CompositionDistribution distribution, CarrierToCalcule carrierCalc) =>
        distribution.TryComputeWeights(carrierCalc, weights, default, default, default);

    /// <summary>
    /// Sets the cell volume of the slice of a composition.
    /// </summary>
    public void SetVolume(int k, double volume) => volumes[k] = volume;

    /// <summary>
    /// The fractions out of the weights and the volumes of the most recent evaluation: each weight divided by
    /// its slice's squared cell volume when every weighted slice has a finite positive volume, otherwise the
    /// weight itself, normalized to add to 1. Remembers the slice of the most weighted composition.
    /// </summary>
    public void ComputeFractions()
    {
        volumesValid = true;
        // Only weighted slices need a valid volume: a zero-weight slice with a NaN volume doesn't
        // turn off the volume weighting.
        for (int k = 0; k < slices.Length; k++)
            if (weights[k] != 0 && (!double.IsFinite(volumes[k]) || !(volumes[k] > 0)))
            {
                volumesValid = false;
                break;
            }
        double total = 0;
        for (int k = 0; k < slices.Length; k++)
        {
            // For example, weights 0.5 and 0.5 with volumes 100 and 200 give 5e-5 and 1.25e-5,
            // which normalize to fractions 0.8 and 0.2.
            fractions[k] = weights[k] == 0 ? 0 : volumesValid ? weights[k] / (volumes[k] * volumes[k]) : weights[k];
            total += fractions[k];
        }
        int heaviest = 0;
        for (int k = 0; k < slices.Length; k++)
        {
            // If every weight is zero, total is zero and the fractions become NaN; Heaviest then
            // stays 0, because comparisons with NaN are false.
            fractions[k] /= total;
            // The strict comparison keeps the first of equal maxima.
            if (fractions[k] > fractions[heaviest]) heaviest = k;
        }
        Heaviest = heaviest;
    }

    /// <summary>
    /// A value divided by its slice's squared cell volume, when the volumes are valid.
    /// </summary>
    private double VolumeWeighted(int k, double w)
        => !volumesValid ? w : w / (volumes[k] * volumes[k]);

    /// <summary>
    /// Captures the derivatives of the fractions with respect to the center, the width and the skew, at fixed
    /// volumes, and a copy of the buffer of every slice with a non-zero fraction. The snapshot is ready only
    /// when every slice has a buffer and the weights and their derivatives could be computed.
    /// </summary>
    public void CaptureSnapshot(CompositionDistribution distribution, CarrierToCalcule carrierCalc)
    {
        snapshotReady = false;
        int count = slices.Length;
        // A buffer set for every slice is needed, and the set is dropped when the count changes.
        if (count == 0 || buffers is null || buffers.Length != count) return;
        // The derivative of f_i = u_i / Σ_j u_j, with u_i the weight over the squared volume, is
        // (u'_i − f_i Σ_j u'_j) / Σ_j u_j.
        Span<double> profile = count <= 64 ? stackalloc double[count] : new double[count];
        for (int a = 0; a < 3; a++)
            if (baseFractionDerivatives[a].Length != count) baseFractionDerivatives[a] = new double[count];
        // The weights are recomputed into the local span, but the fractions used below are those
        // of the last ComputeFractions, so that call must have run with the same variables and
        // volumes.
        if (!distribution.TryComputeWeights(carrierCalc, profile, baseFractionDerivatives[0],
                baseFractionDerivatives[1], baseFractionDerivatives[2])) return;
        double totalW = 0;
        for (int k = 0; k < count; k++)
            if (profile[k] != 0) totalW += VolumeWeighted(k, profile[k]);
        // A zero, negative or non-finite total leaves the snapshot not ready.
        if (!(totalW > 0) || !double.IsFinite(totalW)) return;
        for (int a = 0; a < 3; a++)
        {
            var dA = baseFractionDerivatives[a];
            double weightAverage = 0;
            for (int k = 0; k < count; k++)
            {
                // Volumes are held fixed, so u'_i is the weight's derivative over the squared
                // volume; zero-weight slices contribute nothing.
                dA[k] = profile[k] == 0 ? 0 : VolumeWeighted(k, dA[k]);
                weightAverage += dA[k];
            }
            for (int k = 0; k < count; k++)
                dA[k] = (dA[k] - fractions[k] * weightAverage) / totalW;
        }
        if (baseBuffers is null || baseBuffers.Length != count) baseBuffers = new double[count][][];
        for (int k = 0; k < count; k++)
        {
            // Zero-fraction slices get an empty copy, and AddFractionDerivative skips them.
            var source = fractions[k] == 0 ? null : buffers[k];
            if (source is null) { baseBuffers[k] = Array.Empty<double[]>(); continue; }
            var destination = baseBuffers[k];
            // The copy's storage is reused when its shape matches, and reallocated otherwise.
            if (destination is null || destination.Length != source.Length || !SameLengths(destination, source))
            {
                destination = new double[source.Length][];
                for (int i = 0; i < source.Length; i++) destination[i] = new double[source[i].Length];
                baseBuffers[k] = destination;
            }
            for (int i = 0; i < source.Length; i++) System.Array.Copy(source[i], destination[i], source[i].Length);
        }
        snapshotReady = true;
    }

    /// <summary>
    /// Adds each captured slice buffer times its fraction's derivative with respect to the center (0), the width
    /// (1) or the skew (2) into a structure factor's buffer: true when it was added, false when there's no
    /// snapshot ready.
    /// </summary>
    public bool AddFractionDerivative(int which, double[][] target)
    {
        if (!snapshotReady || baseBuffers is null) return false;
        var weight = baseFractionDerivatives[which];
        for (int k = 0; k < baseBuffers.Length; k++)
        {
            var baseBuffer = baseBuffers[k];
            double w = weight[k];
            // The target's lengths drive the loops, so each captured buffer must be at least as
            // long as the target in both dimensions.
            if (baseBuffer.Length == 0 || w == 0) continue;
            for (int i = 0; i < target.Length; i++)
            {
                var sums = target[i];
                var source = baseBuffer[i];
                for (int j = 0; j < sums.Length; j++) sums[j] += w * source[j];
            }
        }
        return true;
    }

    /// <summary>
    /// The buffer of a slice, created or reshaped to the image's lengths, and cleared.
    /// </summary>
    public double[][] ClearedBuffer(int k, double[][] shape)
    {
        // The table is reallocated when the slice count changes, which drops every previous
        // buffer.
        if (buffers is null || buffers.Length != slices.Length)
            buffers = new double[slices.Length][][];
        var buffer = buffers[k];
        // A buffer of the same shape is cleared in place; otherwise new arrays are allocated, and
        // they start at zero.
        if (buffer is null || buffer.Length != shape.Length || !SameLengths(buffer, shape))
        {
            buffer = new double[shape.Length][];
            for (int i = 0; i < shape.Length; i++) buffer[i] = new double[shape[i].Length];
            buffers[k] = buffer;
        }
        else
            for (int i = 0; i < buffer.Length; i++) Array.Clear(buffer[i]);
        return buffer;
    }

    /// <summary>
    /// Whether two sets of buffers have the same lengths (the variables of the structure factor didn't change).
    /// </summary>
    private static bool SameLengths(double[][] a, double[][] b)
    {
        // The lengths are compared over a's rows only, so b must have at least as many rows; both
        // callers compare the row counts first.
        for (int i = 0; i < a.Length; i++)
            if (a[i]?.Length != b[i]?.Length) return false;
        return true;
    }

    /// <summary>
    /// The buffers of the slices, per composition, handed out by ClearedBuffer.
    /// </summary>
    private double[][][] buffers;

    /// <summary>
    /// The copies of the slices' buffers, per composition, captured by the snapshot.
    /// </summary>
    private double[][][] baseBuffers;

    /// <summary>
    /// Whether the fraction derivatives match the captured buffers.
    /// </summary>
    private bool snapshotReady;
}
