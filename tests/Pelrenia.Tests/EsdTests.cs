using Xunit;

namespace Pelrenia.Tests;

public class EsdTests
{
    [Fact]
    public void RobustEsdsOfCorrelatedParametersAreReported()
    {
        // Scale and the spherical-harmonic coefficients correlate: the robust covariance needs the full (JᵀWJ)⁻¹.
        string sin = ProgramRun.CopyTestScript("robust", t => t.Replace("\t\tScale @0.002\n", "\t\tScale @0.002\n\t\tPOSphericalHarmonic @0 @0 @0\n"));
        ProgramRun.Run(sin, "-M", "-r");

        string text = ProgramRun.ResultsText(sin);
        Assert.DoesNotContain("Corrected esd not reported", text);
        Assert.Matches(@"Scale: [0-9.]+\([0-9]+\)\[[0-9]+\]", text);
    }

    [Fact]
    public void ScaleAndUisoCorrelationIsReported()
    {
        // The correlations come from the inverse of the whole normal matrix, not of its upper triangle.
        string sin = ProgramRun.CopyTestScript("correlation", t => t.Replace("\tCycles 20\n", "\tCycles 20\n\tHighCorrelationLimit 0.5\n"));
        ProgramRun.Run(sin, "-M", "-r");

        string text = ProgramRun.ResultsText(sin);
        Assert.Matches(@"Scale parameter \[1st\] \(line \d+\) and Cl parameter \[6th\] \(line \d+\): 0\.[5-9]", text);
    }
}
