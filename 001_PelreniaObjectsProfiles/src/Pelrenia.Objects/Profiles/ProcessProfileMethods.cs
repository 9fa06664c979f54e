using BaseLibrary;
using BaseLibrary.Math;
using Pelrenia.Enumerators;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects;
using Pelrenia.Objects.AllCarriers;
using System;
using System.Collections.Generic;
using System.Linq;
using static Pelrenia.Objects.Profiles.ProfileMethods;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Static helpers with no instance state; everything they change lives on the carrier objects
    /// passed in, mostly the CarrierProfile of one peak.
    /// </summary>
    public static class ProcessProfileMethods
    {   
        /// <summary>
        /// Lookup from the upper-cased class name of a definition block to the profile type and its
        /// constructor. ProfileConstruct uses the type to decide whether an existing list slot can
        /// be updated in place or must be rebuilt. Both dislocation keys ending in POPA and LANVONO
        /// build the same DislocationLanvono type, so switching between them keeps the existing
        /// object. A name not in the table is reported as unknown by ProfileConstruct.
        /// </summary>
        private static readonly Dictionary<string, (Type T, Func<ObjectFields, ProfileLevel, ProfileBase> Make)> profileFactories =
            new Dictionary<string, (Type, Func<ObjectFields, ProfileLevel, ProfileBase>)>()
            {
                { "GAUSS"                          , (typeof(Gauss)                 , (b,l) => new Gauss(b,l)) },
                { "LORENTZ"                        , (typeof(Lorentz)               , (b,l) => new Lorentz(b,l)) },
                { "PSVOIGT"                        , (typeof(psVoigt)               , (b,l) => new psVoigt(b,l)) },
                { "VOIGT"                          , (typeof(Voigt)                 , (b,l) => new Voigt(b,l)) },
                { "PROFILEFUNCTION"                , (typeof(ProfileFunction)       , (b,l) => new ProfileFunction(b,l)) },
                { "PROFILEFUNCTIONFT"              , (typeof(ProfileFunctionFT)     , (b,l) => new ProfileFunctionFT(b,l)) },
                { "GAUSSWAVELENGTH"                , (typeof(GaussWavelength)       , (b,l) => new GaussWavelength(b,l)) },
                { "LORENTZWAVELENGTH"              , (typeof(LorentzWavelength)     , (b,l) => new LorentzWavelength(b,l)) },
                { "VOIGTWAVELENGTH"                , (typeof(VoigtWavelength)       , (b,l) => new VoigtWavelength(b,l)) },
                { "PSVOIGTWAVELENGTH"              , (typeof(psVoigtWavelength)     , (b,l) => new psVoigtWavelength(b,l)) },
                { "VOIGTIANSIZE"                   , (typeof(VoigtianSize)          , (b,l) => new VoigtianSize(b,l)) },
                { "VOIGTIANSTRAIN"                 , (typeof(VoigtianStrain)        , (b,l) => new VoigtianStrain(b,l)) },
                { "SIZEDISTRIBUTION"               , (typeof(SizeDistribution)      , (b,l) => new SizeDistribution(b,l)) },
                { "VOIGTIANSIZEDISTRIBUTION"       , (typeof(VoigtianSizeDistribution), (b,l) => new VoigtianSizeDistribution(b,l)) },
                { "DOUBLEVOIGTIANSIZE"             , (typeof(DoubleVoigtianSize)    , (b,l) => new DoubleVoigtianSize(b,l)) },
                { "DOUBLEVOIGTIANSTRAIN"           , (typeof(DoubleVoigtianStrain)  , (b,l) => new DoubleVoigtianStrain(b,l)) },
                { "FAULT"                          , (typeof(Fault)                 , (b,l) => new Fault(b,l)) },
                { "DISLOCATION"                    , (typeof(Dislocation)           , (b,l) => new Dislocation(b,l)) },
                { "DISLOCATIONPOPA"                , (typeof(DislocationLanvono)       , (b,l) => new DislocationLanvono(b,l)) },
                { "DISLOCATIONLANVONO"             , (typeof(DislocationLanvono)       , (b,l) => new DislocationLanvono(b,l)) },
                { "MICROSTRAINPAH"                 , (typeof(MicrostrainPAH)        , (b,l) => new MicrostrainPAH(b,l)) },
                { "MICROSTRAINWUAH"                , (typeof(MicrostrainWUAH)       , (b,l) => new MicrostrainWUAH(b,l)) },
                { "BOX"                            , (typeof(Box)                   , (b,l) => new Box(b,l)) },
                { "DEFOCUSING"                     , (typeof(Defocusing)            , (b,l) => new Defocusing(b,l)) },
                { "TARGETWIDTH"                    , (typeof(TargetWidth)           , (b,l) => new TargetWidth(b,l)) },
                { "TILT"                           , (typeof(Tilt)                  , (b,l) => new Tilt(b,l)) },
                { "RECEIVINGSLITWIDTH"             , (typeof(ReceivingSlitWidth)    , (b,l) => new ReceivingSlitWidth(b,l)) },
                { "CIRCLE"                         , (typeof(Circle)                , (b,l) => new Circle(b,l)) },
                { "AXIALDIVERGENCE"                , (typeof(AxialDivergence)       , (b,l) => new AxialDivergence(b,l)) },
                { "AXIALDIVERGENCEFULL"            , (typeof(AxialDivergenceFull)   , (b,l) => new AxialDivergenceFull(b,l)) },
                { "INVERSEPROFILE"                 , (typeof(InverseProfile)        , (b,l) => new InverseProfile(b,l)) },
                { "EQUATORIALDIVERGENCE"           , (typeof(EquatorialDivergence)  , (b,l) => new EquatorialDivergence(b,l)) },
                { "LPSDCONTINUOUSSCAN"             , (typeof(LPSDContinuousScan)     , (b,l) => new LPSDContinuousScan(b,l)) },
                { "LPSDDEFOCUSING"                 , (typeof(LPSDDefocusing)         , (b,l) => new LPSDDefocusing(b,l)) },
                { "TUBETAILS"                      , (typeof(TubeTails)             , (b,l) => new TubeTails(b,l)) },
                { "TUBETAILSEXP"                   , (typeof(TubeTailsExp)          , (b,l) => new TubeTailsExp(b,l)) },
                { "EXPONENTIAL"                    , (typeof(Exponential)           , (b,l) => new Exponential(b,l)) },
                { "TRANSPARENCY"                   , (typeof(Transparency)          , (b,l) => new Transparency(b,l)) },
                { "SHIFTFT"                        , (typeof(ShiftFT)               , (b,l) => new ShiftFT(b,l)) },
                { "SPLITFT"                        , (typeof(SplitFT)               , (b,l) => new SplitFT(b,l)) },
            };

        private const int MasterGlobalsCount = 5;

        /// <summary>
        /// Creates or refreshes the profile at position countProfile in profileBases, using
        /// countProfile as a running cursor across successive calls for the blocks of one owner.
        /// The cursor is advanced first and the slot used is countProfile-1. Example: with two
        /// existing entries and countProfile 0, the call works on slot 0, updates it if it already
        /// has the right type, or replaces it otherwise. A third call on that list appends, because
        /// Count 2 is less than 3. Returns false for an unknown class, with the cursor restored.
        /// </summary>
        public static bool ProfileConstruct(ObjectFields block, ref List<ProfileBase> profileBases, ref int countProfile, in ProfileLevel level)
        {
            // A null list is created here, so the caller's ref variable always ends up non-null,
            // even when the class turns out to be unknown.
            if (profileBases == null) { profileBases = new List<ProfileBase>(); }
            countProfile++;

            // Matching ignores the case of ObjectClass. On a miss the cursor is stepped back so
            // the next recognised block takes this same slot and no gap appears in the list.
            if (!profileFactories.TryGetValue(block.ObjectClass.ToUpperInvariant(), out var f)) { countProfile--; return false; }

            // The cursor has moved past the end of the list, so this block is new and is appended.
            if(profileBases.Count< countProfile)
            {
                profileBases.Add(f.Make(block, level));
            }
            else if (f.T.IsInstanceOfType(profileBases[countProfile-1]))
            {
                // The slot already holds an instance of the mapped type (or a subclass), so it
                // keeps its identity and only takes the new field values. Object identity matters
                // because the key builders hash profiles by reference.
                profileBases[countProfile - 1].Update(block);
            }
            else
            {
                // A different type sits in the slot, so a new object replaces it. Any reference
                // held elsewhere to the old one no longer belongs to this list.
                profileBases[countProfile - 1] = f.Make(block, level);
            }
            return true;
        }

        /// <summary>
        /// Sets result.Split to the mean of the members' Split values, weighted by their H values.
        /// A NaN split adds nothing to the numerator, but its H still counts in the denominator.
        /// Example: Split 0.2 with H 1 plus a NaN split with H 3 gives 0.2 / 4 = 0.05.
        /// </summary>
        internal static void SplitMean(ProfileInfo result, List<ProfileInfo> infos)
        {
            double np = 0, dp = 0;

            np = 0;
            foreach (ProfileInfo info in infos)
            {
                if (!double.IsNaN(info.Split))
                {
                    np += info.Split * info.H;
                }

                // H is summed for every info, including those whose Split is NaN.
                dp += info.H;
            }

            // An empty list or a zero total H makes this 0/0, which is NaN.
            np /= dp;
            
            // When the mean is NaN (no members, or all H zero), result.Split keeps its previous
            // value instead of becoming NaN.
            if (!double.IsNaN(np))
            {
                result.Split = np;
            }
        }

        /// <summary>
        /// Sets result.Split to the plain sum of the members' non-NaN Split values. An empty list,
        /// or one whose splits are all NaN, writes 0 rather than leaving the old value.
        /// </summary>
        internal static void SplitSum(ProfileInfo result, List<ProfileInfo> infos)
        {
            double np = 0;

            foreach (ProfileInfo info in infos)
            {
                if (!double.IsNaN(info.Split))
                {
                    np += info.Split;
                }
            }
            if (!double.IsNaN(np))
            {
                result.Split = np;
            }
        }

        /// <summary>
        /// Locates the peak on the calculation grid and prepares infoResult, the info that later
        /// holds the combined profile. The first value returned by GetIndexX becomes indexXYE and
        /// the second becomes IndexXPeak. An existing infoResult keeps its identity and only has
        /// its position fields refreshed. initialSetInfo later copies these indices and the step
        /// into every member info, so this must run first.
        /// </summary>
        public static void InitializeInfoResult(CarrierExperimental carrierExp, CarrierProfile carrierProf)
        {
            int[] ixy = NumericMethods.GetIndexX(ref carrierExp.carrierCalc.X, ref carrierProf.xPeak, carrierExp.carrierCalc.Steps);

            if (carrierProf.infoResult == null)
            {
                // A new result info has no profile attached (null) and starts with the lambda
                // index and peak position of this peak.
                carrierProf.infoResult = new ProfileInfo(null) { IndexLambda = carrierProf.IndexLambda, indexXYE = ixy[0], xPeak = carrierProf.xPeak };
            }
            else
            {
                carrierProf.infoResult.indexXYE = ixy[0];
                carrierProf.infoResult.xPeak = carrierProf.xPeak;
            }

            // IndexXMin and IndexXMax start at opposite extremes, so the stored range is empty
            // until it is written again.
            carrierProf.infoResult.IndexXMin = int.MaxValue;
            carrierProf.infoResult.IndexXMax = int.MinValue;
            carrierProf.infoResult.IndexXPeak = ixy[1];

            // The step is read from the per-point Steps array when it exists, covers indexXYE and
            // holds a number there.
            if (carrierExp.carrierCalc.Steps != null && carrierExp.carrierCalc.Steps.Length > carrierProf.infoResult.indexXYE && !double.IsNaN(carrierExp.carrierCalc.Steps[carrierProf.infoResult.indexXYE]))
            {
                carrierProf.infoResult.Step = carrierExp.carrierCalc.Steps[carrierProf.infoResult.indexXYE];
            }
            else
            {
                // Otherwise the step is the mean grid spacing of XNC, rounded to 12 decimals.
                // Example: XNC from 10 to 20 with 501 points gives 10 / 500 = 0.02.
                carrierProf.infoResult.Step = System.Math.Round((carrierExp.XNC[carrierExp.XNC.Length - 1] - carrierExp.XNC[0]) / (carrierExp.XNC.Length - 1), 12);
            }
        }

        /// <summary>
        /// Rebuilds the calculation groups of one peak from scratch. Every group list is cleared,
        /// then the profiles are collected in this order: experiment-level, radiation-specific,
        /// phase, then reflection. Each profile goes through separateProfiles, so within each group
        /// the lists keep that order. indexRad selects the radiation entry; its default of -1 means
        /// no radiation entry, and then the experiment-level profiles are always taken.
        /// </summary>
        public static void SeparateProfilesInitial(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, List<ProfileBase> profilesRef, CarrierProfile carrierProf, IExecutionContext pools, int indexRad = -1)
        {
            // Lists are cleared rather than set to null, so existing list instances are reused.
            // carrierProf itself must be non-null, because ProfilesTotal is assigned without a
            // null check.
            carrierProf?.voigtSizes?.Clear();
            carrierProf?.voigtStrains?.Clear();
            carrierProf?.psVoigts?.Clear();
            carrierProf?.voigts?.Clear();
            carrierProf?.profilesFT?.Clear();
            carrierProf?.profiles?.Clear();
            carrierProf.ProfilesTotal = 0;

            if (carrierExp != null)
            {
                // Experiment-level profiles are included when no radiation entry is selected, or
                // when the context calculates the profile in peak mode.
                if(indexRad < 0 || pools.IsCalculationProfileInPeak) { 

                    for (int i = 0; i < carrierExp.Profiles?.Count; i++)
                    {
                        separateProfiles(carrierProf, carrierExp.Profiles[i]);
                    }
                }
            }

            // Radiation-specific profiles are added only when this CarrierProfile is not flagged
            // as a peak and a valid radiation index and radiation list exist.
            if (!carrierProf.IsPeak)
            {
                if (indexRad >= 0 && carrierExp != null && carrierExp.carrierRad?.Count > 0)
                {
                    for (int i = 0; i < carrierExp.carrierRad[indexRad].Profiles?.Count; i++)
                    {
                        separateProfiles(carrierProf, carrierExp.carrierRad[indexRad].Profiles[i]);
                    }
                }
            }

            for (int i = 0; i < carrierPha?.Profiles?.Count; i++)
            {
                separateProfiles(carrierProf, carrierPha.Profiles[i]);
            }

            for (int i = 0; i < profilesRef?.Count; i++)
            {
                separateProfiles(carrierProf, profilesRef[i]);
            }
        }

        /// <summary>
        /// Puts one profile into exactly one group list, taking the first branch that matches, so
        /// the order of the branches decides the group. Lists are created on first use, which is
        /// why the later passes test for null as well as for empty.
        /// </summary>
        private static void separateProfiles(CarrierProfile carrierProf, ProfileBase profile)
        {
            if (profile is VoigtianSize)
            {
                if (carrierProf.voigtSizes == null) { carrierProf.voigtSizes = new List<VoigtianSize>(); }
                carrierProf.voigtSizes.Add(profile as VoigtianSize);
            }
            else if (profile is VoigtianStrain)
            {
                if (carrierProf.voigtStrains == null) { carrierProf.voigtStrains = new List<VoigtianStrain>(); }
                carrierProf.voigtStrains.Add(profile as VoigtianStrain);
            }
            else if (profile is VoigtianSizeDistribution || profile is DoubleVoigtianSize || profile is DoubleVoigtianStrain)
            {
                if (carrierProf.psVoigts == null) { carrierProf.psVoigts = new List<BellBase>(); }
                carrierProf.psVoigts.Add(profile as BellBase);
            }
            else if ((profile is psVoigt || profile is Gauss || profile is Lorentz) && profile.IsSymmetric)
            {
                if (carrierProf.psVoigts == null) { carrierProf.psVoigts = new List<BellBase>(); }
                carrierProf.psVoigts.Add(profile as BellBase);
            }
            else if ((profile is Voigt || profile is Gauss || profile is Lorentz) && profile.IsSymmetric)
            {
                if (carrierProf.voigts == null) { carrierProf.voigts = new List<BellBase>(); }
                carrierProf.voigts.Add(profile as BellBase);
            }
            else if (!profile.SpaceToCalcule.HasValue && profile.CanFFTSpace || profile.SpaceToCalcule.GetValueOrDefault() == true)
            {
                if (carrierProf.profilesFT == null) { carrierProf.profilesFT = new List<ProfileBase>(); }
                carrierProf.profilesFT.Add(profile);
            }
            else
            {
                if (carrierProf.profiles == null) { carrierProf.profiles = new List<ProfileBase>(); }
                carrierProf.profiles.Add(profile);
            }

            // Counts every profile sorted here, whatever its group. SepareteProfilesFinal later
            // recomputes this total from the two final lists only.
            carrierProf.ProfilesTotal++;
        }

        /// <summary>
        /// Number of profiles the key builders will write: experiment-level, phase and reflection
        /// lists, with a null carrier or list counting as zero. Radiation-specific profiles are not
        /// part of this count.
        /// </summary>
        public static int CountProfilesForKey(CarrierExperimental ce, CarrierPhase cp, List<ProfileBase> refl)
        {
            return (ce?.Profiles?.Count ?? 0)
                 + (cp?.Profiles?.Count ?? 0)
                 + (refl?.Count ?? 0);
        }

        // Writes the peak flag, the profile count and, per profile, its identity and
        // symmetry. Returns false when any profile is not of an analytic bell type.
        public static bool BuildAnalyticSeparateKey(CarrierExperimental ce, CarrierPhase cp, List<ProfileBase> refl, bool isPeak, Span<double> key)
        {
            // Key layout: [0] peak flag, [1] profile count, then two values per profile. The span
            // must hold at least 2 + 2 × CountProfilesForKey values, or the indexer throws.
            int k = 0;
            key[k++] = isPeak ? 1.0 : 0.0;
            key[k++] = CountProfilesForKey(ce, cp, refl);

            // The &= with a bool keeps evaluating every append, so the full layout is written even
            // after a profile has already made the key unusable.
            bool ok = true;
            ok &= AppendAnalyticProfilesKey(ce?.Profiles, key, ref k);
            ok &= AppendAnalyticProfilesKey(cp?.Profiles, key, ref k);
            ok &= AppendAnalyticProfilesKey(refl, key, ref k);
            return ok;
        }

        /// <summary>
        /// Writes, for each profile, its identity hash and a symmetry flag, advancing k by two each
        /// time. Returns false if any profile is not one of the analytic types accepted in the
        /// check below.
        /// </summary>
        private static bool AppendAnalyticProfilesKey(List<ProfileBase> profs, Span<double> key, ref int k)
        {
            bool ok = true;
            for (int i = 0; i < profs?.Count; i++)
            {
                var p = profs[i];
                bool sym = p.IsSymmetric;
                // RuntimeHelpers.GetHashCode hashes the object reference, not any overridden
                // GetHashCode, so two distinct profiles with equal values still give different
                // keys. The int converts to double exactly.
                key[k++] = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(p);
                key[k++] = sym ? 1.0 : 0.0;

                // Accepted types: any BellBase that is symmetric, plus the Voigtian size, strain,
                // size-distribution and double Voigtian types whatever their symmetry.
                if (!((p is BellBase) && sym || p is VoigtianSize || p is VoigtianStrain
                      || p is VoigtianSizeDistribution || p is DoubleVoigtianSize
                      || p is DoubleVoigtianStrain))
                    ok = false;
            }
            return ok;
        }

        // Sum of CountDecimalParamters over a list; a null list counts as zero.
        public static int SumDParameters(List<ProfileBase> profs)
        {
            int sum = 0;
            // Null entries inside the list are not guarded; only a null list is treated as empty.
            for (int i = 0; i < profs?.Count; i++) sum += profs[i].CountDecimalParamters;
            return sum;
        }

        // Sum of the extra shape-key values (profile extras plus split table) over a list.
        public static int SumShapeKeyExtras(List<ProfileBase> profs)
        {
            int sum = 0;
            // Each profile contributes its own shape-key extras plus the key length of its split
            // table, if it has one.
            for (int i = 0; i < profs?.Count; i++) sum += profs[i].CountShapeKeyExtras + (profs[i].Split?.ShapeKeyCount ?? 0);
            return sum;
        }

        // Length of the span written by BuildMasterKey.
        public static int MasterKeyLength(CarrierExperimental ce, CarrierPhase cp, List<ProfileBase> refl)
        {
            // Seven globals, plus identity and symmetry for each profile, plus every parameter and
            // shape extra. Example: one profile with 3 parameters, 1 extra and a split table of 2
            // gives 7 + 2 + 3 + 1 + 2 = 15. This must match what BuildMasterKey writes, and the
            // NaN padding used for profiles that are not ready writes exactly these counts.
            return 7 + 2 * CountProfilesForKey(ce, cp, refl)
                 + SumDParameters(ce?.Profiles) + SumDParameters(cp?.Profiles) + SumDParameters(refl)
                 + SumShapeKeyExtras(ce?.Profiles) + SumShapeKeyExtras(cp?.Profiles) + SumShapeKeyExtras(refl);
        }

        // Writes the seven global values, then per profile its identity, symmetry,
        // parameters and shape extras. Returns false when any profile cannot be keyed.
        public static bool BuildMasterKey(CarrierExperimental ce, CarrierPhase cp, List<ProfileBase> refl,
                                           bool isPeak, double xPeak, double lambda, double convSMax,
                                           double profileXMax, double cutOff, Span<double> key)
        {
            // The seven globals come first in a fixed order: peak flag, profile count, xPeak,
            // lambda, convSMax, profileXMax and cutOff. Reordering them changes the meaning of
            // every stored key.
            int k = 0;
            key[k++] = isPeak ? 1.0 : 0.0;
            key[k++] = CountProfilesForKey(ce, cp, refl);
            key[k++] = xPeak;
            key[k++] = lambda;
            key[k++] = convSMax;
            key[k++] = profileXMax;
            key[k++] = cutOff;

            // As in BuildAnalyticSeparateKey, all three lists are written even after a failure, so
            // the span is always filled to the length MasterKeyLength reports.
            bool ok = true;
            ok &= AppendMasterProfileKey(ce?.Profiles, key, ref k);
            ok &= AppendMasterProfileKey(cp?.Profiles, key, ref k);
            ok &= AppendMasterProfileKey(refl, key, ref k);
            return ok;
        }

        /// <summary>
        /// For each profile writes identity, symmetry, decimal parameters, shape extras and
        /// split-table key, advancing k. Every slot is written even when the profile cannot be
        /// keyed, so later profiles stay at fixed offsets.
        /// </summary>
        private static bool AppendMasterProfileKey(List<ProfileBase> profs, Span<double> key, ref int k)
        {
            bool ok = true;
            for (int i = 0; i < profs?.Count; i++)
            {
                var p = profs[i];
                bool sym = p.IsSymmetric;
                key[k++] = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(p);
                key[k++] = sym ? 1.0 : 0.0;

                // Same analytic type test as AppendAnalyticProfilesKey. Only these types may share
                // a cached result on the strength of the key.
                bool isIdentityType = (p is BellBase) && sym || p is VoigtianSize || p is VoigtianStrain
                                      || p is VoigtianSizeDistribution || p is DoubleVoigtianSize
                                      || p is DoubleVoigtianStrain;

                bool ready = p.DParametersReady;
                // The key is refused if the profile is of another type, depends on the peak, or
                // has parameters that are not ready yet.
                if (!isIdentityType || p.IsPeakDependent || !ready) ok = false;

                // Values that are not ready are written as NaN, so such a key never matches.
                int nPar = p.CountDecimalParamters;
                for (int j = 0; j < nPar; j++) key[k++] = ready ? p.GetParameterValue(j) : double.NaN;

                // The extras count is read before the branch, so the NaN padding matches
                // CountShapeKeyExtras exactly.
                int nShapeExtra = p.CountShapeKeyExtras;
                // When the parameters are ready, the profile writes its own extras and may still
                // refuse the key through its return value.
                if (ready) ok &= p.TryWriteShapeKeyExtras(key, ref k);
                else for (int j = 0; j < nShapeExtra; j++) key[k++] = double.NaN;

                // A profile without a split table adds nothing here, in line with
                // SumShapeKeyExtras counting zero for it.
                var split = p.Split;
                if (split != null)
                {
                    if (ready) ok &= split.TryWriteShapeKey(key, ref k);
                    else for (int j = 0; j < split.ShapeKeyCount; j++) key[k++] = double.NaN;
                }
            }
            return ok;
        }

        /// <summary>
        /// Second separation pass. It builds the combined size and strain results, settles whether
        /// the symmetric bells run together in voigts or in psVoigts, places the size and strain
        /// results in one of those lists, moves real-capable voigts out when there is no radiation,
        /// and creates or drops voigtResult and psVoigtResult. The flags from hasProfiles are
        /// computed once at the start, so every decision below sees the lists as they were before
        /// any move in this pass.
        /// </summary>
        public static void SeparateProfilesVoigtians(CarrierExperimental carrierExp, CarrierProfile carrierProf, IPools pools)
        {
            hasProfiles(carrierProf);

            // With several size profiles, a single VoigtianSize at level Combination3 stands for
            // all of them, created once and then reused. With one size profile, that profile
            // itself is the result.
            if (carrierProf.voigtSizes?.Count > 0)
            {
                if (carrierProf.voigtSizes.Count > 1)
                {
                    if (carrierProf.voigtSizeResult == null)
                    {
                        carrierProf.voigtSizeResult = new VoigtianSize(new ObjectFields(pools), ProfileLevel.Combination3);
                    }

                    // The combined result may work in reciprocal space only if every member can,
                    // and no member is forced to real space through SpaceToCalcule false.
                    bool canFFT = true;
                    for (int i = 0; i < carrierProf.voigtSizes.Count; i++)
                    {
                        if (carrierProf.voigtSizes[i].CanFFTSpace && carrierProf.voigtSizes[i].SpaceToCalcule != false)
                            continue;
                        else
                        {
                            canFFT = false;
                            break;
                        }
                    }
                    carrierProf.voigtSizeResult.SetCanFFTSpace(canFFT);
                }
                else if (carrierProf.voigtSizeResult == null || carrierProf.voigtSizeResult != carrierProf.voigtSizes[0])
                {
                    carrierProf.voigtSizeResult = carrierProf.voigtSizes[0];
                }
            }
            else if (carrierProf.voigtSizeResult != null)
            {
                carrierProf.voigtSizeResult = null;
            }

            // Same rules as for sizes: several strains share one Combination3 VoigtianStrain, and
            // a single strain is used directly.
            if (carrierProf.voigtStrains?.Count > 0)
            {
                if (carrierProf.voigtStrains.Count > 1)
                {
                    if (carrierProf.voigtStrainResult == null)
                    {
                        carrierProf.voigtStrainResult = new VoigtianStrain(new ObjectFields(pools), ProfileLevel.Combination3);
                    }

                    bool canFFT = true;
                    for (int i = 0; i < carrierProf.voigtStrains.Count; i++)
                    {
                        if (carrierProf.voigtStrains[i].CanFFTSpace && carrierProf.voigtStrains[i].SpaceToCalcule != false)
                            continue;
                        else
                        {
                            canFFT = false;
                            break;
                        }
                    }
                    carrierProf.voigtStrainResult.SetCanFFTSpace(canFFT);
                }
                else if (carrierProf.voigtStrainResult == null || carrierProf.voigtStrainResult != carrierProf.voigtStrains[0])
                {
                    carrierProf.voigtStrainResult = carrierProf.voigtStrains[0];
                }
            }
            else if (carrierProf.voigtStrainResult != null)
            {
                carrierProf.voigtStrainResult = null;
            }

            if (carrierProf.voigts?.Count > 0)
            {
                // All voigts move to psVoigts when no true Voigt is among them and there is either
                // a pseudo-Voigt signal (a psVoigt, a pseudo-Voigt member that cannot use FFT, or
                // a size or strain that cannot use FFT) or no other profile that would need
                // reciprocal space.
                if (!carrierProf.hasVoigt && (carrierProf.hasPsVoigt || carrierProf.hasPSVNoFFT || carrierProf.hasMicroNoFFT
                                 || (carrierProf.profilesFT == null && carrierProf.countRealNoSpecialConv == 0)))
                {
                    if (carrierProf.psVoigts == null)
                        carrierProf.psVoigts = new List<BellBase>();
                    // Taking from the end reverses the order of the moved profiles. The emptied
                    // voigts list is then set to null, not left empty.
                    while (carrierProf.voigts.Count > 0)
                    {
                        carrierProf.psVoigts.Add(carrierProf.voigts.Last());
                        carrierProf.voigts.RemoveAt(carrierProf.voigts.Count - 1);
                    }
                    carrierProf.voigts = null;
                }
            }
            else if (carrierProf.voigtResult != null)
            {
                carrierProf.voigtResult = null;
            }

            if (carrierProf.psVoigts?.Count > 0)
            {
                // This condition and the one above cannot both hold, so the profiles move in one
                // direction only. psVoigts goes to voigts when no pseudo-Voigt signal exists and
                // there is a true Voigt, a plain real profile or a reciprocal-space list to join.
                if (!carrierProf.hasPsVoigt && !carrierProf.hasPSVNoFFT && !carrierProf.hasMicroNoFFT &&
                 (carrierProf.hasVoigt || carrierProf.countRealNoSpecialConv > 0 || carrierProf.profilesFT != null))
                {
                    if (carrierProf.voigts == null)
                        carrierProf.voigts = new List<BellBase>();
                    while (carrierProf.psVoigts.Count > 0)
                    {
                        carrierProf.voigts.Add(carrierProf.psVoigts.Last());
                        carrierProf.psVoigts.RemoveAt(carrierProf.psVoigts.Count - 1);
                    }
                    carrierProf.psVoigts = null;
                }
            }
            else if (carrierProf.psVoigtResult != null)
            {
                carrierProf.psVoigtResult = null;
            }

            // voigtSizeResult is non-null here, because it was set above whenever voigtSizes has
            // entries.
            if (carrierProf.voigtSizes?.Count > 0)
            {
                // The size result joins the group that already exists and whose space it supports,
                // trying voigts (FFT) before psVoigts (real space).
                if (carrierProf.voigts != null && carrierProf.voigtSizeResult.CanFFTSpace)
                {
                    carrierProf.voigts.Add(carrierProf.voigtSizeResult);
                }
                else if (carrierProf.psVoigts != null && carrierProf.voigtSizeResult.CanRealSpace)
                {
                    carrierProf.psVoigts.Add(carrierProf.voigtSizeResult);
                }
                else if (!carrierProf.hasMicroNoFFT)
                {
                    if (carrierProf.countRealNoSpecialConv == 0 && carrierProf.profilesFT == null)
                    {
                        if (carrierProf.psVoigts == null) { carrierProf.psVoigts = new List<BellBase>(); }
                        carrierProf.psVoigts.Add(carrierProf.voigtSizeResult);
                    }
                    else
                    {
                        if (carrierProf.voigts == null) { carrierProf.voigts = new List<BellBase>(); }
                        carrierProf.voigts.Add(carrierProf.voigtSizeResult);
                    }
                }
                else
                {
                    if (carrierProf.psVoigts == null) { carrierProf.psVoigts = new List<BellBase>(); }
                    carrierProf.psVoigts.Add(carrierProf.voigtSizeResult);
                }
            }
            else if (carrierProf.voigtSizeResult != null)
            {
                carrierProf.voigtSizeResult = null;
            }

            // Same placement rules for the strain result as for the size result.
            if (carrierProf.voigtStrains?.Count > 0)
            {
                if (carrierProf.voigts != null && carrierProf.voigtStrainResult.CanFFTSpace)
                {
                    carrierProf.voigts.Add(carrierProf.voigtStrainResult);
                }
                else if (carrierProf.psVoigts != null && carrierProf.voigtStrainResult.CanRealSpace)
                {
                    carrierProf.psVoigts.Add(carrierProf.voigtStrainResult);
                }
                else if (!carrierProf.hasMicroNoFFT)
                {
                    if (carrierProf.countRealNoSpecialConv == 0 && carrierProf.profilesFT == null)
                    {
                        if (carrierProf.psVoigts == null) { carrierProf.psVoigts = new List<BellBase>(); }
                        carrierProf.psVoigts.Add(carrierProf.voigtStrainResult);
                    }
                    else
                    {
                        if (carrierProf.voigts == null) { carrierProf.voigts = new List<BellBase>(); }
                        carrierProf.voigts.Add(carrierProf.voigtStrainResult);
                    }
                }
                else
                {
                    if (carrierProf.psVoigts == null) { carrierProf.psVoigts = new List<BellBase>(); }
                    carrierProf.psVoigts.Add(carrierProf.voigtStrainResult);
                }
            }
            else if (carrierProf.voigtStrainResult != null)
            {
                carrierProf.voigtStrainResult = null;
            }

            // With no radiation entries, any Voigt-group profile that can be computed in real
            // space is moved to psVoigts. VerifyConvFFT reports that reciprocal-space calculation
            // needs radiation information.
            if (carrierProf.voigts?.Count > 0)
            {
                if (carrierExp.carrierRad == null || carrierExp.carrierRad.Count == 0)
                {
                    for (int i = 0; i < carrierProf.voigts.Count; i++)
                    {
                        if (carrierProf.voigts[i].CanRealSpace)
                        {
                            if (carrierProf.psVoigts == null) { carrierProf.psVoigts = new List<BellBase>(); }

                            carrierProf.psVoigts.Add(carrierProf.voigts[i]);
                            carrierProf.voigts.RemoveAt(i);
                            // The index steps back after RemoveAt so the element shifted into this
                            // slot is still checked.
                            i--;
                        }
                    }
                }
            }

            // One Voigt result at level Combination5 stands for the whole voigts group. It is
            // created once and then kept while the group is non-empty.
            if (carrierProf.voigts?.Count > 0)
            {
                if (carrierProf.voigtResult == null)
                {
                    carrierProf.voigtResult = new Voigt(new ObjectFields(pools), ProfileLevel.Combination5);
                }
            }
            else if (carrierProf.voigtResult != null)
            {
                carrierProf.voigtResult = null;
            }

            // Same for the pseudo-Voigt group. Its result may use FFT only if every member can.
            // SetCanFFTSpace is called only when that value changes.
            if (carrierProf.psVoigts?.Count > 0)
            {
                if (carrierProf.psVoigtResult == null)
                {
                    carrierProf.psVoigtResult = new psVoigt(new ObjectFields(pools), ProfileLevel.Combination5);
                }

                bool canFFT = true;
                for (int i = 0; i < carrierProf.psVoigts.Count; i++)
                {
                    if (!carrierProf.psVoigts[i].CanFFTSpace)
                    {
                        canFFT = false;
                        break;
                    }
                }

                if (carrierProf.psVoigtResult.CanFFTSpace != canFFT)
                {
                    carrierProf.psVoigtResult.SetCanFFTSpace(canFFT);
                }
            }
            else if (carrierProf.psVoigtResult != null)
            {
                carrierProf.psVoigtResult = null;
            }
        }

        /// <summary>
        /// Recomputes the flags that steer the separation passes. hasMicroNoFFT is set when any
        /// size or strain profile cannot use FFT. hasVoigt is set when a true Voigt is in voigts.
        /// hasPsVoigt and hasPSVNoFFT are set when psVoigts holds a psVoigt or a member that cannot
        /// use FFT. countRealNoSpecialConv counts the real-space profiles without a special
        /// numerical convolution. Every flag is reset first, so null lists leave it false or zero.
        /// </summary>
        private static void hasProfiles(CarrierProfile carrierProf)
        {
            carrierProf.hasMicroNoFFT = false;
            for (int i = 0; i < carrierProf.voigtSizes?.Count; i++)
            {
                if (!carrierProf.voigtSizes[i].CanFFTSpace)
                {
                    carrierProf.hasMicroNoFFT = true;
                    break;
                }
            }

            // The strain scan is skipped once a size profile has already set the flag.
            for (int i = 0; i < carrierProf.voigtStrains?.Count && !carrierProf.hasMicroNoFFT; i++)
            {
                if (!carrierProf.voigtStrains[i].CanFFTSpace)
                {
                    carrierProf.hasMicroNoFFT = true;
                    break;
                }
            }

            carrierProf.hasVoigt = false;
            for (int i = 0; i < carrierProf.voigts?.Count; i++)
            {
                if (carrierProf.voigts[i] is Voigt)
                {
                    carrierProf.hasVoigt = true;
                    break;
                }
            }

            carrierProf.hasPsVoigt = false;
            carrierProf.hasPSVNoFFT = false;
            for (int i = 0; i < carrierProf.psVoigts?.Count; i++)
            {
                if (!carrierProf.hasPsVoigt && carrierProf.psVoigts[i] is psVoigt)
                {
                    carrierProf.hasPsVoigt = true;
                }
                if (!carrierProf.hasPSVNoFFT && !carrierProf.psVoigts[i].CanFFTSpace)
                {
                    carrierProf.hasPSVNoFFT = true;
                }

                // The scan stops as soon as both pseudo-Voigt flags are found.
                if (carrierProf.hasPsVoigt && carrierProf.hasPSVNoFFT)
                    break;
            }

            carrierProf.countRealNoSpecialConv = 0;
            for (int i = 0; i < carrierProf.profiles?.Count; i++)
            {
                if (!carrierProf.profiles[i].HasSpecialNumConv)
                    carrierProf.countRealNoSpecialConv++;
            }
        }

        /// <summary>
        /// Final separation pass. The combined results join profiles or profilesFT, plain
        /// real-space profiles may be moved into reciprocal space, and every empty list becomes
        /// null together with its info list and its combined result. Later code tests these lists
        /// for null, not for empty.
        /// </summary>
        public static void SepareteProfilesFinal(CarrierProfile carrierProf, IExecutionContext pools)
        {
            // Nothing is done when the calculation is not done in peak mode for this profile and
            // either radiation-specific profiles exist or the context works in peak mode.
            if (!carrierProf.IsCalculationInPeak && (carrierProf.hasProfileRad || pools.IsCalculationProfileInPeak))
                return;

            hasProfiles(carrierProf);

            // The Voigt group is always convolved in reciprocal space, so voigtResult joins
            // profilesFT.
            if (carrierProf.voigts?.Count > 0)
            {
                (carrierProf.profilesFT ?? (carrierProf.profilesFT = new List<ProfileBase>())).Add(carrierProf.voigtResult);
            }

            if (carrierProf.psVoigts?.Count > 0)
            {
                // The pseudo-Voigt result stays in real space only when it would be the only
                // profile there and no reciprocal list exists. Otherwise it joins profilesFT.
                if (carrierProf.countRealNoSpecialConv == 0 && carrierProf.profilesFT == null)
                {
                    (carrierProf.profiles ?? (carrierProf.profiles = new List<ProfileBase>())).Add(carrierProf.psVoigtResult);
                }
                else 
                {
                    (carrierProf.profilesFT ?? (carrierProf.profilesFT = new List<ProfileBase>())).Add(carrierProf.psVoigtResult);
                }
            }

            // The total now counts only the entries of the two final lists, so a combined result
            // counts once and its members do not count.
            carrierProf.ProfilesTotal = (carrierProf.profiles == null ? 0 : carrierProf.profiles.Count) +
                                 (carrierProf.profilesFT == null ? 0 : carrierProf.profilesFT.Count);

            if (carrierProf.ProfilesTotal > 1)
            {
                if (carrierProf.profiles?.Count > 0)
                {
                    int countRealNoSpecialConv = 0;
                    for (int i = 0; i < carrierProf.profiles.Count; i++)
                    {
                        if (!carrierProf.profiles[i].HasSpecialNumConv)
                            countRealNoSpecialConv++;
                    }

                    // Two or more plain real profiles, or one plain profile alongside any
                    // reciprocal profile, move all plain real profiles into profilesFT. Only
                    // profiles with a special numerical convolution stay in profiles. Example:
                    // plain A and special B in profiles plus one FT profile gives profilesFT with
                    // two entries and profiles holding only B.
                    if (countRealNoSpecialConv > 1 ||
                        (countRealNoSpecialConv == 1 && carrierProf.profilesFT?.Count > 0))
                    {
                        if (carrierProf.profilesFT == null)
                        {
                            carrierProf.profilesFT = new List<ProfileBase>();
                        }

                        for (int i = 0; i < carrierProf.profiles.Count; i++)
                        {
                            if (!carrierProf.profiles[i].HasSpecialNumConv)
                            {
                                carrierProf.profilesFT.Add(carrierProf.profiles[i]);
                                carrierProf.profiles.RemoveAt(i);
                                // The index steps back after removal so the element shifted into
                                // this slot is still checked.
                                i--;
                            }
                        }
                    }
                }

                // A lone reciprocal profile that can be computed in real space returns to profiles
                // when hasProfiles found no plain real profile. No move happened in that case, so
                // profiles still holds at least one entry and is not null.
                if (carrierProf.profilesFT?.Count == 1 && 
                    carrierProf.profilesFT[0].CanRealSpace &&
                    carrierProf.countRealNoSpecialConv == 0)
                {
                    carrierProf.profiles.Add(carrierProf.profilesFT[0]);
                    carrierProf.profilesFT.RemoveAt(0);
                }
            }

            // From here on, each empty group list is set to null and its info list is dropped with
            // it, so ProcessInfos rebuilds from a clean state.
            if (carrierProf.voigtSizes != null && carrierProf.voigtSizes.Count == 0)
            {
                carrierProf.voigtSizes = null;
            }

            if (carrierProf.voigtSizes == null && carrierProf.infosVoigtSize != null)
            {
                carrierProf.infosVoigtSize = null;
            }

            if (carrierProf.voigtStrains != null && carrierProf.voigtStrains.Count == 0)
            {
                carrierProf.voigtStrains = null;
            }

            if (carrierProf.voigtStrains == null && carrierProf.infosVoigtStrain != null)
            {
                carrierProf.infosVoigtStrain = null;
            }

            if (carrierProf.psVoigts != null && carrierProf.psVoigts.Count == 0)
            {
                carrierProf.psVoigts = null;
            }

            if (carrierProf.psVoigts == null && carrierProf.infosPsVoigt != null)
            {
                carrierProf.infosPsVoigt = null;
            }

            if (carrierProf.voigts != null && carrierProf.voigts.Count == 0)
            {
                carrierProf.voigts = null;
            }

            if (carrierProf.voigts == null && carrierProf.infosVoigt != null)
            {
                carrierProf.infosVoigt = null;
            }

            if (carrierProf.profilesFT != null && carrierProf.profilesFT.Count == 0)
            {
                carrierProf.profilesFT = null;
            }

            if (carrierProf.profilesFT == null && carrierProf.infosFT != null)
            {
                carrierProf.infosFT = null;
            }

            if (carrierProf.profiles != null && carrierProf.profiles.Count == 0)
            {
                carrierProf.profiles = null;
            }

            if (carrierProf.profiles == null && carrierProf.infos != null)
            {
                carrierProf.infos = null;
            }
            
            // A combined result whose member list has gone is dropped too. ProcessInfos then
            // detaches its info.
            if (carrierProf.voigtSizes == null && carrierProf.voigtSizeResult != null)
            {
                carrierProf.voigtSizeResult = null;
            }
            if (carrierProf.voigtStrains == null && carrierProf.voigtStrainResult != null)
            {
                carrierProf.voigtStrainResult = null;
            }
            if (carrierProf.psVoigts == null && carrierProf.psVoigtResult != null)
            {
                carrierProf.psVoigtResult = null;
            }
            if (carrierProf.voigts == null && carrierProf.voigtResult != null)
            {
                carrierProf.voigtResult = null;
            }
        }
        /// <summary>
        /// Checks that reciprocal-space profiles can be calculated when there is no radiation
        /// entry. If every real-space profile has a special numerical convolution, each FT profile
        /// that can run in real space moves to profiles. Any FT profile still left causes error
        /// 4110 for this peak. carrierExp.carrierRad must be non-null here.
        /// </summary>
        public static void VerifyConvFFT(CarrierExperimental carrierExp,
            CarrierProfile carrierProf,
            IErrorSink pools)
        {
            if (carrierProf.profilesFT != null && carrierProf.profilesFT.Count > 0)
            {
                if (carrierExp.carrierRad.Count == 0)
                {
                    // hasSpecial stays true only when profiles exists and each of its entries has
                    // a special numerical convolution. A null or mixed list blocks the move.
                    bool hasSpecial = true;

                    if (carrierProf.profiles != null)
                    {
                        for (int i = 0; i < carrierProf.profiles.Count; i++)
                        {
                            if (!carrierProf.profiles[i].HasSpecialNumConv)
                            {
                                hasSpecial = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        hasSpecial = false;
                    }

                    if (hasSpecial)
                    {
                        // Walking backwards keeps the remaining indices valid while entries are
                        // removed.
                        for (int i = carrierProf.profilesFT.Count - 1; i >= 0; i--)
                        {
                            if (carrierProf.profilesFT[i].CanRealSpace)
                            {
                                (carrierProf.profiles ?? (carrierProf.profiles = new List<ProfileBase>())).Add(carrierProf.profilesFT[i]);
                                carrierProf.profilesFT.Remove(carrierProf.profilesFT[i]);
                            }
                        }

                        // An emptied FT list becomes null, as other code expects for an unused
                        // group.
                        if (carrierProf.profilesFT.Count == 0)
                        {
                            carrierProf.profilesFT = null;
                        }
                    }

                    if (carrierProf.profilesFT != null)
                    {
                        pools.ErrorsWrite(0, 4110, "Reflection", carrierProf.PeakToString() + ":" +
                            "To calcule a profile in reciprocal space it is necessary radiation information");
                    }
                }
            }
        }

        /// <summary>
        /// Brings every info list into line with its profile list, position by position. First it
        /// detaches the infos of combined results that were dropped. Then it fills infosFT and
        /// infos, giving each combined result one shared info and each plain profile its own. It
        /// sizes the size, strain, Voigt and pseudo-Voigt member lists to their profiles and sets
        /// the levels of the combined infos. Existing ProfileInfo objects are reused where
        /// possible, so buffers they hold survive between calls.
        /// </summary>
        public static void ProcessInfos(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, CarrierProfile carrierProf, IExecutionContext pools)
        {
            
            // The size result has gone, so its shared info is removed from whichever member list
            // held it.
            if (carrierProf.voigtSizeResult == null && carrierProf.infoSizeResult != null)
            {
                if (carrierProf.infosPsVoigt != null && carrierProf.infosPsVoigt.Contains(carrierProf.infoSizeResult))
                {
                    carrierProf.infosPsVoigt.Remove(carrierProf.infoSizeResult);
                }
                else if (carrierProf.infosVoigt != null && carrierProf.infosVoigt.Contains(carrierProf.infoSizeResult))
                {
                    carrierProf.infosVoigt.Remove(carrierProf.infoSizeResult);
                }
                carrierProf.infoSizeResult = null;
            }

            if (carrierProf.voigtStrainResult == null && carrierProf.infoStrainResult != null)
            {

                if (carrierProf.infosPsVoigt != null && carrierProf.infosPsVoigt.Contains(carrierProf.infoStrainResult))
                {
                    carrierProf.infosPsVoigt.Remove(carrierProf.infoStrainResult);
                }
                else if (carrierProf.infosVoigt != null && carrierProf.infosVoigt.Contains(carrierProf.infoStrainResult))
                {
                    carrierProf.infosVoigt.Remove(carrierProf.infoStrainResult);
                }
                carrierProf.infoStrainResult = null;
            }

            // The pseudo-Voigt result lives in profilesFT or profiles, so its info is looked for
            // in infosFT and infos.
            if (carrierProf.psVoigtResult == null && carrierProf.infoPsVoigtResult != null)
            {
                if (carrierProf.infosFT != null && carrierProf.infosFT.Contains(carrierProf.infoPsVoigtResult))
                {
                    carrierProf.infosFT.Remove(carrierProf.infoPsVoigtResult);
                }
                else if (carrierProf.infos != null && carrierProf.infos.Contains(carrierProf.infoPsVoigtResult))
                {
                    carrierProf.infos.Remove(carrierProf.infoPsVoigtResult);
                }
                carrierProf.infoPsVoigtResult = null;
            }

            if (carrierProf.voigtResult == null && carrierProf.infoVoigtResult != null)
            {
                
                if (carrierProf.infosFT != null && carrierProf.infosFT.Contains(carrierProf.infoVoigtResult))
                {
                    carrierProf.infosFT.Remove(carrierProf.infoVoigtResult);
                    carrierProf.infoVoigtResult = null;
                }
            }
            
            // count is the 1-based position being filled. A list shorter than count gets an
            // append; otherwise the existing slot at i is reused or replaced.
            int count = 0;
            if (carrierProf.profilesFT != null)
            {
                if (carrierProf.infosFT == null) { carrierProf.infosFT = new List<ProfileInfo>(); }
                for (int i = 0; i < carrierProf.profilesFT.Count; i++)
                {
                    count++;
                    // Both combined results use a single shared info, created on first use, so the
                    // same object is found in the FT list and in the member-level code further
                    // down.
                    if (carrierProf.voigtResult != null && carrierProf.profilesFT[i] == carrierProf.voigtResult)
                    {
                        if (carrierProf.infoVoigtResult == null)
                        {
                            carrierProf.infoVoigtResult = new ProfileInfo(carrierProf.voigtResult);
                        }

                        if (carrierProf.infosFT.Count < count)
                        {
                            carrierProf.infosFT.Add(carrierProf.infoVoigtResult);
                        }
                        else if (carrierProf.infosFT[i] != carrierProf.infoVoigtResult || carrierProf.infoVoigtResult == null)
                        {
                            carrierProf.infosFT[i] = carrierProf.infoVoigtResult;
                        }
                    }
                    else if (carrierProf.psVoigtResult != null && carrierProf.profilesFT[i] == carrierProf.psVoigtResult)
                    {
                        if (carrierProf.infoPsVoigtResult == null)
                        {
                            carrierProf.infoPsVoigtResult = new ProfileInfo(carrierProf.psVoigtResult);
                        }

                        if (carrierProf.infosFT.Count < count)
                        {
                            carrierProf.infosFT.Add(carrierProf.infoPsVoigtResult);
                        }
                        else if (carrierProf.infosFT[i] != carrierProf.infoPsVoigtResult || carrierProf.infoPsVoigtResult == null)
                        {
                            carrierProf.infosFT[i] = carrierProf.infoPsVoigtResult;
                        }
                    }
                    else
                    {
                        if (carrierProf.infosFT.Count < count)
                        {
                            carrierProf.infosFT.Add(new ProfileInfo(carrierProf.profilesFT[i]));
                        }
                        else if ((carrierProf.voigtResult != null && carrierProf.infosFT[i] == carrierProf.infoVoigtResult) ||
                            (carrierProf.psVoigtResult != null && carrierProf.infosFT[i] == carrierProf.infoPsVoigtResult))
                        {
                            carrierProf.infosFT[i] = new ProfileInfo(carrierProf.profilesFT[i]);
                        }

                        // Only plain profiles are set up here. The combined infos are set up
                        // below, after their member lists are ready.
                        initialSetInfo(carrierExp, carrierRef, carrierProf, carrierProf.profilesFT[i], carrierProf.infosFT[i]);
                    }
                }

                // Surplus infos left from an earlier, longer list are dropped so the two lists
                // stay the same length.
                if (carrierProf.infosFT.Count > count)
                {
                    carrierProf.infosFT.RemoveRange(count, carrierProf.infosFT.Count - count);
                }

                // When CompositionFold.Prepare returns false, each FT info needs a spectrum buffer
                // of FTPoints values. Only missing buffers are created; existing ones are kept.
                if (!CompositionFold.Prepare(carrierExp, carrierPha, carrierRef, carrierProf, pools))
                {
                    // Without a fold every reciprocal-space info needs its own buffer.
                    for (int i = 0; i < carrierProf.infosFT.Count; i++)
                    {
                        if (carrierProf.infosFT[i].YFT == null)
                        {
                            carrierProf.infosFT[i].YFT = new System.Numerics.Complex[carrierExp.FTPoints];
                        }
                    }
                }
            }
            else if (carrierProf.infosFT != null)
            {
                carrierProf.infosFT = null;
                carrierProf.Fold = null;
            }
            
            // Same alignment for real-space profiles and infos.
            count = 0;
            if (carrierProf.profiles != null)
            {
                if (carrierProf.infos == null) { carrierProf.infos = new List<ProfileInfo>(); }
                for (int i = 0; i < carrierProf.profiles.Count; i++)
                {
                    count++;
                    if (carrierProf.voigtResult != null && carrierProf.profiles[i] == carrierProf.voigtResult)
                    {
                        if (carrierProf.infoVoigtResult == null)
                        {
                            carrierProf.infoVoigtResult = new ProfileInfo(carrierProf.voigtResult);
                        }

                        if (carrierProf.infos.Count < count)
                        {
                            carrierProf.infos.Add(carrierProf.infoVoigtResult);
                        }
                        else if (carrierProf.infos[i] != carrierProf.infoVoigtResult || carrierProf.infoVoigtResult == null)
                        {
                            carrierProf.infos[i] = carrierProf.infoVoigtResult;
                        }
                    }
                    else if (carrierProf.psVoigtResult != null && carrierProf.profiles[i] == carrierProf.psVoigtResult)
                    {
                        if (carrierProf.infoPsVoigtResult == null)
                        {
                            carrierProf.infoPsVoigtResult = new ProfileInfo(carrierProf.psVoigtResult);
                        }

                        if (carrierProf.infos.Count < count)
                        {
                            carrierProf.infos.Add(carrierProf.infoPsVoigtResult);
                        }
                        else if (carrierProf.infos[i] != carrierProf.infoPsVoigtResult || carrierProf.infoPsVoigtResult == null)
                        {
                            carrierProf.infos[i] = carrierProf.infoPsVoigtResult;
                        }
                    }
                    else
                    {
                        if (carrierProf.infos.Count < count)
                        {
                            carrierProf.infos.Add(new ProfileInfo(carrierProf.profiles[i]));
                        }
                        else if((carrierProf.voigtResult != null && carrierProf.infos[i] == carrierProf.infoVoigtResult) || 
                            (carrierProf.psVoigtResult != null && carrierProf.infos[i] == carrierProf.infoPsVoigtResult))
                        {
                            carrierProf.infos[i] = new ProfileInfo(carrierProf.profiles[i]);
                        }

                        initialSetInfo(carrierExp, carrierRef, carrierProf, carrierProf.profiles[i], carrierProf.infos[i]);
                    }
                }

                if (carrierProf.infos.Count > count)
                {
                    carrierProf.infos.RemoveRange(count, carrierProf.infos.Count - count);
                }
            }
            else if(carrierProf.infos != null)
            {
                carrierProf.infos = null;
            }

            // The size result's info is set up like any other and then forced to level
            // Combination3, overriding the level that initialSetInfo copied from the profile.
            if (carrierProf.voigtSizeResult != null)
            {
                if (carrierProf.infoSizeResult == null)
                {
                    carrierProf.infoSizeResult = new ProfileInfo(carrierProf.voigtSizeResult);
                }
                
                initialSetInfo(carrierExp, carrierRef, carrierProf, carrierProf.voigtSizeResult, carrierProf.infoSizeResult);
                carrierProf.infoSizeResult.Level = ProfileLevel.Combination3;

                if (carrierProf.infosVoigtSize == null)
                {
                    carrierProf.infosVoigtSize = new List<ProfileInfo>();
                }

                // Member infos are index-aligned with voigtSizes. A reused slot takes the current
                // profile, because initialSetInfo assigns info.Profile.
                for (int i = 0; i < carrierProf.voigtSizes.Count; i++)
                {
                    if (carrierProf.infosVoigtSize.Count <= i)
                    {
                        carrierProf.infosVoigtSize.Add(new ProfileInfo(carrierProf.voigtSizes[i]));
                    }

                    initialSetInfo(carrierExp, carrierRef, carrierProf, carrierProf.voigtSizes[i], carrierProf.infosVoigtSize[i]);
                }

                if (carrierProf.infosVoigtSize.Count > carrierProf.voigtSizes.Count)
                {
                    carrierProf.infosVoigtSize.RemoveRange(carrierProf.voigtSizes.Count, carrierProf.infosVoigtSize.Count - carrierProf.voigtSizes.Count);
                }
            }


            if (carrierProf.voigtStrainResult != null)
            {
                if (carrierProf.infoStrainResult == null)
                {
                    carrierProf.infoStrainResult = new ProfileInfo(carrierProf.voigtStrainResult);
                }

                initialSetInfo(carrierExp, carrierRef, carrierProf, carrierProf.voigtStrainResult, carrierProf.infoStrainResult);
                carrierProf.infoStrainResult.Level = ProfileLevel.Combination3;

                if (carrierProf.infosVoigtStrain == null)
                {
                    carrierProf.infosVoigtStrain = new List<ProfileInfo>();
                }

                for (int i = 0; i < carrierProf.voigtStrains.Count; i++)
                {
                    if (carrierProf.infosVoigtStrain.Count <= i)
                    {
                        carrierProf.infosVoigtStrain.Add(new ProfileInfo(carrierProf.voigtStrains[i]));
                    }

                    initialSetInfo(carrierExp, carrierRef, carrierProf, carrierProf.voigtStrains[i], carrierProf.infosVoigtStrain[i]);
                }

                if (carrierProf.infosVoigtStrain.Count > carrierProf.voigtStrains.Count)
                {
                    carrierProf.infosVoigtStrain.RemoveRange(carrierProf.voigtStrains.Count, carrierProf.infosVoigtStrain.Count - carrierProf.voigtStrains.Count);
                }
            }

            // infoVoigtResult was created while filling infosFT, because SepareteProfilesFinal
            // always adds voigtResult to profilesFT. Its level is forced to Combination5.
            if (carrierProf.voigtResult != null)
            {
                initialSetInfo(carrierExp, carrierRef, carrierProf, carrierProf.voigtResult, carrierProf.infoVoigtResult);
                
                if (carrierProf.infoVoigtResult.Level != ProfileLevel.Combination5)
                {
                    carrierProf.infoVoigtResult.Level = ProfileLevel.Combination5;
                }

                if (carrierProf.infosVoigt == null)
                {
                    carrierProf.infosVoigt = new List<ProfileInfo>();
                }

                for (int i = 0; i < carrierProf.voigts.Count; i++)
                {
                    // A size or strain result inside the Voigt group takes the shared info already
                    // set up above. It is not given a new info, and initialSetInfo is not run on
                    // it again.
                    if (carrierProf.voigts[i] == carrierProf.voigtSizeResult || carrierProf.voigts[i] == carrierProf.voigtStrainResult)
                    {
                        if (carrierProf.voigts[i] == carrierProf.voigtSizeResult)
                        {
                            if (carrierProf.infosVoigt.Count <= i)
                            {
                                carrierProf.infosVoigt.Add(carrierProf.infoSizeResult);
                            }
                            else if (carrierProf.infosVoigt[i] != carrierProf.infoSizeResult)
                            {
                                carrierProf.infosVoigt[i] = carrierProf.infoSizeResult;
                            }
                        }
                        else if (carrierProf.voigts[i] == carrierProf.voigtStrainResult)
                        {
                            if (carrierProf.infosVoigt.Count <= i)
                            {
                                carrierProf.infosVoigt.Add(carrierProf.infoStrainResult);
                            }
                            else if (carrierProf.infosVoigt[i] != carrierProf.infoStrainResult)
                            {
                                carrierProf.infosVoigt[i] = carrierProf.infoStrainResult;
                            }
                        }
                    }
                    else
                    {
                        if (carrierProf.infosVoigt.Count <= i)
                        {
                            carrierProf.infosVoigt.Add(new ProfileInfo(carrierProf.voigts[i]));
                        }

                        initialSetInfo(carrierExp, carrierRef, carrierProf, carrierProf.voigts[i], carrierProf.infosVoigt[i]);
                    }
                }

                if (carrierProf.infosVoigt.Count > carrierProf.voigts.Count)
                {
                    carrierProf.infosVoigt.RemoveRange(carrierProf.voigts.Count, carrierProf.infosVoigt.Count - carrierProf.voigts.Count);
                }
            }

            // infoPsVoigtResult was created while filling infosFT or infos, whichever list took
            // psVoigtResult. Its level is forced to Combination6.
            if (carrierProf.psVoigtResult != null)
            {
                initialSetInfo(carrierExp, carrierRef, carrierProf, carrierProf.psVoigtResult, carrierProf.infoPsVoigtResult);
                
                if (carrierProf.infoPsVoigtResult.Level != ProfileLevel.Combination6)
                {
                    carrierProf.infoPsVoigtResult.Level = ProfileLevel.Combination6;
                }

                if (carrierProf.infosPsVoigt == null)
                {
                    carrierProf.infosPsVoigt = new List<ProfileInfo>();
                }

                for (int i = 0; i < carrierProf.psVoigts.Count; i++)
                {
                    // As for the Voigt group, size and strain results take their shared infos
                    // unchanged.
                    if (carrierProf.psVoigts[i] == carrierProf.voigtSizeResult || carrierProf.psVoigts[i] == carrierProf.voigtStrainResult)
                    {
                        if (carrierProf.psVoigts[i] == carrierProf.voigtSizeResult)
                        {
                            if (carrierProf.infosPsVoigt.Count <= i)
                            {
                                carrierProf.infosPsVoigt.Add(carrierProf.infoSizeResult);
                            }
                            else if (carrierProf.infosPsVoigt[i] != carrierProf.infoSizeResult)
                            {
                                carrierProf.infosPsVoigt[i] = carrierProf.infoSizeResult;
                            }
                        }
                        else if (carrierProf.psVoigts[i] == carrierProf.voigtStrainResult)
                        {
                            if (carrierProf.infosPsVoigt.Count <= i)
                            {
                                carrierProf.infosPsVoigt.Add(carrierProf.infoStrainResult);
                            }
                            else if (carrierProf.infosPsVoigt[i] != carrierProf.infoStrainResult)
                            {
                                carrierProf.infosPsVoigt[i] = carrierProf.infoStrainResult;
                            }
                        }
                    }
                    else
                    {
                        if (carrierProf.infosPsVoigt.Count <= i)
                        {
                            carrierProf.infosPsVoigt.Add(new ProfileInfo(carrierProf.psVoigts[i]));
                        }

                        initialSetInfo(carrierExp, carrierRef, carrierProf, carrierProf.psVoigts[i], carrierProf.infosPsVoigt[i]);
                    }
                }

                if (carrierProf.infosPsVoigt.Count > carrierProf.psVoigts.Count)
                {
                    carrierProf.infosPsVoigt.RemoveRange(carrierProf.psVoigts.Count, carrierProf.infosPsVoigt.Count - carrierProf.psVoigts.Count);
                }
            }

        }

        /// <summary>
        /// Copies the peak context into one member info: lambda index, peak position, grid indices
        /// and step (all three read from infoResult), and the level of the profile. It also resets
        /// Split to zero and sets multS2X. Because infoResult is read, InitializeInfoResult must
        /// have run for this peak.
        /// </summary>
        private static void initialSetInfo(CarrierExperimental carrierExp, CarrierReflection carrierRef, CarrierProfile carrierProf, ProfileBase profile, ProfileInfo info)
        {
            info.IndexLambda = carrierProf.IndexLambda;
            info.xPeak = carrierProf.xPeak;
            info.IndexXPeak = carrierProf.infoResult.IndexXPeak;
            info.indexXYE = carrierProf.infoResult.indexXYE;
            info.Step = carrierProf.infoResult.Step;
            info.Level = profile.Level;
            
            // The split is cleared on every set-up, so SplitMean and SplitSum start from member
            // values written later.
            if (info.Split != 0)
            {
                info.Split = 0;
            }

            if (carrierExp.carrierRad?.Count > 0)
            {
                // multS2X = degrees(Radiation[0] / cos(xPeak / 2)), with xPeak in degrees.
                // Example: Radiation[0] = 1.5 and xPeak = 60 gives 1.5 / 0.866 = 1.732, and 1.732
                // × 57.296 ≈ 99.24.
                info.multS2X = MathMethods.Degrees(carrierExp.carrierRad[carrierProf.IndexLambda].Radiation[0] / System.Math.Cos(MathMethods.Radians(carrierProf.xPeak / 2)));
            }
            else
            {
                // Without radiation the factor is held at zero.
                if (info.multS2X != 0)
                {
                    info.multS2X = 0;
                }
            }

            if ( info.Profile != profile)
            {
                info.Profile = profile;
            }

            // The reflection's HKL is copied on every call, so a reused info always carries the
            // current reflection.
            info.HKL = carrierRef.HKL;
        }

        /// <summary>
        /// Pre-calculates the widths (H, HS) of the profiles of infos and infosFT; the results of the Voigtian
        /// convolutions are calculated by calculeConvolutionsVoigtians.
        /// </summary>
        public static void preCalculeConv(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, CarrierProfile carrierProf, IPools pools)
        {
            // Both info lists are walked in turn, and a null list is skipped through the
            // null-conditional count. The method stops at once when cancellation is requested.
            foreach (List<ProfileInfo> list in new[] { carrierProf.infos, carrierProf.infosFT })
            {
                for (int i = 0; i < list?.Count; i++)
                {
                    if (pools.IsCancel)
                        return;
                    ProfileInfo info = list[i];
                    // Combined-result infos are skipped. Their widths come from
                    // calculeConvolutionsVoigtians.
                    if (info != carrierProf.infoPsVoigtResult && info != carrierProf.infoVoigtResult
                        && info != carrierProf.infoSizeResult && info != carrierProf.infoStrainResult)
                        info.Profile.PreCalculeConv(carrierExp, carrierPha, carrierRef, info);
                }
            }
        }

        /// <summary>
        /// Fills the combined infos from their members in a fixed order: size mean, strain mean,
        /// Voigt convolution, then pseudo-Voigt convolution. Sizes and strains come first because
        /// their shared infos sit inside the Voigt and pseudo-Voigt member lists, which the last
        /// two steps read. Finally every ProfileCalculated flag is cleared, so CalculeProfiles
        /// recomputes everything and a cached convolution cannot be reused.
        /// </summary>
        public static void calculeConvolutionsVoigtians(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, CarrierProfile carrierProf, IPools pools)
        {
            if (pools.IsCancel)
                return;

            if (carrierProf.ProfilesTotal < 1)
            {
                return;
            }

            int count;

            if (carrierProf.infosVoigtSize?.Count > 0)
            {
                // The loop runs over voigtSizes.Count. ProcessInfos trimmed infosVoigtSize to
                // exactly that length.
                for (count = 0; count < carrierProf.voigtSizes.Count; count++)
                {
                    carrierProf.infosVoigtSize[count].Profile.PreCalculeConv(carrierExp, carrierPha, carrierRef, carrierProf.infosVoigtSize[count]);
                }

                if (pools.IsCancel)
                    return;

                // The members' results are combined into infoSizeResult; the last argument is true
                // for the size group and false for the strain group.
                VoigtianMStructBase.CalculeMStructureMean(carrierExp, carrierPha, carrierRef, carrierProf.infoSizeResult, carrierProf.infosVoigtSize, true);
            }

            if (pools.IsCancel)
                return;
            if (carrierProf.infosVoigtStrain?.Count > 0)
            {
                for (count = 0; count < carrierProf.infosVoigtStrain.Count; count++)
                {
                    carrierProf.infosVoigtStrain[count].Profile.PreCalculeConv(carrierExp, carrierPha, carrierRef, carrierProf.infosVoigtStrain[count]);
                }

                if (pools.IsCancel)
                    return;

                VoigtianMStructBase.CalculeMStructureMean(carrierExp, carrierPha, carrierRef, carrierProf.infoStrainResult, carrierProf.infosVoigtStrain, false);
            }

            if (pools.IsCancel)
                return;
            if (carrierProf.infosVoigt?.Count > 0)
            {
                for (count = 0; count < carrierProf.infosVoigt.Count; count++)
                {
                    // The shared size and strain infos already hold their combined values, so they
                    // are not pre-calculated again as members.
                    if (carrierProf.infosVoigt[count] != carrierProf.infoSizeResult && carrierProf.infosVoigt[count] != carrierProf.infoStrainResult)
                    {
                        carrierProf.infosVoigt[count].Profile.PreCalculeConv(carrierExp, carrierPha, carrierRef, carrierProf.infosVoigt[count]);
                    }
                }

                VoigtianMethods.CalculeVoigtianConvolution(carrierExp, carrierPha, carrierRef, carrierProf.infoVoigtResult, carrierProf.infosVoigt);
            }

            if (pools.IsCancel)
                return;
            if (carrierProf.infosPsVoigt != null)
            {
                for (count = 0; count < carrierProf.infosPsVoigt.Count; count++)
                {
                    if (pools.IsCancel)
                        return;
                    if (carrierProf.infosPsVoigt[count] != carrierProf.infoSizeResult && carrierProf.infosPsVoigt[count] != carrierProf.infoStrainResult)
                    {
                        carrierProf.infosPsVoigt[count].Profile.PreCalculeConv(carrierExp, carrierPha, carrierRef, carrierProf.infosPsVoigt[count]);
                    }
                }
                VoigtianMethods.CalculeVoigtianConvolution(carrierExp, carrierPha, carrierRef, carrierProf.infoPsVoigtResult, carrierProf.infosPsVoigt);
            }

            if (pools.IsCancel)
                    return;

            // The flags are cleared only where set, so nothing is written to infos that are
            // already false.
            for (count = 0; count < carrierProf.infos?.Count; count++)
            {
                if(carrierProf.infos[count].ProfileCalculated)
                    carrierProf.infos[count].ProfileCalculated = false;
            }

            for (count = 0; count < carrierProf.infosFT?.Count; count++)
            {
                if (carrierProf.infosFT[count].ProfileCalculated)
                    carrierProf.infosFT[count].ProfileCalculated = false;
            }
        }

        /// <summary>
        /// Computes each profile's own values into its info. In peak mode with a single real-space
        /// profile, that profile's info becomes infoResult directly and no convolution follows.
        /// Otherwise reciprocal infos get CalculeYFT and real infos get CalculeYNC, skipping any
        /// info already marked calculated.
        /// </summary>
        public static void CalculeProfiles(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, CarrierProfile carrierProf, bool isPeak, IPools pools)
        {
            if (pools.IsCancel)
                return;

            if (pools.IsCalculationProfileInPeak && carrierProf.ProfilesTotal == 1)
            {
                if (carrierProf.profilesFT == null || carrierProf.profilesFT.Count == 0)
                {
                    // infoResult is replaced by the single profile's info. The object made by
                    // InitializeInfoResult no longer sits on carrierProf.
                    if (carrierProf.infoResult == null || carrierProf.infoResult != carrierProf.infos[0])
                    {
                        carrierProf.infoResult = carrierProf.infos[0];
                    }

                    carrierProf.profiles[0].CalculeYc(carrierExp, carrierPha, carrierRef, carrierProf.infoResult);

                    return;
                }
            }

            if (carrierProf.infosFT?.Count > 0)
            {
                for (int i = 0; i < carrierProf.infosFT.Count; i++)
                {
                    if (pools.IsCancel)
                        return;
                    if (carrierProf.infosFT[i].ProfileCalculated)
                    {
                        continue;
                    }

                    // When radiation-specific profiles exist and this is not a peak, the combined
                    // Voigt and pseudo-Voigt infos are left uncalculated here.
                    if (isPeak || !carrierProf.hasProfileRad ||
                       (carrierProf.infosFT[i].Profile != carrierProf.psVoigtResult &&
                        carrierProf.infosFT[i].Profile != carrierProf.voigtResult))
                    {
                        carrierProf.infosFT[i].Profile.CalculeYFT(carrierExp, carrierPha, carrierRef, carrierProf.infosFT[i]);
                        carrierProf.infosFT[i].ProfileCalculated = true;
                    }
                }
            }

            if (carrierProf.infos?.Count > 0)
            {
                for (int i = 0; i < carrierProf.infos.Count; i++)
                {
                    if (pools.IsCancel)
                        return;
                    if (carrierProf.infos[i].ProfileCalculated)
                    {
                        continue;
                    }

                    if (!carrierProf.hasProfileRad ||
                       (carrierProf.infos[i].Profile != carrierProf.psVoigtResult &&
                        carrierProf.infos[i].Profile != carrierProf.voigtResult))
                    {
                        carrierProf.infos[i].Profile.CalculeYNC(carrierExp, carrierPha, carrierRef, carrierProf.infos[i]);
                        carrierProf.infos[i].ProfileCalculated = true;

                        // When the profile set no area, the profile is asked to compute one, read
                        // from profiles at the same index.
                        if (double.IsNaN(carrierProf.infos[i].Area))
                        {
                            carrierProf.profiles[i].CalculeArea(carrierExp, carrierPha, carrierRef, carrierProf.infos[i]);
                        }

                        // As a last resort the area is integrated numerically over XNC, with NaN
                        // passed as the step.
                        if (double.IsNaN(carrierProf.infos[i].Area))
                        {
                            carrierProf.infos[i].Area = CalculeNumericArea(carrierProf.infos[i].Y, carrierExp.XNC, double.NaN);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether infoResult can keep its current convolution. This holds only when shape
        /// reuse is enabled, the result has a Y array sized to XNC and a known area, and it was
        /// computed for the current grid generation. Every existing FT and real info must also be
        /// calculated and have no recomputed shape, and a present FT list also needs a spectrum of
        /// FTPoints values. With no info lists at all, nothing is reused.
        /// </summary>
        private static bool CanReuseConvolution(CarrierExperimental carrierExp, CarrierProfile carrierProf)
        {
            if (carrierExp.pools.DisableShapeReuse)
                return false;

            var info = carrierProf.infoResult;
            if (info == null || info.Y == null || info.Y.Length != carrierExp.XNC.Length) return false;
            if (double.IsNaN(info.Area)) return false;

            if (info.ResultGridGeneration != carrierExp.GridGeneration)
                return false;

            bool hasFT = carrierProf.infosFT != null && carrierProf.infosFT.Count > 0;
            bool hasNC = carrierProf.infos != null && carrierProf.infos.Count > 0;
            if (!hasFT && !hasNC) return false;

            if (hasFT)
            {
                if (info.YFT == null || info.YFT.Length != carrierExp.FTPoints) return false;
                for (int j = 0; j < carrierProf.infosFT.Count; j++)
                {
                    if (!carrierProf.infosFT[j].ProfileCalculated ||
                         carrierProf.infosFT[j].ShapeRecomputed)
                        return false;
                }
            }

            if (hasNC)
            {
                for (int j = 0; j < carrierProf.infos.Count; j++)
                {
                    if (!carrierProf.infos[j].ProfileCalculated ||
                         carrierProf.infos[j].ShapeRecomputed)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds the final profile in infoResult. With more than one profile, or with any
        /// reciprocal-space info, the FT infos are convolved into one spectrum, which is
        /// transformed back, normalised and laid on the XNC grid; the real-space infos are then
        /// convolved on top. With a single real or single FT info, that info simply becomes
        /// infoResult.
        /// </summary>
        public static void calculeConvolutionsProfiles(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, CarrierProfile carrierProf, IPools pools)
        {
            if (pools.IsCancel)
                return;

            if (carrierProf.ProfilesTotal > 1 || (carrierProf.infosFT != null && carrierProf.infosFT.Count > 0))
            {
                // The fold is borrowed only while it is in the pipeline and in peak mode.
                CompositionFold borrowed = null;
                // A fold is used only while it is in the pipeline and in peak mode. Every exit
                // after this point, reuse or full computation, releases it.
                if (carrierProf.Fold != null && carrierProf.Fold.InPipeline && carrierProf.Fold.PeakMode)
                    borrowed = carrierProf.Fold;

                if (borrowed == null ? CanReuseConvolution(carrierExp, carrierProf)
                                     : borrowed.CanReuseConvolution(carrierExp, carrierProf))
                {
                    pools.Profiler.CountConvReused();
                    borrowed?.Release(carrierProf);
                    return;
                }

                long t_conv_compute = pools.Profiler.Begin();

                if (carrierProf.infosFT != null && carrierProf.infosFT.Count > 0)
                {
                    // With a single FT profile whose buffer is already the result spectrum, there
                    // is nothing to multiply, so the clear and the convolution are skipped.
                    if ((carrierProf.ProfilesTotal > 1 || carrierProf.infoResult.YFT != carrierProf.infosFT[0].YFT))
                    {
                        if (carrierProf.infoResult.YFT == null || carrierProf.infoResult.YFT.Length != carrierExp.FTPoints)
                        {
                            // A buffer of the wrong length is replaced, taken from the fold when
                            // one is borrowed. A buffer of the right length is zeroed, so no value
                            // is left over from the last pass.
                            carrierProf.infoResult.YFT = borrowed == null ? new System.Numerics.Complex[carrierExp.FTPoints]
                                                                          : borrowed.RentResult(carrierProf.infoResult, carrierExp.FTPoints);
                        }
                        else
                        {
                            Array.Clear(carrierProf.infoResult.YFT);
                        }

                        if (borrowed == null)
                            ProfileMethods.ConvolutionFFT(in carrierProf.infosFT, in carrierProf.infoResult.YFT);
                        else
                            borrowed.ConvolutionFFT(carrierExp, carrierPha, carrierRef, carrierProf, carrierProf.infoResult.YFT);
                    }

                    // The spectrum is transformed in place by FFTCalcule, called here with true.
                    MathMethods.FFTCalcule(ref carrierProf.infoResult.YFT, true);
                    DebugAbsResultSpectrum(carrierProf.infoResult.YFT);
                    // The area on the SC axis is scaled by 180 × Radiation[0] / (π × cos(xPeak /
                    // 2)). This is the multS2X factor of initialSetInfo, and it converts the area
                    // to X units.
                    carrierProf.infoResult.Area = CalculeNumericArea(carrierProf.infoResult.YFT, carrierExp.SC) * 180 * carrierExp.carrierRad[carrierProf.IndexLambda].Radiation[0] / (System.Math.PI * System.Math.Cos(MathMethods.Radians(carrierProf.infoResult.xPeak / 2)));

                    // The spectrum is transposed onto XNC, scaled by 1 / Area, when real-space
                    // profiles exist or when there are no real infos.
                    if (carrierProf.profiles?.Count > 0 || !(carrierProf.infos?.Count > 0))
                    {
                        if (carrierProf.infoResult.Y == null || carrierProf.infoResult.Y.Length != carrierExp.XNC.Length)
                        {
                            carrierProf.infoResult.Y = new double[carrierExp.XNC.Length];
                        }
                        else
                        {
                            Array.Clear(carrierProf.infoResult.Y);
                        }

                        TransposeFT2XCN(carrierProf.infoResult.Y, carrierExp.XNC, carrierExp.SC, carrierProf.infoResult, (1 / carrierProf.infoResult.Area), carrierExp, pools);
                    }
                }

                // The real-space convolution always runs here, and it also sets the final area of
                // Y.
                CalculeConvolutionsNC(carrierExp, carrierProf, pools);

                // Stamp the result with the grid generation it was computed for.
                if (carrierProf.infoResult != null)
                    carrierProf.infoResult.ResultGridGeneration = carrierExp.GridGeneration;

                borrowed?.Release(carrierProf);
                pools.Profiler.EndConvCompute(t_conv_compute);
            }
            else if (carrierProf.infos?.Count > 0)
            {
                if (carrierProf.infoResult == null || carrierProf.infoResult != carrierProf.infos[0])
                {
                    carrierProf.infoResult = carrierProf.infos[0];
                }
            }
            else if (carrierProf.infosFT?.Count > 0)
            {
                if (carrierProf.infoResult == null || carrierProf.infoResult != carrierProf.infosFT[0])
                {
                    carrierProf.infoResult = carrierProf.infosFT[0];
                }
            }
        }

        internal static void DebugAbsResultSpectrum(System.Numerics.Complex[] yft)
        {
        }

        /// <summary>
        /// Convolves the real-space infos into infoResult.Y. With no FT list, one real info is
        /// chosen as the seed, copied into the result and swapped to index 0, and the rest are
        /// convolved onto it. With an FT list, Y already holds the transposed spectrum, so every
        /// real info is convolved onto it.
        /// </summary>
        private static void CalculeConvolutionsNC(
            CarrierExperimental carrierExp, CarrierProfile carrierProf, IPools pools)
        {
            if (carrierProf.infos?.Count > 0)
            {
                int idxReal = 0;
                if (carrierProf.profilesFT == null)
                {
                    // The seed is a plain profile without a special numerical convolution.
                    // SepareteProfilesFinal leaves at most one such profile when there is no FT
                    // list.
                    for (int i = 0; i < carrierProf.infos.Count; i++)
                    {
                        if (!carrierProf.infos[i].Profile.HasSpecialNumConv)
                        {
                            // The result array is reused when its length matches and reallocated
                            // otherwise. The copy is skipped when both already point at the same
                            // array.
                            if (carrierProf.infoResult.Y == null || carrierProf.infoResult.Y.Length != carrierProf.infos[i].Y.Length)
                            {
                                carrierProf.infoResult.Y = new double[carrierProf.infos[i].Y.Length];
                            }

                            if (carrierProf.infos[i].Y != carrierProf.infoResult.Y)
                            {
                                carrierProf.infos[i].Y.CopyTo(carrierProf.infoResult.Y, 0);
                            }

                            // Swapping the seed to index 0 lets the convolution loop start at 1
                            // and skip it. This reorders carrierProf.infos itself.
                            if (i != 0)
                            {
                                ProfileInfo info = carrierProf.infos[0];
                                carrierProf.infos[0] = carrierProf.infos[i];
                                carrierProf.infos[i] = info;
                            }

                            idxReal = 1;
                        }
                    }

                    // With no plain profile, any profile that can run in real space seeds the
                    // result.
                    if (idxReal == 0)
                    {
                        for(int i = 0;i < carrierProf.infos.Count; i++)
                        {
                            if (carrierProf.infos[i].Profile.CanRealSpace)
                            {
                                carrierProf.infoResult.Y = new double[carrierProf.infos[i].Y.Length];
                                carrierProf.infos[i].Y.CopyTo(carrierProf.infoResult.Y, 0);

                                if (i != 0)
                                {
                                    ProfileInfo info = carrierProf.infos[0];
                                    carrierProf.infos[0] = carrierProf.infos[i];
                                    carrierProf.infos[i] = info;
                                }

                                idxReal = 1;
                            }
                        }
                    }

                    // When no profile qualifies, the first info seeds the result anyway.
                    if (idxReal == 0)
                    {
                        carrierProf.infoResult.Y = new double[carrierProf.infos[0].Y.Length];
                        carrierProf.infos[0].Y.CopyTo(carrierProf.infoResult.Y, 0);

                        idxReal = 1;
                    }
                }

                // idxReal is 0 when an FT list exists and 1 after seeding, so the seed is never
                // convolved with itself.
                for (int j = idxReal; j < carrierProf.infos.Count; j++)
                {
                    carrierProf.infos[j].Profile.NumericalConvolution(carrierExp, carrierProf.infos[j], carrierProf.infoResult, false);
                }
            }

            // The result on XNC, convolved or transposed from the spectrum, is the one whose area the results read.
            carrierProf.infoResult.Area = CalculeNumericArea(carrierProf.infoResult.Y, carrierExp.XNC, carrierProf.infoResult.Step);
        }

        /// <summary>
        /// Sets y[i] to zero, then keeps zeroing outward in the chosen direction until it meets a
        /// value that is already zero or passes iEnd. iEnd is inclusive, and its default of -1
        /// means the last index when moving right and index 0 when moving left. Example: y = [0, 3,
        /// 2, 0, 5], i = 1, moving right gives [0, 0, 0, 0, 5]; the scan stops at the existing
        /// zero, so the 5 is kept.
        /// </summary>
        public static void ArryZeroOutLimit(double[] y, int i, bool isToRigth, int iEnd = -1)
        {
            if (y[i] != 0)
            {
                y[i] = 0;
            }

            if (isToRigth)
            {
                if (iEnd == -1)
                {
                    iEnd = y.Length - 1;
                }

                // The start index was already cleared above, so the scan begins at the next
                // element.
                i++;

                while (i <= iEnd && y[i] != 0)
                {
                    y[i] = 0;
                    i++;
                }
            }
            else
            {
                if (iEnd == -1)
                {
                    iEnd = 0;
                }

                i--;
                while (i >= iEnd && y[i] != 0)
                {
                    y[i] = 0;
                    i--;
                }
            }
        }
    }
}
