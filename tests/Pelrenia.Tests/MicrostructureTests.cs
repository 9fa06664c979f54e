using Xunit;

namespace Pelrenia.Tests;

/// <summary>
/// The 3-D microstructure and chart results a phase gathers from its profiles, through the Interpreter's Results run
/// after a refinement (as the program does for -r).
/// </summary>
public class MicrostructureTests
{
    [Fact]
    public void DislocationProfileFillsTheStrainSurfacesAndChartsOfItsPhase()
    {
        string test = Path.Combine(AppContext.BaseDirectory, "Test");
        string sin = File.ReadAllText(Path.Combine(test, "test.sin")).Replace("\t\tScale @0.002\n", "\t\tScale @0.002\n\t\tDislocation 1e-3 100 2.8 0.3 0.5\n");
        var (interpreter, _) = DataTests.Run(sin, 'M', ("test.xye", File.ReadAllText(Path.Combine(test, "test.xye"))));
        interpreter.ExecuteTaskAsync('R', sin).Wait();
        var phase = interpreter.GetResults().Experimentals[0].Phases[0];

        Assert.Equal(["Dislocation RMSS", "Dislocation RMSD"], phase.Data3D.Select(d => d.Label));
        Assert.Equal(2, phase.DataChart.Count);
        // RMS displacement = L · RMS strain, at L = 100 Å, along every direction; the strain is anisotropic in NaCl.
        var (rmss, rmsd) = (phase.Data3D[0].GetSphericalFunction(), phase.Data3D[1].GetSphericalFunction());
        double along100 = rmss(System.Math.PI / 2, 0), along111 = rmss(0.9553166181245093, System.Math.PI / 4);
        Assert.InRange(along100, 1e-4, 0.1);
        Assert.NotEqual(along100, along111, 1e-6);
        Assert.Equal(100 * along111, rmsd(0.9553166181245093, System.Math.PI / 4), 1e-9);
    }
}
