using System.Collections.Generic;
using Pelrenia.Math.Nodes;

namespace Pelrenia.Objects
{
    /// <summary>
    /// The Newey-West (HAC) covariance of the refined variables: the esd of each variable key, the Bartlett bandwidth in
    /// points, the points and pattern segments used, and the covariance matrix.
    /// </summary>
    public sealed record RobustCovarianceResult(IReadOnlyDictionary<int, double> EsdByKey, int Bandwidth, int Points, int Segments, ParameterCovariance Covariance);
}
