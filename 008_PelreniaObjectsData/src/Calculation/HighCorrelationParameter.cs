namespace Pelrenia.Objects
{
    /// <summary>
    /// A pair of refined variables whose correlation exceeds the HighCorrelationLimit in the last refinement.
    /// </summary>
    public sealed record HighCorrelationParameter(string Label1, int Line1, string Label2, int Line2, double Value);
}
