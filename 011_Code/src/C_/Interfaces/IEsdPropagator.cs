namespace Pelrenia.Math.Nodes
{
    /// <summary>
    /// Propagates calculated and corrected covariance to composite analytical ESD.
    /// </summary>
    public interface IEsdPropagator
    {
        (double CalculatedVariance, double CorrectedVariance) Propagate(
            ReadOnlySpan<EsdTerm> terms,
            ParameterCovariance covariance,
            ParameterCovariance correctedCovariance);
    }
}
