/*
 * Copies the esd values from a replicate refinement onto the primary results, as corrected esds,
 * and reports every place where the two result trees do not line up. Apply walks the top-level
 * lists, and a single Walk instance descends through data, experimentals, phases, cells, atoms,
 * reflections and generic parameter blocks, collecting mismatch descriptions as it goes. Lists and
 * arrays are paired by position, and keys are compared before anything is written; a disagreement
 * skips that list and records its path. Thermal quantities are either re-projected through the
 * injected analyzer from the replicate covariance or copied position by position from the
 * replicate's own thermal analysis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibrary.Numbers;
using Pelrenia.Math.Nodes;

namespace Pelrenia.Results;

/// <summary>
/// Transfers the robust error propagation of a parallel replicate onto the primary results: the esd of
/// every determined quantity of the replicate is stamped as the corrected esd of the corresponding
/// quantity of the target. A thermal component is re-projected onto the imported covariance with the
/// same adopted temperature and decomposition. The replicate is read, never changed. The replicate must
/// describe the same structure — same data, phases, sites and reflections in the same order.
/// </summary>
public sealed class ResultsRobustEsdApplier : IResultsRobustEsdApplier
{
    /// <summary>
    /// Used only by the thermal step, which re-projects thermal quantities onto the replicate
    /// covariance; the same instance is handed to every Walk.
    /// </summary>
    private readonly IThermalBondAnalyzer thermalAnalyzer;

    /// <param name="thermalAnalyzer">The component projector; defaults to <see cref="ThermalBondAnalyzer"/>.</param>
    public ResultsRobustEsdApplier(IThermalBondAnalyzer thermalAnalyzer = null)
    {
        // With no analyzer supplied, a ThermalBondAnalyzer built with a null argument is used, so
        // the thermal step always has a projector to call.
        this.thermalAnalyzer = thermalAnalyzer ?? new ThermalBondAnalyzer(null);
    }

    /// <summary>The properties the contract deliberately leaves without a corrected partner.</summary>
    public static IReadOnlyList<string> FieldsWithoutCorrectedEsd { get; } =
        ["ResultsReflection.IObsNumber"];

    /// <inheritdoc />
    public IReadOnlyList<string> Apply(ResultsMain target, ResultsMain robust)
    {
        // Both trees must exist; only nested lists, blocks and arrays may be null, and those are
        // handled by the walk.
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(robust);
        // A fresh Walk per call, so mismatches from one Apply never leak into another.
        Walk walk = new Walk(thermalAnalyzer);

        // Variables are matched by Identifier; their NumberESD is stamped in place, so no separate
        // corrected field is written.
        walk.List("Variables", target.Variables, robust.Variables, v => v.Identifier, (t, r, _) =>
        {
            t.Value = Stamp(t.Value, r.Value);
            return;
        });
        // Restraints keep a plain double esd, so Corrected writes NaN when the restraint esd is
        // not a fitted value.
        walk.List("Restraints", target.Restraints, robust.Restraints, r => r.Label, (t, r, _) =>
        {
            t.ValueEsdCorrected = Corrected(t.ValueEsd, r.ValueEsd);
        });
        // Experimentals get the full data walk plus phases; Datas below get only the generic block
        // and its functions.
        walk.List("Experimentals", target.Experimentals, robust.Experimentals, e => e.Label, walk.Experimental);
        walk.List("Datas", target.Datas, robust.Datas, d => d.Label, walk.Data);
        // Descriptions appear in walk order, Variables first; an empty list means every compared
        // list, block and array lined up.
        return walk.Mismatches;
    }

    /// <summary>Stamps the corrected esd onto one <see cref="NumberESD"/> through <c>WithCorrectedEsd</c>,
    /// only where the target quantity is determined.</summary>
    private static NumberESD Stamp(NumberESD target, NumberESD robust)
    {
        // Only the target esd is tested; a fixed target (esd 0 or NaN) is returned unchanged
        // whatever the replicate holds.
        return IsNumeric(target.ESD) ? target.WithCorrectedEsd(robust.ESD) : target;
    }

    /// <summary>The robust esd only where the target quantity is determined.</summary>
    internal static double Corrected(double esd, double robustEsd)
    {
        // Example: esd 0.003 with robust 0.005 gives 0.005; esd 0 (fixed) gives NaN; robust NaN or
        // 0 also gives NaN, so a corrected field never shows a fitted value the replicate did not
        // provide.
        return IsNumeric(esd) && double.IsFinite(robustEsd) && robustEsd > 0d ? robustEsd : double.NaN;
    }

    /// <summary>Whether the esd is finite and positive, i.e. the quantity is the result of a fit.</summary>
    private static bool IsNumeric(double esd)
    {
        // Zero, negative, NaN and infinity all count as not determined.
        return double.IsFinite(esd) && esd > 0d;
    }

    /// <summary>One walk over the result tree, collecting the lists that do not line up.</summary>
    private sealed class Walk
    {
        private readonly IThermalBondAnalyzer thermalAnalyzer;

        public Walk(IThermalBondAnalyzer thermalAnalyzer)
        {
            this.thermalAnalyzer = thermalAnalyzer;
            Mismatches = new List<string>();
        }

        /// <summary>
        /// Each entry is a path plus a reason, for example "Datas[0].Phases[1].Reflections (count
        /// 12 against 11)".
        /// </summary>
        public List<string> Mismatches { get; }

        /// <summary>Pairs two lists entry by entry, in order; a length or key disagreement is a mismatch, the members missing on one side are skipped.</summary>
        public void List<T, TKey>(string path,
            IReadOnlyList<T> target, IReadOnlyList<T> robust,
            Func<T, TKey> key, Action<T, T, string> pair) where T : class
        {
            // An empty or null target list is left alone and records no mismatch, even when the
            // replicate has members; everything is checked by Matches before any write, so a list
            // is either stamped whole or not at all.
            if (target == null || target.Count == 0 || !Matches(path, target, robust, key))
            {
                return;
            }

            for (int index = 0; index < target.Count; index++)
            {
                T member = target[index];
                // After Matches succeeds, a non-null target member always has a non-null replicate
                // at the same index, so pair never receives a null.
                if (member != null)
                {
                    // The indexed path is passed down so nested lists report their full location.
                    pair(member, robust[index], $"{path}[{index}]");
                }
            }
        }

        /// <summary>Whether the replicate lists the same members, in the same order, under the same key.</summary>
        private bool Matches<T, TKey>(string path, IReadOnlyList<T> target, IReadOnlyList<T> robust, Func<T, TKey> key) where T : class
        {
            // A null replicate list is reported with count 0.
            if (robust == null || robust.Count != target.Count)
            {
                // Example: target with 3 atoms against replicate with 2 gives "…Atoms (count 3
                // against 2)".
                Mismatches.Add($"{path} (count {target.Count} against {(robust != null ? robust.Count : 0)})");
                return false;
            }

            for (int index = 0; index < target.Count; index++)
            {
                T member = target[index];
                T replicate = robust[index];
                // Slots empty on both sides are treated as agreeing and are skipped later in List.
                if (member == null && replicate == null)
                {
                    continue;
                }

                // The first disagreement ends the check, so only one mismatch is recorded per list
                // and nothing in it is stamped.
                if (member == null || replicate == null || !EqualityComparer<TKey>.Default.Equals(key(member), key(replicate)))
                {
                    Mismatches.Add($"{path}[{index}] (key {(member != null ? (object)key(member) : "empty")} against {(replicate != null ? (object)key(replicate) : "empty")})");
                    return false;
                }
            }

            return true;
        }

        /// <summary>The counterpart of <see cref="Matches{T,TKey}"/> for lists of value types, whose members are never empty.</summary>
        private bool MatchesValues<T, TKey>(string path, IReadOnlyList<T> target, IReadOnlyList<T> robust, Func<T, TKey> key) where T : struct
        {
            if (robust == null || robust.Count != target.Count)
            {
                Mismatches.Add($"{path} (count {target.Count} against {(robust != null ? robust.Count : 0)})");
                return false;
            }

            for (int index = 0; index < target.Count; index++)
            {
                // Value-type members cannot be null, so only the keys are compared.
                if (!EqualityComparer<TKey>.Default.Equals(key(target[index]), key(robust[index])))
                {
                    Mismatches.Add($"{path}[{index}] (key {key(target[index])} against {key(robust[index])})");
                    return false;
                }
            }

            return true;
        }

        public void Data(ResultsData target, ResultsData robust, string path)
        {
            // The generic parameters come first, then each function block keyed by Name.
            General(target, robust, path);
            List(path + ".Functions", target.Functions, robust.Functions, f => f.Name, General);
        }

        public void Experimental(ResultsExperimental target, ResultsExperimental robust, string path)
        {
            // ResultsExperimental is handed to Data, so it gets the generic walk and functions
            // before its own fields.
            Data(target, robust, path);
            target.CrystallineArea = Stamp(target.CrystallineArea, robust.CrystallineArea);
            target.BackgroundArea = Stamp(target.BackgroundArea, robust.BackgroundArea);
            target.TheoreticalMassAttenuation = Stamp(target.TheoreticalMassAttenuation, robust.TheoreticalMassAttenuation);
            target.TheoreticalDensity = Stamp(target.TheoreticalDensity, robust.TheoreticalDensity);
            target.NonCrystallineAmount = Stamp(target.NonCrystallineAmount, robust.NonCrystallineAmount);
            // Temperature and systematic error keep plain double esds and go through Corrected
            // rather than Stamp.
            target.MeasurementTemperatureEsdCorrected = Corrected(target.MeasurementTemperatureEsd, robust.MeasurementTemperatureEsd);
            target.USystematicEsdCorrected = Corrected(target.USystematicEsd, robust.USystematicEsd);
            List(path + ".Radiations", target.Radiations, robust.Radiations, g => g.Name, General);
            List(path + ".Profiles", target.Profiles, robust.Profiles, g => g.Name, General);
            List(path + ".ASFUser", target.ASFUser, robust.ASFUser, g => g.Name, General);
            List(path + ".Phases", target.Phases, robust.Phases, p => p.Label, Phase);
        }

        private void Phase(ResultsPhase target, ResultsPhase robust, string path)
        {
            General(target, robust, path);
            target.Percentage = Stamp(target.Percentage, robust.Percentage);
            target.Scale = Stamp(target.Scale, robust.Scale);
            target.MassAttenuationCoefficient = Stamp(target.MassAttenuationCoefficient, robust.MassAttenuationCoefficient);
            target.PeaksArea = Stamp(target.PeaksArea, robust.PeaksArea);
            target.RietveldRelativeAmount = Stamp(target.RietveldRelativeAmount, robust.RietveldRelativeAmount);
            List(path + ".ProfilesObjects", target.ProfilesObjects, robust.ProfilesObjects, g => g.Name, General);
            List(path + ".POrientation", target.POrientation, robust.POrientation, g => g.Name, General);
            // A cell absent on the target is ignored; one present on the target but absent on the
            // replicate is reported and not walked.
            if (target.Cell != null)
            {
                if (robust.Cell == null)
                {
                    Mismatches.Add(path + ".Cell (missing)");
                }
                else
                {
                    Cell(target.Cell, robust.Cell, path + ".Cell");
                }
            }

            if (target.CompositionDistribution != null)
            {
                if (robust.CompositionDistribution == null)
                {
                    Mismatches.Add(path + ".CompositionDistribution (missing)");
                }
                else
                {
                    CompositionDistribution(target.CompositionDistribution, robust.CompositionDistribution, path + ".CompositionDistribution");
                }
            }

            // Reflections are keyed by their (H, K, L) triple, so a reordered or reindexed
            // replicate list is caught before any stamping.
            List(path + ".Reflections", target.Reflections, robust.Reflections, r => (r.H, r.K, r.L), Reflection);
        }

        private void CompositionDistribution(ResultsCompositionDistribution target, ResultsCompositionDistribution robust, string path)
        {
            target.Center = Stamp(target.Center, robust.Center);
            target.Width = Stamp(target.Width, robust.Width);
            target.Skew = Stamp(target.Skew, robust.Skew);
            target.MeanComposition = Stamp(target.MeanComposition, robust.MeanComposition);
            // The mean cell goes through the full cell walk, atoms and thermal step included.
            Cell(target.MeanCell, robust.MeanCell, path + ".MeanCell");
        }

        private void Cell(ResultsCell target, ResultsCell robust, string path)
        {
            General(target, robust, path);
            target.A = Stamp(target.A, robust.A);
            target.B = Stamp(target.B, robust.B);
            target.C = Stamp(target.C, robust.C);
            target.Alpha = Stamp(target.Alpha, robust.Alpha);
            target.Beta = Stamp(target.Beta, robust.Beta);
            target.Gamma = Stamp(target.Gamma, robust.Gamma);
            target.Volume = Stamp(target.Volume, robust.Volume);
            target.Density = Stamp(target.Density, robust.Density);

            // Atoms are matched by Label; the share esds are plain doubles and take Corrected, the
            // rest are NumberESD and take Stamp.
            List(path + ".Atoms", target.Atoms, robust.Atoms, a => a.Label, (t, r, _) =>
            {
                t.X = Stamp(t.X, r.X);
                t.Y = Stamp(t.Y, r.Y);
                t.Z = Stamp(t.Z, r.Z);
                t.Occupation = Stamp(t.Occupation, r.Occupation);
                t.Uiso = Stamp(t.Uiso, r.Uiso);
                t.Fn1 = Stamp(t.Fn1, r.Fn1);
                t.Fn2 = Stamp(t.Fn2, r.Fn2);
                t.SiteFraction = Stamp(t.SiteFraction, r.SiteFraction);
                t.UTotal = Stamp(t.UTotal, r.UTotal);
                t.UStatic = Stamp(t.UStatic, r.UStatic);
                t.UStaticCorrelated = Stamp(t.UStaticCorrelated, r.UStaticCorrelated);
                t.DebyeTemperature = Stamp(t.DebyeTemperature, r.DebyeTemperature);
                t.PatternShareEsdCorrected = Corrected(t.PatternShareEsd, r.PatternShareEsd);
                t.MostSensitiveShareEsdCorrected = Corrected(t.MostSensitiveShareEsd, r.MostSensitiveShareEsd);
            });

            List(path + ".ElementShares", target.ElementShares, robust.ElementShares, e => e.Element, (t, r, _) =>
            {
                t.PatternShareEsdCorrected = Corrected(t.PatternShareEsd, r.PatternShareEsd);
            });

            // Bonds are keyed by both labels and the symmetry, so the same pair under another
            // operator counts as a different entry.
            List(path + ".BondDistances", target.BondDistances, robust.BondDistances, b => (b.CentralLabel, b.NeighborLabel, b.Symmetry), (t, r, _) =>
            {
                t.DistanceEsdCorrected = Corrected(t.DistanceEsd, r.DistanceEsd);
            });

            List(path + ".BondAngles", target.BondAngles, robust.BondAngles, b => (b.CentralLabel, b.Neighbor1Label, b.Neighbor2Label, b.Symmetry1, b.Symmetry2), (t, r, _) =>
            {
                t.AngleEsdCorrected = Corrected(t.AngleEsd, r.AngleEsd);
            });

            // The body path supplied by List is used to nest the paths of the rotation, shift,
            // distortion arrays and the member lists.
            List(path + ".RigidBodies", target.RigidBodies, robust.RigidBodies, b => b.Name, (t, r, bodyPath) =>
            {
                Array(t.Rotation, r.Rotation, bodyPath + ".Rotation");
                Array(t.Shift, r.Shift, bodyPath + ".Shift");
                Array(t.Distortion, r.Distortion, bodyPath + ".Distortion");
                List(bodyPath + ".Members", t.Members, r.Members, m => (m.Label, m.Symmetry), (tm, rm, _) =>
                {
                    tm.X = Stamp(tm.X, rm.X);
                    tm.Y = Stamp(tm.Y, rm.Y);
                    tm.Z = Stamp(tm.Z, rm.Z);
                    tm.DistanceToOrigin = Stamp(tm.DistanceToOrigin, rm.DistanceToOrigin);
                });
                List(bodyPath + ".Distances", t.Distances, r.Distances, d => (d.Label1, d.Label2), (td, rd, _) =>
                {
                    td.Distance = Stamp(td.Distance, rd.Distance);
                });
                List(bodyPath + ".Angles", t.Angles, r.Angles, a => (a.Label1, a.Label2), (ta, ra, _) =>
                {
                    ta.Angle = Stamp(ta.Angle, ra.Angle);
                });
            });

            // Thermal runs last, after all other cell content has been handled.
            Thermal(target, robust, path);
        }

        private void Thermal(ResultsCell target, ResultsCell robust, string path)
        {
            if (target.Thermal == null)
            {
                return;
            }

            // A target thermal analysis with no replicate counterpart is reported; without a
            // target analysis there is nothing to correct.
            if (robust.Thermal == null)
            {
                Mismatches.Add(path + ".Thermal (missing)");
                return;
            }

            // The quantities are collected before any projection, and the later loop writes
            // EsdCorrected onto these objects, so ThermalQuantity must be a reference type for the
            // write to reach them.
            List<ThermalQuantity> ownEsds = target.Thermal.AllQuantities().ToList();
            List<double> robustEsds;

            ResultsThermalInput own = target.ThermalInput;
            if (own != null && robust.ThermalInput != null)
            {
                // The covariance is set before Analyze is called, so the analyzer receives the
                // input carrying the replicate covariance.
                own.CovarianceCorrected = robust.ThermalInput.Covariance;
                ThermalAnalysisOptions options = new ThermalAnalysisOptions(target.Thermal.TemperatureK, target.Thermal.TemperatureSource, own.Decomposition);
                // The target's temperature, its source and its own decomposition are reused, so
                // the projection differs from the target analysis only in covariance.
                ResultsThermalAnalysis projection = thermalAnalyzer.Analyze(own, options, null);
                robustEsds = projection.AllQuantities().Select(q => q.EsdCorrected).ToList();
            }
            else
            {
                // Without thermal inputs on both sides, the replicate's own thermal esds are taken
                // directly.
                robustEsds = robust.Thermal.AllQuantities().Select(q => q.Esd).ToList();
            }

            // Pairing below is purely positional and relies on AllQuantities yielding the same
            // order on both sides; only the count is verified.
            if (ownEsds.Count != robustEsds.Count)
            {
                Mismatches.Add($"{path}.Thermal (count {ownEsds.Count} != {robustEsds.Count})");
                return;
            }

            for (int index = 0; index < ownEsds.Count; index++)
            {
                // Corrected still applies: a quantity the target did not determine gets NaN,
                // whatever the projection gave.
                ownEsds[index].EsdCorrected = Corrected(ownEsds[index].Esd, robustEsds[index]);
            }
        }

        private void Reflection(ResultsReflection target, ResultsReflection robust, string path)
        {
            target.TwoTheta = Stamp(target.TwoTheta, robust.TwoTheta);
            target.Shift = Stamp(target.Shift, robust.Shift);
            target.ShiftPeak = Stamp(target.ShiftPeak, robust.ShiftPeak);
            target.Zero = Stamp(target.Zero, robust.Zero);
            target.Displacement = Stamp(target.Displacement, robust.Displacement);
            // ICalcNumber and DeltaNumber are stamped here; IObsNumber is left out, as
            // FieldsWithoutCorrectedEsd declares.
            target.ICalcNumber = Stamp(target.ICalcNumber, robust.ICalcNumber);
            target.DeltaNumber = Stamp(target.DeltaNumber, robust.DeltaNumber);
            target.D = Stamp(target.D, robust.D);
            target.Y = Stamp(target.Y, robust.Y);
            target.I = Stamp(target.I, robust.I);
            target.IRelative = Stamp(target.IRelative, robust.IRelative);
            target.F = Stamp(target.F, robust.F);
            target.F2 = Stamp(target.F2, robust.F2);
            target.Absorption = Stamp(target.Absorption, robust.Absorption);
            target.Polarization = Stamp(target.Polarization, robust.Polarization);
            target.MultPO = Stamp(target.MultPO, robust.MultPO);
            target.Size = Stamp(target.Size, robust.Size);
            target.ApparentSize = Stamp(target.ApparentSize, robust.ApparentSize);
            target.StrainRMS = Stamp(target.StrainRMS, robust.StrainRMS);
            target.StrainMax = Stamp(target.StrainMax, robust.StrainMax);

            SiteContributions(target, robust, path);
            Profile(target.ProfileTotal, robust.ProfileTotal, path + ".ProfileTotal");
            Profile(target.ProfileExperimental, robust.ProfileExperimental, path + ".ProfileExperimental");
            Profile(target.ProfileSample, robust.ProfileSample, path + ".ProfileSample");
            List(path + ".Profiles", target.Profiles, robust.Profiles, p => p.Type, Profile);
            List(path + ".ProfilesObjects", target.ProfilesObjects, robust.ProfilesObjects, g => g.Name, General);
            List(path + ".SubReflections", target.SubReflections, robust.SubReflections, r => (r.H, r.K, r.L), Reflection);
        }

        private void SiteContributions(ResultsReflection target, ResultsReflection robust, string path)
        {
            // An empty or missing target array is skipped silently, like an empty list in List.
            ResultsSiteContribution[] own = target.SiteContributions;
            if (own == null || own.Length == 0)
            {
                return;
            }

            ResultsSiteContribution[] replicate = robust.SiteContributions;
            // Site contributions are paired by position and length only; no key is compared.
            if (replicate == null || replicate.Length != own.Length)
            {
                Mismatches.Add($"{path}.SiteContributions (length {own.Length} against {(replicate != null ? replicate.Length : 0)})");
                return;
            }

            for (int index = 0; index < own.Length; index++)
            {
                // The with expression produces a new instance, so the result must be written back
                // into the array for the target to see it.
                own[index] = own[index] with { ShareEsdCorrected = Corrected(own[index].ShareEsd, replicate[index].ShareEsd) };
            }
        }

        private void Profile(ResultsProfile target, ResultsProfile robust, string path)
        {
            // A profile the target lacks is ignored; one the replicate lacks is reported.
            if (target == null)
            {
                return;
            }

            if (robust == null)
            {
                Mismatches.Add(path + " (missing)");
                return;
            }

            target.Area = Stamp(target.Area, robust.Area);
            target.Fwhm = Stamp(target.Fwhm, robust.Fwhm);
            target.Beta = Stamp(target.Beta, robust.Beta);
        }

        /// <summary>The parameters and properties a block carries, recursively.</summary>
        private void General(ResultsObjectsGeneral target, ResultsObjectsGeneral robust, string path)
        {
            // The tuples are values, so an updated element has to be rebuilt and assigned back
            // into the list; assigning through a copy would change nothing.
            List<(int Group, string Name, NumberESD Value)> numbers = target.ParametersNumber;
            if (numbers != null && numbers.Count > 0 && MatchesValues(path + ".ParametersNumber", numbers, robust.ParametersNumber, p => (p.Item1, p.Item2)))
            {
                for (int index = 0; index < numbers.Count; index++)
                {
                    // Indexing the replicate list is in range because MatchesValues has already
                    // confirmed equal counts and matching (Group, Name) keys.
                    numbers[index] = (numbers[index].Group, numbers[index].Name, Stamp(numbers[index].Value, robust.ParametersNumber[index].Item3));
                }
            }

            List<(int Group, string Name, NumberESD[] Value)> arrays = target.ParametersArrayNumber;
            if (arrays != null && arrays.Count > 0 && MatchesValues(path + ".ParametersArrayNumber", arrays, robust.ParametersArrayNumber, p => (p.Item1, p.Item2)))
            {
                for (int index = 0; index < arrays.Count; index++)
                {
                    // Array contents are stamped in place by Array, so the tuple itself need not
                    // be rebuilt here.
                    Array(arrays[index].Value, robust.ParametersArrayNumber[index].Item3, $"{path}.ParametersArrayNumber[{index}]");
                }
            }

            List<(string Name, NumberESD Value)> properties = target.PropertiesNumber;
            if (properties != null && properties.Count > 0 && MatchesValues(path + ".PropertiesNumber", properties, robust.PropertiesNumber, p => p.Item1))
            {
                for (int index = 0; index < properties.Count; index++)
                {
                    properties[index] = (properties[index].Item1, Stamp(properties[index].Item2, robust.PropertiesNumber[index].Item2));
                }
            }

            List<(string Name, NumberESD[] Value)> propertyArrays = target.PropertiesArrayNumber;
            if (propertyArrays != null && propertyArrays.Count > 0 && MatchesValues(path + ".PropertiesArrayNumber", propertyArrays, robust.PropertiesArrayNumber, p => p.Item1))
            {
                for (int index = 0; index < propertyArrays.Count; index++)
                {
                    Array(propertyArrays[index].Item2, robust.PropertiesArrayNumber[index].Item2, $"{path}.PropertiesArrayNumber[{index}]");
                }
            }

            // Children and unique children recurse into General, so nested blocks of any depth are
            // walked.
            List(path + ".Children", target.Children, robust.Children, g => g.Name, General);
            List(path + ".UniqueChildren", target.UniqueChildren, robust.UniqueChildren, g => g.Name, General);
        }

        private void Array(NumberESD[] target, NumberESD[] robust, string path)
        {
            if (target == null)
            {
                return;
            }

            // Arrays are paired by position and length only; a null replicate array is reported
            // with length 0.
            if (robust == null || robust.Length != target.Length)
            {
                Mismatches.Add($"{path} (length {target.Length} against {(robust != null ? robust.Length : 0)})");
                return;
            }

            for (int index = 0; index < target.Length; index++)
            {
                // Each element is written back, so the stamped value replaces the original slot in
                // the target array.
                target[index] = Stamp(target[index], robust[index]);
            }
        }
    }
}
