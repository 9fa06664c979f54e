using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using BaseLibrary.Numbers;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;
using Pelrenia.Objects.Atoms;
using Pelrenia.Results;

namespace Pelrenia.Objects.Crystallography;

public static class BondValenceMethods
{
    public const double DefaultCutoff = 3.5;
    public const double ShellGap = 0.5;
    public const double MinBondValence = 0.04; // v.u.
    public const double MetallicShellGapRatio = 1.13;
    private const double MinDistance = 0.4; // shorter contacts do not occur in a real cell
    private const int MaxShift = 5;
    internal const double SameSiteTolerance = 0.001; // A: same occupation, within symmetry noise.
    private const double ShellMatchTolerance = 0.000001; // A: the inferred shell edge against rounded coordinates.
    public const string NoNoxNote = "No oxidation state (nox) written for this atom: the bond valence sum needs it. Coordination and distances are shown.";
    private const double SearchRadiusOverMinDistance = 2;

    /// <summary>Valences and bond-valence sums for one structure loaded from a CIF. The metric tensor
    /// must be the one the table distances were measured with (the cell or the loaded supercell).</summary>
    public static double Compute(IReadOnlyList<BondValenceSite>? sites, iMatrix? g,
        List<ResultsSiteValence> output, double cutoff = DefaultCutoff)
    {
        return Compute(BondValenceTable.Embedded, sites, g, output, cutoff, null);
    }

    /// <summary>Valences and bond-valence sums with an explicitly chosen table of bond valence parameters.</summary>
    public static double Compute(IBondValenceTable table, IReadOnlyList<BondValenceSite>? sites, iMatrix? g,
        List<ResultsSiteValence> output, double cutoff = DefaultCutoff,
        ICoordinationPolyhedraAnalyzer? polyhedra = null, byte lattice = 0)
    {
        return Compute(table, sites, g, output, cutoff, null, polyhedra, lattice);
    }

    /// <summary>The coordination shell of every atom, captured so that it can be reused later.</summary>
    public static FrozenValenceShell Freeze(IReadOnlyList<BondValenceSite>? sites, iMatrix? g,
        double cutoff = DefaultCutoff)
    {
        return Freeze(BondValenceTable.Embedded, sites, g, cutoff);
    }

    /// <summary>The coordination shell of every atom, captured with an explicitly chosen table.</summary>
    public static FrozenValenceShell Freeze(IBondValenceTable table, IReadOnlyList<BondValenceSite>? sites,
        iMatrix? g, double cutoff = DefaultCutoff)
    {
        // One slot per site. It stays null for atoms without positions, atoms with nox 0, and
        // atoms without contacts.
        var shells = new List<FrozenContact>?[sites?.Count ?? 0];
        // Only the shells are kept; the valences themselves are discarded.
        Compute(table, sites, g, new List<ResultsSiteValence>(), cutoff, shells, null, 0);
        // The shells are copied to arrays. Null stays null for atoms without a shell.
        return new FrozenValenceShell(cutoff,
            shells.Select(s => s?.ToArray()).ToArray());
    }

    /// <summary>
    /// Valences and bond-valence sums for one structure loaded from a CIF.
    /// </summary>
    /// <param name="sites">The atoms: element, nox and fractional coordinates. May be null or empty.</param>
    /// <param name="g">The metric tensor of the cell, or of the loaded supercell when it was expanded: distances are measured in it.</param>
    /// <param name="output">One entry per atom with positions and one per group of mixed occupancy is added here.</param>
    /// <param name="cutoff">The coordination search cut-off in A; grown for contacts whose bond lengths reach further.</param>
    /// <param name="polyhedra">Builds the coordination polyhedra of the sites, when given.</param>
    /// <returns>The root mean square of the deviations of the bond valence sums. NaN without a sum or a metric tensor.</returns>
    public static double Compute(IReadOnlyList<BondValenceSite>? sites, iMatrix? g,
        List<ResultsSiteValence> output, double cutoff, ICoordinationPolyhedraAnalyzer? polyhedra)
    {
        return Compute(BondValenceTable.Embedded, sites, g, output, cutoff, null, polyhedra, 0);
    }

    public static double Compute(IReadOnlyList<BondValenceSite>? sites, iMatrix? g,
        List<ResultsSiteValence> output, double cutoff, ICoordinationPolyhedraAnalyzer? polyhedra, byte lattice)
    {
        return Compute(BondValenceTable.Embedded, sites, g, output, cutoff, null, polyhedra, lattice);
    }

    private static double Compute(IBondValenceTable table, IReadOnlyList<BondValenceSite>? sites, iMatrix? g,
        List<ResultsSiteValence> output, double cutoff, List<FrozenContact>?[]? shells,
        ICoordinationPolyhedraAnalyzer? polyhedra, byte lattice)
    {
        // The output is cleared even when the method returns NaN, so no stale entries remain.
        output.Clear();
        if (sites is null || sites.Count == 0 || g is null)
        {
            return double.NaN;
        }

        // The shortest cell edge; the image shift is counted in it.
        double minEdge = System.Math.Min(System.Math.Sqrt(g[0, 0]),
            System.Math.Min(System.Math.Sqrt(g[1, 1]), System.Math.Sqrt(g[2, 2])));
        // The negated test also catches NaN from the square root of a negative diagonal, as well
        // as a zero edge.
        if (!(minEdge > 0))
        {
            return double.NaN;
        }

        // The image shift is counted on the shortest edge and capped at MaxShift. For example, a
        // cutoff of 3.5 A on a 3.0 A edge gives ceil(1.17) + 1 = 3 cells in each direction.
        int shift = System.Math.Min((int)System.Math.Ceiling(cutoff / minEdge) + 1, MaxShift);
        var perAtom = new ResultsSiteValence[sites.Count];
        var perSiteShells = new List<ShellSite>?[sites.Count];
        for (int i = 0; i < sites.Count; i++)
        {
            var site = sites[i];
            // Such atoms get no output entry. Their null in perAtom makes every later pass skip
            // them.
            if (site.Site.Positions is null || site.Site.Positions.Length == 0)
            {
                continue;
            }

            var entry = new ResultsSiteValence { Ion = site.Site.Type, Nox = site.Nox, Cutoff = cutoff };
            entry.Labels.Add(site.Site.Label);
            perAtom[i] = entry;
            output.Add(entry);
            // Without nox there is no bond valence sum, only a geometric shell.
            if (site.Nox == 0)
            {
                entry.Note = NoNoxNote;
                perSiteShells[i] = ComputeShellWithoutNox(table, i, sites, g, cutoff, minEdge, entry);
            }
        }

        // Contacts without bond valence parameters are cut at their first distance gap; for a cation
        // that edge bounds the untabulated contacts of its shell.
        var bonded = new List<Contact>[sites.Count];
        // Every cation's gap edge is filled in a separate pass before any ComputeSite call. An
        // anion reads its cation partner's edge, so that edge must already exist whatever the site
        // order.
        var stiffAt = new double[sites.Count];
        // NaN marks "no edge": the later comparison with NaN is false, so untabulated contacts of
        // such a cation never enter a shell.
        Array.Fill(stiffAt, Double.NaN);
        for (int i = 0; i < sites.Count; i++)
        {
            // Atoms with nox 0 already have their shell from ComputeShellWithoutNox.
            if (perAtom[i] is null || sites[i].Nox == 0)
            {
                continue;
            }

            var contacts = Contacts(table, i, sites, g, cutoff, shift, minEdge, perAtom[i]!);
            bonded[i] = contacts;
            var withoutParameters = contacts.FindAll(c => !c.HasParameters);
            if (sites[i].Nox > 0 && withoutParameters.Count > 0)
            {
                // GapShellCount returns at least 1, and this list is non-empty, so the index is
                // valid. The edge is the distance of the last contact before the first gap.
                stiffAt[i] = withoutParameters[GapShellCount(withoutParameters) - 1].Distance;
            }
        }

        for (int i = 0; i < sites.Count; i++)
        {
            if (perAtom[i] is not null && sites[i].Nox != 0)
            {
                ComputeSite(i, sites, bonded[i], cutoff, perAtom[i]!, stiffAt, shells, perSiteShells);
            }
        }

        // Atoms sharing one position form a mixed site with one weighted valence and one shell.
        var inMixed = new bool[sites.Count];
        var mixedShells = new List<(ResultsSiteValence Entry, int Start, List<ShellSite> Shell)>();
        for (int i = 0; i < sites.Count; i++)
        {
            if (inMixed[i] || perAtom[i] is null)
            {
                continue;
            }

            var group = new List<int> { i };
            for (int j = i + 1; j < sites.Count; j++)
            {
                // Only the first position of each atom is compared, and always against the group's
                // first member i.
                if (perAtom[j] is not null && SameSite(sites[i].Site.Positions![0], sites[j].Site.Positions![0]))
                {
                    group.Add(j);
                }
            }

            if (group.Count < 2)
            {
                continue;
            }

            foreach (int member in group)
            {
                inMixed[member] = true;
            }

            double totalOccupation = group.Sum(k => sites[k].Occupation);
            var entry = new ResultsSiteValence { IsMixedSite = true, Cutoff = cutoff };
            entry.Ion = string.Join(",", group.Select(k => sites[k].Site.Type));
            entry.Labels.AddRange(group.Select(k => sites[k].Site.Label).Distinct());
            // The negated comparison also rejects a NaN total and prevents a division by zero.
            if (!(totalOccupation > 0) || group.Any(k => !double.IsFinite(perAtom[k].BondValenceSum)))
            {
                // A mixture without a bond valence sum has no valence of its own either.
                entry.Note = "Some atoms of this mixed site have no bond valence sum.";
            }
            else
            {
                // Occupation-weighted means.
                entry.Nox = group.Sum(k => sites[k].Occupation * sites[k].Nox) / totalOccupation;
                // Worked example: Fe (nox 3, occupation 0.6, sum 2.9) with Mg (nox 2, occupation
                // 0.4, sum 2.1) gives nox 2.6 and sum 2.58.
                entry.BondValenceSum = group.Sum(k => sites[k].Occupation * perAtom[k].BondValenceSum) / totalOccupation;
            }

            // The union of the members' shells, each image counted once.
            var union = group.SelectMany(k => perSiteShells[k] ?? []).ToList();
            var distinct = new List<ShellSite>();
            if (union.Count > 0)
            {
                var firsts = FirstContactPerSite(union.Count, k => (union[k].SiteIndex, union[k].PositionIndex,
                    union[k].A, union[k].B, union[k].C), sites);
                FillShell(entry, firsts.Select(k => union[k].Distance).OrderBy(d => d).ToList());
                // The union mixes the neighbor lists of several members, so no neighbor index
                // applies; -1 is used.
                distinct = firsts.Select(k => union[k] with { NeighborIndex = -1 }).OrderBy(s => s.Distance).ToList();
            }
            mixedShells.Add((entry, group[0], distinct));
            output.Add(entry);
        }

        double sumOfSquares = 0;
        int count = 0;
        foreach (var entry in output)
        {
            if (!double.IsFinite(entry.BondValenceSum))
            {
                continue;
            }

            // The mixed site's own sum counts once, instead of each of its constituents.
            if (entry.IsMixedSite || !IsInMixedGroup(entry, output))
            {
                sumOfSquares += entry.Deviation * entry.Deviation;
                count++;
            }
        }

        if (polyhedra is not null)
        {
            // Mixed sites get their polyhedron from their combined shell.
            FillPolyhedra(polyhedra, sites, g, lattice, perAtom, inMixed, perSiteShells, mixedShells);
        }

        // Root mean square example: deviations 0.1 and -0.2 give sqrt((0.01 + 0.04) / 2) = 0.158.
        return count > 0 ? System.Math.Sqrt(sumOfSquares / count) : double.NaN;
    }

    /// <summary>
    /// Builds the coordination polyhedron of every single site and of every mixed site from its shell.
    /// </summary>
    private static void FillPolyhedra(ICoordinationPolyhedraAnalyzer polyhedra, IReadOnlyList<BondValenceSite> sites,
        iMatrix g, byte lattice, ResultsSiteValence?[] perAtom, bool[] inMixed,
        List<ShellSite>?[] perSiteShells, List<(ResultsSiteValence Entry, int Start, List<ShellSite> Shell)> mixedShells)
    {
        for (int i = 0; i < sites.Count; i++)
        {
            if (perAtom[i] is null || inMixed[i])
            {
                continue;
            }

            // The first position serves as the center, the same one the contact search was
            // measured from.
            polyhedra.Fill(perAtom[i]!, sites[i].Site.Positions![0],
                Neighbors(perSiteShells[i] ?? [], sites), g, lattice);
        }

        foreach (var m in mixedShells)
        {
            polyhedra.Fill(m.Entry, sites[m.Start].Site.Positions![0], Neighbors(m.Shell, sites), g, lattice);
        }
    }

    private static List<PolyhedronNeighbor> Neighbors(List<ShellSite> shell, IReadOnlyList<BondValenceSite> sites)
    {
        return shell.Select(s =>
        {
            var site = sites[s.SiteIndex].Site;
            // The neighbor's fractional position is moved by its cell shift.
            double[] position = site.Positions![s.PositionIndex];
            return new PolyhedronNeighbor(site.Label,
                [position[0] + s.A, position[1] + s.B, position[2] + s.C], s.Distance, s.NeighborIndex);
        }).ToList();
    }

    /// <summary>
    /// The distance at which the bond valence drops to MinBondValence: r0 - b * ln(Vmin).
    /// </summary>
    public static double MaxBondDistance(double r0, double b) => r0 - b * System.Math.Log(MinBondValence);

    /// <summary>
    /// The number of contacts before the first gap of at least ShellGap; the contacts are sorted by distance.
    /// </summary>
    private static int GapShellCount(List<Contact> contacts)
    {
        // Starting at 1 always keeps the nearest contact. For distances 2.0, 2.1, 2.4, 3.0 the
        // gaps are 0.1, 0.3 and 0.6, so 3 contacts are counted. Callers pass only non-empty lists.
        int n = 1;
        while (n < contacts.Count && contacts[n].Distance - contacts[n - 1].Distance < ShellGap)
        {
            n++;
        }

        return n;
    }

    /// <summary>
    /// Every bonded image of site i, in the cell placed at the origin, the nearest first.
    /// </summary>
    private static List<Contact> Contacts(IBondValenceTable table, int i, IReadOnlyList<BondValenceSite> sites, iMatrix g,
        double cutoff, int shift, double minEdge, ResultsSiteValence entry)
    {
        var site = sites[i];
        double[] center = site.Site.Positions![0];
        var contacts = new List<Contact>();
        // The search reaches as far as the longest bond any tabulated partner allows, and the image
        // shift grows with it.
        double maxBond = cutoff;
        for (int j = 0; j < sites.Count; j++)
        {
            var other = sites[j];
            // This pass only widens the reach. Untabulated pairs and nox 0 partners do not change
            // it.
            if (System.Math.Sign(other.Nox) == System.Math.Sign(site.Nox) || other.Nox == 0 || other.Site.Positions is null)
            {
                continue;
            }

            string cation, anion;
            int cationNox, anionNox;
            if (site.Nox > 0)
            {
                cation = site.Element; cationNox = site.Nox;
                anion = other.Element; anionNox = other.Nox;
            }
            else
            {
                cation = other.Element; cationNox = other.Nox;
                anion = site.Element; anionNox = site.Nox;
            }

            if (table.TryGet(cation, cationNox, anion, anionNox, out double r0, out double b))
            {
                maxBond = System.Math.Max(maxBond, MaxBondDistance(r0, b));
            }
        }

        if (maxBond > cutoff)
        {
            // The shift is recomputed because the longest tabulated bond can exceed the cutoff,
            // but it is still capped at MaxShift.
            shift = ShiftFor(maxBond, minEdge);
        }

        for (int j = 0; j < sites.Count; j++)
        {
            var other = sites[j];
            if (System.Math.Sign(other.Nox) == System.Math.Sign(site.Nox) || other.Site.Positions is null)
            {
                continue;
            }

            // Neighbors without nox are only listed by label. They add no contact and no valence.
            if (other.Nox == 0)
            {
                if (IsWithin(other, center, g, cutoff, shift))
                {
                    entry.NeighborsWithoutNox.Add(other.Site.Label);
                }

                continue;
            }

            string cation, anion;
            int cationNox, anionNox;
            if (site.Nox > 0)
            {
                cation = site.Element; cationNox = site.Nox;
                anion = other.Element; anionNox = other.Nox;
            }
            else
            {
                cation = other.Element; cationNox = other.Nox;
                anion = site.Element; anionNox = site.Nox;
            }

            bool parametric = table.TryGet(cation, cationNox, anion, anionNox, out double r0, out double b);
            // A tabulated pair is searched as far as its bond can reach, any other pair up to the cutoff.
            double limit = parametric ? System.Math.Max(cutoff, MaxBondDistance(r0, b)) : cutoff;
            // anionNox is negative, so its negation prints the charge as a positive number after
            // the element.
            string pair = $"{cation}{cationNox}+/{anion}{-anionNox}-";
            for (int k = 0; k < other.Site.Positions.Length; k++)
            {
                double[] position = other.Site.Positions[k];
                for (int a = -shift; a <= shift; a++)
                for (int b0 = -shift; b0 <= shift; b0++)
                for (int c = -shift; c <= shift; c++)
                {
                    // QuadraticForm with the metric tensor turns a fractional difference into a
                    // squared length in A.
                    double r = System.Math.Sqrt(CrystallographyMethods.QuadraticForm(
                        new[] { position[0] + a - center[0], position[1] + b0 - center[1], position[2] + c - center[2] }, g));
                    // MinDistance rejects coincident points, including an image at zero distance.
                    if (r < MinDistance || r > limit)
                    {
                        continue;
                    }

                    contacts.Add(new Contact(r, other.Site.Label, other.Occupation, parametric, r0, b, pair,
                        j, k, a, b0, c));
                }
            }
        }

        contacts.Sort((x, y) => x.Distance.CompareTo(y.Distance));
        return contacts;
    }

    private readonly record struct Contact(double Distance, string Label, double Occupation, bool HasParameters,
        double R0, double B, string Pair, int SiteIndex, int PositionIndex, int A, int Bb, int C);

    /// <summary>
    /// One atom of a coordination shell: its distance, its site and position, its cell shift, and its
    /// index among the neighbors with bond valence parameters (-1 for none).
    /// </summary>
    private readonly record struct ShellSite(double Distance, int SiteIndex, int PositionIndex, int A, int B, int C,
        int NeighborIndex);

    private static void ComputeSite(int i, IReadOnlyList<BondValenceSite> sites, List<Contact> contacts,
        double cutoff, ResultsSiteValence entry, double[] noParameterShellMax, List<FrozenContact>?[]? shells,
        List<ShellSite>?[] perSiteShells)
    {
        var site = sites[i];
        var missing = new SortedSet<string>(StringComparer.Ordinal);
        if (contacts.Count == 0)
        {
            entry.Note = $"No counter-ion within {cutoff.ToString("F1", CultureInfo.InvariantCulture)} A.";
            return;
        }

        // A tabulated contact is in the shell while its valence reaches MinBondValence; any other one up to
        // the gap edge of the untabulated contacts of the cation (the site itself, or the partner of an anion).
        var shellContacts = contacts.FindAll(c => c.HasParameters
            ? c.Distance <= MaxBondDistance(c.R0, c.B) + ShellMatchTolerance
            : c.Distance <= noParameterShellMax[site.Nox > 0 ? i : c.SiteIndex] + ShellMatchTolerance);
        // No contact met its criterion, so the shell falls back to the first distance gap of all
        // contacts.
        if (shellContacts.Count == 0)
        {
            shellContacts = contacts.GetRange(0, GapShellCount(contacts));
            entry.Note = site.Nox > 0
                ? "No contact reaches the minimum bond valence of " + MinBondValence.ToString(CultureInfo.InvariantCulture) + " v.u.; the shell was cut at the first distance gap instead."
                : "Not in the coordination shell of any cation; the shell was cut at the first distance gap instead.";
        }

        if (shells is not null)
        {
            // The frozen shell keeps every shell contact, including coinciding images, so it can
            // be summed again the same way.
            shells[i] = shellContacts.Select(c => new FrozenContact(c.SiteIndex, c.PositionIndex, c.A, c.Bb, c.C,
                c.HasParameters, c.R0, c.B, c.Pair, c.Label)).ToList();
        }

        // Coinciding images count once in the shell.
        var firsts = FirstContactPerSite(shellContacts.Count, k => (shellContacts[k].SiteIndex, shellContacts[k].PositionIndex,
            shellContacts[k].A, shellContacts[k].Bb, shellContacts[k].C), sites);
        var stiff = new int[shellContacts.Count];
        int stiffs = 0;
        for (int k = 0; k < shellContacts.Count; k++)
        {
            // Tabulated contacts are numbered in shell order, the same order in which
            // entry.Neighbors is filled below. The number is therefore the index of the matching
            // neighbor entry, and -1 marks an untabulated contact.
            stiff[k] = shellContacts[k].HasParameters ? stiffs++ : -1;
        }

        var shell = new List<double>(firsts.Count);
        var structured = new List<ShellSite>(firsts.Count);
        foreach (int k in firsts)
        {
            var contact = shellContacts[k];
            shell.Add(contact.Distance);
            structured.Add(new ShellSite(contact.Distance, contact.SiteIndex, contact.PositionIndex,
                contact.A, contact.Bb, contact.C, stiff[k]));
        }

        perSiteShells[i] = structured;
        double sum = 0;
        // The sum runs over all shell contacts, not only the deduplicated ones. Coinciding atoms
        // of a mixed neighbor site each add their own occupation-weighted share.
        foreach (var contact in shellContacts)
        {
            if (!contact.HasParameters)
            {
                missing.Add(contact.Pair);
                continue;
            }

            // v = occupation * exp((r0 - r) / b). For example, r0 = 1.9, b = 0.37, r = 1.95 and
            // occupation 0.5 give 0.5 * 0.874 = 0.437 v.u.
            double valence = contact.Occupation * System.Math.Exp((contact.R0 - contact.Distance) / contact.B);
            sum += valence;
            entry.Neighbors.Add(new ResultsSiteValenceNeighbor(contact.Label, contact.Distance, valence));
        }

        FillShell(entry, shell);
        if (site.Nox > 0)
        {
            // The partner for the expected distance: the anion seen most often in the shell, the first
            // listed one on a tie.
            string? partner = null;
            int partnerNox = 0;
            int votes = 0;
            int firstSeen = int.MaxValue;
            foreach (var group in Enumerable.Range(0, shellContacts.Count).GroupBy(k => shellContacts[k].Label))
            {
                // The vote goes to the first site with this label that is an anion. On equal
                // counts the site with the lower index wins, because a later one needs a strictly
                // smaller position.
                int position = sites.ToList().FindIndex(x => x.Site.Label == group.Key && x.Nox < 0);
                int count = group.Count();
                if (position < 0 || count < votes || (count == votes && position >= firstSeen))
                {
                    continue;
                }

                votes = count;
                firstSeen = position;
                partner = sites[position].Element;
                partnerNox = sites[position].Nox;
            }

            if (partner is not null)
            {
                entry.ShannonExpectedDistance = ShannonRadii.ExpectedDistance(site.Element, site.Nox,
                    shell.Count, partner, partnerNox);
            }
        }

        // The bond valence sum is not written when no tabulated bond is in the shell.
        if (missing.Count > 0 && entry.Neighbors.Count == 0)
        {
            entry.Note = AppendNote(entry.Note, "No bond valence parameters for " + string.Join(", ", missing) + ".");
            return;
        }

        entry.BondValenceSum = sum;
        if (missing.Count > 0)
        {
            entry.Note = AppendNote(entry.Note, "Bonds without bond valence parameters are left out: "
                + string.Join(", ", missing) + ".");
        }
    }

    /// <summary>
    /// Appends a sentence to a note that may not exist yet.
    /// </summary>
    private static string AppendNote(string? note, string text) => note is null ? text : note + " " + text;

    /// <summary>
    /// The shell of an atom without an oxidation state, chosen by inferred bond lengths or, failing
    /// those, by distance alone.
    /// </summary>
    private static List<ShellSite>? ComputeShellWithoutNox(IBondValenceTable table, int i,
        IReadOnlyList<BondValenceSite> sites, iMatrix g, double cutoff, double minEdge, ResultsSiteValence entry)
    {
        var scan = ScanShellWithoutNox(table, i, sites, g, cutoff, minEdge);
        if (scan is not { } result)
        {
            entry.Note = AppendNote(entry.Note, "No atom within " + cutoff.ToString("F1", CultureInfo.InvariantCulture)
                + " A.");
            return null;
        }

        if (result.SearchLimited)
        {
            entry.Note = AppendNote(entry.Note, $"The neighbor search was limited to {MaxShift} cells in each direction.");
        }

        var distances = result.Bonded;
        var firsts = FirstContactPerSite(distances.Count, k => (distances[k].Item2, distances[k].Item3,
            distances[k].Item4, distances[k].Item5, distances[k].Item6), sites);
        FillShell(entry, firsts.Select(k => distances[k].Item1).ToList());
        return firsts.Select(k => new ShellSite(distances[k].Item1, distances[k].Item2, distances[k].Item3,
            distances[k].Item4, distances[k].Item5, distances[k].Item6, -1)).ToList();
    }

    /// <summary>The distance of the farthest atom of the purely geometric shell of site i; NaN when
    /// inferred bond lengths decided the shell or no shell was found.</summary>
    internal static double GeometricShellDistance(int i, IReadOnlyList<BondValenceSite>? sites, iMatrix? g,
        double cutoff = DefaultCutoff)
    {
        return GeometricShellDistance(BondValenceTable.Embedded, i, sites, g, cutoff);
    }

    internal static double GeometricShellDistance(IBondValenceTable table, int i, IReadOnlyList<BondValenceSite>? sites,
        iMatrix? g, double cutoff = DefaultCutoff)
    {
        if (sites is null || i < 0 || i >= sites.Count || g is null)
        {
            return double.NaN;
        }

        double minEdge = System.Math.Min(System.Math.Sqrt(g[0, 0]),
            System.Math.Min(System.Math.Sqrt(g[1, 1]), System.Math.Sqrt(g[2, 2])));
        if (!(minEdge > 0))
        {
            return double.NaN;
        }

        var scan = ScanShellWithoutNox(table, i, sites, g, cutoff, minEdge);
        // NaN is returned when inferred bond lengths decided the shell, since it is then not
        // purely geometric.
        if (scan is null || scan.Value.Inferred || scan.Value.Bonded.Count == 0)
        {
            return double.NaN;
        }

        var distances = scan.Value.Bonded;
        // The list is sorted by distance, so the last entry is the farthest atom of the shell.
        return distances[distances.Count - 1].Item1;
    }

    private readonly record struct ShellWithoutNox(List<(double, int, int, int, int, int)> Bonded, bool Inferred,
        bool SearchLimited);

    private static ShellWithoutNox? ScanShellWithoutNox(IBondValenceTable table, int i, IReadOnlyList<BondValenceSite> sites,
        iMatrix g, double cutoff, double minEdge)
    {
        string element = sites[i].Element;
        var inferredMax = new double[sites.Count];
        // The search reaches at least as far as the longest inferred bond to any site.
        double inferredMaxReach = 0;
        for (int j = 0; j < sites.Count; j++)
        {
            inferredMax[j] = CoordinationShellCriterion.InferredBondDistance(table, element, sites[j].Element);
            if (double.IsFinite(inferredMax[j]))
            {
                inferredMaxReach = System.Math.Max(inferredMaxReach, inferredMax[j]);
            }
        }

        double searchCutoff = System.Math.Max(cutoff, inferredMaxReach);
        int shift = ShiftFor(searchCutoff, minEdge);
        // The image shift grows until some atom is found.
        double dmin = double.PositiveInfinity;
        // The loop ends at the first found atom or at MaxShift, whichever comes first.
        while (true)
        {
            ScanContacts(i, sites, g, shift, double.PositiveInfinity,
                (d, _, _, _, _, _) => { dmin = System.Math.Min(dmin, d); });
            if (double.IsFinite(dmin) || shift >= MaxShift)
            {
                break;
            }

            shift = System.Math.Min(shift + 1, MaxShift);
        }

        if (!double.IsFinite(dmin))
        {
            return null;
        }

        // The shell is chosen among the contacts up to twice the nearest one, or up to the search cutoff
        // when that is farther.
        double radius = System.Math.Max(searchCutoff, SearchRadiusOverMinDistance * dmin);
        // This value is left uncapped so that exceeding MaxShift can be reported as a limited
        // search.
        int radiusShift = (int)System.Math.Ceiling(radius / minEdge) + 1;
        var contacts = new List<(double, int, int, int, int, int)>();
        ScanContacts(i, sites, g, System.Math.Min(radiusShift, MaxShift), radius,
            (d, j, p, a, b, c) => contacts.Add((d, j, p, a, b, c)));
        contacts.Sort((x, y) => x.Item1.CompareTo(y.Item1));
        // A contact is confirmed when it lies within the inferred bond length for its own site's
        // element. Sites without a finite length never confirm a contact.
        var confirmed = contacts.FindAll(c => double.IsFinite(inferredMax[c.Item2]) && c.Item1 <= inferredMax[c.Item2] + ShellMatchTolerance);
        bool inferred = confirmed.Count > 0;
        if (!inferred)
        {
            // Without any inferred bond, the shell is cut by distance alone.
            confirmed = contacts.GetRange(0, CoordinationShellCriterion.GeometricShellCount(contacts.Select(c => c.Item1).ToList()));
        }

        return new ShellWithoutNox(confirmed, inferred, radiusShift > MaxShift);
    }

    /// <summary>The image shift the search walks for a cutoff on the given smallest edge.</summary>
    private static int ShiftFor(double radius, double minEdge)
        => System.Math.Min((int)System.Math.Ceiling(radius / minEdge) + 1, MaxShift);

    /// <summary>
    /// Reports every image of every site between MinDistance and radius from site i.
    /// </summary>
    private static void ScanContacts(int i, IReadOnlyList<BondValenceSite> sites, iMatrix g, int shift, double radius,
        System.Action<double, int, int, int, int, int> add)
    {
        double[] center = sites[i].Site.Positions![0];
        for (int j = 0; j < sites.Count; j++)
        {
            double[][]? positions = sites[j].Site.Positions;
            if (positions is null)
            {
                continue;
            }

            for (int k = 0; k < positions.Length; k++)
            {
                double[] image = positions[k];
                for (int a = -shift; a <= shift; a++)
                for (int b = -shift; b <= shift; b++)
                for (int c = -shift; c <= shift; c++)
                {
                    double distance = System.Math.Sqrt(CrystallographyMethods.QuadraticForm(
                        new[] { image[0] + a - center[0], image[1] + b - center[1], image[2] + c - center[2] }, g));
                    // MinDistance also drops the atom itself, because site i is among the scanned
                    // sites.
                    if (distance < MinDistance || distance > radius)
                    {
                        continue;
                    }

                    add(distance, j, k, a, b, c);
                }
            }
        }
    }

    /// <summary>
    /// Statistical descriptors of the shell: minimum distance, coordination and Baur deviation.
    /// </summary>
    private static void FillShell(ResultsSiteValence entry, List<double> shell)
    {
        // The shell must be non-empty, because Average throws on an empty list. shell[0] is the
        // minimum only because callers pass distances in ascending order.
        double mean = shell.Average();
        entry.MinDistance = shell[0];
        entry.CoordinationNumber = shell.Count;
        entry.MeanDistance = mean;
        // Baur deviation is the mean absolute deviation over the mean. For 1.9, 2.0, 2.1: (0.1 + 0
        // + 0.1) / (3 * 2.0) = 0.033.
        entry.BaurDistortion = shell.Sum(d => System.Math.Abs(d - mean)) / (shell.Count * mean);
    }

    /// <summary>
    /// Indices of the first occurrences of distinct image sites; contacts must be sorted by distance.
    /// </summary>
    internal static List<int> FirstContactPerSite(int count, Func<int, (int Site, int Position, int A, int B, int C)> contactAt,
        IReadOnlyList<BondValenceSite> sites)
    {
        var kept = new List<int>(count);
        var placed = new List<double[]>(count);
        for (int k = 0; k < count; k++)

        {
            var (site, position, a, b, c) = contactAt(k);
            double[] image = sites[site].Site.Positions![position];
            double[] cartesian = { image[0] + a, image[1] + b, image[2] + c };
            // Points are compared as fractional coordinates plus the cell shift, each axis within
            // SameSiteTolerance. Because the list is sorted, the nearest copy is the one kept.
            if (placed.Any(other => SameSite(other, cartesian)))
            {
                continue;
            }

            placed.Add(cartesian);
            kept.Add(k);
        }

        return kept;
    }

    /// <summary>
    /// True when two image sites coincide: fractional coordinates of an occupancy share one ideal
    /// position, only the cif text of the cell can differ slightly.
    /// </summary>
    private static bool SameSite(double[] a, double[] b) =>
        System.Math.Abs(a[0] - b[0]) < SameSiteTolerance
        && System.Math.Abs(a[1] - b[1]) < SameSiteTolerance
        && System.Math.Abs(a[2] - b[2]) < SameSiteTolerance;

    /// <summary>
    /// True when the entry belongs to a mixed group, and is accounted by it.
    /// </summary>
    private static bool IsInMixedGroup(ResultsSiteValence entry, List<ResultsSiteValence> output)
    {
        // Membership is checked through the entry's first label only.
        return output.Any(o => o.IsMixedSite && o.Labels.Contains(entry.Labels[0]));
    }

    /// <summary>
    /// True when some image of the site lies within the cut-off of the point.
    /// </summary>
    private static bool IsWithin(BondValenceSite other, double[] center, iMatrix g, double cutoff, int shift)
    {
        foreach (double[] position in other.Site.Positions!)
        {
            for (int a = -shift; a <= shift; a++)
            for (int b = -shift; b <= shift; b++)
            for (int c = -shift; c <= shift; c++)
            {
                double r = System.Math.Sqrt(CrystallographyMethods.QuadraticForm(
                    new[] { position[0] + a - center[0], position[1] + b - center[1], position[2] + c - center[2] }, g));
                // The search stops at the first image in range.
                if (r >= MinDistance && r <= cutoff)
                {
                    return true;
                }
            }
        }

        return false;
    }
}
