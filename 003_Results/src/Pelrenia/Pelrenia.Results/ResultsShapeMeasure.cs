namespace Pelrenia.Results
{
    /// <summary>
    /// A scalar measure of a shape.
    /// </summary>
    public sealed record ResultsShapeMeasure(string Label, string Name, double Measure);
}
