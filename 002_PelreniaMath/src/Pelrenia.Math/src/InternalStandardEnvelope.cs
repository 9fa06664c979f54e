namespace Pelrenia.Math;

/// <summary>
/// Phase amounts and their esds obtained by the Internal Standard Method.
/// </summary>
public sealed record InternalStandardAmounts(double[] Amount, double[] AmountEsd, double NonCrystalline, double NonCrystallineEsd, int PhasesWithoutAmount)
{
    /// <summary>
    /// Zero counts as not negative, and NaN also gives false.
    /// </summary>
    public bool NonCrystallineIsNegative => NonCrystalline < 0;
}
