/*
 * Works in two stages. Choose fixes, per site, whether its parameterized contacts form a rigid
 * group fitted by TLS or isotropic libration, and which atom of each bond rides. It then makes
 * each anion-to-cation bond copy the choice of the same bond seen from the cation. Evaluate
 * computes everything from one flattened vector under those fixed choices, in this order: frame
 * from the vector's cell, U parts and Debye factors per atom, group fits, corrected bonds and
 * valence sums, group Hirshfeld verdicts, site and mixed-site rows, then the instability indices.
 * Analyze and DifferentialContactDeltas both run this pipeline.
 */
namespace Pelrenia.Results;

using System;
using System.Collections.Generic;
using System.Linq;
using Pelrenia.Math;

/// <summary>
/// The thermal bond analysis of a cell: each bond of the frozen bond-valence shell corrected for the thermal
/// motion (riding, or the libration of a rigid group), the Hirshfeld rigid-bond test, the differential
/// distances at the measurement temperature (Debye model), the corrected bond valence sums and the apparent
/// Debye temperature of each site. Every quantity is evaluated from the flattened vector of the input, so its
/// esd is propagated by re-evaluation.
/// </summary>
public sealed class ThermalBondAnalyzer : IThermalBondAnalyzer
{
    /// <summary>The room temperature the bond valence parameters were fitted at (K).</summary>
    public const double RoomTemperature = 295.0;

    /// <summary>Pauling bond strength (nox/CN, v.u.) from which a cation and its anions are a rigid group.</summary>
    public const double RigidGroupStrength = 1.0;

    /// <summary>The Hirshfeld rigid-bond tolerance (Å²).</summary>
    public const double HirshfeldTolerance = 0.001;

    /// <summary>Degrees per radian: the libration is reported in deg², the screw in Å·deg.</summary>
    private const double Degrees = 180.0 / System.Math.PI;

    private readonly IThermalEsdPropagator esdPropagator;

    /// <param name="esdPropagator">Propagates the esds; defaults to <see cref="ThermalEsdPropagator"/>.</param>
    public ThermalBondAnalyzer(IThermalEsdPropagator esdPropagator = null)
    {
        this.esdPropagator = esdPropagator ?? new ThermalEsdPropagator();
    }

    /// <inheritdoc />
    public ResultsThermalAnalysis Analyze(ResultsThermalInput input, ThermalAnalysisOptions options, ThermalModelChoices frozen = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        options ??= ThermalAnalysisOptions.Default;
        // Frozen choices keep the group and riding models fixed even when the input would choose
        // differently; without them the choices are recomputed from this input.
        ThermalModelChoices choices = frozen ?? Choose(input, options);
        double[] vector = input.ToVector();
        ResultsThermalAnalysis analysis = Evaluate(input, vector, options, choices).Analysis;
        // The callback closes over the same input, options and choices, so a re-evaluation can
        // differ only through the vector it is given; only its Analysis is used.
        esdPropagator.Propagate(input, vector, analysis, v => Evaluate(input, v, options, choices).Analysis);
        return analysis;
    }

    /// <inheritdoc />
    public ThermalModelChoices Choose(ResultsThermalInput input, ThermalAnalysisOptions options)
    {
        ArgumentNullException.ThrowIfNull(input);
        ThermalModelChoices choices = new();
        for (int s = 0; s < input.Sites.Count; s++)
        {
            ThermalValenceSite site = input.Sites[s];
            // members are shell indices of the contacts that carry bond-valence parameters; a null
            // shell gives none.
            List<int> members = Enumerable.Range(0, site.Shell?.Length ?? 0).Where(c => site.Shell[c].HasParameters).ToList();
            // Pauling strength is Nox over the number of parameterized contacts. Nox 4 with 4
            // members gives 1.0, which meets RigidGroupStrength; Nox 2 with 6 gives 0.33 and no
            // group.
            double strength = members.Count > 0 ? (double)site.Nox / members.Count : double.NaN;
            int group = -1;
            if (site.Nox > 0 && members.Count >= 3 && strength >= RigidGroupStrength)
            {
                bool anisotropic = Atom(input, site.Atom).Uanis != null
                    && members.All(c => Atom(input, input.Sites[site.Shell[c].NeighborSite].Atom).Uanis != null);
                // Counts U components: six per atom when the centre and every member are
                // anisotropic, otherwise one per atom. Three anisotropic members give 6·4 = 24.
                int data = anisotropic ? 6 * (members.Count + 1) : members.Count + 1;
                ThermalModelChoices.GroupChoice choice = new()
                {
                    Site = s,
                    Members = members,
                    PaulingStrength = strength,
                    DataCount = data,
                    Weights = Enumerable.Repeat(1.0, members.Count + 1).ToArray(),
                    Model = anisotropic && data >= 20 ? ThermalBondModel.Tls : ThermalBondModel.IsotropicLibration,
                };
                if (choice.Model == ThermalBondModel.IsotropicLibration && anisotropic)
                    choice.Notes.Add("fewer U components than the 20 TLS parameters: isotropic libration");
                // group is the index this site's group will have in choices.Groups, so the bond
                // choices below can point at it; -1 means no group.
                group = choices.Groups.Count;
                choices.Groups.Add(choice);
            }

            for (int c = 0; c < (site.Shell?.Length ?? 0); c++)
            {
                ThermalContact contact = site.Shell[c];
                if (!contact.HasParameters)
                    continue;
                double centralMass = site.Mass;
                double neighborMass = NeighborMass(input, contact);
                // The neighbour rides unless it is strictly heavier, so equal masses or a NaN mass
                // make it ride. GroupMember is the contact's position in Members, which is also
                // its index in the distances the group fit returns.
                choices.Bonds[(s, c)] = new ThermalModelChoices.BondChoice
                {
                    NeighborRides = !(neighborMass > centralMass),
                    Group = group,
                    GroupMember = group < 0 ? -1 : choices.Groups[group].Members.IndexOf(c),
                };
            }
        }

        // A bond seen from the anion takes the model of the same bond seen from the cation.
        double[] vector = input.ToVector();
        // Built from the input's own cell, not the vector. A null frame (degenerate cell) leaves
        // every bond with the choice made above.
        AdpFrame frame = AdpFrame.Create(input.Cell[0], input.Cell[1], input.Cell[2], input.Cell[3], input.Cell[4], input.Cell[5], input.LatticeCode ?? 0);
        // ToList takes a snapshot because the loop overwrites entries of choices.Bonds.
        foreach (KeyValuePair<(int Site, int Neighbor), ThermalModelChoices.BondChoice> bond in choices.Bonds.ToList())
        {
            (int s, int c) = bond.Key;
            ThermalContact contact = input.Sites[s].Shell[c];
            // Only bonds from an anion site (Nox < 0) to a cation site (Nox > 0) are remapped.
            if (frame == null || input.Sites[s].Nox >= 0 || input.Sites[contact.NeighborSite].Nox <= 0)
                continue;
            double d = Length(BondVector(frame, input, vector, s, contact));
            ThermalContact[] shell = input.Sites[contact.NeighborSite].Shell ?? [];
            // The cation's contact is the first parameterized one pointing back to site s whose
            // length agrees within 1e-4. Two bonds of equal length between the same sites
            // therefore map to the same contact.
            int match = Array.FindIndex(shell, k => k.HasParameters && k.NeighborSite == s
                && System.Math.Abs(Length(BondVector(frame, input, vector, contact.NeighborSite, k)) - d) < 1e-4);
            if (match >= 0 && choices.Bonds.TryGetValue((contact.NeighborSite, match), out ThermalModelChoices.BondChoice cation))
            {
                choices.AnionSide[(s, c)] = (contact.NeighborSite, match);
                // The bond takes the cation's group and member index. Since the roles are swapped,
                // negating NeighborRides keeps the same physical atom as the rider.
                choices.Bonds[(s, c)] = new ThermalModelChoices.BondChoice
                {
                    NeighborRides = !cation.NeighborRides,
                    Group = cation.Group,
                    GroupMember = cation.GroupMember,
                };
            }
        }

        // Sites that share one atom index form a mixed site; single sites are left out.
        foreach (IGrouping<int, int> mixed in Enumerable.Range(0, input.Sites.Count).GroupBy(s => input.Sites[s].Atom).Where(g => g.Count() > 1))
            choices.MixedGroups.Add(mixed.ToList());
        return choices;
    }

    /// <inheritdoc />
    public ThermalContactDeltas DifferentialContactDeltas(ResultsThermalInput input, ThermalAnalysisOptions options)
    {
        ArgumentNullException.ThrowIfNull(input);
        options ??= ThermalAnalysisOptions.Default;
        // Here the choices are always recomputed from the input, never frozen.
        ThermalModelChoices choices = Choose(input, options);
        (ResultsThermalAnalysis analysis, double[][] delta, List<(int Central, int Neighbor)> contacts) =
            Evaluate(input, input.ToVector(), options, choices);
        return new ThermalContactDeltas(delta, analysis, contacts, choices.MixedGroups.Select(g => g.ToArray()).ToList());
    }

    /// <summary>The whole analysis at one flattened vector of positions, U and cell.</summary>
    private static (ResultsThermalAnalysis Analysis, double[][] Delta, List<(int Central, int Neighbor)> Contacts) Evaluate(
        ResultsThermalInput input, double[] vector, ThermalAnalysisOptions options, ThermalModelChoices choices)
    {
        ResultsThermalAnalysis analysis = new()
        {
            TemperatureK = options.TemperatureK,
            TemperatureSource = options.TemperatureSource ?? string.Empty,
            HasDecomposition = options.Decomposition?.IsDeclared ?? false,
        };
        // Every shell contact starts at NaN. Only contacts that are evaluated below get a value,
        // and that value stays NaN without a temperature.
        double[][] delta = input.Sites.Select(s => Enumerable.Repeat(double.NaN, s.Shell?.Length ?? 0).ToArray()).ToArray();
        List<(int Central, int Neighbor)> contacts = new();
        int cellIndex = input.CellIndex;
        // The frame comes from the cell entries of the vector, so a change of the cell in the
        // vector reaches every distance and every U conversion.
        AdpFrame frame = AdpFrame.Create(vector[cellIndex], vector[cellIndex + 1], vector[cellIndex + 2],
            vector[cellIndex + 3], vector[cellIndex + 4], vector[cellIndex + 5], input.LatticeCode ?? 0);
        if (frame == null)
        {
            analysis.Notes.Add("The cell is degenerate: no thermal analysis.");
            return (analysis, delta, contacts);
        }

        double temperature = options.TemperatureK ?? double.NaN;
        // Differential quantities need a finite, positive temperature; otherwise they are NaN.
        bool differential = temperature > 0 && double.IsFinite(temperature);

        // The parts of the U of every atom, and the factor that leaves only the motion beyond 295 K.
        AdpParts[] parts = new AdpParts[input.Atoms.Count];
        double[] debye = new double[input.Atoms.Count];
        double[] factor = new double[input.Atoms.Count];
        for (int a = 0; a < input.Atoms.Count; a++)
        {
            ThermalAtom atom = input.Atoms[a];
            int u = input.UIndex(a);
            // An anisotropic atom takes six U entries from the vector; an isotropic one takes one
            // entry, which the frame expands.
            double[] total = atom.Uanis != null ? vector[u..(u + 6)] : frame.IsotropicUcif(vector[u]);
            parts[a] = options.Decomposition?.PartsFor(atom.Label, total, frame) ?? AdpParts.AllThermal(total);
            double thermalIso = frame.EquivalentIsotropic(ThermalEffectiveU.For(ThermalCalculation.Debye, parts[a]));
            debye[a] = differential ? DebyeMethods.ApparentDebyeTemperature(thermalIso, temperature, atom.Mass) : double.NaN;
            // factor is 1 − DebyeU(295 K)/DebyeU(T): if DebyeU at T is twice its value at 295 K,
            // the factor is 1 − 1/2 = 0.5.
            factor[a] = 1.0 - DebyeMethods.DebyeU(RoomTemperature, debye[a], atom.Mass) / DebyeMethods.DebyeU(temperature, debye[a], atom.Mass);
        }

        // The Cartesian U of one atom at one of its positions, for the chosen kind of U. A
        // position index past the atom's list uses the identity rotation.
        double[,] UCart(int atom, int position, ThermalCalculation calculation)
        {
            double[] ucif = ThermalEffectiveU.For(calculation, parts[atom], factor[atom]);
            List<ThermalPosition> positions = input.Atoms[atom].Positions;
            return frame.CartAtPosition(ucif, position < positions.Count ? positions[position].Rotation : AdpFrame.Identity);
        }

        // Group fits with the U of the distances and with the differential U.
        Dictionary<int, double[]> groupCorrected = new();
        Dictionary<int, double[]> groupDifferential = new();
        for (int g = 0; g < choices.Groups.Count; g++)
        {
            ThermalModelChoices.GroupChoice choice = choices.Groups[g];
            ThermalValenceSite site = input.Sites[choice.Site];
            // The centre sits at r = 0 with position 0. Each member appends its bond vector and
            // the neighbour's atom and position, so r and members stay index-aligned.
            List<double[]> r = [new double[3]];
            List<(int Atom, int Position)> members = [(site.Atom, 0)];
            foreach (int c in choice.Members)
            {
                ThermalContact contact = site.Shell[c];
                r.Add(BondVector(frame, input, vector, choice.Site, contact));
                members.Add((input.Sites[contact.NeighborSite].Atom, contact.PositionIndex));
            }

            ResultsRigidGroup reported = new()
            {
                CentralLabel = site.Label,
                Model = choice.Model,
                PaulingStrength = choice.PaulingStrength,
                DataCount = choice.DataCount,
                Weights = choice.WeightsLabel,
                Note = choice.Notes.Count > 0 ? string.Join("; ", choice.Notes) : null,
            };
            reported.MemberLabels.AddRange(choice.Members.Select(c => site.Shell[c].Label));
            // uGroup[0] is the centre; member i (i ≥ 1) has the label MemberLabels[i − 1].
            List<double[,]> uGroup = members.Select(m => UCart(m.Atom, m.Position, ThermalCalculation.Distance)).ToList();
            // Weak rigid-group test: an anion of the group moves at least as much as its cation.
            reported.WeakTestViolations.AddRange(Enumerable.Range(1, members.Count - 1)
                .Where(i => Trace(uGroup[i]) < Trace(uGroup[0])).Select(i => reported.MemberLabels[i - 1]));
            // The fit with Distance U fills the reported group. The differential fit passes null,
            // so it only gives distances.
            groupCorrected[g] = Libration(r, uGroup, choice, reported);
            if (differential)
                groupDifferential[g] = Libration(r, members.Select(m => UCart(m.Atom, m.Position, ThermalCalculation.Differential)).ToList(), choice, null);
            analysis.Groups.Add(reported);
        }

        // A member label that also appears in another group is listed as shared; labels, not site
        // indices, are compared.
        foreach (ResultsRigidGroup group in analysis.Groups)
            group.SharedAnions.AddRange(group.MemberLabels.Where(label => analysis.Groups.Any(other => other != group && other.MemberLabels.Contains(label))));

        // Every bond of the shell.
        double[] sumCorrected = new double[input.Sites.Count];
        double[] sumDifferential = new double[input.Sites.Count];
        for (int s = 0; s < input.Sites.Count; s++)
        {
            ThermalValenceSite site = input.Sites[s];
            bool parameterized = false;
            for (int c = 0; c < (site.Shell?.Length ?? 0); c++)
            {
                ThermalContact contact = site.Shell[c];
                // A contact without parameters or without a bond choice adds nothing to the sums
                // and gets no delta.
                if (!contact.HasParameters || !choices.Bonds.TryGetValue((s, c), out ThermalModelChoices.BondChoice choice))
                    continue;

                int neighborAtom = input.Sites[contact.NeighborSite].Atom;
                double[] v = BondVector(frame, input, vector, s, contact);
                double d = Length(v);
                // n is the unit bond vector; a bond of zero length gives NaN components.
                double[] n = [v[0] / d, v[1] / d, v[2] / d];

                double Riding(ThermalCalculation calculation)
                {
                    double perpA = Perpendicular(n, UCart(site.Atom, 0, calculation));
                    double perpB = Perpendicular(n, UCart(neighborAtom, contact.PositionIndex, calculation));
                    // Half the riding term is added to d. The rider's perpendicular displacement
                    // is passed first, and NeighborRides decides whether the rider is the
                    // neighbour or the centre.
                    return choice.NeighborRides
                        ? d + ThermalCorrections.Riding(d, perpB, perpA) / 2
                        : d + ThermalCorrections.Riding(d, perpA, perpB) / 2;
                }

                double riding = Riding(ThermalCalculation.Distance);
                // A group bond uses its member's libration-corrected length; the riding value is
                // still reported beside it.
                double corrected = choice.Group >= 0 ? groupCorrected[choice.Group][choice.GroupMember] : riding;
                double correctedDifferential = !differential ? double.NaN
                    : choice.Group >= 0 ? groupDifferential[choice.Group][choice.GroupMember] : Riding(ThermalCalculation.Differential);
                bool anisotropic = input.Atoms[site.Atom].Uanis != null && input.Atoms[neighborAtom].Uanis != null;
                // Two rigid-bond deltas along n, from the total and the separated U. Both are
                // shown only when both atoms are anisotropic, and only the separated one decides
                // HirshfeldPassed.
                double hirshfeld = ThermalCorrections.HirshfeldDelta(n, UCart(site.Atom, 0, ThermalCalculation.HirshfeldTotal), UCart(neighborAtom, contact.PositionIndex, ThermalCalculation.HirshfeldTotal));
                double separated = ThermalCorrections.HirshfeldDelta(n, UCart(site.Atom, 0, ThermalCalculation.HirshfeldSeparated), UCart(neighborAtom, contact.PositionIndex, ThermalCalculation.HirshfeldSeparated));

                // delta is the differential shift from the uncorrected distance. It is NaN without
                // a temperature.
                delta[s][c] = correctedDifferential - d;
                double occupation = input.Sites[contact.NeighborSite].Occupation;
                // Bond valence exp((R0 − R)/b), weighted by the neighbour's occupation: R0 = 1.8,
                // R = 1.9 and b = 0.37 give exp(−0.27) ≈ 0.76.
                sumCorrected[s] += occupation * System.Math.Exp((contact.R0 - corrected) / contact.BParameter);
                sumDifferential[s] += occupation * System.Math.Exp((contact.R0 - correctedDifferential) / contact.BParameter);
                parameterized = true;
                // Sites with Nox ≤ 0 still get their sums but add no bond rows, so bond rows come
                // only from cation sites.
                if (site.Nox <= 0)
                    continue;

                analysis.Bonds.Add(new ResultsThermalBond
                {
                    CentralLabel = site.Label,
                    NeighborLabel = contact.Label,
                    Symmetry = contact.Symmetry ?? string.Empty,
                    Pair = contact.Pair,
                    Model = choice.Group >= 0 ? choices.Groups[choice.Group].Model : ThermalBondModel.Riding,
                    GroupIndex = choice.Group,
                    Distance = ThermalQuantity.Of(d),
                    Corrected = ThermalQuantity.Of(corrected),
                    RidingCorrected = ThermalQuantity.Of(riding),
                    RiderLabel = choice.NeighborRides ? contact.Label : site.Label,
                    CorrectedDifferential = ThermalQuantity.Of(correctedDifferential),
                    HirshfeldDelta = new ThermalQuantity { Value = anisotropic ? hirshfeld : double.NaN, Format = "F5" },
                    HirshfeldDeltaSeparated = new ThermalQuantity { Value = anisotropic ? separated : double.NaN, Format = "F5" },
                    HirshfeldTolerance = HirshfeldTolerance,
                    HirshfeldPassed = anisotropic ? System.Math.Abs(separated) <= HirshfeldTolerance : null,
                });
                // contacts is filled alongside analysis.Bonds, so the two lists correspond index
                // by index.
                contacts.Add((s, c));
            }

            // A site with no evaluated bond gets NaN sums, which keeps it out of the instability
            // index.
            if (!parameterized)
            {
                sumCorrected[s] = double.NaN;
                sumDifferential[s] = double.NaN;
            }
        }

        for (int g = 0; g < analysis.Groups.Count; g++)
        {
            // Group index g in analysis.Groups matches choices.Groups because both were filled in
            // the same order. A group passes only if every bond with a verdict passes, and it is
            // null when none has one.
            List<ResultsThermalBond> bonds = analysis.Bonds.Where(b => b.GroupIndex == g && b.HirshfeldPassed.HasValue).ToList();
            analysis.Groups[g].HirshfeldPassed = bonds.Count == 0 ? null : bonds.All(b => b.HirshfeldPassed == true);
        }

        // The sums of every site, then the occupancy-weighted sum of each mixed site.
        List<(double Nox, double Corrected, double Differential)> instability = new();
        for (int s = 0; s < input.Sites.Count; s++)
        {
            ThermalValenceSite site = input.Sites[s];
            // Sites of a mixed group are reported one by one but kept out of the index; their
            // combined row is added below.
            bool mixed = choices.MixedGroups.Any(g => g.Contains(s));
            ResultsThermalSite reported = new()
            {
                Ion = site.Ion,
                Nox = site.Nox,
                IsMixedSite = mixed,
                BondValenceSumCorrected = new ThermalQuantity { Value = sumCorrected[s], Format = "F3" },
                BondValenceSumDifferential = new ThermalQuantity { Value = differential ? sumDifferential[s] : double.NaN, Format = "F3" },
                ApparentDebyeTemperature = new ThermalQuantity { Value = debye[site.Atom], Format = "F0" },
            };
            reported.Labels.Add(site.Label);
            analysis.Sites.Add(reported);
            if (!mixed && double.IsFinite(sumCorrected[s]))
                instability.Add((site.Nox, sumCorrected[s], sumDifferential[s]));
        }

        foreach (List<int> group in choices.MixedGroups)
        {
            double total = group.Sum(s => input.Sites[s].Occupation);
            // Occupancy-weighted mean: occupations 0.6 and 0.4 with sums 2.1 and 2.9 give (1.26 +
            // 1.16)/1.0 = 2.42. A total occupation of zero gives NaN.
            double Weighted(double[] sums) => total > 0 ? group.Sum(s => input.Sites[s].Occupation * sums[s]) / total : double.NaN;
            double nox = total > 0 ? group.Sum(s => input.Sites[s].Occupation * input.Sites[s].Nox) / total : double.NaN;
            ResultsThermalSite reported = new()
            {
                Ion = string.Join("/", group.Select(s => input.Sites[s].Ion)),
                Nox = nox,
                IsMixedSite = true,
                BondValenceSumCorrected = new ThermalQuantity { Value = Weighted(sumCorrected), Format = "F3" },
                BondValenceSumDifferential = new ThermalQuantity { Value = differential ? Weighted(sumDifferential) : double.NaN, Format = "F3" },
                ApparentDebyeTemperature = new ThermalQuantity { Value = debye[input.Sites[group[0]].Atom], Format = "F0" },
            };
            reported.Labels.AddRange(group.Select(s => input.Sites[s].Label));
            analysis.Sites.Add(reported);
            if (double.IsFinite(reported.BondValenceSumCorrected.Value))
                instability.Add((nox, reported.BondValenceSumCorrected.Value, reported.BondValenceSumDifferential.Value));
        }

        // Global instability index: the root mean square deviation of the sums from the magnitude of the oxidation states.
        analysis.GiiCorrected = ThermalQuantity.Of(instability.Count == 0 ? double.NaN
            : System.Math.Sqrt(instability.Average(i => (i.Corrected - System.Math.Abs(i.Nox)) * (i.Corrected - System.Math.Abs(i.Nox)))));
        // Uses the same sites as the corrected index and is NaN without a temperature. In both
        // indices, deviations of 0.1 and 0.3 give √((0.01 + 0.09)/2) ≈ 0.22.
        analysis.GiiDifferential = ThermalQuantity.Of(instability.Count == 0 || !differential ? double.NaN
            : System.Math.Sqrt(instability.Average(i => (i.Differential - System.Math.Abs(i.Nox)) * (i.Differential - System.Math.Abs(i.Nox)))));
        return (analysis, delta, contacts);
    }

    /// <summary>
    /// The libration-corrected distance of every member of a rigid group from the central atom (at r = 0):
    /// d·(1 + l) for the isotropic libration, |r + s| with the Cruickshank displacement s for the TLS model.
    /// The group is reported when <paramref name="reported"/> is given.
    /// </summary>
    private static double[] Libration(List<double[]> r, List<double[,]> u, ThermalModelChoices.GroupChoice choice, ResultsRigidGroup reported)
    {
        double[] corrected = new double[r.Count - 1];
        // The fit's parameters run T at 0–5, L at 6–11 and S from 12 on. Each member's corrected
        // length is |r + s|, with s the Cruickshank shift from L.
        if (choice.Model == ThermalBondModel.Tls)
        {
            // A positive TlsRank is passed as the rank to fit; otherwise null is passed.
            TlsFit fit = ThermalCorrections.FitTls(r, u, choice.Weights, choice.TlsRank > 0 ? choice.TlsRank : null);
            double[,] l = ThermalCorrections.LMatrix(fit.Parameters);
            for (int i = 1; i < r.Count; i++)
            {
                double[] s = ThermalCorrections.Cruickshank(l, r[i]);
                corrected[i - 1] = System.Math.Sqrt(Enumerable.Range(0, 3).Sum(k => (r[i][k] + s[k]) * (r[i][k] + s[k])));
            }

            if (reported != null)
            {
                reported.TlsParameterCount = fit.Rank;
                reported.FitWR = fit.WR;
                reported.Indeterminate.AddRange(fit.Indeterminate);
                reported.T.AddRange(fit.Parameters[..6].Select(p => new ThermalQuantity { Value = p, Format = "F5" }));
                // Degrees turns L from rad² to deg² and S from rad into degrees. LibrationT and
                // LibrationL are the means of entries 0–2 and 6–8.
                reported.L.AddRange(fit.Parameters[6..12].Select(p => new ThermalQuantity { Value = p * Degrees * Degrees, Format = "F3" }));
                reported.S.AddRange(fit.Parameters[12..].Select(p => new ThermalQuantity { Value = p * Degrees, Format = "F4" }));
                reported.LibrationT.Value = (fit.Parameters[0] + fit.Parameters[1] + fit.Parameters[2]) / 3;
                reported.LibrationL.Value = (fit.Parameters[6] + fit.Parameters[7] + fit.Parameters[8]) / 3 * Degrees * Degrees;
            }

            return corrected;
        }

        List<double> distances = r.Select(Length).ToList();
        // Each U is reduced to a third of its trace, and every member is lengthened by the factor
        // 1 + lIso: lIso = 0.002 turns 2.000 into 2.004.
        List<double> uIso = u.Select(t => (t[0, 0] + t[1, 1] + t[2, 2]) / 3).ToList();
        (double tIso, double lIso) = ThermalCorrections.IsotropicLibration(distances, uIso, choice.Weights, choice.ZeroLibration);
        // A negative libration is fitted again with the last argument true, the flag the choice
        // passes as ZeroLibration.
        if (lIso < 0)
            (tIso, lIso) = ThermalCorrections.IsotropicLibration(distances, uIso, choice.Weights, true);
        for (int i = 1; i < r.Count; i++)
            corrected[i - 1] = distances[i] * (1 + lIso);
        if (reported != null)
        {
            reported.LibrationT.Value = tIso;
            reported.LibrationL.Value = lIso * Degrees * Degrees;
            // The isotropic model has two parameters, tIso and lIso.
            reported.TlsParameterCount = 2;
        }

        return corrected;
    }

    private static double Trace(double[,] u) => u[0, 0] + u[1, 1] + u[2, 2];

    /// <summary>The sum of the two mean square displacements perpendicular to the bond, tr(U) - n·U·n.</summary>
    private static double Perpendicular(double[] n, double[,] u) => u[0, 0] + u[1, 1] + u[2, 2] - ThermalCorrections.Project(n, u);

    /// <summary>The fractional position of an atom under one of its positions, moved by a lattice translation.</summary>
    private static double[] Position(ResultsThermalInput input, double[] vector, int atom, int position, int a, int b, int c)
    {
        int i = input.XIndex(atom);
        double[] x = vector[i..(i + 3)];
        List<ThermalPosition> positions = input.Atoms[atom].Positions;
        // A found position applies the row-major 3x3 rotation and the translation, a fixed
        // position replaces the coordinates, and otherwise the raw coordinates stay. The lattice
        // shift (a, b, c) is added last in every case.
        if (position < positions.Count)
        {
            ThermalPosition p = positions[position];
            if (p.Found)
            {
                double[] q = p.Rotation;
                x = [q[0] * x[0] + q[1] * x[1] + q[2] * x[2] + p.Translation[0],
                     q[3] * x[0] + q[4] * x[1] + q[5] * x[2] + p.Translation[1],
                     q[6] * x[0] + q[7] * x[1] + q[8] * x[2] + p.Translation[2]];
            }
            else if (p.Fixed != null)
            {
                x = p.Fixed.ToArray();
            }
        }

        return [x[0] + a, x[1] + b, x[2] + c];
    }

    /// <summary>The Cartesian vector of a contact of a site, from the site to the neighbour, without correction.</summary>
    private static double[] BondVector(AdpFrame frame, ResultsThermalInput input, double[] vector, int site, ThermalContact contact)
    {
        // The centre always uses its first position with no lattice shift; the neighbour uses the
        // contact's position and translation.
        double[] a = frame.ToCartesian(Position(input, vector, input.Sites[site].Atom, 0, 0, 0, 0));
        double[] b = frame.ToCartesian(Position(input, vector, input.Sites[contact.NeighborSite].Atom, contact.PositionIndex, contact.A, contact.B, contact.C));
        return [b[0] - a[0], b[1] - a[1], b[2] - a[2]];
    }

    private static double Length(double[] v) => System.Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);

    private static ThermalAtom Atom(ResultsThermalInput input, int atom) => input.Atoms[atom];

    private static double NeighborMass(ResultsThermalInput input, ThermalContact contact)
    {
        ThermalValenceSite neighbor = input.Sites[contact.NeighborSite];
        // The neighbour site's own mass is used when it is finite; otherwise the mass of its atom
        // is used.
        return double.IsFinite(neighbor.Mass) ? neighbor.Mass : input.Atoms[neighbor.Atom].Mass;
    }
}
