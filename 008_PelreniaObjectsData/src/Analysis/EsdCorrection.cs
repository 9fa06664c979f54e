namespace Pelrenia.Analysis
{
    /// <summary>
    /// The serial correlation of the weighted residuals of a pattern: the Durbin-Watson statistic, the lag-one
    /// correlation, the esd factor and the number of points used.
    /// </summary>
    public sealed record EsdCorrection(double DurbinWatson, double Rho, double Factor, int Points);
}
