namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>How <see cref="AtomicStrain.Measure(DefectBlock,AtomicStrainOptions)" /> resolves the templates of the atoms on a defect.</summary>
/// <remarks>
/// Both vectors are normalised on use and have no effect where they are null or not finite: a twin-plane
/// normal makes the measurement try the mirrored template as well and keep whichever explains the crystal
/// better, and a Burgers axis makes <see cref="BondStrainMeasure.AlongBurgers" /> defined.
/// </remarks>
public sealed record AtomicStrainOptions(DefectVector? TwinPlaneNormal, DefectVector? Burgers)
{
    /// <summary>The options that use nothing but what the block already carries.</summary>
    public static AtomicStrainOptions Of(DefectBlock block)
    {
        // Checked first, because the block's Burgers vector is read next.
        ArgumentNullException.ThrowIfNull(block);
        // No twin-plane normal, so the mirrored template is never tried; a null or non-finite
        // block Burgers leaves AlongBurgers undefined.
        return new AtomicStrainOptions(null, block.Burgers);
    }
}
