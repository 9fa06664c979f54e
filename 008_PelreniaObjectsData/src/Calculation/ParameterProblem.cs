namespace Pelrenia.Objects
{
    /// <summary>
    /// A refined variable that could not be refined in the last run, with the reason.
    /// </summary>
    public sealed record ParameterProblem(string Label, int Line, string Message);
}
