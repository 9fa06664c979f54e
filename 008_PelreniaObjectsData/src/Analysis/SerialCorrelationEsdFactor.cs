namespace Pelrenia.Analysis
{
    /// <summary>
    /// The esd correction for serially correlated residuals (Bérar and Lelann, 1991): from the Durbin-Watson statistic
    /// d of the weighted residuals, ρ = 1 - d/2 and the esd's are multiplied by sqrt((1 + ρ) / (1 - ρ)) when ρ > 0.
    /// </summary>
    public static class SerialCorrelationEsdFactor
    {
        /// <summary>
        /// The correction from the points of every segment: residuals weighted by the esd column, or by sqrt(y) when a
        /// segment has no esd; differences are taken only inside a segment.
        /// </summary>
        public static EsdCorrection FromSegments(double[][] x, double[][] y, double[][] yc, double[][] e)
        {
            double sumDifference = 0;
            double sumSquare = 0;
            int points = 0;
            for (int s = 0; s < x.Length; s++)
            {
                double previous = double.NaN;
                for (int i = 0; i < x[s].Length; i++)
                {
                    double sigma = e?[s] != null && e[s][i] > 0 ? e[s][i] : System.Math.Sqrt(System.Math.Abs(y[s][i]));
                    if (!(sigma > 0))
                        continue;
                    double residual = (y[s][i] - yc[s][i]) / sigma;
                    if (double.IsNaN(residual))
                        continue;
                    if (!double.IsNaN(previous))
                        sumDifference += (residual - previous) * (residual - previous);
                    sumSquare += residual * residual;
                    previous = residual;
                    points++;
                }
            }
            if (points < 2 || sumSquare == 0)
                return new EsdCorrection(double.NaN, double.NaN, 1, points);
            double durbinWatson = sumDifference / sumSquare;
            double rho = 1 - durbinWatson / 2;
            double factor = rho > 0 && rho < 1 ? System.Math.Sqrt((1 + rho) / (1 - rho)) : 1;
            return new EsdCorrection(durbinWatson, rho, factor, points);
        }
    }
}
