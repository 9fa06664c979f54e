/*
 * Simulates a rock-salt pattern from a parametrised script and compares the peak positions and
 * relative heights with Bragg angles computed here. It then refines against a noisy simulated
 * pattern and checks that the values and positive esds come back. Simulation builds the script
 * with invariant formatting, and TwoTheta uses the same wavelength, so the computed and simulated
 * angles agree.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace Pelrenia.Tests;

/// <summary>
/// The pattern of a Phase through the Interpreter: a simulated NaCl pattern puts its reflections at the Bragg angles with
/// the intensities in the right order, and a refinement against a simulated pattern returns to the true values.
/// </summary>
public class PhaseTests
{
    /// <summary>
    /// Shared by the script text and TwoTheta; a mismatch would move every expected angle.
    /// </summary>
    private const double Lambda = 1.540598;

    /// <summary>
    /// Placeholders: {0} file, {1} wavelength, {2} cell edge, {3} scale, {4} psVoigt width and {5}
    /// an optional noise argument on the Interval line, empty by default.
    /// </summary>
    private static string Simulation(string file, double a, double scale, double fwhm, string noise = "") => string.Format(CultureInfo.InvariantCulture,
        "Simulation\n\tInterval 20 60 0.01 \"{0}\" {5}\n\tRadiation {1} 1\n\tChebyshev 10\n\tpsVoigt {4} 0.5\n" +
        "\tPhase \"NaCl\"\n\t\tScale {3}\n\t\tCell \"F m -3 m\" {2}\n\t\t\tNa 0 0 0 1 0.012\n\t\t\tCl 0.5 0.5 0.5 1 0.010\n",
        file, Lambda, a, scale, fwhm, noise);

    /// <summary>
    /// d = a / sqrt(h² + k² + l²) and 2θ = 2 asin(λ / 2d) in degrees; for a = 5.64, (1 1 1) gives
    /// about 27.37.
    /// </summary>
    private static double TwoTheta(double a, int h, int k, int l) =>
        2 * System.Math.Asin(Lambda * System.Math.Sqrt(h * h + k * k + l * l) / (2 * a)) * 180 / System.Math.PI;

    [Fact]
    public void SimulationOfNaClPutsTheReflectionsAtTheirBraggAngles()
    {
        double[][] rows = DataTests.Simulate(Simulation("nacl.xye", 5.64, 0.001, 0.1), "nacl.xye");
        (double x, double y) Top(double center) => rows.Where(r => System.Math.Abs(r[0] - center) < 0.3)
            .Select(r => (r[0], r[1])).MaxBy(r => r.Item2);

        var i111 = Top(TwoTheta(5.64, 1, 1, 1));
        var i200 = Top(TwoTheta(5.64, 2, 0, 0));
        var i220 = Top(TwoTheta(5.64, 2, 2, 0));
        Assert.Equal(TwoTheta(5.64, 1, 1, 1), i111.x, 1);
        Assert.Equal(TwoTheta(5.64, 2, 0, 0), i200.x, 1);
        Assert.Equal(TwoTheta(5.64, 2, 2, 0), i220.x, 1);
        // Expected order of heights: (2 0 0) highest, then (2 2 0), then (1 1 1), which must still
        // exceed 10. The heights are printed on failure.
        Assert.True(i200.y > i220.y && i220.y > i111.y && i111.y > 10, $"{i111.y} {i200.y} {i220.y}");
    }

    [Fact]
    public void RefinementReturnsToTheTrueValuesWithEsds()
    {
        // Noise 0.2 fills the {5} slot after the file name, so the refinement below works on noisy
        // data.
        var (simulation, folder) = DataTests.Run(Simulation("nacl.xye", 5.64, 0.001, 0.1, "0.2"), 'I');
        Assert.Empty(simulation.GetErrors());
        string data = File.ReadAllText(Path.Combine(folder, "nacl.xye"));

        // Each start is offset from the simulated truth (0.12 against 0.1, 0.0008 against 0.001,
        // 5.635 against 5.64) and marked @ so it is refined.
        string sin = string.Format(CultureInfo.InvariantCulture,
            "Calculation\n\tCycles 20\n" +
            "Experimental \"NaCl\" \"nacl.xye\"\n\tRadiation {0} 1\n\tChebyshev 10\n\tpsVoigt @0.12 0.5\n" +
            "\tPhase \"NaCl\"\n\t\tScale @0.0008\n\t\tCell \"F m -3 m\" @5.635\n\t\t\tNa 0 0 0 1 0.012\n\t\t\tCl 0.5 0.5 0.5 1 0.010\n",
            Lambda);
        var (interpreter, _) = DataTests.Run(sin, 'M', ("nacl.xye", data));

        Assert.Empty(interpreter.GetErrors());
        string text = interpreter.GetSinText();
        (double value, double esd) Refined(string pattern)
        {
            // Matches the label, whitespace, @value and {±esd} as the rewritten script shows them;
            // a value without an esd fails the match, and the assertion then prints the whole
            // text.
            Match m = Regex.Match(text, pattern + @"\s+@([-0-9.Ee+]+)\{±([-0-9.Ee+]+)");
            Assert.True(m.Success, text);
            return (double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
        }
        var fwhm = Refined("psVoigt");
        var scale = Refined("Scale");
        var a = Refined("Cell \"F m -3 m\"");
        Assert.InRange(fwhm.value, 0.095, 0.105);
        Assert.InRange(scale.value, 0.00098, 0.00102);
        Assert.InRange(a.value, 5.639, 5.641);
        Assert.True(fwhm.esd > 0 && scale.esd > 0 && a.esd > 0, text);
    }
}
