/*
 * Checks numeric routines through the project code that calls them. These are the covariance from
 * the upper triangle of a normal matrix (with frozen parameters and a singular case), the
 * principal axes of a displacement tensor, and the largest eigenvalue used for a best-fit
 * rotation. Also covered are the metric tensor, a normalised convolution, the composition fold
 * that rents spectra and gives them back, and the shape and shift axial divergence gives a peak.
 * Most tests compare with values worked by hand. The axial-divergence test runs the bundled script
 * and measures a centroid from its chart file.
 */
using System.Numerics;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Polyhedra;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects.FPACarriers;
using Pelrenia.Objects.Profiles;
using Pelrenia.Results;
using Xunit;

namespace Pelrenia.Tests;

/// <summary>
/// The matrix operations the refinement and the results rest on (inverse, symmetric eigen-decomposition,
/// product), through the project's code that calls them, and rules of the profile code.
/// </summary>
public class MathTests
{
    /// <summary>
    /// The full array is passed in, but the covariance reads only the upper triangle, so the tests
    /// leave the lower part zero.
    /// </summary>
    private static MatrixArrays Upper(double[,] values) => new(values);

    [Fact]
    public void Covariance_IsTheInverseOfTheNormalMatrix()
    {
        // Only the upper triangle of the normal matrix is read.
        var normal = Upper(new double[,] { { 4, 2, 1 }, { 0, 3, 0.5 }, { 0, 0, 2 } });
        // Multiplying the full symmetric matrix by the result must give the identity to 12 digits.
        iMatrix cov = Statistic.ActiveParameterCovariance(normal);

        double[,] full = { { 4, 2, 1 }, { 2, 3, 0.5 }, { 1, 0.5, 2 } };
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                double sum = 0;
                for (int k = 0; k < 3; k++)
                    sum += full[i, k] * cov[k, j];
                Assert.Equal(i == j ? 1.0 : 0.0, sum, 12);
            }
        }
    }

    [Fact]
    public void Covariance_FrozenParameterIsDecoupled()
    {
        var normal = Upper(new double[,] { { 4, 2, 0 }, { 0, 3, 1 }, { 0, 0, 2 } });
        // The parameter flagged true is decoupled, so cov[1,1] is 1 and its off-diagonal entries
        // are 0. The other two then invert their diagonals alone, 1/4 = 0.25 and 1/2 = 0.5, since
        // their only links ran to parameter 1.
        iMatrix cov = Statistic.ActiveParameterCovariance(normal, [false, true, false]);

        Assert.Equal(1.0, cov[1, 1], 12);
        Assert.Equal(0.0, cov[0, 1], 12);
        Assert.Equal(0.0, cov[2, 1], 12);
        Assert.Equal(0.25, cov[0, 0], 12);
        Assert.Equal(0.5, cov[2, 2], 12);
    }

    [Fact]
    public void Covariance_OfSingularNormalMatrixIsNaN()
    {
        // [[1, 1], [1, 1]] has determinant 0, so no inverse exists; every entry checked must be
        // NaN.
        iMatrix cov = Statistic.ActiveParameterCovariance(Upper(new double[,] { { 1, 1 }, { 0, 1 } }));

        Assert.True(double.IsNaN(cov[0, 0]) && double.IsNaN(cov[1, 0]) && double.IsNaN(cov[1, 1]));
    }

    [Fact]
    public void DisplacementTensor_PrincipalAxes()
    {
        // The xy block gives eigenvalues 2 ∓ 1, that is 1 and 3, and z gives 5, returned in rising
        // order. Anisotropy is 5, which here equals largest over smallest.
        var tensor = DisplacementTensor.FromCartesian(new double[,] { { 2, 1, 0 }, { 1, 2, 0 }, { 0, 0, 5 } });

        Assert.Equal(1.0, tensor.Eigenvalues[0], 10);
        Assert.Equal(3.0, tensor.Eigenvalues[1], 10);
        Assert.Equal(5.0, tensor.Eigenvalues[2], 10);
        Assert.True(tensor.IsPositiveDefinite);
        Assert.Equal(5.0, tensor.Anisotropy, 10);
        // The smallest axis is (1, -1, 0)/√2 up to its sign.
        Assert.Equal(0.0, tensor.Axes[0][0] + tensor.Axes[0][1], 10);
        Assert.Equal(System.Math.Sqrt(0.5), System.Math.Abs(tensor.Axes[0][0]), 10);
        Assert.Equal(1.0, System.Math.Abs(tensor.Axes[2][2]), 10);
    }

    [Fact]
    public void HornRotation_LargestEigenvalueOfAnExactRotationIsTheSumOfSquares()
    {
        // b = R a with R a quarter turn about z: the best fit reaches Σ|a|².
        double[][] a = [[1, 0, 0], [0, 2, 0], [0, 0, 3], [1, 1, 1]];
        // m holds Σ a_j·b_k row by row, with b = (−y, x, z) the quarter turn of each point. The
        // expected eigenvalue is Σ|a|² = 1 + 4 + 9 + 3 = 17.
        double[] m = new double[9];
        double norm = 0;
        foreach (var p in a)
        {
            double[] b = [-p[1], p[0], p[2]];
            for (int j = 0; j < 3; j++)
                for (int k = 0; k < 3; k++)
                    m[3 * j + k] += p[j] * b[k];
            norm += p[0] * p[0] + p[1] * p[1] + p[2] * p[2];
        }

        Assert.Equal(norm, HornRotation.MaxEigenvalueReference(m), 10);
    }

    [Fact]
    public void Metric_AndReciprocalDirection()
    {
        // a = b = 3, c = 5, γ = 120°, so g11 = a² = 9, g12 = ab·cos 120° = −4.5, g33 = 25, and g13
        // = 0 because β = 90°.
        iMatrix g = CrystallographyMethods.Metric(3, 3, 5, 90, 90, 120);

        Assert.Equal(9.0, g[0, 0], 10);
        Assert.Equal(-4.5, g[0, 1], 10);
        Assert.Equal(25.0, g[2, 2], 10);
        Assert.Equal(0.0, g[0, 2], 10);
        // Direction multiplies [1, 1, 1] by g: the row sums are 9 − 4.5 = 4.5, −4.5 + 9 = 4.5, and
        // 25.
        Assert.Equal(new double[] { 4.5, 4.5, 25.0 }, new[] { 1, 1, 1 }.Direction(g), new ToleranceComparer(1e-10));
    }

    [Fact]
    public void NormalizedConvolution_KeepsAreaAndShiftsByTheKernelOrigin()
    {
        // A spike of 4 at index 3, with the kernel origin at index 3. A kernel of 2 at index 4
        // shifts the spike one place right and still gives 4, so the kernel is scaled to unit sum.
        // By the same scaling, 1, 2, 1 gives 4·[1, 2, 1]/4.
        double[] y = [0, 0, 0, 4, 0, 0, 0];
        double[] result = new double[7];

        ConvolutionMethods.NormalizedConvolution([0, 0, 0, 1, 0, 0, 0], y, result);
        Assert.Equal(y, result);

        ConvolutionMethods.NormalizedConvolution([0, 0, 0, 0, 2, 0, 0], y, result);
        Assert.Equal(new double[] { 0, 0, 0, 0, 4, 0, 0 }, result);

        ConvolutionMethods.NormalizedConvolution([0, 0, 1, 2, 1, 0, 0], y, result);
        Assert.Equal(new double[] { 0, 0, 1, 2, 1, 0, 0 }, result);
        Assert.Equal(y.Sum(), result.Sum(), 12);
    }

    [Fact]
    public void CompositionFold_OnlyCompositionSlicesFold()
    {
        // ShapeFoldThisPass is on in both calls, so the phase's IsCompositionSlice flag alone
        // decides whether a fold is made.
        var carrierExp = new CarrierExperimental { ShapeFoldThisPass = true };
        var carrierProf = new CarrierProfile();

        Assert.False(CompositionFold.Prepare(carrierExp, new CarrierPhase(), null, carrierProf, null));
        Assert.Null(carrierProf.Fold);

        Assert.True(CompositionFold.Prepare(carrierExp, new CarrierPhase { IsCompositionSlice = true }, null, carrierProf, null));
        Assert.True(carrierProf.Fold.IsRunFold && carrierProf.Fold.InPipeline && !carrierProf.Fold.Released);
    }

    [Fact]
    public void CompositionFold_ReleaseGivesTheSpectraBack()
    {
        var carrierProf = new CarrierProfile { infosFT = [new ProfileInfo(null)], infoResult = new ProfileInfo(null) };
        CompositionFold.Prepare(new CarrierExperimental { ShapeFoldThisPass = true },
            new CarrierPhase { IsCompositionSlice = true }, null, carrierProf, null);
        var fold = carrierProf.Fold;

        // The spectrum is rented and given a nonzero entry before being stored on the first
        // profile info, and the result spectrum is rented through the fold.
        var spectrum = CompositionFoldArrays.RentSpectrum(16);
        spectrum[3] = new Complex(1, 2);
        carrierProf.infosFT[0].YFT = spectrum;
        carrierProf.infosFT[0].ProfileCalculated = true;
        carrierProf.infoResult.YFT = fold.RentResult(carrierProf.infoResult, 16);

        // Release must null both spectra and clear ProfileCalculated, and entry 3 of the rented
        // array reads zero again.
        fold.Release(carrierProf);

        Assert.True(fold.Released && !fold.InPipeline);
        Assert.Null(carrierProf.infosFT[0].YFT);
        Assert.Null(carrierProf.infoResult.YFT);
        Assert.False(carrierProf.infosFT[0].ProfileCalculated);
        Assert.Equal(Complex.Zero, spectrum[3]);
    }

    [Theory]
    [InlineData(27.4, -1)]
    [InlineData(140.0, 1)]
    public void AxialShape_LeansToLowAnglesBelow90AndToHighAnglesAbove(double twoTheta, int side)
    {
        // Equal source, sample and slit lengths and no Soller slit: the shape of AxialDivergence lAxial.
        double l = 0.03, thetaRad = twoTheta * System.Math.PI / 180;
        // Source, sample and slit lengths all equal l = 0.03.
        var pc = AxialDivergenceFullMath.AxialPeakConstants.Create(thetaRad, 1.0, l, l, l);
        // 2049 evenly spaced points from −0.005 to +0.005 form a grid symmetric about zero. The
        // sign of Σ x·y then tells which side the shape leans to.
        double[] grid = Enumerable.Range(0, 2049).Select(i => -0.005 + i * 0.01 / 2048).ToArray();
        var shape = new double[grid.Length];
        AxialDivergenceFullMath.BuildAxialShape(pc, thetaRad, grid, 0, 0, 15, shape, new double[grid.Length], new double[grid.Length]);

        Assert.Equal(side, System.Math.Sign(grid.Zip(shape, (x, y) => x * y).Sum()));
        Assert.All(shape, y => Assert.True(y >= 0));
    }

    [Fact]
    public void AxialDivergence_PullsALowAnglePeakToLowerAngles()
    {
        // The same script runs without and with AxialDivergence 0.03, and the centroid with it
        // must be lower by more than 1e-4.
        double without = Centroid111(null);
        double with = Centroid111("\tAxialDivergence 0.03\n");

        Assert.True(with < without - 1e-4, $"{with} !< {without}");
    }

    // Centroid of yc - yb over the NaCl 111 peak (27.4°) after one calculation of the bundled script (fixed values).
    private static double Centroid111(string profile)
    {
        // A null profile keeps the bundled script unchanged; otherwise the extra line goes in
        // before psVoigt.
        var sin = ProgramRun.CopyTestScript("axial", s => profile == null ? s : s.Replace("\tpsVoigt", profile + "\tpsVoigt"));
        ProgramRun.Run(sin, "-I", "-c");

        Assert.False(File.Exists(ProgramRun.Output(sin, " - Errors.txt")));
        double sum = 0, moment = 0;
        // Skips the header row of the tab-separated chart. The third minus the fourth column
        // weights x over 26.5–28.3°, and the centroid is Σ x·w / Σ w.
        foreach (var line in File.ReadLines(ProgramRun.Output(sin, " - Chart.txt")).Skip(1))
        {
            var v = line.Split('\t').Select(t => double.Parse(t, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            if (v[0] > 26.5 && v[0] < 28.3)
            {
                sum += v[2] - v[3];
                moment += v[0] * (v[2] - v[3]);
            }
        }
        return moment / sum;
    }

    /// <summary>
    /// A constant hash keeps GetHashCode consistent with the tolerance-based Equals, under which
    /// values that differ slightly count as equal.
    /// </summary>
    private sealed class ToleranceComparer(double tolerance) : IEqualityComparer<double>
    {
        public bool Equals(double x, double y) => System.Math.Abs(x - y) <= tolerance;

        public int GetHashCode(double obj) => 0;
    }
}
