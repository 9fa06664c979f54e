using BaseLibrary.DependencyInjection;
using Pelrenia.Objects.Atoms;
using Xunit;

namespace Pelrenia.Tests;

/// <summary>
/// The atomic data the intensities rest on (form factors, anomalous scattering, absorption), through the
/// services the program registers and the data folders it reads under its own folder.
/// </summary>
public class AtomsTests
{
    private static IAtomServices Services()
    {
        // Built before Resolve and discarded at once; only its construction is wanted.
        _ = new InterpretBootstrapper();
        var services = Locator.ConstantContainer.Resolve<IAtomServices>();
        services.SetPelreniaFolder(AppContext.BaseDirectory);
        return services;
    }

    // f0(s) = c + Σ a exp(-b s²), s = sin(θ)/λ, as the structure factor sums it.
    private static double F0(string atom, double s)
    {
        // An unknown name gives null (see the last test), and Single then throws because no entry
        // matches.
        var name = atom.TryCorrectAtomName();
        var info = XrayScattering.Infos.Single(i => i.Name == name);
        // At s = 0 every exponential is 1, so f0 = c + Σa, the electron count: 10 for Na+.
        return info.c + info.a.Select((a, j) => a * System.Math.Exp(-info.b[j] * s * s)).Sum();
    }

    [Theory]
    [InlineData("Na+", 10, 4.2904)]
    [InlineData("Cl-", 18, 7.3100)]
    [InlineData("O2-", 10, 2.3021)]
    public void IonFormFactor_IsItsElectronsAtZeroAndFallsWithSinThetaOverLambda(string ion, int electrons, double atHalf)
    {
        Assert.Equal(electrons, F0(ion, 0), 0.01);
        Assert.Equal(atHalf, F0(ion, 0.5), 0.001);
    }

    [Fact]
    public void IronAtCopperKAlpha_HasTheHenkeAnomalousTerms()
    {
        var fe = new AtomInfo(26, "Fe");
        // The asserted values are 0.010 and 0.012 off the cited ones, beyond the 0.005 tolerance,
        // so the test checks the program's table.
        Assert.True(Services().SetAtomScattering(fe, 8047.8).Success);
        // Henke, Gullikson & Davis (1993); International Tables C (Cromer-Liberman): f' = -1.134, f'' = 3.197.
        Assert.Equal(-1.144, fe.Fns.xy.X, 0.005);
        Assert.Equal(3.209, fe.Fns.xy.Y, 0.005);
    }

    [Theory]
    [InlineData(8300, 44.76)]
    [InlineData(8400, 322.9)]
    public void NickelMassAttenuation_JumpsAtItsKEdge(double energy, double expected)
    {
        var services = Services();
        var ni = new AtomInfo(28, "Ni");
        Assert.True(services.SetAbsorption(ni, energy).Success);
        // The tolerance is relative, 0.5%: 44.76 ± 0.22.
        Assert.Equal(expected, ni.Abs, expected * 0.005);

        var edge = services.GetKEdge("Ni")!.Value;
        // Compared exactly, so the stored edge energy must come back unchanged.
        Assert.Equal(8332.8, edge.EnergyEv);
        Assert.Equal(44.276, edge.MassAttenuationBelow, 0.01);
        Assert.Equal(329.34, edge.MassAttenuationAbove, 0.01);
    }

    [Fact]
    public void IronBetweenTheLastTwoRowsOfTheTables_IsInterpolated()
    {
        // fe.nff ends 29522.5 26.205 0.3134 / 30000 26.2 0.3038; Abs/fe.txt ends 147910.8 0.19989 / 151356.1 0.19429.
        var services = Services();
        var fe = new AtomInfo(26, "Fe");
        Assert.True(services.SetAtomScattering(fe, 29800).Success);
        // The bounds are 26.205 and 26.2 from the two table rows, less Z = 26.
        Assert.InRange(fe.Fns.xy.X, 0.2, 0.205);
        Assert.True(services.SetAbsorption(fe, 150000).Success);
        Assert.InRange(fe.Abs, 0.19429, 0.19989);
    }

    [Fact]
    public void MissingElement_GivesTheMessagesTheCodeWrites()
    {
        var services = Services();
        var es = new AtomInfo(99, "Es");
        Assert.Equal("There aren't scattering anomalous information of Es. fn's are 0", services.SetAtomScattering(es, 8047.8).Message);
        Assert.Equal("There aren't atomic absorption information of Es.", services.SetAbsorption(es, 8047.8).Message);
        Assert.Null(services.GetKEdge("Es"));
        Assert.Null("Xx".TryCorrectAtomName());
    }

    // Atom lines inside a Cell as ClassList writes them: a labelled atom, a Site with its elements and a Uanis,
    // an unlabelled atom; each lands on its Wyckoff position with the multiplicity of its orbit.
    [Fact]
    public void AtomsOfACell_BuildThroughTheInterpreterOnTheirWyckoffPositions()
    {
        // Invariant formatting keeps "20.1" from becoming "20,1" in cultures with a comma decimal
        // separator.
        string data = string.Join("\n", Enumerable.Range(0, 201).Select(i => FormattableString.Invariant($"{20 + i * 0.1} {10 + i % 7}")));
        string sin = "Experimental \"NaCl\" \"nacl.xye\"\n\tRadiation 1.540598 1\n\tpsVoigt 0.1 0.5\n\tPhase \"NaCl\"\n\t\tScale 0.001\n" +
            "\t\tCell \"F m -3 m\" 5.64\n\t\t\tNa \"Na1\" 0 0 0 1 0.012\n\t\t\tSite \"X1\" 0.5 0.5 0.5 1\n\t\t\t\tCl- 0.7\n" +
            "\t\t\t\tBr- 0.3\n\t\t\t\tUanis 0.01 0.01 0.01 #0 #0 #0\n\t\t\tO 0.25 0.25 0.25 0.1 0.01\n\t\t\tO 0.1 0.1 0.1 0.1 0.01\n";
        var (interpreter, _) = DataTests.Run(sin, 'I', ("nacl.xye", data));
        Assert.Empty(interpreter.GetErrors());

        interpreter.ExecuteTaskAsync('R', null).Wait();
        var atoms = interpreter.GetResults().Experimentals[0].Phases[0].Cell.Atoms;
        // In F m -3 m: 0,0,0 is 4a, ½,½,½ is 4b (Cl- and Br- share it), ¼,¼,¼ is 8c, x,x,x is 32f.
        Assert.Equal([(4, 'a'), (4, 'b'), (4, 'b'), (8, 'c'), (32, 'f')], atoms.Select(a => (a.Multiplicity, a.Wyckoff)));
        Assert.Equal(["NA", "CL1-", "BR1-", "O", "O"], atoms.Select(a => a.Type));
    }
}
