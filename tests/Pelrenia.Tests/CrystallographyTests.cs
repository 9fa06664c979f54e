/*
 * Checks the space-group code through the calls a Cell line makes. A symbol is looked up with
 * SGMethods.GetSpaceGroup, its operations are generated with SpaceGroupOperations.FromSpaceGroup,
 * and the results are compared with known values: ITC number, lattice, Laue class, Wyckoff
 * multiplicities, absences, ADP constraints and point group. F m -3 m, P 63/m m c and P 1 21/c 1
 * recur, covering cubic, hexagonal and monoclinic lattices. The last tests run whole scripts
 * through DataTests and check either the simulated pattern or the error for an unknown symbol.
 */
using Pelrenia.Crystallography;
using Pelrenia.Crystallography.Symbols;
using Pelrenia.Objects.Atoms;
using Pelrenia.Objects.Crystallography;
using Xunit;

namespace Pelrenia.Tests;

/// <summary>
/// The space-group subsystem a Cell line uses: the symbol looked up in the table
/// (SGMethods.GetSpaceGroup, as Cell.ProcessLattice does), the operations generated from the
/// Hall symbol, the Wyckoff multiplicities and the systematic absences.
/// </summary>
public class CrystallographyTests
{
    /// <summary>
    /// General multiplicity counts centring translations too: F m -3 m has 48 point operations
    /// times 4 F translations, giving 192. P 63/m m c has 24 and P 1 21/c 1 has 4, both being
    /// primitive. All three groups are centrosymmetric.
    /// </summary>
    [Theory]
    [InlineData("F m -3 m", 225, "Cubic", 192, Laue.m3m)]
    [InlineData("P 63/m m c", 194, "Hexagonal", 24, Laue.p6mmm)]
    [InlineData("P 1 21/c 1", 14, "Monoclinic", 4, Laue.p2m)]
    public void CellSymbolGivesTheSetting(string symbol, int number, string lattice, int operations, Laue laue)
    {
        SpaceGroupInfo sg = SGMethods.GetSpaceGroup(symbol);

        Assert.Equal(number, sg.ITCNumber);
        Assert.Equal(lattice, sg.Lattice);
        Assert.True(sg.isCentroSymmetric);
        Assert.Equal(operations, SpaceGroupOperations.FromSpaceGroup(sg).GeneralMultiplicity);
        Assert.Equal(laue, SGMethods.GetLaue(sg.ITCNumber));
        // LatticeConstruct receives the table's lattice name and the group's axis choice, and must
        // build the class of that same name.
        Assert.Equal(lattice, LatticeBase.LatticeConstruct(sg.Lattice, null, 1, SGMethods.AxisChoice(sg)).GetType().Name);
    }

    [Fact]
    public void ShortSymbolFindsTheStandardSetting()
    {
        // The short symbol P21/c resolves to the full standard-setting symbol, whose Hall symbol
        // is -P 2ybc.
        Assert.Equal("P 1 21/c 1", SGMethods.GetSpaceGroup("P21/c").HermannMauguin);
        Assert.Equal("-P 2ybc", SGMethods.GetSpaceGroup("P 1 21/c 1").Hall);
    }

    /// <summary>
    /// Each case pairs a site letter with its multiplicity, including the general position 4e of P
    /// 1 21/c 1 and special positions such as 4a and 8c of F m -3 m.
    /// </summary>
    [Theory]
    [InlineData("F m -3 m", 'a', 4)]
    [InlineData("F m -3 m", 'c', 8)]
    [InlineData("F m -3 m", 'e', 24)]
    [InlineData("P 63/m m c", 'c', 2)]
    [InlineData("P 63/m m c", 'f', 4)]
    [InlineData("P 1 21/c 1", 'e', 4)]
    [InlineData("P 1 21/c 1", 'a', 2)]
    public void WyckoffMultiplicityIsTheOrbitSize(string symbol, char letter, int multiplicity)
    {
        SpaceGroupInfo sg = SGMethods.GetSpaceGroup(symbol);
        WyckoffInfo wyckoff = sg.WyckoffInfos.Single(w => w.Letter == letter);
        // The orbit of the site's representative point, taken with 6 as the last argument, must
        // have as many points as the multiplicity. Looking the point up again must return the very
        // same WyckoffInfo instance.
        var (x, y, z) = wyckoff.RepresentativePoint();

        Assert.Equal(multiplicity, wyckoff.Multiplicity);
        Assert.Equal(multiplicity, SpaceGroupOperations.FromSpaceGroup(sg).Orbit(x, y, z, 6).Count);
        Assert.Same(wyckoff, new WyckoffServices().GetWyckoffInfo(sg.WyckoffInfos, x, y, z));
    }

    /// <summary>
    /// Beside the absent cases are neighbours that meet every condition: 1 1 1 and 2 0 0 for F, h
    /// -h l, 00l with l even and 1 0 1 for the hexagonal group, and 1 0 2 and 1 1 1 for the
    /// monoclinic one.
    /// </summary>
    [Theory]
    [InlineData("F m -3 m", 1, 0, 0, true)]     // F centring: h, k, l all even or all odd
    [InlineData("F m -3 m", 1, 1, 0, true)]
    [InlineData("F m -3 m", 1, 1, 1, false)]
    [InlineData("F m -3 m", 2, 0, 0, false)]
    [InlineData("P 63/m m c", 0, 0, 1, true)]   // 6_3 screw: 00l with l odd
    [InlineData("P 63/m m c", 1, 1, 1, true)]   // c glide: hh-2hl (3 indices: h h l) with l odd
    [InlineData("P 63/m m c", 1, -1, 1, false)]
    [InlineData("P 63/m m c", 0, 0, 2, false)]
    [InlineData("P 63/m m c", 1, 0, 1, false)]
    [InlineData("P 1 21/c 1", 0, 1, 0, true)]   // 2_1 screw: 0k0 with k odd
    [InlineData("P 1 21/c 1", 1, 0, 1, true)]   // c glide: h0l with l odd
    [InlineData("P 1 21/c 1", 1, 0, 2, false)]
    [InlineData("P 1 21/c 1", 1, 1, 1, false)]
    public void SystematicAbsences(string symbol, int h, int k, int l, bool absent)
    {
        Assert.Equal(absent, SGMethods.GetSpaceGroup(symbol).IsSystematicallyAbsent(h, k, l));
    }

    [Fact]
    public void SiteConditionsOfTheFcc8cSite()
    {
        SpaceGroupInfo sg = SGMethods.GetSpaceGroup("F m -3 m");
        // GetReflectionConditions gives the extra conditions that site c alone adds. At least one
        // must remove 111, and none may remove 220.
        var c = sg.WyckoffInfos.Single(w => w.Letter == 'c').GetReflectionConditions(sg);

        // 8c (1/4,1/4,1/4), the F of fluorite: nothing in the odd reflections (111), all in (220).
        Assert.True(c.Any(r => r.MakesAbsent(1, 1, 1)));
        Assert.False(c.Any(r => r.MakesAbsent(2, 2, 0)));
    }

    /// <summary>
    /// The two rhombohedral-axis settings join the three groups used above.
    /// </summary>
    [Theory]
    [InlineData("F m -3 m")]
    [InlineData("P 63/m m c")]
    [InlineData("P 1 21/c 1")]
    [InlineData("R -3 m :R")]
    [InlineData("R 3 c :R")]
    public void HermannMauguinAndHallSymbolsGiveTheSameOperations(string symbol)
    {
        SpaceGroupInfo sg = SGMethods.GetSpaceGroup(symbol);
        // The comparison is between sets, so order is ignored and duplicates collapse, and
        // SymmetryOperation's own equality and hashing decide a match.
        var hall = new HashSet<SymmetryOperation>(SpaceGroupOperations.FromSpaceGroup(sg).Operations);

        Assert.True(hall.SetEquals(ItaSymmetryOperations.Default.For(sg.Index)));
    }

    [Fact]
    public void UnknownSymbolIsNeitherASpaceGroupNorALatticeSystem()
    {
        // Cell.ProcessLattice then writes error 2410 "The SpaceGroup or Lattice system is not recognized".
        SpaceGroupInfo sg = SGMethods.GetSpaceGroup("F m -3 x");

        // An unknown symbol does not throw. It gives index and ITC number 0, no Laue class and no
        // lattice, while a lattice-system name such as cubic still builds a Cubic lattice.
        Assert.Equal(0, sg.Index);
        Assert.Equal(0, sg.ITCNumber);
        Assert.Null(SGMethods.GetLaue("F m -3 x"));
        Assert.Null(LatticeBase.LatticeConstruct("F m -3 x", null, 1));
        Assert.IsType<Cubic>(LatticeBase.LatticeConstruct("cubic", null, 1));
    }

    [Fact]
    public void AdpConstraintsOfACubicSite()
    {
        SpaceGroupInfo sg = SGMethods.GetSpaceGroup("F m -3 m");
        // On site a of F m -3 m only one ADP is free; U22 = U11 is among the relations, and the
        // component at index 3 is fixed at zero.
        AdpConstraints adp = sg.WyckoffInfos.Single(w => w.Letter == 'a').GetAdpConstraintsByDerivation(sg);

        Assert.Equal(1, adp.IndependentParameterCount);
        Assert.Contains("U22 = U11", adp.Relations);
        Assert.True(adp.IsZero(3));
    }

    [Fact]
    public void PointGroupOfTheHexagonalGroup()
    {
        // Only the rotation part of each operation reaches the classifier, so the screw and glide
        // translations drop out.
        var rotations = SpaceGroupOperations.FromSpaceGroup(SGMethods.GetSpaceGroup("P 63/m m c")).Operations
            .Select(o => o.GetRotation()).ToList();

        Assert.Equal("6/mmm", PointGroupClassifier.Classify(rotations));
    }

    /// <summary>
    /// The cell text closes the quoted symbol itself, so the line reads Cell "P 63/m m c" 3.2 5.2.
    /// d is the spacing of a reflection the group removes: c = 5.2 gives 001 for the hexagonal
    /// cell, and b = 6 gives 010 for the monoclinic cell.
    /// </summary>
    [Theory]
    [InlineData("P 63/m m c\" 3.2 5.2", "Mg 0.3333333 0.6666667 0.25 1 0.01", 5.2)]   // 00l: l odd absent
    [InlineData("P 1 21/c 1\" 5 6 7 100", "Si 0.1 0.2 0.3 1 0.01", 6.0)]            // 0k0: k odd absent
    public void CellLineOfTheScriptDropsTheAbsentReflections(string cell, string atom, double d)
    {
        // A Chebyshev background of 1 and a single atom; the file name on Interval makes the
        // pattern go to p.xye.
        string sin = "Simulation\n\tInterval 10 40 0.01 \"p.xye\"\n\tRadiation 1.540598 1\n\tChebyshev 1\n\tpsVoigt 0.05 0.5\n" +
            "\tPhase \"X\"\n\t\tScale 0.001\n\t\tCell \"" + cell + "\n\t\t\t" + atom + "\n";
        double[][] rows = DataTests.Simulate(sin, "p.xye");
        double Peak(double spacing)
        {
            // Bragg's law gives 2θ = 2·asin(λ/2d) in degrees; for d = 5.2 that is about 17.0°, and
            // for d = 6 about 14.75°. Peak takes the highest intensity within 0.1° of that angle.
            double twoTheta = 2 * System.Math.Asin(1.540598 / (2 * spacing)) * 180 / System.Math.PI;
            return rows.Where(r => System.Math.Abs(r[0] - twoTheta) < 0.1).Max(r => r[1]);
        }
        Assert.InRange(Peak(d), 0.9, 1.1);   // the background alone
        // The second order at d/2 (002 or 020) is allowed and must rise far above the background.
        Assert.True(Peak(d / 2) > 10);
    }

    [Fact]
    public void UniqueAxisCSettingGivesTheUniqueAxisBPatternUnderSphericalHarmonicOrientation()
    {
        // P 1 21/c 1 (a b c beta) is P 1 1 21/a with a' = c, b' = a, c' = b, gamma' = beta: the same crystal
        double[] Pattern(string cell, string atom)
        {
            // Both patterns share the atom, profile and spherical-harmonic orientation. 104 is
            // appended to each cell as the monoclinic angle: β in the first setting and γ in the
            // second.
            return DataTests.Simulate("Simulation\n\tInterval 10 60 0.02 \"p.xye\"\n\tRadiation 1.540598 1\n" +
                "\tpsVoigt 0.05 0.5\n\tPhase \"X\"\n\t\tScale 0.001\n\t\tPOSphericalHarmonic 0.3 0.2 -0.15\n\t\tCell \"" + cell +
                " 104\n\t\t\tSi " + atom + " 1 0.01\n", "p.xye").Select(r => r[1]).ToArray();
        }
        // The second call permutes both axes and coordinates (a' = c, b' = a, c' = b; x' = z, y' =
        // x, z' = y). Every point of the two patterns must agree within 1e-6 of the strongest
        // intensity.
        double[] b = Pattern("P 1 21/c 1\" 5.1 6.3 7.4", "0.1 0.2 0.3"), c = Pattern("P 1 1 21/a\" 7.4 5.1 6.3", "0.3 0.1 0.2");

        Assert.Equal(b.Length, c.Length);
        Assert.All(b.Zip(c), p => Assert.Equal(p.First, p.Second, 1e-6 * b.Max()));
    }

    [Fact]
    public void UnknownSymbolOfACellLineGivesError2410()
    {
        // Counting from 1, the seventh script line is the Cell line; the error must carry both
        // code 2410 and that line.
        var (interpreter, _) = DataTests.Run("Simulation\n\tInterval 10 40 0.01\n\tRadiation 1.540598 1\n\tpsVoigt 0.05 0.5\n" +
            "\tPhase \"X\"\n\t\tScale 0.001\n\t\tCell \"F m -3 x\" 5\n\t\t\tSi 0.1 0.2 0.3 1 0.01\n", 'I');

        Assert.Contains(interpreter.GetErrors(), e => e.Code == 2410 && e.Line == 7);
    }
}
