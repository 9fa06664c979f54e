/*
 * Builds small cubic ResultsCell objects by hand and runs CrystalDefectGenerator on them. The
 * cases are a point defect in a block of cells, a vacancy-migration animation over several jumps,
 * and a Schottky pair in a rock-salt cell with its reaction string. One generator serves every
 * test. Its void-analysis service returns no voids.
 */
using BaseLibrary.Numbers;
using Pelrenia.Objects.Crystallography;
using Pelrenia.Objects.Crystallography.Defects;
using Pelrenia.Results;
using Xunit;

namespace Pelrenia.Tests;

/// <summary>
/// The crystal defect generator on a results cell: a point defect edits one site of the block,
/// a vacancy migrates by nearest-neighbour jumps, and an ionic defect is written as a balanced
/// Kröger–Vink reaction.
/// </summary>
public class DefectsTests
{
    /// <summary>
    /// Returns an empty list for every cell, so the generator receives no voids.
    /// </summary>
    private sealed class NoVoids : IVoidAnalysisService
    {
        public IReadOnlyList<VoidAnalysis> Analyze(ResultsCell cell) => [];
    }

    private static readonly CrystalDefectGenerator Generator = new(new NoVoids());

    /// <summary>
    /// Each atom type becomes one ResultsAtom labelled type + "1", with its list position as site
    /// index, all its positions, and its first position as X, Y, Z. Every value has NaN as esd.
    /// </summary>
    private static ResultsCell Cubic(double a, params (string Type, double[][] Positions)[] atoms)
    {
        NumberESD N(double v) => new(v, double.NaN);
        return new ResultsCell
        {
            A = N(a), B = N(a), C = N(a), Alpha = N(90), Beta = N(90), Gamma = N(90), Lattice = "Cubic",
            Atoms = [.. atoms.Select((t, i) => new ResultsAtom
            {
                Type = t.Type, Label = t.Type + "1", SiteIndex = i, AllPositions = t.Positions,
                X = N(t.Positions[0][0]), Y = N(t.Positions[0][1]), Z = N(t.Positions[0][2]),
            })],
        };
    }

    /// <summary>
    /// Simple cubic, with one Po at the origin and a = 3.35, so nearest neighbours are 3.35 apart.
    /// </summary>
    private static readonly ResultsCell Polonium = Cubic(3.35, ("Po", [[0, 0, 0]]));

    [Fact]
    public void VacancyEmptiesOneSiteAndSubstitutionReplacesOne()
    {
        // The vacancy block has one atom fewer than the substituted block, which keeps its count
        // and holds exactly one Te.
        DefectBlock vacancy = Generator.Generate(Polonium, new DefectRequest(DefectKind.Vacancy) { BlockCells = 2 });
        DefectBlock substituted = Generator.Generate(Polonium,
            new DefectRequest(DefectKind.SubstitutionalLarger) { BlockCells = 2, SubstitutionalElement = "Te" });

        Assert.Empty(vacancy.Diagnostics);
        Assert.Equal(substituted.Atoms.Count - 1, vacancy.Atoms.Count);
        Assert.Single(substituted.Atoms, atom => atom.Element == "Te");
    }

    [Fact]
    public void VacancyMigratesByNearestNeighbourJumps()
    {
        // 13 frames over 3 jumps give stage ends 4, 8 and 12, four frames per jump after frame 0.
        var request = new DefectAnimationRequest(DefectAnimationKind.VacancyMigration,
            new DefectRequest(DefectKind.Vacancy) { BlockCells = 3 }) { Frames = 13, Jumps = 3 };

        DefectAnimation animation = Generator.Generate(Polonium, request, CancellationToken.None);

        Assert.Equal([4, 8, 12], animation.StageEnds);
        // The jumping atom moves rather than vanishing and reappearing, so every frame keeps the
        // atom count of the first.
        Assert.All(animation.Frames, frame => Assert.Equal(animation.Frames[0].Atoms.Count, frame.Atoms.Count));
        for (int jump = 0; jump < 3; jump++)
        {
            // At the end of a jump the atom sits on the site the vacancy had, and the vacancy is one bond away.
            DefectBlock before = animation.Frames[jump * 4], after = animation.Frames[jump * 4 + 4];
            // Core is the vacancy site; frames jump·4 and jump·4 + 4 bracket one stage, for
            // instance frames 0 and 4 for the first jump.
            DefectAtom jumper = after.Atoms.Single(atom => atom.Class == DefectAtomClass.Defect);
            Assert.Equal(0, jumper.Position.DistanceTo(before.Core), 9);
            Assert.Equal(3.35, after.Core.DistanceTo(before.Core), 9);
        }
    }

    [Fact]
    public void SchottkyPairIsWrittenInKrogerVinkNotation()
    {
        // Na+ sits on the four face-centred positions, and Cl- on each of these shifted by (½, ½,
        // ½) modulo 1, giving rock salt with 8 atoms per cell.
        double[][] cations = [[0, 0, 0], [0, 0.5, 0.5], [0.5, 0, 0.5], [0.5, 0.5, 0]];
        double[][] anions = [.. cations.Select(p => new[] { (p[0] + 0.5) % 1, (p[1] + 0.5) % 1, (p[2] + 0.5) % 1 })];
        ResultsCell salt = Cubic(5.64, ("Na+", cations), ("Cl-", anions));

        DefectBlock block = Generator.GenerateIonic(salt, new IonicDefectRequest(IonicDefectKind.Schottky) { BlockCells = 2 });

        Assert.Empty(block.Diagnostics);
        // Schottky removes one cation and one anion. The reaction starts from nil, with a prime on
        // the Na vacancy for its negative effective charge and a bullet on the Cl vacancy for its
        // positive one. The block has two atoms fewer than its 4·4·4 cells of 8.
        Assert.Equal("nil -> V_Na' + V_Cl•", block.Ionic.Reaction);
        Assert.Equal(4 * 4 * 4 * 8 - 2, block.Atoms.Count);
    }
}
