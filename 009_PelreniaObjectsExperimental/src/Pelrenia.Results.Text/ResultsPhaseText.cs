/*
 * Builds the plain-text report of one refined phase: header lines, then tab-separated tables, each
 * written only when its data exist. GetResultText is the single entry point. It walks the cell,
 * atoms, crystal-chemistry tables, thermal blocks, site contributions and reflections in a fixed
 * order. Atom, reflection and profile or orientation rows go to injected formatters, and the
 * larger blocks go to static helpers that all append to the same StringBuilder. Missing or
 * non-finite numbers are written as a dash, and the finished text is trimmed at both ends before
 * it is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BaseLibrary.Numbers;
using BaseLibrary.Text;
using Pelrenia.Objects;

namespace Pelrenia.Results.Text;

public class ResultsPhaseText : IResultsText<ResultsPhase>
{
    /// <summary>
    /// Shared by every instance and every static helper; each table row passes through its
    /// ChangeIndentation, at level 1 for a section's rows or 2 for rows nested under a sub-header.
    /// </summary>
    protected static readonly PelreniaTextServices pelreniaServices = new();
    /// <summary>
    /// Stripped from both ends of the finished report, so the blank line appended before the atom
    /// positions and any final line break never end the returned text.
    /// </summary>
    protected static readonly char[] trimChar = new char[] { ' ', '\r', '\n', '\t' };

    /// <summary>
    /// Sources of the coordination polyhedra indices, cited in every polyhedra section.
    /// </summary>
    public const string CoordinationPolyhedraSources =
        "Sources: <λ> and σ² Robinson, Gibbs and Ribbe 1971; ECoN Hoppe 1979; S continuous shape measure, Pinsky and Avnir 1998, against the SHAPE reference shapes (cosymlib)";


    /// <summary>
    /// Formatters for the nested items, fixed once in the constructor and used only for reading
    /// afterwards.
    /// </summary>
    private readonly INumberServices numberServices;
    private readonly IResultsText<ResultsObjectsGeneral> resultsObjectsParametersText;
    private readonly IResultsText<ResultsReflection> resultsReflectionText;
    private readonly IResultsText<ResultsAtom> resultsAtomText;

    /// <summary>
    /// Any argument left null is taken from the shared dependency container instead, so callers may
    /// pass none, some or all formatters.
    /// </summary>
    public ResultsPhaseText(INumberServices numberServices = null, IResultsText<ResultsObjectsGeneral> resultsObjectsGeneralText = null, IResultsText<ResultsReflection> resultsReflectionText = null, IResultsText<ResultsAtom> resultsAtomText = null)
    {
        // If the argument is null and the container also yields null, construction stops with
        // ArgumentNullException, so a built instance never holds a null dependency.
        this.numberServices = numberServices ?? BaseLibrary.DependencyInjection.Locator.ConstantContainer.Resolve<INumberServices>() ?? throw new ArgumentNullException(nameof(numberServices));
        this.resultsObjectsParametersText = resultsObjectsGeneralText ?? BaseLibrary.DependencyInjection.Locator.ConstantContainer.Resolve<IResultsText<ResultsObjectsGeneral>>() ?? throw new ArgumentNullException(nameof(resultsObjectsParametersText));

        // Each formatter must be the concrete class of its kind, not just any implementation of
        // the interface; another implementation is rejected with InvalidCastException.
        if (this.resultsObjectsParametersText is not ResultsObjectsGeneralText)
        {
            throw new InvalidCastException(nameof(resultsObjectsParametersText));
        }

        // Reflection rows use the container fallback and type rule just applied to the objects
        // formatter.
        this.resultsReflectionText = resultsReflectionText ?? BaseLibrary.DependencyInjection.Locator.ConstantContainer.Resolve<IResultsText<ResultsReflection>>() ?? throw new ArgumentNullException(nameof(resultsReflectionText));

        // GetResultText later casts this field with 'as' to reach the overload that takes a site
        // count; this check keeps that cast from producing null.
        if (this.resultsReflectionText is not ResultsReflectionText)
        {
            throw new InvalidCastException(nameof(resultsReflectionText));
        }

        this.resultsAtomText = resultsAtomText ?? BaseLibrary.DependencyInjection.Locator.ConstantContainer.Resolve<IResultsText<ResultsAtom>>() ?? throw new ArgumentNullException(nameof(resultsAtomText));

        // The atom formatter is cast to its concrete class when the all-positions section is
        // written, and this check is what makes that cast succeed.
        if (this.resultsAtomText is not ResultsAtomText)
        {
            throw new InvalidCastException(nameof(resultsAtomText));
        }
    }

    /// <summary>
    /// List of the declared parts of U: the atoms that have a static or a static
    /// correlated U, with the Debye temperature and its variable. Each site is listed
    /// once; a part is shown as its full tensor when the atom has an anisotropic one.
    /// </summary>
    private static void AppendUDecomposition(StringBuilder resultText, List<ResultsAtom> atoms)
    {
        // Records the site indices already listed, so atoms sharing a site produce one row only.
        HashSet<int> seen = new();
        // The Add call runs only for atoms that have a decomposition, so an earlier atom without
        // one does not claim the site. Negative site indices skip the set and are always kept.
        // Example: indices 2, 2, -1, all decomposed, give two rows: the first atom on site 2 and
        // the -1 atom.
        List<ResultsAtom> rows = atoms.Where(a => a.HasUDecomposition && (a.SiteIndex < 0 || seen.Add(a.SiteIndex))).ToList();

        // Isotropic value, or a dash when it has none.
        string Text(NumberESD h) => h.HasValue ? h.NumberText : "-";
        // With nothing to list, no title or header is written at all.
        if (rows.Count == 0)
        {
            return;
        }

        resultText.AppendLine("Declared parts of U / Å²: " + rows.Count);
        resultText.AppendLine(pelreniaServices.ChangeIndentation("Label\tUStatic\tUStaticCorrelated\tDebye temperature / K\tVariable", 1));

        foreach (ResultsAtom a in rows)
        {
            // If either static tensor exists, both columns use the tensor form; a missing tensor
            // then prints as a dash instead of falling back to an isotropic number.
            bool h = a.UanisStatic != null || a.UanisStaticCorrelated != null;
            string left = h ? FormatUanisValues(a.UanisStatic) : Text(a.UStatic);
            string right = h ? FormatUanisValues(a.UanisStaticCorrelated) : Text(a.UStaticCorrelated);
            // The Debye temperature variable name, or a dash when it is empty.
            string dth = string.IsNullOrEmpty(a.DebyeTemperatureVariable) ? "-" : a.DebyeTemperatureVariable;

            resultText.AppendLine(pelreniaServices.ChangeIndentation($"{a.DisplayLabel}\t{left}\t{right}\t{Text(a.DebyeTemperature)}\t{dth}", 1));
        }
    }

    public string GetResultText(ResultsPhase iresults)
    {
        // A null phase is rejected before any text is built.
        ResultsPhase results = iresults ?? throw new ArgumentNullException(nameof(iresults));
        StringBuilder resultText = new();

        resultText.AppendLine("Label Phase: " + results.Label);

        // Space group, lattice and cell lines are all skipped for a phase without a cell.
        if (results.Cell is not null)
        {
            resultText.AppendLine("SpaceGroup (Hermann Mauguin): " + results.Cell.SGHM);
            resultText.AppendLine("SpaceGroup (Hall): " + results.Cell.SGHall);
            resultText.AppendLine("SpaceGroup (number): " + results.Cell.SGNum);
            resultText.AppendLine("Laue symmetry: " + results.Cell.Laue);

            if (!string.IsNullOrWhiteSpace(results.Cell.Lattice))
            {
                resultText.AppendLine("Lattice: " + results.Cell.Lattice);
            }

            // Only A is tested; the other five parameters are printed as they are once A has a
            // value.
            if (results.Cell.A.HasValue)
            {
                resultText.AppendLine(string.Format(CultureInfo.InvariantCulture, "Parameters / Å and °: {0} {1} {2} {3} {4} {5}", results.Cell.A.NumberText, results.Cell.B.NumberText, results.Cell.C.NumberText, results.Cell.Alpha.NumberText, results.Cell.Beta.NumberText, results.Cell.Gamma.NumberText));
            }

            if (results.Cell.Volume.HasValue)
            {
                resultText.AppendLine("Volume: " + results.Cell.Volume.NumberText + "Å³");
            }

            if (results.Cell.Density.HasValue)
            {
                resultText.AppendLine("Density: " + results.Cell.Density.NumberText + "g.ml⁻¹");
            }
        }

        if (results.MassAttenuationCoefficient.HasValue)
        {
            resultText.AppendLine("Mass Attenuation Coefficient: " + results.MassAttenuationCoefficient.NumberText + "cm²/g");
        }

        if (results.Percentage.HasValue)
        {
            resultText.AppendLine("Amount: " + results.Percentage.NumberText + "%");
        }

        // Weight percent and crystallinity are plain doubles, written in general format with
        // invariant culture so the decimal point never depends on the machine's locale.
        if (results.IsInternalStandard)
        {
            resultText.AppendLine($"Internal standard: {results.InternalStandardWeightPercent.ToString("G", CultureInfo.InvariantCulture)} wt% added to the sample, crystallinity {results.InternalStandardCrystallinity.ToString("G", CultureInfo.InvariantCulture)}");
        }

        if (results.RietveldRelativeAmount.HasValue)
        {
            resultText.AppendLine("Rietveld relative amount (crystalline phases normalized to 100%): " + results.RietveldRelativeAmount.NumberText + "%");
        }

        // A NaN or zero scale is never printed. A scale of exactly 1 is printed only with a real,
        // non-zero ESD. Example: 1 with ESD 0 or NaN is skipped, 1 with ESD 0.002 is printed, and
        // 0.5 is printed whatever its ESD.
        if (!double.IsNaN(results.Scale.Value) && results.Scale.Value != 0)
        {
            if (results.Scale.Value != 1 || (results.Scale.Value == 1 && results.Scale.ESD != 0 && !double.IsNaN(results.Scale.ESD)))
            {
                resultText.AppendLine($"Scale: {results.Scale.NumberText}");
            }
        }

        // NaN or infinite R values mean not computed and are omitted; the reflection count used
        // for R-Bragg is given on the same line.
        if (double.IsFinite(results.RBragg))
        {
            resultText.AppendLine(CultureInfo.InvariantCulture, $"R-Bragg: {results.RBragg.ToString("F5", CultureInfo.InvariantCulture)} ({results.ReflectionsInRBragg} reflections, Rietveld partition)");
        }

        if (double.IsFinite(results.RF))
        {
            resultText.AppendLine($"R-F: {results.RF.ToString("F5", CultureInfo.InvariantCulture)}");
        }

        if (!string.IsNullOrEmpty(results.RBraggNote))
        {
            resultText.AppendLine("R-Bragg note: " + results.RBraggNote);
        }

        // Z is written only when positive.
        if (results.Z > 0)
        {
            resultText.AppendLine("Z: " + results.Z);
        }

        // A zero or negative peaks area is treated as absent.
        if (results.PeaksArea.HasValue && results.PeaksArea.Value > 0)
        {
            resultText.AppendLine("Peaks area: " + results.PeaksArea.NumberText);
        }

        // Each profile object's full text comes from the general objects formatter and is indented
        // one level under the count line; preferred orientation objects below use the same
        // formatter.
        if (results.ProfilesObjects.Count > 0)
        {
            resultText.AppendLine("Profiles objects: " + results.ProfilesObjects.Count);
            for (int i = 0; i < results.ProfilesObjects.Count; i++)
            {
                resultText.AppendLine(pelreniaServices.ChangeIndentation(resultsObjectsParametersText.GetResultText(results.ProfilesObjects[i]), 1));
            }
        }

        if (results.POrientation.Count > 0)
        {
            resultText.AppendLine("Preferencial Orientation objects: " + results.POrientation.Count);
            for (int i = 0; i < results.POrientation.Count; i++)
            {
                resultText.AppendLine(pelreniaServices.ChangeIndentation(resultsObjectsParametersText.GetResultText(results.POrientation[i]), 1));
            }
        }

        // The composition distribution block comes before the atom table.
        if (results.CompositionDistribution is not null)
        {
            AppendCompositionDistribution(resultText, results.CompositionDistribution);
        }

        // The atom block needs a cell with at least one atom; the null-conditional count makes a
        // null atom list fail the test.
        if (results.Cell is not null && results.Cell.Atoms?.Count > 0)
        {
            // Atoms on the same non-negative site count once, the first one supplying the
            // multiplicity. Example: two atoms on site 0 with multiplicity 4 and one on site 1
            // with multiplicity 2 give 2 written atoms and 6 atoms in the cell.
            int totalAtoms = 0;
            int totalWrittenAtoms = 0;
            HashSet<int> reported = new();

            for (int i = 0; i < results.Cell.Atoms.Count; i++)
            {
                int site = results.Cell.Atoms[i].SiteIndex;

                if (site < 0 || reported.Add(site))
                {
                    totalWrittenAtoms++;
                    totalAtoms += results.Cell.Atoms[i].Multiplicity;
                }
            }

            resultText.AppendLine("Written atoms: " + totalWrittenAtoms);
            resultText.AppendLine("Total atoms in cell: " + totalAtoms);

            // One atom with a total U, isotropic or anisotropic, adds the Utotal column for every
            // row.
            bool anyTotalU = results.Cell.Atoms.Any(a => a.UTotal.HasValue || a.UanisTotal is not null);

            // The Utotal header cell is added under the same condition as the Utotal value
            // appended to each row, so header and rows keep the same column count.
            resultText.AppendLine(pelreniaServices.ChangeIndentation("Type\tLabel\tMult\tWyck\tSymm\tx\ty\tz\tOccupation\tUiso\tfn1\tfn2" + (anyTotalU ? "\tUtotal" : ""), 1));

            for (int i = 0; i < results.Cell.Atoms.Count; i++)
            {
                ResultsAtom atom = results.Cell.Atoms[i];
                string row = resultsAtomText.GetResultText(atom);

                // Atoms without an isotropic total U get a dash here, including those that have
                // only an anisotropic total.
                if (anyTotalU)
                {
                    row += "\t" + (atom.UTotal.HasValue ? atom.UTotal.NumberText : "-");
                }

                resultText.AppendLine(pelreniaServices.ChangeIndentation(row, 1));
            }

            // Only tensors of exactly six components are listed, in the order given by the header
            // below.
            List<ResultsAtom> anisotropicTotals = results.Cell.Atoms.Where(a => a.UanisTotal is not null && a.UanisTotal.Length == 6).ToList();

            if (anisotropicTotals.Count > 0)
            {
                resultText.AppendLine("Total Uanis with USystematic (U_cif) / Å²: " + anisotropicTotals.Count);
                resultText.AppendLine(pelreniaServices.ChangeIndentation("Label\tU11\tU22\tU33\tU12\tU13\tU23", 1));

                foreach (ResultsAtom a in anisotropicTotals)
                {
                    resultText.AppendLine(pelreniaServices.ChangeIndentation($"{a.DisplayLabel}\t{string.Join("\t", a.UanisTotal.Select(u => u.ToString("G6", CultureInfo.InvariantCulture)))}", 1));
                }
            }

            // Runs on the full atom list; the helper does its own per-site filtering and writes
            // nothing when no atom qualifies.
            AppendUDecomposition(resultText, results.Cell.Atoms);
        }

        // Rigid bodies, voids, symmetry operations and the later cell tables all tolerate a null
        // cell through the null-conditional access.
        if (results.Cell?.RigidBodies is not null && results.Cell.RigidBodies.Count > 0)
        {
            AppendRigidBodies(resultText, results.Cell.RigidBodies);
        }

        if (results.Cell?.Voids is not null && results.Cell.Voids.Count > 0)
        {
            resultText.AppendLine("Void sites (Va): " + results.Cell.Voids.Count);
            resultText.AppendLine(pelreniaServices.ChangeIndentation("Label\tMult\tWyck\tSymm\tx\ty\tz", 1));

            foreach (ResultsAtom v in results.Cell.Voids)
            {
                // Empty labels, an unset Wyckoff letter and blank symmetry are shown as dashes so
                // the void table keeps a fixed column count.
                resultText.AppendLine(pelreniaServices.ChangeIndentation(string.Join("\t", new[]
                    {
                        string.IsNullOrWhiteSpace(v.Label) ? "-" : v.Label,
                        v.Multiplicity.ToString(CultureInfo.InvariantCulture),
                        v.Wyckoff.IsNone() ? "-" : v.Wyckoff.ToString(),
                        v.Symmetry.IsNullOrWhiteSpace() ? "-" : v.Symmetry,
                        v.X.NumberText,
                        v.Y.NumberText,
                        v.Z.NumberText,
                    }), 1));
            }
        }

        if (results.Cell?.SymmetryOperations is not null && results.Cell.SymmetryOperations.Count > 0)
        {
            resultText.AppendLine("Symmetry operations (International Tables order; n of the n_pqr codes): " + results.Cell.SymmetryOperations.Count);

            // The warning sits directly under the count line, before the numbered operations.
            if (!string.IsNullOrEmpty(results.Cell.SymmetryOperationsWarning))
            {
                resultText.AppendLine(pelreniaServices.ChangeIndentation("Warning: " + results.Cell.SymmetryOperationsWarning, 1));
            }

            for (int i = 0; i < results.Cell.SymmetryOperations.Count; i++)
            {
                // Operations are numbered from 1 in list order.
                resultText.AppendLine(pelreniaServices.ChangeIndentation(string.Format(CultureInfo.InvariantCulture, "{0}: {1}", i + 1, results.Cell.SymmetryOperations[i]), 1));
            }
        }

        if (results.Cell?.BondDistances is not null && results.Cell.BondDistances.Count > 0)
        {
            resultText.AppendLine("Bond distances / Å: " + results.Cell.BondDistances.Count);
            resultText.AppendLine(pelreniaServices.ChangeIndentation("Central\tNeighbor\tDistance\tSymmetry\tEsd source", 1));

            for (int i = 0; i < results.Cell.BondDistances.Count; i++)
            {
                ResultsBondDistance b = results.Cell.BondDistances[i];

                resultText.AppendLine(pelreniaServices.ChangeIndentation(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}\t{3}\t{4}", b.CentralLabel, b.NeighborLabel, b.DistanceNumber.NumberText, b.Symmetry, b.EsdSource), 1));
            }
        }

        // The expected bond expansion and coordination polyhedra tables are nested here, so
        // neither appears without bond valence sums.
        if (results.Cell?.SiteValences is not null && results.Cell.SiteValences.Count > 0)
        {
            resultText.AppendLine("Bond valence sums (Brese-O'Keeffe 1991, b = 0.37 A, bonds weighted by neighbor occupancy): " + results.Cell.SiteValences.Count);
            resultText.AppendLine(pelreniaServices.ChangeIndentation("Sources: bond valence parameters from Brese and O'Keeffe (1991), Acta Cryst. B47, 192-197, with b = 0.37 A; Shannon radii from Shannon (1976), Acta Cryst. A32, 751-767, as digitized by pymatgen v2023.1.30 (MIT license).", 1));
            resultText.AppendLine(pelreniaServices.ChangeIndentation("Site\tIon\tNox\tBVS\tDeviation\tCN\tMean d\tBaur\tShannon d\tNote", 1));

            foreach (ResultsSiteValence v in results.Cell.SiteValences)
            {
                // Labels of a shared site are joined with '+'; each number has its own fixed
                // decimal count, and non-finite values become dashes.
                resultText.AppendLine(pelreniaServices.ChangeIndentation(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}", string.Join("+", v.Labels), v.Ion, EsdText(v.Nox, "F2"), EsdText(v.BondValenceSum, "F3"), EsdText(v.Deviation, "F3"), v.CoordinationNumber, EsdText(v.MeanDistance, "F4"), EsdText(v.BaurDistortion, "F4"), EsdText(v.ShannonExpectedDistance, "F3"), v.Note ?? string.Empty), 1));
            }

            if (double.IsFinite(results.Cell.GlobalInstabilityIndex))
            {
                resultText.AppendLine("Global instability index: " + results.Cell.GlobalInstabilityIndex.ToString("F3", CultureInfo.InvariantCulture));
            }

            // The expected expansion table is written only when the thermal analysis has a
            // temperature.
            if (results.Cell.Thermal?.TemperatureK is not null)
            {
                AppendExpectedBondExpansion(resultText, results.Cell.SiteValences);
            }

            AppendCoordinationPolyhedra(resultText, results.Cell.SiteValences);
        }

        ResultsThermalAnalysis thermal = results.Cell?.Thermal;

        // Rigid groups alone do not open the thermal block; it needs corrected bonds or sites.
        if (thermal is not null && (thermal.Bonds.Count > 0 || thermal.Sites.Count > 0))
        {
            AppendThermal(resultText, thermal);
        }

        ResultsThermalRestraint thermalRestraint = results.Cell?.ThermalRestraint;

        // The restraint block is written whenever a restraint record exists, even if it holds no
        // bonds or sites.
        if (thermalRestraint is not null)
        {
            AppendThermalRestraint(resultText, thermalRestraint);
        }

        if (results.Cell?.BondAngles is not null && results.Cell.BondAngles.Count > 0)
        {
            resultText.AppendLine("Bond angles / °: " + results.Cell.BondAngles.Count);
            resultText.AppendLine(pelreniaServices.ChangeIndentation("Neighbor1\tCentral\tNeighbor2\tAngle\tSym1\tSym2\tEsd source", 1));

            for (int i = 0; i < results.Cell.BondAngles.Count; i++)
            {
                ResultsBondAngle a = results.Cell.BondAngles[i];

                resultText.AppendLine(pelreniaServices.ChangeIndentation(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}", a.Neighbor1Label, a.CentralLabel, a.Neighbor2Label, a.AngleNumber.NumberText, a.Symmetry1, a.Symmetry2, a.EsdSource), 1));
            }
        }

        // Needs atoms and either a finite pattern share on some atom or a note to show.
        if (results.Cell?.Atoms is not null && results.Cell.Atoms.Count > 0
            && (results.Cell.Atoms.Any(a => double.IsFinite(a.PatternShare)) || results.SiteContributionsNote is not null))
        {
            AppendSiteContributions(resultText, results);
        }

        if (results.Reflections.Count > 0)
        {
            resultText.AppendLine("Total reflections: " + results.Reflections.Count);

            // Each optional size or strain column appears only when some reflection has a non-NaN,
            // non-zero value for it.
            bool hasCrystallite = results.Reflections.Any(x => !NumbersMethods.IsNaN(x.Size.Value) && x.Size.Value != 0);
            bool hasApparent = results.Reflections.Any(x => !NumbersMethods.IsNaN(x.ApparentSize.Value) && x.ApparentSize.Value != 0);
            bool hasStrainRms = results.Reflections.Any(x => !NumbersMethods.IsNaN(x.StrainRMS.Value) && x.StrainRMS.Value != 0);
            bool hasStrainMax = results.Reflections.Any(x => !NumbersMethods.IsNaN(x.StrainMax.Value) && x.StrainMax.Value != 0);

            // Append, not AppendLine: the optional and per-site header cells still have to join
            // this header line.
            resultText.Append(pelreniaServices.ChangeIndentation("Index\tUser\th\tk\tl\tMult\td\tzero\tdisplacement\tshift\t2θ\t|F|\tF²\tAbsorption\tPolarization\tPOrientation\tY\tI\tIRelative\tIobs\tIcalc\tdelta\tF²obs\tFWHM\tβ", 1));
            resultText.Append(string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}{3}", hasCrystallite ? "\tSize" : string.Empty, hasApparent ? "\tAppSize" : string.Empty, hasStrainRms ? "\tStrainRMS" : string.Empty, hasStrainMax ? "\tStrainMax" : string.Empty));

            // Per reflection site contribution (E125), one column per atom of the site table.
            int sites = results.Cell?.Atoms?.Count ?? 0;
            // Per-site data exist when the cell has atoms and at least one reflection carries a
            // contribution record.
            bool perReflection = sites > 0 && results.Reflections.Any(r => r.SiteContributions is not null);
            // At most SiteDetailLimit sites the shares go as extra columns in the reflection table
            // itself; above it only the separate per-reflection listing is used.
            bool fullDetail = perReflection && sites <= SiteDetailLimit;

            if (fullDetail)
            {
                // One header column per atom, in atom list order, to match the share values the
                // detail overload writes for each reflection.
                foreach (ResultsAtom a in results.Cell.Atoms)
                {
                    resultText.Append("\tShare " + a.DisplayLabel);
                }
            }

            // Ends the header line started above.
            resultText.AppendLine();

            // Full detail, one column per site and one row per reflection; above the
            // limit only the top sites of each reflection are given, with a per
            // reflection row that adds up the rest.
            ResultsReflectionText detailText = fullDetail ? resultsReflectionText as ResultsReflectionText : null;

            for (int i = 0; i < results.Reflections.Count; i++)
            {
                // With full detail each row gets the site count so it can add one share per site;
                // otherwise the interface method writes the standard columns only.
                string line = detailText is not null ? detailText.GetResultText(results.Reflections[i], sites) : resultsReflectionText.GetResultText(results.Reflections[i]);

                resultText.AppendLine(pelreniaServices.ChangeIndentation(line, 1));
            }

            // The per-reflection listing is written in both cases; with full detail it repeats the
            // shares as one row per site.
            if (perReflection)
            {
                AppendSiteContributionsPerReflection(resultText, results);
            }
        }

        // Blank separator line; if nothing follows it, the final trim removes it.
        resultText.AppendLine();

        if (results.Cell?.Atoms?.Count > 0)
        {
            resultText.AppendLine("All atoms position in the cell");

            for (int i = 0; i < results.Cell?.Atoms?.Count; i++)
            {
                // Every position of each atom comes from the atom formatter's concrete method,
                // which the constructor's type check makes reachable.
                resultText.AppendLine((resultsAtomText as ResultsAtomText).GetAllPositionText(results.Cell.Atoms[i]));
            }
        }

        // The trim keeps the report free of leading or trailing spaces, tabs and line breaks.
        return resultText.ToString().Trim(trimChar);
    }

    internal static string FormatUanisValues(double[] u)
    {
        // Components are separated by spaces, each in six significant digits, e.g. {0.0123456789,
        // 0.01} prints as 0.0123457 0.01.
        return u is null ? "-" : string.Join(" ", u.Select(v => v.ToString("G6", CultureInfo.InvariantCulture)));
    }

    /// <summary>The share of a site in a reflection as defined by the signed projection Re(F_site·conj(F))/|F|², which makes the shares of a reflection add up to 100% (negative when the site interferes destructively).</summary>
    internal const string SiteShareNote =
        "Site share note: The share of a site in a reflection is the signed projection Re(F_site * conj(F)) / |F|^2, so the shares of one reflection add up to 100%. " +
        "A negative share means the site scatters in phase opposition (destructive interference) and a share above 100% means the other sites subtract from it. " +
        "The share of |F|^2 equals the share of the integrated intensity of that peak.";

    /// <summary>Above this number of independent sites the per reflection listing keeps only the strongest sites of each reflection.</summary>
    internal const int SiteDetailLimit = 30;

    /// <summary>Number of sites listed per reflection when there are more independent sites than SiteDetailLimit.</summary>
    internal const int TopSitesPerReflection = 5;

    private void AppendSiteContributions(StringBuilder resultText, ResultsPhase results)
    {
        // Each atom is a row here, with no per-site deduplication.
        List<ResultsAtom> atoms = results.Cell.Atoms;

        resultText.AppendLine("Site contributions to the diffraction pattern: " + atoms.Count);
        resultText.AppendLine(pelreniaServices.ChangeIndentation("Site\tIon\tMult\tOccupation\tPattern share %\tElectron share %\tMost sensitive hkl\tShare there %", 1));

        foreach (ResultsAtom a in atoms)
        {
            // The hkl is printed only when it has exactly three indices; any other length, or
            // null, gives a dash.
            string hkl = a.MostSensitiveHKL is { Length: 3 } m ? $"{m[0]} {m[1]} {m[2]}" : "-";

            resultText.AppendLine(pelreniaServices.ChangeIndentation(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}",
                    a.DisplayLabel,
                    a.Type,
                    a.Multiplicity,
                    a.Occupation.NumberText,
                    SignedPercent(a.PatternShare, a.PatternShareEsd, a.PatternShareEsdCorrected),
                    Percent(a.ElectronShare),
                    hkl,
                    SignedPercent(a.MostSensitiveShare, a.MostSensitiveShareEsd, a.MostSensitiveShareEsdCorrected)), 1));
        }

        // Element aggregations, labelled as referring to all the sites of the element.
        foreach (ResultsElementShare e in results.Cell.ElementShares)
        {
            // Element aggregation rows fill the columns that only apply to one site with dashes,
            // keeping eight columns like the site rows.
            resultText.AppendLine(pelreniaServices.ChangeIndentation(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} (all sites)\t-\t{1}\t-\t{2}\t{3}\t-\t-",
                    e.Element,
                    e.Multiplicity,
                    SignedPercent(e.PatternShare, e.PatternShareEsd, e.PatternShareEsdCorrected),
                    Percent(e.ElectronShare)), 1));
        }

        // The share note is always written after the table; the phase's own note follows only when
        // present.
        resultText.AppendLine(SiteShareNote);

        if (results.SiteContributionsNote is not null)
        {
            resultText.AppendLine("Site contributions note: " + results.SiteContributionsNote);
        }
    }

    /// <summary>
    /// One site share row per site per reflection under the phase reflection list
    /// (E125), from the per reflection site contribution record. With more than
    /// SiteDetailLimit independent sites each reflection is limited to its
    /// TopSitesPerReflection strongest sites by |share|, followed by an Others row
    /// that adds up the shares and the C values of the remaining sites.
    /// </summary>
    private void AppendSiteContributionsPerReflection(StringBuilder resultText, ResultsPhase results)
    {
        // Contributions are read by position: element i of a reflection's array belongs to atom i.
        List<ResultsAtom> atoms = results.Cell.Atoms;
        // Reflections without a contribution record are skipped, and the count line shows only
        // those that have one.
        List<ResultsReflection> shares = results.Reflections.Where(r => r.SiteContributions is not null).ToList();
        // The opposite of the full-detail test in GetResultText, so a phase uses either all sites
        // or the top-sites view.
        bool detail = atoms.Count > SiteDetailLimit;
        resultText.AppendLine("Site contributions per reflection: " + shares.Count);

        if (detail)
        {
            resultText.AppendLine(string.Format(CultureInfo.InvariantCulture, "Only the {0} sites with the largest |share| are listed for each reflection ({1} sites in the phase); the line Others adds up the shares and the C of the remaining sites.", TopSitesPerReflection, atoms.Count));
        }

        // Rows here are nested one level deeper than the reflection table above.
        resultText.AppendLine(pelreniaServices.ChangeIndentation("Index\th\tk\tl\tSite\tShare %\t|F site|\tPhase diff.\tC", 2));

        foreach (ResultsReflection m in shares)
        {
            ResultsSiteContribution[] s = m.SiteContributions;
            // Only positions present in both the contribution array and the atom list are used, so
            // labels and contributions never run out of range.
            int count = System.Math.Min(s.Length, atoms.Count);
            // A null Miller index prints as a dash.
            string h = m.H?.ToString(CultureInfo.InvariantCulture) ?? "-";
            string k = m.K?.ToString(CultureInfo.InvariantCulture) ?? "-";
            string l = m.L?.ToString(CultureInfo.InvariantCulture) ?? "-";

            // Up to the limit, every site gets its own row, in atom order.
            if (!detail)
            {
                for (int i = 0; i < count; i++)
                {
                    AppendSiteShareLine(resultText, m.Count, h, k, l, atoms[i].DisplayLabel, s[i]);
                }

                continue;
            }

            // Strongest sites first by absolute share, e.g. 40 sites give 5 named rows and an
            // Others row for 35 sites.
            int[] top = TopSites(s, count, TopSitesPerReflection);
            // Set of kept positions, so the sum below can skip them.
            HashSet<int> kept = new(top);

            foreach (int i in top)
            {
                AppendSiteShareLine(resultText, m.Count, h, k, l, atoms[i].DisplayLabel, s[i]);
            }

            // Remaining sites added up into one Others row (non finite signals are left out of the sums).
            double share = 0, c = 0;

            // Only finite values are added, so one NaN share cannot turn the whole Others total
            // into NaN.
            for (int i = 0; i < count; i++)
            {
                if (kept.Contains(i))
                {
                    continue;
                }

                if (double.IsFinite(s[i].Share))
                {
                    share += s[i].Share;
                }

                if (double.IsFinite(s[i].C))
                {
                    c += s[i].C;
                }
            }

            // The Others row has no single ESD, so the percentage is formatted with NaN ESDs; the
            // |F| and phase columns do not apply to a sum and are dashes.
            resultText.AppendLine(pelreniaServices.ChangeIndentation(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}\t{1}\t{2}\t{3}\tOthers ({4} sites)\t{5}\t-\t-\t{6}",
                    m.Count,
                    h,
                    k,
                    l,
                    count - top.Length,
                    SignedPercent(share, double.NaN, double.NaN),
                    Finite(c, "G5")), 2));
        }
    }

    /// <summary>
    /// Nine columns: reflection index, hkl, site label, signed share with its ESDs, |F| of the
    /// site, phase difference and C, with non-finite numbers as dashes.
    /// </summary>
    private void AppendSiteShareLine(StringBuilder resultText, int index, string h, string k, string l, string site, ResultsSiteContribution share)
    {
        resultText.AppendLine(pelreniaServices.ChangeIndentation(string.Format(
                CultureInfo.InvariantCulture,
                "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}",
                index,
                h,
                k,
                l,
                site,
                SignedPercent(share.Share, share.ShareEsd, share.ShareEsdCorrected),
                Finite(share.FSite, "F2"),
                Finite(share.PhaseDelta, "F1"),
                Finite(share.C, "G5")), 2));
    }

    /// <summary>Indices of the sites kept for one reflection: the top sites ordered by |share| (non finite shares last, ties by position); top larger than or equal to count returns every site.</summary>
    internal static int[] TopSites(ResultsSiteContribution[] shares, int count, int top)
    {
        // Indices 0 to count-1 are sorted in place; the contribution array itself is left
        // unchanged.
        int[] index = Enumerable.Range(0, count).ToArray();

        // Array.Sort is not a stable sort, so ties are broken by index to keep the order the same
        // from run to run.
        Array.Sort(index, (a, b) =>
            {
                // Non-finite shares map to negative infinity, so they sort after every real share.
                double ma = double.IsFinite(shares[a].Share) ? System.Math.Abs(shares[a].Share) : double.NegativeInfinity;
                double mb = double.IsFinite(shares[b].Share) ? System.Math.Abs(shares[b].Share) : double.NegativeInfinity;
                // Comparing b to a gives descending order of absolute share.
                int order = mb.CompareTo(ma);

                // Example: shares 0.1, -0.6, NaN, 0.6 at indices 0 to 3 sort to 1, 3, 0, 2;
                // indices 1 and 3 tie on 0.6 and the lower index comes first.
                return order == 0 ? a.CompareTo(b) : order;
            });

        // The slice is capped at count, so a top of count or more returns every index, and a count
        // of zero returns an empty array.
        return index[..System.Math.Min(top, count)];
    }

    private static string Finite(double value, string format)
    {
        // Non-finite values become a dash, so a missing number never prints as NaN or infinity.
        return double.IsFinite(value) ? value.ToString(format, CultureInfo.InvariantCulture) : "-";
    }

    /// <summary>A signed fraction as it appears in the site share outputs (a negative share means destructive interference).</summary>
    private static string SignedPercent(double fraction, double esd, double esdCorrected)
    {
        // The contribution type does the formatting; a null from it is shown as a dash.
        return ResultsSiteContribution.SignedPercentText(fraction, esd, esdCorrected) ?? "-";
    }

    private static string Percent(double fraction)
    {
        // The fraction is scaled to percent with one decimal, e.g. 0.1234 prints as 12.3;
        // non-finite gives a dash.
        return double.IsFinite(fraction) ? (100 * fraction).ToString("0.0", CultureInfo.InvariantCulture) : "-";
    }

    /// <summary>
    /// B12, E124, P.6.28: the \@frt thermal bond-valence restraint printed for
    /// review. The thermal function values at the frozen temperature, the bonds
    /// with their observed - expected deviations and the correlated BVS terms are
    /// the inputs of the restraint's gradients. Without the restraint only the
    /// thermal functions are given.
    /// </summary>
    private static void AppendThermalRestraint(StringBuilder resultText, ResultsThermalRestraint restraint)
    {
        // The title tells whether a restraint is in force or only the thermal functions are shown;
        // the temperature keeps at most one decimal, e.g. 293.15 prints as 293.2.
        resultText.AppendLine(string.Format(CultureInfo.InvariantCulture, "Thermal bond-valence restraint (E124): {0}, at {1:0.#} K", restraint.HasRestraint ? "BondValenceRestraintThermal" : "thermal functions only", restraint.TemperatureK));
        // This explanatory line is always written under the title, whether or not a restraint is
        // active.
        resultText.AppendLine(pelreniaServices.ChangeIndentation("The correction uses the differential U, f·U_thermal + U_static_correlated, frozen at the start of each refinement cycle and not derived in U or T; a U that absorbs absorption, roughness or static disorder gives a wrong correction.", 1));

        if (restraint.Bonds.Count > 0)
        {
            resultText.AppendLine(pelreniaServices.ChangeIndentation("Central\tNeighbor\tSym\tDistance / Å\tΔd / Å", 1));

            foreach (ResultsThermalRestraintBond b in restraint.Bonds)
            {
                // Distances use four decimals and deviations five.
                resultText.AppendLine(pelreniaServices.ChangeIndentation(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}\t{3:F4}\t{4:F5}", b.CentralLabel, b.NeighborLabel, b.Symmetry, b.Distance, b.Delta), 1));
            }
        }

        if (restraint.Sites.Count > 0)
        {
            resultText.AppendLine(pelreniaServices.ChangeIndentation("Site\tNox\tThermal BVS", 1));

            foreach (ResultsThermalRestraintSite s in restraint.Sites)
            {
                // Labels of a shared site are joined with '/' here, unlike the '+' used in the
                // other site tables.
                resultText.AppendLine(pelreniaServices.ChangeIndentation(string.Format(CultureInfo.InvariantCulture, "{0}\t{1:0.##}\t{2:F3}", string.Join("/", s.Labels), s.Nox, s.BondValenceSum), 1));
            }
        }

        foreach (ResultsThermalFunction f in restraint.Functions)
        {
            // Each thermal function is listed by identifier and line with its value in eight
            // significant digits.
            resultText.AppendLine(pelreniaServices.ChangeIndentation(string.Format(CultureInfo.InvariantCulture, "{0} (line {1}) = {2:G8}", f.Identifier, f.Line, f.Value), 1));
        }

        foreach (string w in restraint.Warnings)
        {
            resultText.AppendLine(pelreniaServices.ChangeIndentation("WARNING: " + w, 1));
        }
    }

    /// <summary>
    /// B12: the thermal motion correction block. It gives the measurement
    /// temperature, the rigid groups with their libration terms, the corrected
    /// distances with the Hirshfeld test of each bond, the corrected bond valence
    /// sums and the corrected global instability indices.
    /// </summary>
    private static void AppendThermal(StringBuilder resultText, ResultsThermalAnalysis thermal)
    {
        // The title counts bonds and rigid groups even when one of them is zero.
        resultText.AppendLine(string.Format(CultureInfo.InvariantCulture, "Thermal motion correction (E121): {0} bonds, {1} rigid groups", thermal.Bonds.Count, thermal.Groups.Count));

        // The fixed explanation lines always come before the temperature.
        foreach (string line in ResultsThermalAnalysis.Explanation)
        {
            resultText.AppendLine(pelreniaServices.ChangeIndentation(line, 1));
        }

        // Without a temperature the line still appears, stating that none was given.
        resultText.AppendLine(pelreniaServices.ChangeIndentation(thermal.TemperatureK is { } temperature ? string.Format(CultureInfo.InvariantCulture, "Measurement temperature: {0:0.#} K ({1})", temperature, thermal.TemperatureSource) : "Measurement temperature: not given", 1));

        if (thermal.Groups.Count > 0)
        {
            resultText.AppendLine("Rigid groups: " + thermal.Groups.Count);
            resultText.AppendLine(pelreniaServices.ChangeIndentation("Central\tModel\tMembers\tShared\tPauling s\tt or T / Å²\tl or L / deg²\tS / Å·deg\twR\tData/Params\tIndeterminate\tNote", 1));

            foreach (ResultsRigidGroup g in thermal.Groups)
            {
                // TLS groups print their T, L and S arrays; other models print scalar libration T
                // and L, with a dash for S.
                bool tls = g.Model == ThermalBondModel.Tls;

                // The Note column joins the group note and any weak-test violation with '; ',
                // leaving out empty parts; Data/Params prints the data count and parameter count
                // as a ratio.
                resultText.AppendLine(pelreniaServices.ChangeIndentation(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}/{10}\t{11}\t{12}", g.CentralLabel, g.Model, string.Join(" ", g.MemberLabels), g.SharedAnions.Count > 0 ? string.Join(" ", g.SharedAnions) : "-", EsdText(g.PaulingStrength, "F3"), tls ? string.Join(" ", g.T) : g.LibrationT.ToString(), tls ? string.Join(" ", g.L) : g.LibrationL.ToString(), tls ? string.Join(" ", g.S) : "-", EsdText(g.FitWR, "F4"), g.DataCount, g.TlsParameterCount, g.Indeterminate.Count > 0 ? string.Join(" ", g.Indeterminate) : "-", string.Join("; ", new[] { g.Note }.Concat(g.WeakTestViolations.Count > 0 ? ["weak test: U of " + string.Join(" ", g.WeakTestViolations) + " below the cation"] : Array.Empty<string>()).Where(n => !string.IsNullOrEmpty(n)))), 1));
            }
        }

        if (thermal.Bonds.Count > 0)
        {
            resultText.AppendLine("Corrected distances / Å: " + thermal.Bonds.Count);
            resultText.AppendLine(pelreniaServices.ChangeIndentation("Central\tNeighbor\tSymmetry\tModel\td\td corrected\td riding\tRider\td differential\tHirshfeld Δ / Å²\tTolerance\tNote", 1));

            foreach (ResultsThermalBond b in thermal.Bonds)
            {
                // The Hirshfeld failure text is added only when the test result is false; a null
                // result adds nothing to the notes.
                resultText.AppendLine(pelreniaServices.ChangeIndentation(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}\t{10}\t{11}", b.CentralLabel, b.NeighborLabel, b.Symmetry, b.Model, b.Distance, b.Corrected, b.RidingCorrected, string.IsNullOrEmpty(b.RiderLabel) ? "-" : b.RiderLabel, b.CorrectedDifferential, b.HirshfeldDelta, EsdText(b.HirshfeldTolerance, "F5"), string.Join("; ", new[] { b.Note, b.StaticHint, b.HirshfeldPassed == false ? "fails the Hirshfeld test" : null }.Where(n => !string.IsNullOrEmpty(n)))), 1));
            }
        }

        if (thermal.Sites.Count > 0)
        {
            resultText.AppendLine("Corrected bond valence sums: " + thermal.Sites.Count);
            resultText.AppendLine(pelreniaServices.ChangeIndentation("Site\tIon\tNox\tBVS corrected\tBVS differential\tθD apparent / K\tNote", 1));

            foreach (ResultsThermalSite s in thermal.Sites)
            {
                // Corrected values are written with their own string form; only Nox gets a fixed
                // two-decimal format.
                resultText.AppendLine(pelreniaServices.ChangeIndentation(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}", string.Join("+", s.Labels), s.Ion, EsdText(s.Nox, "F2"), s.BondValenceSumCorrected, s.BondValenceSumDifferential, s.ApparentDebyeTemperature, s.Note ?? string.Empty), 1));
            }
        }

        // Each global instability index line is written only when its value is finite.
        if (double.IsFinite(thermal.GiiCorrected.Value))
        {
            resultText.AppendLine("Global instability index, corrected: " + thermal.GiiCorrected);
        }

        if (double.IsFinite(thermal.GiiDifferential.Value))
        {
            resultText.AppendLine("Global instability index, differential: " + thermal.GiiDifferential);
        }

        // Free-text notes close the block, one indented line each.
        foreach (string note in thermal.Notes)
        {
            resultText.AppendLine(pelreniaServices.ChangeIndentation("Note: " + note, 1));
        }
    }

    /// <summary>
    /// E123 (P.6 systematics), one subtable of the expected bond expansion: for
    /// every site whose bonds have a computed expected expansion rate (the site
    /// cation), the Brown, Dabkowski and McCleary (1997) eq. 13 rate
    /// u(R - s·S) - u(R), continuous against the bond valence through u(x) = x·e^(1 - x).
    /// </summary>
    private static void AppendExpectedBondExpansion(StringBuilder resultText, IReadOnlyList<ResultsSiteValence> sites)
    {
        // Mixed sites and sites with no positive oxidation state are left out, and so are bonds
        // with a non-finite rate; each remaining bond becomes one row tagged with its site's
        // joined labels.
        List<(string Site, ResultsSiteValenceNeighbor Bond)> rows = sites.Where(s => !s.IsMixedSite && s.Nox > 0).SelectMany(s => s.Neighbors.Where(b => double.IsFinite(b.ExpectedExpansionRate)).Select(b => (string.Join("+", s.Labels), b))).ToList();

        // With no qualifying bond the table, its title included, is omitted.
        if (rows.Count == 0)
        {
            return;
        }

        resultText.AppendLine("Expected bond expansion (Brown, Dabkowski and McCleary 1997, eq. 13): " + rows.Count);
        resultText.AppendLine(pelreniaServices.ChangeIndentation("Site\tNeighbor\td / Å\ts / v.u.\tdR/dT expected / 1E-6 Å K⁻¹", 1));

        foreach ((string site, ResultsSiteValenceNeighbor b) in rows)
        {
            // The rate is scaled by 1e6 to match the header unit, e.g. 1.23e-5 Å/K prints as 12.3.
            resultText.AppendLine(pelreniaServices.ChangeIndentation(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2:F4}\t{3:F3}\t{4:F1}", site, b.Label, b.Distance, b.Valence, 1e6 * b.ExpectedExpansionRate), 1));
        }
    }

    /// <summary>
    /// E123 coordination polyhedra (P.6), shared by the local phase and the
    /// composition distribution mean. One block per site: the polyhedron volume,
    /// the quadratic elongation <λ> and the bond angle variance σ², the effective
    /// coordination number, the central shift and the SHAPE measures, preceded by
    /// the list of sources. What is not computable is shown as a dash.
    /// </summary>
    public static void AppendCoordinationPolyhedra(StringBuilder resultText, IReadOnlyList<ResultsSiteValence> sites)
    {
        // A site is listed if it has any polyhedron data, shape measure, finite effective
        // coordination number or note.
        List<ResultsSiteValence> rows = sites.Where(s => s.Polyhedron is not null || s.ShapeMeasures.Count > 0 || double.IsFinite(s.EffectiveCoordinationNumber) || s.PolyhedronNote is not null).ToList();

        if (rows.Count == 0)
        {
            return;
        }

        resultText.AppendLine("Coordination polyhedra: " + rows.Count);
        resultText.AppendLine(pelreniaServices.ChangeIndentation(CoordinationPolyhedraSources, 1));
        resultText.AppendLine(pelreniaServices.ChangeIndentation("Site\tCN\tVolume / Å³\t<λ>\tσ² / °²\tECoN\tCentral shift / Å\tClosest shape\tS\tShape measures\tNote", 1));

        foreach (ResultsSiteValence v in rows)
        {
            // The polyhedron and closest shape may be null; each value drawn from them falls back
            // to NaN and so prints as a dash.
            ResultsCoordinationPolyhedron p = v.Polyhedron;
            ResultsShapeMeasure closest = v.ClosestShape;
            // All shape measures go into one cell, separated by semicolons, each as its label
            // followed by its measure to two decimals.
            string shapes = v.ShapeMeasures.Count == 0 ? "-" : string.Join("; ", v.ShapeMeasures.Select(m => m.Label + " " + EsdText(m.Measure, "F2")));

            resultText.AppendLine(pelreniaServices.ChangeIndentation(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}\t{10}", string.Join("+", v.Labels), v.CoordinationNumber, EsdText(p?.Volume ?? double.NaN, "F3"), EsdText(p?.QuadraticElongation ?? double.NaN, "F4"), EsdText(p?.BondAngleVariance ?? double.NaN, "F2"), EsdText(v.EffectiveCoordinationNumber, "F3"), EsdText(p?.CentralShift ?? double.NaN, "F4"), closest?.Label ?? "-", EsdText(closest?.Measure ?? double.NaN, "F2"), shapes, v.PolyhedronNote ?? string.Empty), 1));
        }
    }

    private static string EsdText(double esd, string format)
    {
        // Same rule as Finite: non-finite values print as a dash.
        return double.IsFinite(esd) ? esd.ToString(format, CultureInfo.InvariantCulture) : "-";
    }

    /// <summary>
    /// Writes each rigid body with its rotation, shift, optional distortion and reference cell,
    /// then tables of members, member images and member-to-member distances and angles, at
    /// indentation level 2 under the body's line.
    /// </summary>
    private static void AppendRigidBodies(StringBuilder resultText, List<ResultsRigidBody> bodies)
    {
        // Values without a number print as a dash.
        string Text(NumberESD h) =>
            h.HasValue ? h.NumberText : "-";

        // Vector components are separated by single spaces.
        string Vector(NumberESD[] v) =>
            string.Join(" ", v.Select(Text));

        resultText.AppendLine("Rigid bodies: " + bodies.Count);

        foreach (ResultsRigidBody rigidBody in bodies)
        {
            resultText.AppendLine(pelreniaServices.ChangeIndentation("RigidBody " + rigidBody.Name + ", Origin " + rigidBody.Origin, 1));
            resultText.AppendLine(pelreniaServices.ChangeIndentation("Rotation (w1 w2 w3) / °: " + Vector(rigidBody.Rotation), 2));
            resultText.AppendLine(pelreniaServices.ChangeIndentation("Shift (t1 t2 t3) / Å: " + Vector(rigidBody.Shift), 2));

            // One distortion value is printed as a scalar and six as a strain tensor; any other
            // length prints no distortion line.
            if (rigidBody.Distortion.Length == 1)
            {
                resultText.AppendLine(pelreniaServices.ChangeIndentation("Distortion (s): " + Vector(rigidBody.Distortion), 2));
            }
            else if (rigidBody.Distortion.Length == 6)
            {
                resultText.AppendLine(pelreniaServices.ChangeIndentation("Distortion (e11 e22 e33 e12 e13 e23): " + Vector(rigidBody.Distortion), 2));
            }

            // A six-value reference cell adds reference columns to the member and distance tables.
            bool referenced = rigidBody.ReferenceCell.Length == 6;

            if (referenced)
            {
                resultText.AppendLine(pelreniaServices.ChangeIndentation("Reference cell (" + rigidBody.ReferenceCellSource + ") (a b c / Å, alpha beta gamma / °): " + string.Join(" ", rigidBody.ReferenceCell.Select(v => v.ToString("G9", CultureInfo.InvariantCulture))), 2));
            }

            resultText.AppendLine(pelreniaServices.ChangeIndentation("Label\tSymmetry\tx\ty\tz\tDistance to Origin / Å" + (referenced ? "\tReference distance to Origin / Å" : string.Empty), 2));

            foreach (ResultsRigidBodyMember m in rigidBody.Members)
            {
                // The origin member shows Origin in the symmetry column and a dash for its
                // distance to itself.
                string row = string.Join("\t", new[] { m.Label, m.IsOrigin ? "Origin" : string.IsNullOrWhiteSpace(m.Symmetry) ? "-" : m.Symmetry, Text(m.X), Text(m.Y), Text(m.Z), m.IsOrigin ? "-" : Text(m.DistanceToOrigin) });

                if (referenced)
                {
                    row += "\t" + (m.IsOrigin ? "-" : Text(m.ReferenceDistanceToOrigin));
                }

                resultText.AppendLine(pelreniaServices.ChangeIndentation(row, 2));
            }

            // Selects members that are neither the origin nor flagged IsImage.
            List<ResultsRigidBodyMember> images = rigidBody.Members.Where(m => !m.IsOrigin && !m.IsImage).ToList();

            if (images.Count > 0)
            {
                resultText.AppendLine(pelreniaServices.ChangeIndentation("Member\tImage\tFrom", 2));

                foreach (ResultsRigidBodyMember m in images)
                {
                    // A blank symmetry prints as 1_555, and any source other than MemberImage
                    // prints as nearest image.
                    resultText.AppendLine(pelreniaServices.ChangeIndentation(string.Join("\t", new[] { m.Label, string.IsNullOrWhiteSpace(m.Symmetry) ? "1_555" : m.Symmetry, m.ImageSource == "MemberImage" ? "MemberImage" : "nearest image" }), 2));
                }
            }

            if (rigidBody.Distances.Count > 0)
            {
                resultText.AppendLine(pelreniaServices.ChangeIndentation("Member 1\tMember 2\tDistance / Å\tAngle at " + rigidBody.Origin + " / °" + (referenced ? "\tReference distance / Å\tReference angle / °" : string.Empty), 2));

                // Distances and Angles are index aligned; a missing angle is shown as a dash.
                for (int i = 0; i < rigidBody.Distances.Count; i++)
                {
                    ResultsRigidBodyDistance d = rigidBody.Distances[i];
                    // Angles are read by the distance's index; a shorter angle list leaves the
                    // missing cells as dashes.
                    string angle = i < rigidBody.Angles.Count ? Text(rigidBody.Angles[i].Angle) : "-";
                    string row = $"{d.Label1}\t{d.Label2}\t{Text(d.Distance)}\t{angle}";

                    if (referenced)
                    {
                        // Reference distances and angles follow the same index rule, each falling
                        // back to a dash when its list is shorter.
                        row += "\t" + (i < rigidBody.ReferenceDistances.Count ? Text(rigidBody.ReferenceDistances[i].Distance) : "-") + "\t" + (i < rigidBody.ReferenceAngles.Count ? Text(rigidBody.ReferenceAngles[i].Angle) : "-");
                    }

                    resultText.AppendLine(pelreniaServices.ChangeIndentation(row, 2));
                }
            }
        }
    }

    private static void AppendCompositionDistribution(StringBuilder resultText, ResultsCompositionDistribution distribution)
    {
        // Slice fractions are printed with six fixed decimals, slice x values with six significant
        // digits, and non-finite values as dashes.
        string Fixed(double value)
        {
            return double.IsFinite(value) ? value.ToString("F6", CultureInfo.InvariantCulture) : "-";
        }

        string General(double value)
        {
            return double.IsFinite(value) ? value.ToString("G6", CultureInfo.InvariantCulture) : "-";
        }

        // The summary line comes from the distribution itself; center and width are always
        // written, skew only when the distribution has one.
        resultText.AppendLine("Composition distribution: " + distribution.Summary());
        resultText.AppendLine(pelreniaServices.ChangeIndentation("Center: " + distribution.Center.NumberText, 1));
        resultText.AppendLine(pelreniaServices.ChangeIndentation("Width: " + distribution.Width.NumberText, 1));

        if (distribution.HasSkew)
        {
            resultText.AppendLine(pelreniaServices.ChangeIndentation("Skew: " + distribution.Skew.NumberText, 1));
        }

        if (distribution.MeanComposition.HasValue)
        {
            resultText.AppendLine(pelreniaServices.ChangeIndentation("Mean composition (volume weighted): " + distribution.MeanComposition.NumberText, 1));
        }

        ResultsCell meanCell = distribution.MeanCell;

        // Mean cell parameters follow the phase cell rule: only A is tested before all six are
        // printed.
        if (meanCell.A.HasValue)
        {
            resultText.AppendLine(pelreniaServices.ChangeIndentation(string.Format(CultureInfo.InvariantCulture, "Mean parameters / Å and °: {0} {1} {2} {3} {4} {5}", meanCell.A.NumberText, meanCell.B.NumberText, meanCell.C.NumberText, meanCell.Alpha.NumberText, meanCell.Beta.NumberText, meanCell.Gamma.NumberText), 1));
        }

        if (meanCell.Volume.HasValue)
        {
            resultText.AppendLine(pelreniaServices.ChangeIndentation("Mean volume: " + meanCell.Volume.NumberText + "Å³", 1));
        }

        resultText.AppendLine(pelreniaServices.ChangeIndentation("Slice\tx\tVolume fraction\tMass fraction", 1));

        for (int i = 0; i < distribution.Slices.Count; i++)
        {
            ResultsCompositionSlice slice = distribution.Slices[i];

            // Slices are numbered from 1 in list order.
            resultText.AppendLine(pelreniaServices.ChangeIndentation(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}\t{3}", i + 1, General(slice.X), Fixed(slice.VolumeFraction), Fixed(slice.MassFraction)), 1));
        }
    }

}
