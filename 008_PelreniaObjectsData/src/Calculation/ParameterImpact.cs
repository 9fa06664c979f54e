namespace Pelrenia.Objects
{
    /// <summary>
    /// How much a refined variable moves the pattern: the weighted sum of the squares of its derivative column of the
    /// Jacobian, and that sum over the total of all variables.
    /// </summary>
    public sealed record ParameterImpact(string Label, int Line, double Sensitivity, double Share);
}
