/*
 * Simulates the NaCl (2 0 0) region with profile keywords added to the instrument or phase part of
 * the script, and compares each result with a plain pattern. Pattern assembles the Simulation
 * script and returns the [x, y] rows of p.xye. Peak reduces those rows to area, FWHM and centroid.
 * Other tests compare whole patterns row by row, call ProfileMethods.CalculeNumericFwhm directly,
 * or run the program with -r on the bundled script and check its results text.
 */
using System.Numerics;
using Pelrenia.Objects.Profiles;
using Xunit;

namespace Pelrenia.Tests;

/// <summary>
/// Profile keywords through the Interpreter, written as ClassList writes them: each simulates the NaCl (2 0 0) peak and
/// must run without errors and broaden or move it as its model says.
/// </summary>
public class ProfilesTests
{
    /// <summary>
    /// The experimental lines go after the instrument line and before the phase, and the phase
    /// lines go between Scale and Cell.
    /// </summary>
    private static double[][] Pattern(string experimental, string phase, string interval = "28 36 0.002", string instrument = "\tGauss 0.05\n") =>
        DataTests.Simulate("Simulation\n\tInterval " + interval + " \"p.xye\"\n\tRadiation 1.540598 1\n" + instrument + experimental +
                           "\tPhase \"NaCl\"\n\t\tScale 0.001\n" + phase + "\t\tCell \"F m -3 m\" 5.641\n\t\t\tNa 0 0 0 1 0.015\n\t\t\tCl 0.5 0.5 0.5 1 0.015\n", "p.xye");

    private static (double area, double fwhm, double centroid) Peak(string experimental, string phase, string interval = "28 36 0.002",
        string instrument = "\tGauss 0.05\n")
    {
        double[][] rows = Pattern(experimental, phase, interval, instrument);
        // The step is taken from the first two rows, and the area is a rectangle-rule sum of y
        // times that step.
        double step = rows[1][0] - rows[0][0], area = rows.Sum(r => r[1]) * step, max = rows.Max(r => r[1]);
        // FWHM counts the rows above half maximum times the step, so it is resolved only to one
        // step (0.002 by default). The centroid is the y-weighted mean of x.
        return (area, rows.Count(r => r[1] > max / 2) * step, rows.Sum(r => r[0] * r[1]) * step / area);
    }

    [Theory]
    [InlineData("\t\tSplit 0.3 0 0 80\n\t\t\tAngularDependency QuadraticLike\n", "")]
    [InlineData("\tCircle -0.05 0 0\n\t\tAngularDependency SinLike\n", "")]
    [InlineData("\tProfileFunction (E ^ (-2.77 * ((X - XPEAK) / FWHM) ^ 2)) 0.05\n", "")]
    [InlineData("\tProfileFunctionFT (E ^ (-0.01 * XL))\n", "")]
    [InlineData("\tProfileFunctionFT (E ^ (-0.01 * ABS(XL)))\n", "")]
    [InlineData("\tLPSDDefocusing 0.5 2 1 0.08\n", "")]
    [InlineData("\tTubeTailsExp 0.04 0.1 0.1 0.001\n", "")]
    [InlineData("", "\t\tVoigtianSize 2000 0.5 1\n\t\t\tShape Ellipsoidal\n\t\t\tDirection [0 0 1]\n\t\t\tWidth 1000\n")]
    [InlineData("", "\t\tVoigtianStrain 0.001 0.5\n\t\t\tShape Lanvono\n\t\t\tLanvonoParameters 1 0.5\n")]
    [InlineData("", "\t\tSizeDistribution 2000 500\n\t\t\tDistributionType Gamma\n\t\t\tMeanStandardDeviation true\n")]
    [InlineData("", "\t\tMicrostrainPAH 1e-5 1e-7 1 1\n")]
    [InlineData("", "\t\tDislocationLanvono 1e-3 100 2.8 0.3 1\n")]
    [InlineData("", "\t\tDoubleVoigtianSize 2000 1500\n\t\t\tShape Sphere\n")]
    [InlineData("", "\t\tDoubleVoigtianStrain 0.001 0.0006\n\t\t\tShape Ellipsoidal\n\t\t\tDirection [0 0 1]\n\t\t\tTau 0.5\n")]
    [InlineData("", "\t\tVoigtianSizeDistribution [0 0 1] 2000 1000 100\n\t\t\tShape Cylinder\n\t\t\tDistributionType Gamma\n")]
    [InlineData("", "\t\tVoigtianSize 2000 0.5\n\t\t\tShape Cylinder\n\t\t\tDirection [0 0 1]\n\t\t\tWidth 1000\n")]
    [InlineData("", "\t\tVoigtianSize 1000 0.5\n\t\t\tShape Jarvinen\n\t\t\tSHParameters 0.1 0.2\n")]
    [InlineData("", "\t\tDoubleVoigtianSize 2000 1500\n\t\t\tShape Jarvinen\n\t\t\tSHParameters 0.1 0.2\n")]
    public void ProfileKeywordsBroadenOrMoveThePeak(string experimental, string phase)
    {
        // The reference uses only the default Gauss 0.05 instrument line, with no experimental or
        // phase additions.
        var plain = Peak("", "");
        var (area, fwhm, centroid) = Peak(experimental, phase);

        // The area must stay between 80 and 105 percent of the plain area, which allows up to 20
        // percent loss but almost no gain.
        Assert.InRange(area, 0.8 * plain.area, 1.05 * plain.area);
        // The keyword passes if it either widens the peak by more than 0.005 degree or moves its
        // centroid by more than 0.005; both values are printed on failure.
        Assert.True(fwhm > plain.fwhm + 0.005 || System.Math.Abs(centroid - plain.centroid) > 0.005, $"{fwhm} {centroid}");
    }

    [Fact]
    public void SplitStaysAsymmetricWhenConvolved()
    {
        // With a second profile the split Gauss is folded from its centred shape: its wider left side must move the centroid.
        Assert.True(Peak("\t\tSplit -0.3\n", "\t\tLorentz 0.02\n").centroid < Peak("", "\t\tLorentz 0.02\n").centroid - 0.005);
    }

    [Fact]
    public void RefinedMicrostructureProfilesAreListedInTheResults()
    {
        // Inserts a refinable VoigtianSize with an ellipsoidal shape, a SizeDistribution and a
        // MicrostrainPAH after the phase Scale line of the bundled script.
        string sin = ProgramRun.CopyTestScript("ms", t => t.Replace("\t\tScale @0.002\n",
            "\t\tScale @0.002\n\t\tVoigtianSize @2000 0.5\n\t\t\tShape Ellipsoidal\n\t\t\tDirection [0 0 1]\n\t\t\tWidth 1000\n\t\tSizeDistribution 2000 500\n\t\tMicrostrainPAH 1e-5 1e-7 1 1\n"));
        ProgramRun.Run(sin, "-M", "-r");

        string text = ProgramRun.ResultsText(sin);
        // The refined size prints with an esd in parentheses and an optional bracketed part; eta
        // stays 0.5 because it is not refined.
        Assert.Matches(@"VoigtianSize Size [0-9.]+\([0-9]+\)(\[[0-9]+\])?, eta 0.5", text);
        Assert.Contains("SizeDistribution dm 2000, ds 500", text);
        Assert.Contains("MicrostrainPAH A 1E-05, B 1E-07, es_0 1, es_1 1", text);
        Assert.Contains("Shape: Ellipsoidal", text);
    }

    [Theory]
    [InlineData("\t\tVoigtianSize 2000 0.5\n\t\t\tShape Ellipsoidal\n\t\t\tDirection {0}\n\t\t\tWidth 200\n")]
    [InlineData("\t\tVoigtianSize 2000 0.5\n\t\t\tShape Cylinder\n\t\t\tDirection {0}\n\t\t\tWidth 200\n")]
    [InlineData("\t\tVoigtianSize 2000 0.5\n\t\t\tShape Cuboid\n\t\t\tDirection {0}\n\t\t\tSecondDirection {1}\n\t\t\tWidth 200\n")]
    [InlineData("\t\tDoubleVoigtianStrain 0.003 0.002\n\t\t\tShape Ellipsoidal\n\t\t\tDirection {0}\n\t\t\tTau 0.2\n")]
    public void AnisotropicShapesAlongEquivalentDirectionsGiveOnePattern(string profile)
    {
        // Each reflection of the (2 0 0) family is computed with its own hkl, so [0 0 1] and [1 0 0] are the same in m-3m.
        var c = Pattern("", string.Format(profile, "[0 0 1]", "[1 0 0]"));
        // c uses [0 0 1] with second direction [1 0 0], and a uses [1 0 0] with [0 1 0]; only the
        // Cuboid shape reads the second one.
        var a = Pattern("", string.Format(profile, "[1 0 0]", "[0 1 0]"));

        // Rows are compared pairwise, with a tolerance of a millionth of c's maximum.
        Assert.All(c.Zip(a), p => Assert.Equal(p.First[1], p.Second[1], 1e-6 * c.Max(r => r[1])));
    }

    [Theory]
    [InlineData("", "\t\tDislocationLanvono 1e-3 100 {0} 0.3 1\n", "2.8")]
    [InlineData("\tVoigt 0.001 -0.001 0.003 0 {0} 0.001 0\n", "", "0.3")]
    [InlineData("\tpsVoigt 0.001 -0.001 0.003 0 {0} 0.001 0\n", "", "0.3")]
    public void ParameterThatDependsOnHklGivesThePatternOfTheConstant(string experimental, string phase, string value)
    {
        // A parameter written with HKL is evaluated for each reflection, off the path computed once for all of them.
        var constant = Pattern(string.Format(experimental, value), string.Format(phase, value));
        // Adding 0 * HKL[0] leaves each value unchanged but makes it depend on the reflection, so
        // only the evaluation path differs from the constant case.
        var perReflection = Pattern(string.Format(experimental, "(" + value + " + 0 * HKL[0])"), string.Format(phase, "(" + value + " + 0 * HKL[0])"));

        Assert.All(constant.Zip(perReflection), p => Assert.Equal(p.First[1], p.Second[1], 1e-6 * constant.Max(r => r[1])));
    }

    [Fact]
    public void FaultBroadensThe111Peak()
    {
        // In the 26 to 29 window around (1 1 1), the Fault line must widen the FWHM by more than
        // 0.01 degree, five steps of 0.002.
        Assert.True(Peak("", "\t\tFault 0.02 0.01\n", "26 29 0.002").fwhm > Peak("", "", "26 29 0.002").fwhm + 0.01);
    }

    [Fact]
    public void ProfileFunctionAloneNormalisesEveryPeakAndExponentialShiftsByItsWidth()
    {
        const string gauss = "\tProfileFunction (E ^ (-2.77 * ((X - XPEAK) / FWHM) ^ 2)) 0.05\n";
        // A wider 0.01 step in the 74 to 77 window; this area is the reference for the
        // ProfileFunction run.
        double area = Peak("", "", "74 77 0.01").area;
        // A Gaussian written with ProfileFunction as the only instrument line must keep the area
        // within 1 percent.
        Assert.Equal(area, Peak("", "", "74 77 0.01", gauss).area, 0.01 * area);

        // The exponential tail of width w moves the centroid by -w whatever the step.
        Assert.Equal(-0.05, Peak("\tExponential 0.05\n", "", "28 36 0.02").centroid - Peak("", "", "28 36 0.02").centroid, 0.002);
    }

    [Theory]
    [InlineData("0", true)]
    [InlineData("1", false)]
    public void VoigtianStrainRmsIsListedForGaussianStrainOnly(string eta, bool listed)
    {
        // eta 0 is the Gaussian strain distribution, whose RMS strain is sqrt(2/pi) times the apparent strain; eta 1 the Lorentzian, which has none.
        string sin = ProgramRun.CopyTestScript("vs", t => t.Replace("\t\tScale @0.002\n", "\t\tScale @0.002\n\t\tVoigtianStrain 0.001 " + eta + "\n\t\t\tShape Sphere\n"));
        // -I computes once without refining, so the listed RMS comes from the inserted 0.001:
        // 0.001 · sqrt(2/π) ≈ 0.0007979.
        ProgramRun.Run(sin, "-I", "-r");

        string text = ProgramRun.ResultsText(sin);
        Assert.Equal(listed, text.Contains("\tStrainRMS"));
        if (listed)
            Assert.Contains("\t0.0007979", text);
    }

    [Fact]
    public void NumericFwhmOfASampledTriangleIsItsWidth()
    {
        // The triangle 1 - |x - c| / w has FWHM w; sampled at whole x, once off centre and once wrapped as a Fourier-space profile.
        double[] x = Enumerable.Range(0, 21).Select(i => (double)i).ToArray();
        // The peak sits at 10.05, between samples, with width 3.3. The expected FWHM is exact to
        // 1e-9, which counting the samples above half maximum would not give.
        Assert.Equal(3.3, ProfileMethods.CalculeNumericFwhm(x.Select(v => System.Math.Max(0, 1 - System.Math.Abs(v - 10.05) / 3.3)).ToArray(), x, 1.0), 1e-9);

        // Indices 0 to 7 then -8 to -1, the discrete-Fourier order with zero first and the
        // negative side at the end; the extra false argument is passed for this wrapped layout.
        double[] wrapped = Enumerable.Range(0, 16).Select(i => (double)(i < 8 ? i : i - 16)).ToArray();
        var y = wrapped.Select(v => new Complex(System.Math.Max(0, 1 - System.Math.Abs(v) / 2.3), 0)).ToArray();
        Assert.Equal(2.3, ProfileMethods.CalculeNumericFwhm(y, wrapped, 1.0, false), 1e-9);
    }

    [Theory]
    [InlineData("\tVoigt @0.06 @0.06\n", "Voigt fwhmG")]
    [InlineData("\tpsVoigt @0.12 @0.4\n\tLPSDContinuousScan 0.5 2\n", "LPSDContinuousScan phi 0.5, depth 2")]
    public void ResultsListTheProfileAndEveryReflection(string profiles, string listed)
    {
        // Replaces the bundled refinable psVoigt line with the profile lines under test.
        string sin = ProgramRun.CopyTestScript("r", t => t.Replace("\tpsVoigt @0.12 @0.4\n", profiles));
        ProgramRun.Run(sin, "-M", "-r");

        // No Errors file beside the script means the run reported no script errors.
        Assert.False(File.Exists(ProgramRun.Output(sin, " - Errors.txt")));
        string text = ProgramRun.ResultsText(sin);
        Assert.Contains(listed, text);
        // The bundled script's range holds 9 reflections, and each must be listed whatever the
        // profile.
        Assert.Contains("Total reflections: 9", text);
    }
}
