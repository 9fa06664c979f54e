namespace Pelrenia.Math
{
    /// <summary>
    /// standardIndex selects the entry in w and wEsd. Crystallinity is a percentage through the
    /// (100 - CI)/100 factor, so CI = 20 scales every amount by 0.8.
    /// </summary>
    public interface IPhaseAmountCalculator
    {
        /// <summary>
        /// Calculates the [ESD] of the normalized amount of one phase, given its 
        /// [amount] and [amount_ESD], and the sum of all phase 
        /// amounts ([sum]) and its squared uncertainty ([sum_ESD2]).
        /// </summary>
        double NormalizedAmountEsd(double w, double wEsd, double sum, double sumEsd2);

        /// <summary>
        /// Calculates the phase amounts with some phase being used as an internal 
        /// standard. Uses the formula:
        /// Wp = Xstd/Xp * (Ip/Ip_std) * (Sp/Sp_std)^(-1) * W%std * (100 - CI)/100, 
        /// where X is contribution of a phase to the calibration curve, 
        /// I is intensity, S is scale factor, and Id is an ESD of the parameter.
        /// </summary>
        InternalStandardAmounts WithInternalStandard(ReadOnlySpan<double> w, ReadOnlySpan<double> wEsd, int standardIndex, double weightPercent, double crystallinity);
    }
}
