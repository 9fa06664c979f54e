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

        string text = File.ReadAllText(ProgramRun.Output(sin, " - Results.txt"));
        Assert.DoesNotContain("Corrected esd not reported", text);
        Assert.Matches(@"Scale: [0-9.]+\([0-9]+\)\[[0-9]+\]", text);
    }
}
