namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>
/// A symmetric 3×3 tensor in the Cartesian crystal frame — the shape a strained
/// defect's stress and elastic energy have.
/// </summary>
public readonly record struct SymmetricTensor(
    double XX, double YY, double ZZ, double XY, double XZ, double YZ)
{
    /// <summary>
    /// Checking only XX is enough for the NaN instance below, which sets every component to NaN.
    /// </summary>
    public bool IsDefined => !double.IsNaN(XX);

    public double Trace => XX + YY + ZZ;

    /// <summary>The tensor resolved on two directions, ∑ n_i m_j t_ij.</summary>
    public double Resolved(DefectVector n, DefectVector m) =>
        n.X * (XX * m.X + XY * m.Y + XZ * m.Z) +
        n.Y * (XY * m.X + YY * m.Y + YZ * m.Z) +
        n.Z * (XZ * m.X + YZ * m.Y + ZZ * m.Z);

    /// <summary>
    /// σ/μ from the Hooke form the theory emits, σ_ij = 2μ(u_ij + ν/(1−2ν) div u δ_ij):
    /// σ/μ = 2ν/(1−2ν)·tr(u) + 2u_ij with u the symmetrised displacement gradient.
    /// </summary>
    public SymmetricTensor StressOverShearModulus(double poisson)
    {
        // For poisson 0.25 the factor is 2·0.25/0.5 = 1, so lam equals the trace. At poisson 0.5
        // the factor divides by zero.
        double lam = 2 * poisson / (1 - 2 * poisson) * Trace;
        return new SymmetricTensor(lam + 2 * XX, lam + 2 * YY, lam + 2 * ZZ,
            2 * XY, 2 * XZ, 2 * YZ);
    }

    /// <summary>The square root of the deviator's second invariant.</summary>
    public double VonMises
    {
        get
        {
            // The sum (a²+b²+c²)/6 plus the squared shear terms equals J2 of the deviator.
            double a = XX - YY, b = YY - ZZ, c = ZZ - XX;
            return System.Math.Sqrt(XY * XY + XZ * XZ + YZ * YZ + (a * a + b * b + c * c) / 6);
        }
    }

    public static readonly SymmetricTensor NaN =
        new SymmetricTensor(double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);
}
