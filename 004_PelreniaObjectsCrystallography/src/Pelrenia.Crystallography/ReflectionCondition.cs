namespace Pelrenia.Crystallography;

/// <summary>
/// A reflection condition. Either the condition of one symmetry operation (W,w): the
/// reflections with h·W = h need h·w integer; or the condition of a site: the reflections
/// to which the orbit of the site adds nothing (sum of exp(2πi h·x) over the orbit is zero).
/// </summary>
public sealed class ReflectionCondition
{
    private readonly SymmetryOperation operation;
    private readonly IReadOnlyList<double[]> orbit;

    public ReflectionCondition(SymmetryOperation operation)
    {
        this.operation = operation;
    }

    public ReflectionCondition(IReadOnlyList<double[]> orbit)
    {
        this.orbit = orbit;
    }

    /// <summary>True when the condition forbids reflection (h,k,l).</summary>
    public bool MakesAbsent(int h, int k, int l)
    {
        if (this.orbit != null)
        {
            double re = 0, im = 0;
            foreach (var x in this.orbit)
            {
                double phase = 2 * System.Math.PI * (h * x[0] + k * x[1] + l * x[2]);
                re += System.Math.Cos(phase);
                im += System.Math.Sin(phase);
            }
            return re * re + im * im < 1e-8;
        }

        var op = this.operation;
        for (int j = 0; j < 3; j++)
            if (h * op.R(0, j) + k * op.R(1, j) + l * op.R(2, j) != (j == 0 ? h : j == 1 ? k : l)) return false;
        double p = h * op.T(0) + k * op.T(1) + l * op.T(2);
        return System.Math.Abs(p - System.Math.Round(p)) > 1e-6;
    }

    public override string ToString()
        => this.orbit != null ? $"site orbit of {this.orbit.Count} positions" : $"operation {this.operation.ToXyzString()}";
}
