namespace Pelrenia.Math.Nodes
{
    /// <summary>
    /// Propagates calculated and corrected covariance to composite analytical ESD.
    /// </summary>
    public interface IEsdPropagator
    {
        (double Esd, double EsdCorrected) Propagate(
            ReadOnlySpan<EsdTerm> terms,
            ParameterCovariance covariance,
            ParameterCovariance correctedCovariance);
    }
}
