namespace Pelrenia.Objects
{
    /// <summary>
    /// One restraint term at the current values: its value, target and sigma, the residual (value - target) / sigma and
    /// its contribution weight · residual² to the cost function.
    /// </summary>
    public sealed record RestraintEvaluation(string Label, int Line, double Value, double Target, double Sigma, double Residual, double Contribution);
}
