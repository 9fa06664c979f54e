/*
 * Tests phase-level keywords by building Pelrenia script text and running it, either through the
 * DataTests helpers or through the command-line program. It then reads back simulated rows, the
 * rewritten script or the results text. Simulate puts optional variable lines before a fixed
 * Simulation frame and returns the simulated s.xye rows as [x, y]. Top picks the highest row near
 * a centre, and Refined pulls a number after a label. Several tests first simulate a pattern from
 * known values, then refine from an offset start against that pattern, so the refined value can be
 * compared with the known input.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace Pelrenia.Tests;

/// <summary>
/// The Phase and Cell keywords as ClassList writes them, through the Interpreter: user reflections and peaks,
/// spherical-harmonic preferred orientation, composition distribution, rigid-body members, restraints and the
/// internal standard.
/// </summary>
public class PhaseKeywordsTests
{
    /// <summary>
    /// Simulation frame shared by the pattern tests: 20 to 60 degrees in steps of 0.02, written to
    /// s.xye, at wavelength 1.540598 with fixed Chebyshev and psVoigt lines; the phase paragraphs
    /// are appended after it.
    /// </summary>
    private const string Frame = "Simulation\n\tInterval 20 60 0.02 \"s.xye\"\n\tRadiation 1.540598 1\n\tChebyshev 0\n\tpsVoigt 0.1 0.5\n";

    /// <summary>
    /// Read once when the class is first used, from the Test folder beside the test assembly; the
    /// restraint test refines against this pattern.
    /// </summary>
    private static readonly string TestXye = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Test", "test.xye"));

    /// <summary>
    /// Variables come first, so assignments such as xC = 0.5 come before the Simulation paragraph
    /// whose cell expression uses them.
    /// </summary>
    private static double[][] Simulate(string phases, string variables = "") => DataTests.Simulate(variables + Frame + phases, "s.xye");

    /// <summary>
    /// Highest (x, y) row within 0.5 degree of center, so a neighbouring reflection more than half
    /// a degree away cannot be picked.
    /// </summary>
    private static (double x, double y) Top(double[][] rows, double center) =>
        rows.Where(r => System.Math.Abs(r[0] - center) < 0.5).Select(r => (r[0], r[1])).MaxBy(r => r.Item2);

    private static double Refined(string text, string pattern) =>
        double.Parse(Regex.Match(text, pattern + @"\s*@?([-0-9.Ee+]+)").Groups[1].Value, CultureInfo.InvariantCulture);

    [Fact]
    public void UserReflectionsAndSphericalHarmonicLinesPlaceTheirPeaks()
    {
        // The first phase places a reflection at 30 and a peak at 40 by angle alone. The second
        // puts a user (2 0 0) reflection in a cubic cell, shifted by 0.1 and with multiplicity 6,
        // under spherical-harmonic preferred orientation.
        var rows = Simulate("\tPhase \"peaks\"\n\t\tScale 1\n\t\tReflectionXI 30 1000\n\t\tPeakXI 40 500\n" +
            "\tPhase \"hkl\"\n\t\tScale 1\n\t\tPOSphericalHarmonic 0.1\n\t\t\tk 1\n\t\t\tSpecimenAngle 0\n" +
            "\t\tCell \"F m -3 m\" 5.64\n\t\t\tReflectionHKL [2 0 0] 1000\n\t\t\t\tShift 0.1\n\t\t\t\tMultiplicity 6\n");

        // Bragg's law with d = a/2 for (2 0 0): λ = 1.540598 and a = 5.64 give about 31.70
        // degrees, so the shifted peak is expected near 31.80.
        double t200 = 2 * System.Math.Asin(1.540598 * 2 / (2 * 5.64)) * 180 / System.Math.PI + 0.1;
        Assert.Equal(30, Top(rows, 30).x, 2);
        Assert.Equal(40, Top(rows, 40).x, 2);
        Assert.Equal(t200, Top(rows, t200).x, 1);
        // Beyond their positions, the peak at 40 and the shifted (2 0 0) peak must each rise above
        // 100, so neither is lost.
        Assert.True(Top(rows, 40).y > 100 && Top(rows, t200).y > 100);
    }

    [Fact]
    public void CompositionDistributionSpreadsThePeakOverTheSlices()
    {
        // The cell edge is an expression of xC, so each composition gets its own lattice constant:
        // at xC = 0.5 it is 5.5 + 0.15 = 5.65.
        const string cell = "\t\tCell \"F m -3 m\" (5.5 + 0.3 * xC)\n\t\t\tNa 0 0 0 1 0.012\n\t\t\tCl 0.5 0.5 0.5 1 0.010\n";
        // The 30 to 33.5 window holds the (2 0 0) peak for cell edges from 5.5 to 5.8, the range
        // xC from 0 to 1 spans.
        var single = Simulate("\tPhase \"SS\"\n\t\tScale 0.02\n" + cell, "xC = 0.5\n").Where(r => r[0] > 30 && r[0] < 33.5).ToArray();
        var spread = Simulate("\tPhase \"SS\"\n\t\tScale 0.02\n\t\tCompositionDistribution xC 0.5 0.1\n\t\t\tCompositionShape Gaussian\n" + cell, "xC = 0.5\n")
            .Where(r => r[0] > 30 && r[0] < 33.5).ToArray();

        // Spreading over the slices must at least halve the maximum while keeping the summed
        // intensity within 1 percent, so the distribution moves intensity rather than adding it.
        Assert.True(spread.Max(r => r[1]) < 0.5 * single.Max(r => r[1]));
        Assert.Equal(single.Sum(r => r[1]), spread.Sum(r => r[1]), single.Sum(r => r[1]) * 0.01);

        // Refined back from the spread pattern, the results list the distribution and its slices.
        var folder = Directory.CreateTempSubdirectory("pelrenia").FullName;
        // Invariant formatting keeps a dot as the decimal point whatever the current culture, so
        // the program can read the file back.
        File.WriteAllLines(Path.Combine(folder, "s.xye"), spread.Select(r => FormattableString.Invariant($"{r[0]} {r[1]}")));
        var sin = Path.Combine(folder, "cd.sin");
        // The center starts at 0.45 with the @ mark, so the refinement has to carry it back to the
        // 0.5 used for the simulated data.
        File.WriteAllText(sin, "xC = 0.5\nExperimental \"cd\" \"s.xye\"\n\tRadiation 1.540598 1\n\tChebyshev 0\n\tpsVoigt 0.1 0.5\n" +
            "\tPhase \"SS\"\n\t\tScale 0.02\n\t\tCompositionDistribution xC @0.45 0.1\n" + cell);
        // -r makes the program write the " - Results.txt" file beside the script, which
        // ResultsText then reads.
        ProgramRun.Run(sin, "-M", "-r");
        string text = ProgramRun.ResultsText(sin);
        Assert.Contains("Composition distribution: Gaussian in \"xC\", from 0 to 1, 21 slices", text);
        Assert.Equal(0.5, Refined(text, "Center:"), 3);
    }

    [Fact]
    public void RigidBodyMembersAndImagesTurnTheGroup()
    {
        // A triclinic cell with four atoms. The rigid body turns O1 and O2 about origin C1, with
        // O2 taken at its image "2_666". The {0} placeholder is filled with either a fixed
        // rotation or a refinable start.
        const string body = "\t\tCell \"P -1\" 5 6 7 90 95 90\n\t\t\tCa \"Ca1\" 0 0 0 1 0.01\n\t\t\tC \"C1\" 0.5 0.5 0.5 1 0.01\n" +
            "\t\t\tO \"O1\" 0.76 0.5 0.5 1 0.01\n\t\t\tO \"O2\" 0.37 0.68 0.5 1 0.01\n\t\t\tRigidBody \"carbonate\"\n\t\t\t\tOrigin \"C1\"\n" +
            "\t\t\t\tMembers \"O1\" \"O2\"\n\t\t\t\tMemberImage \"O2\" \"2_666\"\n\t\t\t\tRotation {0} 0 0\n";
        // Interpretation mode ('I') simulates the pattern with rotation 10 and writes s.xye into
        // folder, which the refinement below reads.
        var (simulation, folder) = DataTests.Run(Frame + "\tPhase \"CO3\"\n\t\tScale 0.01\n" + body.Replace("{0}", "10"), 'I');
        Assert.Empty(simulation.GetErrors());

        // The refinement starts the rotation at 7 against the simulated data; the assertion below
        // expects it back at 10 within two decimals.
        var (interpreter, _) = DataTests.Run("Calculation\n\tCycles 30\nExperimental \"rb\" \"s.xye\"\n\tRadiation 1.540598 1\n\tChebyshev 0\n" +
            "\tpsVoigt 0.1 0.5\n\tPhase \"CO3\"\n\t\tScale 0.01\n" + body.Replace("{0}", "@7"), 'M', ("s.xye", File.ReadAllText(Path.Combine(folder, "s.xye"))));

        Assert.Empty(interpreter.GetErrors());
        Assert.Equal(10, Refined(interpreter.GetSinText(), "Rotation"), 2);
    }

    [Fact]
    public void RestraintOnACellFunctionDrawsTheRefinementToItsTarget()
    {
        // dNaCl is the Na1–Cl1 distance taken from the cell, and in this rock-salt cell the
        // nearest such distance is a/2. The restraint target of 2.80 therefore pulls the edge to
        // 5.600, the value asserted below.
        var (interpreter, _) = DataTests.Run("Calculation\n\tCycles 20\n\tRestraint (dNaCl) 2.80 0.000001 \"bond\"\n" +
            "Experimental \"NaCl\" \"test.xye\"\n\tChebyshev @25 @0\n\tRadiation 1.540598 1\n\tpsVoigt @0.12 @0.4\n\tPhase \"NaCl\"\n" +
            "\t\tScale @0.04\n\t\tCell \"F m -3 m\" @5.641\n\t\t\tNa \"Na1\" 0 0 0 1 @0.015\n\t\t\tCl \"Cl1\" 0.5 0.5 0.5 1 @0.015\n" +
            "\t\t\tdNaCl = DISTANCEFROMCELL(\"Na1\" \"Cl1\")\n", 'M', ("test.xye", TestXye));

        Assert.Empty(interpreter.GetErrors());
        Assert.Equal(5.600, Refined(interpreter.GetSinText(), "Cell \"F m -3 m\""), 3);
    }

    [Fact]
    public void InternalStandardGivesAbsoluteAmountsAndTheNonCrystallinePart()
    {
        // Two phases. The Si phase carries the InternalStandard line, which the simulation below
        // removes, so only the refined script declares the standard.
        const string phases = "\tPhase \"NaCl\"\n\t\tScale 0.02\n\t\tCell \"F m -3 m\" 5.6402\n\t\t\tNa 0 0 0 1 0.012\n\t\t\tCl 0.5 0.5 0.5 1 0.010\n" +
            "\tPhase \"Si\"\n\t\tScale 0.05\n\t\tInternalStandard 40 0.9\n\t\tCell \"F d -3 m :2\" 5.4309\n\t\t\tSi 0.125 0.125 0.125 1 0.005\n";
        var (_, folder) = DataTests.Run(Frame + phases.Replace("\t\tInternalStandard 40 0.9\n", ""), 'I');
        var sin = Path.Combine(folder, "is.sin");
        // Only the Chebyshev term is marked for refinement; the phase scales stay at the values
        // the data were simulated with.
        File.WriteAllText(sin, "Experimental \"two\" \"s.xye\"\n\tRadiation 1.540598 1\n\tChebyshev @1\n\tpsVoigt 0.1 0.5\n" + phases);
        ProgramRun.Run(sin, "-M", "-r");
        string text = ProgramRun.ResultsText(sin);

        // Reads the first number after the label and a colon; a leading minus sign is allowed for
        // the non-crystalline amount.
        double Percent(string label) => double.Parse(Regex.Match(text, label + @": (-?[\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
        // Each phase prints one relative amount normalized to 100 percent, in phase order: NaCl
        // first, then Si.
        var relative = Regex.Matches(text, @"normalized to 100%\): ([\d.]+)").Select(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
        Assert.Equal(2, relative.Length);
        // Expected absolute NaCl amount, built from the InternalStandard values 40 and 0.9 and the
        // ratio of the two relative amounts. For example, equal relative amounts give 100 · 40 ·
        // 0.9 / 60 = 60 percent.
        Assert.Equal(100 * 40 * 0.9 / 60 * relative[0] / relative[1], Percent("Amount"), 1);
        // The non-crystalline amount is what the absolute amount leaves of 100 percent.
        Assert.Equal(100 - Percent("Amount"), Percent("Non crystalline amount"), 1);
    }

    [Fact]
    public void MultiplicityOfAUserReflectionScalesItsPeak()
    {
        // Area sums y over the whole fixed frame, with only the multiplicity changing between
        // calls.
        double Area(int multiplicity) => Simulate("\tPhase \"hkl\"\n\t\tScale 1\n\t\tCell \"F m -3 m\" 5.64\n\t\t\tReflectionHKL [2 0 0] 1000\n" +
            $"\t\t\t\tMultiplicity {multiplicity}\n").Sum(r => r[1]);

        // Going from multiplicity 6 to 12 must double the summed intensity, to six decimals.
        Assert.Equal(2, Area(12) / Area(6), 6);
    }
}
