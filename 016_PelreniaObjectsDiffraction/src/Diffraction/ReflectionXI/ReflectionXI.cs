/*
 * Models one diffraction reflection, coming either from a user definition or from a unit-cell HKL
 * entry, and turns it into calculated pattern contributions and reported results. PreCalcule must
 * run first. It fills the shared carrierRef with d, position and HKL, computes D, then one Peak
 * per radiation line with its position and intensity, and then builds the profile state in
 * carrierProf. CalculeYc then adds the peaks, the polychromatic bands and the filter-edge step
 * into ys. When a splitting profile is present, the work is handed to child ReflectionXI
 * instances, one per subcomponent, and results are consolidated from them. GetResults reads the
 * same state to fill a ResultsReflection with values and propagated ESDs, and then releases any
 * folded profile data.
 */
using BaseLibrary;
using BaseLibrary.Collections;
using BaseLibrary.Numbers;
using Pelrenia;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using Pelrenia.Results;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects.Crystallography;
using Pelrenia.Objects.Profiles;
using Pelrenia.Objects.Atoms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Pelrenia.Objects.Diffraction
{
    /// <summary>
    /// The public properties resolve each value from up to three sources in a fixed order: the
    /// subcomponent link (children only), then the user definition, then the HKL entry. Because of
    /// this, a child exposes its own HKL and multiplicity while still sharing the parent's source
    /// objects.
    /// </summary>
    public class ReflectionXI
    {
        /// <summary>
        /// Shared services used throughout: the cancellation flag checked between stages, node
        /// evaluation, error logging and the profiler timers.
        /// </summary>
        private IPools pools;
        /// <summary>
        /// Set by the HKL constructor or by UpdateFromCell. GetResultsCore branches on it to decide
        /// whether H, K, L, F and equivalents are reported.
        /// </summary>
        private ReflectionHKL reflectionHKL;
        /// <summary>
        /// Set by the user constructor. UpdateUser can also create it on an HKL-based instance, so
        /// both sources may be non-null at once, and then the user values win in most properties.
        /// </summary>
        private ReflectionXIUser reflectionUser;
        /// <summary>
        /// Profile state built by ProcessProfiles and passed to each Peak. It is null while
        /// profiles are computed inside peaks or when no profile exists anywhere.
        /// </summary>
        private CarrierProfile carrierProf;
        /// <summary>
        /// Child reflections created by VerifyProfilesWithSubcomponents. When the list is
        /// non-empty, CalculeYc and CalculeWhiteYc delegate to the children and add nothing
        /// themselves.
        /// </summary>
        private List<ReflectionXI> subcomponentReflectionXI;
        /// <summary>
        /// Only assigned through the object initializer when a parent creates a child. It overrides
        /// HKL, equivalent reflections, multiplicity and ProfileSubcomponent.
        /// </summary>
        private ReflectionToSubcomponent reflectionToSubcomponent;

        /// <summary>
        /// White-band cache indexed [spectrum][segment], holding band values relative to the start
        /// index in _whiteBandLo. A null segment entry means the band does not reach that segment.
        /// </summary>
        private double[][][] _whiteBandCache;
        /// <summary>
        /// Per spectrum and segment, the first X index covered by the cached band. Shape entry 0
        /// maps to this index.
        /// </summary>
        private int[][] _whiteBandLo;
        /// <summary>
        /// Per spectrum and segment, the last X index covered. It is -1 with lo 0 when the segment
        /// has no band, so the add loop runs zero times.
        /// </summary>
        private int[][] _whiteBandHi;
        /// <summary>
        /// Flat signature of every input the white-band shapes depend on. WhiteBandCacheStale
        /// compares it against the current inputs.
        /// </summary>
        private double[] _whiteBandSig;
        /// <summary>
        /// Scratch buffer for unbroadened band values before convolution. It only grows, and its
        /// contents do not survive a build because the convolution returns a fresh array.
        /// </summary>
        private double[] _whiteBandBuf;
        /// <summary>
        /// Scratch Gaussian kernel for white-band broadening, regrown by BuildGaussianKernel when a
        /// wider kernel is needed.
        /// </summary>
        private double[] _whiteBandKernel;

        /// <summary>
        /// Scratch pattern with the same shape as ys, into which the filter step draws this
        /// reflection's first peak on its own.
        /// </summary>
        private double[][] _stepPeak;
        /// <summary>
        /// Scratch cumulative fraction of the peak's area per X index, used by AddFilterStep. It
        /// only grows.
        /// </summary>
        private double[] _stepCum;
        /// <summary>
        /// Scratch step values over the index range o0..o1 of one segment, before optional
        /// broadening.
        /// </summary>
        private double[] _stepBox;
        /// <summary>
        /// Scratch Gaussian kernel for broadening the filter step.
        /// </summary>
        private double[] _stepKernel;

        /// <summary>
        /// Per-reflection context handed to node evaluation, profiles and peaks. The methods below
        /// keep its d, xPeak, HKL, AllHKL and IPeak in step with this reflection.
        /// </summary>
        private CarrierReflection _carrierRef = new CarrierReflection();

        /// <summary>
        /// Peaks  represent each possible reflection in the system, should have more than one if the system is polychromatic (15kev)
        /// </summary>
        private List<Peak> peaks = new List<Peak>();

        /// <summary>
        /// Position expression, present only on user reflections. When set it takes priority over
        /// the cell spacing in calculeD and calculeXs.
        /// </summary>
        private Node nX => reflectionUser?.nX;
        /// <summary>
        /// Intensity expression from the user definition, or from the HKL entry when the user has
        /// none. When both are null, CalculeI uses MultPO alone.
        /// </summary>
        private Node nI => reflectionUser?.nI ?? reflectionHKL?.nI;
        /// <summary>
        /// Set from outside and copied into each child before the child's PreCalcule. A NaN value
        /// makes calculeIPeaks leave the previous intensities untouched.
        /// </summary>
        public double MultPO { get; set; }
        private CarrierReflection carrierRef { get => _carrierRef; }
        /// <summary>
        /// Non-null only on children: the splitting profile this child was created for. Used to
        /// avoid splitting again by the same profile and to detect stale children.
        /// </summary>
        internal ProfileBase ProfileSubcomponent => reflectionToSubcomponent?.Profile;
        public List<ProfileBase> Profiles => reflectionUser?.Profiles ?? reflectionHKL?.Profiles;
        public int[] HKL => reflectionToSubcomponent?.HKL ?? reflectionHKL?.HKL;
        /// <summary>
        /// Equivalent reflections of the subcomponent when present, otherwise those of the HKL
        /// entry. Used both for carrierRef.AllHKL and as input to the subcomponent split.
        /// </summary>
        private IList<int[]> EquivalentRelfections => reflectionToSubcomponent?.EquivalentReflections ?? reflectionHKL?.EquivalentRelfections;
        public Node nShift => reflectionHKL?.nShift;
        /// <summary>
        /// The subcomponent multiplicity wins; otherwise a user reflection uses its multiplicity
        /// with 0 treated as 1; otherwise the HKL multiplicity, or 1 if there is no HKL entry.
        /// Example: a user reflection with Multiplicity 0 yields 1, so its intensity is not zeroed.
        /// </summary>
        public int Multiplicity => reflectionToSubcomponent?.Mult ?? (reflectionUser == null ? (reflectionHKL?.Multiplicity ?? 1) : (reflectionUser.Multiplicity == 0 ? 1 : reflectionUser.Multiplicity));
        /// <summary>
        /// Defaults to 1 without an HKL entry, so a user reflection's intensity is driven by nI,
        /// MultPO and Multiplicity only.
        /// </summary>
        public double F2 => reflectionHKL?.F2 ?? 1;
        /// <summary>
        /// Spacing set by calculeD, either from nX through the first radiation line or copied from
        /// the HKL entry. It is NaN when no radiation exists. Before the first calculeD it holds
        /// the default 0.
        /// </summary>
        public double D { get; private set; }

        /// <summary>
        /// Reports the first peak's intensity as the reflection's intensity, or 0 before calculeXs
        /// has created any peak.
        /// </summary>
        public double GetI()
        {
            if (Peaks.Count > 0)
            {
                return Peaks[0].I;
            }
            return 0;
        }

        /// <summary>
        /// Peaks represent each possible reflection in the system, should have more than one if the system is polychromatic (15kev)
        /// </summary>
        public List<Peak> Peaks { get => peaks; private set => peaks = value; }

        /// <summary>
        /// True only for user reflections flagged as a peak. Such reflections keep a single Peak
        /// positioned by nX and are skipped by the white-band and filter-step contributions.
        /// </summary>
        protected bool IsPeak => reflectionUser?.IsPeak == true;

        /// <summary>
        /// Error-message source name: the user object class, else the HKL entry type, else this
        /// class name.
        /// </summary>
        public string ObjectType => reflectionUser == null ? (reflectionHKL == null ? GetType().Name : reflectionHKL.ObjectType) : reflectionUser.ObjectClass;
        /// <summary>
        /// Input line reported in error messages. It is 0 when neither source exists.
        /// </summary>
        public int Line => reflectionUser == null ? (reflectionHKL == null ? 0 : reflectionHKL.Line) : reflectionUser.Line;

        /// <summary>
        /// Builds a reflection driven by a user definition. The HKL source stays null until
        /// UpdateFromCell supplies one.
        /// </summary>
        public ReflectionXI(ReflectionXIUser reflection, IPools _pools)
        {
            reflectionUser = reflection;
            pools = _pools;
        }
        /// <summary>
        /// Builds a reflection from a cell HKL entry, which supplies D, F2, multiplicity,
        /// equivalents and profiles.
        /// </summary>
        public ReflectionXI(ReflectionHKL reflection, IPools _pools)
        {
            reflectionHKL = reflection;
            pools = _pools;
        }

        /// <summary>
        /// Refreshes the user definition in place when it exists; otherwise a new one is created
        /// from the fields, which also turns an HKL-based reflection into one that has both
        /// sources.
        /// </summary>
        public void UpdateUser(ObjectFields fields)
        {
            if (reflectionUser != null)
            {
                reflectionUser.Update(fields);
            }
            else
            {
                reflectionUser = new ReflectionXIUser(fields);
            }
        }

        /// <summary>
        /// Replaces the HKL source only when a different object is passed, comparing by reference.
        /// </summary>
        public void UpdateFromCell(ReflectionHKL reflection)
        {
            if (reflectionHKL != reflection)
            {
                reflectionHKL = reflection;
            }
        }

        /// <summary>
        /// Stores the list by reference, with no copy. PreCalcule passes its own list to every
        /// child, so parent and children hold the same list object.
        /// </summary>
        public void SetCosPhi(List<(int[], double[], double[])> value)
        {
            if (carrierRef.AnglesDirection != value)
            {
                carrierRef.AnglesDirection = value;
            }
        }

        /// <summary>
        /// Returns the list object stored by SetCosPhi, not a copy.
        /// </summary>
        public List<(int[], double[], double[])> GetCosSinPhi()
        {
            return carrierRef.AnglesDirection;
        }
        public List<ProfileBase> GetProfiles()
        {
            return Profiles;
        }

        public CarrierReflection GetCarrierRef()
        {
            return carrierRef;
        }

        /// <summary>
        /// Formats the first peak as position (3 decimals), intensity (5 decimals) and D (6
        /// decimals) with invariant culture, followed by H K L when known. Example: "25.123
        /// 1234.56789 3.541234 1 0 0". With no peaks only the HKL part remains, starting with a
        /// space.
        /// </summary>
        public string ReflectionToString()
        {
            string text = Peaks.Count > 0
                ? $"{Peaks[0].xPeak.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)} {Peaks[0].I.ToString("F5", System.Globalization.CultureInfo.InvariantCulture)} {D.ToString("F6", System.Globalization.CultureInfo.InvariantCulture)}" : "";

            return text + (HKL != null ? $" {HKL[0]} {HKL[1]} {HKL[2]}" : "");
        }
        /// <summary>
        /// Returns NaN rather than throwing when calculeXs has not yet created a peak.
        /// </summary>
        public double GetxPeak()
        {
            if (Peaks.Count > 0)
            {
                return Peaks[0].xPeak;
            }
            else
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Pre Calcula calculates information that only depends on the phase and experement parametrers.
        /// </summary>
        /// <param name="carrierExp"></param>
        /// <param name="carrierPha"></param>
        /// <param name="parScaleFactor"></param>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public void PreCalcule(CarrierExperimental carrierExp, CarrierPhase carrierPha, double parScaleFactor)
        {
            // Inicializar profiles
            bool containsProfileSubcomponent = VerifyProfilesWithSubcomponents(carrierExp, carrierPha);
            // VerifyProfilesWithSubcomponents can return false early on cancellation or an error
            // without clearing the children, so they are dropped here to keep a non-splitting
            // reflection from delegating to stale children.
            if (!containsProfileSubcomponent)
            {
                if (subcomponentReflectionXI?.Count > 0)
                {
                    subcomponentReflectionXI = null;
                }
            }

            // Children are precomputed first and independently. Each receives the parent's angle
            // list and MultPO, then runs the whole pipeline with its own HKL and multiplicity.
            if (subcomponentReflectionXI != null)
            {
                for (int i = 0; i < subcomponentReflectionXI.Count; i++)
                {
                    subcomponentReflectionXI[i].SetCosPhi(carrierRef.AnglesDirection);
                    if (subcomponentReflectionXI[i].MultPO != MultPO)
                    {
                        subcomponentReflectionXI[i].MultPO = MultPO;
                    }
                    subcomponentReflectionXI[i].PreCalcule(carrierExp, carrierPha, parScaleFactor);
                }
            }
            // Every stage is followed by a cancellation check, so a cancelled run leaves later
            // stages with their previous values.
            if (pools.IsCancel)
            {
                return;
            }

            // Stage order matters. D feeds the position in carrierRef, carrierRef must be filled
            // before the sources and profiles precompute, positions must exist before intensities,
            // and intensities must exist before carrierRef.IPeak and the profiles.
            pools.Profiler.CountRefIter();
            var stepD = pools.Profiler.Begin();
            calculeD(carrierExp);
            pools.Profiler.EndRefCalculeD(stepD);
            if (pools.IsCancel)
            {
                return;
            }

            var stepPosition = pools.Profiler.Begin();
            ProcessCarrierRefPosition(carrierExp);
            pools.Profiler.EndRefPosition(stepPosition);
            if (pools.IsCancel)
            {
                return;
            }

            // Both sources receive carrierRef only after ProcessCarrierRefPosition has set its d,
            // xPeak and HKL for this run.
            reflectionUser?.PreCalcule(carrierExp.carrierCalc, carrierRef);
            reflectionHKL?.PreCalcule(carrierExp, carrierRef);

            var stepXs = pools.Profiler.Begin();
            calculeXs(carrierExp);
            pools.Profiler.EndRefCalculeXs(stepXs);
            if (pools.IsCancel)
            {
                return;
            }

            var stepI = pools.Profiler.Begin();
            // Intensities use the peak positions just computed by calculeXs, since CalculeI
            // evaluates absorption and polarization at Peaks[0].xPeak.
            calculeIPeaks(parScaleFactor, carrierExp);
            pools.Profiler.EndRefCalculeI(stepI);
            if (pools.IsCancel)
            {
                return;
            }

            // Copies the fresh intensity into carrierRef.IPeak after calculeIPeaks.
            ProcessCarrierRefIntensity(carrierExp);

            if (pools.IsCancel)
            {
                return;
            }
            // A reflection without an HKL entry cannot feed HKL-dependent profiles. Each such
            // profile on the experiment or the phase logs error 4120, but the run continues.
            // Inside this branch the line reported is the user line or 0.
            if (reflectionHKL == null)
            {
                for (int i = 0; i < carrierExp.Profiles?.Count; i++)
                {
                    if (carrierExp.Profiles[i].IsHKLDependent)
                    {
                        pools.ErrorsWrite(reflectionUser != null ? reflectionUser.Line : (reflectionHKL != null ? reflectionHKL.Line : 0), 
                                          4120, GetType().Name, string.Format(System.Globalization.CultureInfo.InvariantCulture, $"ReflectionXI can't have a profiles ({carrierExp.Profiles[i].GetType().Name}) " +
                                                                              $"with HKL dependence"));
                    }
                }
                for (int i = 0; i < carrierPha.Profiles?.Count; i++)
                {
                    if (carrierPha.Profiles[i].IsHKLDependent)
                    {
                        pools.ErrorsWrite(reflectionUser != null ? reflectionUser.Line : (reflectionHKL != null ? reflectionHKL.Line : 0), 
                                          4120, GetType().Name, string.Format(System.Globalization.CultureInfo.InvariantCulture, $"ReflectionXI can't have a profiles ({carrierPha.Profiles[i].GetType().Name}) " +
                                                                              $"with HKL dependence"));
                    }
                }
            }

            // Only profiles flagged CanCalculateBefore are precomputed here, each receiving this
            // reflection's carrierRef.
            var stepProfiles = pools.Profiler.Begin();
            for (int i = 0; i < Profiles?.Count; i++)
            {
                if (Profiles[i].CanCalculateBefore)
                {
                    ((ObjectBase)Profiles[i]).PreCalcule(carrierExp.carrierCalc, carrierRef);
                }
            }
            pools.Profiler.EndRefProfiles(stepProfiles);

            // Only leaves build a profile and precompute peaks. A parent with children leaves both
            // to the children, which did this earlier in the method.
            if (subcomponentReflectionXI == null)
            {
                var stepProcessProfiles = pools.Profiler.Begin();
                ProcessProfiles(carrierExp, carrierPha);
                pools.Profiler.EndRefProcessProfiles(stepProcessProfiles);

                var stepPeak = pools.Profiler.Begin();
                // A peak is precomputed when it has no matching radiation line, when its line is
                // monochromatic, or when a white line puts it at a valid angle below 180. Example:
                // a white line whose position is NaN is skipped.
                for (int i = 0; i < Peaks?.Count; i++)
                {
                    if (i >= carrierExp.carrierRad.Count || !carrierExp.carrierRad[i].IsWhite ||
                        (!double.IsNaN(Peaks[i].xPeak) && Peaks[i].xPeak < 180))
                    {
                        // The HKL entry's profiles are preferred over the user's when both exist.
                        Peaks[i].PreCalcule(carrierExp, carrierPha, carrierRef, reflectionHKL?.Profiles ?? Profiles, carrierProf);
                    }
                }
                pools.Profiler.EndRefPeak(stepPeak);
            }            
        }

        /// <summary>
        /// Prepares carrierRef.d before the main precalculation. The HKL entry gives it directly;
        /// otherwise nX is evaluated and converted with the first wavelength of the first radiation
        /// line. With neither, d is left unchanged, while HKL and AllHKL are always refreshed.
        /// </summary>
        public void ProcessCarrierRefBeforePreCalcule(CarrierExperimental carrierExp)
        {
            if (reflectionHKL != null)
            {
                carrierRef.d = reflectionHKL.D;
            }
            else if (nX != null)
            {
                if (carrierExp.carrierRad?.Count > 0)
                {
                    carrierRef.xPeak = pools.EvaluateNode(nX, carrierExp.carrierCalc, carrierRef);
                    carrierRef.d = DiffractionMethods.CalculeDBragg(carrierRef.xPeak, carrierExp.carrierRad[0].Radiation[0]);
                }
            }
            ProcessCarrierRefHKL();
        }

        /// <summary>
        /// Assigns only on change, so an unchanged HKL array keeps its reference in carrierRef.
        /// </summary>
        private void ProcessCarrierRefHKL()
        {
            if (HKL != null)
            {
                if (carrierRef.HKL != HKL)
                {
                    carrierRef.HKL = HKL;
                }
            }
            else
            {
                if (carrierRef.HKL != null)
                {
                    carrierRef.HKL = null;
                }
            }

            // Each call with equivalents present stores a new array built by ToArray. It is
            // cleared to null when there are none.
            if (EquivalentRelfections?.Count > 0)
            {
                carrierRef.AllHKL = EquivalentRelfections.ToArray();
            }
            else if (carrierRef?.AllHKL != null)
            {
                carrierRef.AllHKL = null;
            }
        }

        /// <summary>
        /// A valid D takes priority and sets both xPeak and d from the first radiation line.
        /// Otherwise nX gives xPeak directly, and d is derived only when radiation exists. With
        /// neither, carrierRef keeps its previous position.
        /// </summary>
        private void ProcessCarrierRefPosition(CarrierExperimental carrierExp)
        {
            if (!double.IsNaN(D))
            {
                carrierRef.xPeak = DiffractionMethods.Calcule2ThetaBragg(D, carrierExp.carrierRad[0].Radiation[0]);
                carrierRef.d = D;
            }
            else if (nX != null)
            {
                carrierRef.xPeak = pools.EvaluateNode(nX, carrierExp.carrierCalc, carrierRef);
                if (carrierExp.carrierRad?.Count > 0)
                {
                    carrierRef.d = DiffractionMethods.CalculeDBragg(carrierRef.xPeak, carrierExp.carrierRad[0].Radiation[0]);
                }
            }

            ProcessCarrierRefHKL();
        }
        /// <summary>
        /// carrierRef.IPeak changes only when the first peak has a non-NaN intensity; otherwise the
        /// previous value stays.
        /// </summary>
        private void ProcessCarrierRefIntensity(CarrierExperimental carrierExp)
        {
            if (Peaks?.Count > 0 && !double.IsNaN(Peaks[0].I))
            {
                carrierRef.IPeak = Peaks[0].I;
            }
            if (carrierExp.nProfileXMax is not null)
            {
                var aux = carrierExp.nProfileXMax.IsPeakDependent;
            }
            if (carrierExp.nCutOff is not null)
            {
                var aux = carrierExp.nCutOff.IsPeakDependent;
            }            
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void calculeD(CarrierExperimental carrierExp)
        {
            if (carrierExp.carrierRad?.Count > 0)
            {
                if (nX != null)
                {
                    var xpeak = pools.EvaluateNode(nX, carrierExp.carrierCalc, carrierRef);
                    D = DiffractionMethods.CalculeDBragg(xpeak, carrierExp.carrierRad[0].Radiation[0]);
                }
                else if (reflectionHKL != null)
                {
                    D = reflectionHKL.D;
                }
            }
            else
            {
                if (reflectionHKL != null)
                {
                    pools.ErrorsWrite(Line, 4120, ObjectType, $"Radiation object is necessary to calcule reflection from cell");
                }
                if (!double.IsNaN(D))
                {
                    D = double.NaN;
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void calculeXs(CarrierExperimental carrierExp)
        {
            var shift = PeakPosition.CalculeShift(carrierExp, carrierRef, nShift);

            // In the normal case one Peak is kept per radiation line, created on demand. Each gets
            // its position from its own first wavelength at the same D, and IndexLambda records
            // which line it belongs to.
            if (carrierExp.carrierRad.Count > 0 && !IsPeak)
            {
                for (int i = 0; i < carrierExp.carrierRad.Count; i++)
                {
                    if (Peaks.Count <= i)
                    {
                        Peaks.Add(new Peak(pools, IsPeak));
                    }

                    // With D NaN or 0, existing peaks keep their previous positions and line
                    // indexes. Newly created peaks keep the Peak defaults.
                    if (!double.IsNaN(D) && D != 0)
                    {
                        Peaks[i].xPeak = PeakPosition.Calcule(carrierExp, carrierRef, nShift, carrierExp.carrierRad[i].Radiation[0], D, shift);
                        Peaks[i].IndexLambda = i;
                    }
                }
                // Removes peaks left over from runs with more radiation lines. Example: 2 lines
                // and 3 peaks removes the peak at index 2.
                if (Peaks.Count > carrierExp.carrierRad.Count)
                {
                    Peaks.RemoveRange(carrierExp.carrierRad.Count, Peaks.Count - carrierExp.carrierRad.Count);
                }
            }
            else
            {
                // Peak-type reflections, or runs without radiation, keep exactly one peak. Its
                // position comes from nX, and without nX it keeps the previous value.
                if (Peaks.Count > 1)
                {
                    Peaks.RemoveRange(1, Peaks.Count - 1);
                }
                if (Peaks.Count == 0)
                {
                    Peaks.Add(new Peak(pools, IsPeak));
                }

                if (Peaks.Count == 1 && nX != null)
                {
                    Peaks[0].xPeak = PeakPosition.Calcule(carrierExp, carrierRef, nShift, nX, shift);
                }
            }

            // Runs after every position update, so bad positions are flagged before intensities
            // are computed.
            verifyXPeak(carrierExp);
        }
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void calculeIPeaks(in double scale, CarrierExperimental carrierExp)
        {
            if (pools.IsCancel)
            {
                return;
            }

            if (Peaks.Count == 0)
            {
                return;
            }

            // A NaN MultPO leaves all peak intensities at their previous values.
            if (double.IsNaN(MultPO))
            {
                return;
            }

            Peaks[0].I = CalculeI(carrierExp, carrierRef, MultPO, nI, F2, Multiplicity, scale, Peaks[0].xPeak);
            
            // A NaN intensity is reported and the other lines are not updated. The message
            // includes the HKL when it has three entries.
            if (double.IsNaN(Peaks[0].I))
            {
                pools.ErrorsWriteIfNoVariableProblem(Line, 4120, reflectionUser != null ? reflectionUser.ObjectClass : (reflectionHKL != null ? reflectionHKL.GetType().Name : GetType().Name), 
                                                     $"Peak (at {Peaks[0].xPeak.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)}) don't have Intensity " +
                                                     $"({Peaks[0].I.ToString("G5", System.Globalization.CultureInfo.InvariantCulture)}) information" +
                                                           (HKL != null && HKL.Length == 3 ? $" [{HKL[0]} {HKL[1]} {HKL[2]}]" : ""));
                return;
            }
            // A negative intensity stops the per-line scaling. It is reported only during a full
            // calculation, not during a node-only pass.
            if (Peaks[0].I < 0)
            {
                if (!pools.OnlyCalculeNode)
                {
                    pools.ErrorsWrite(Line, 2220, reflectionUser != null ? reflectionUser.ObjectClass : (reflectionHKL != null ? reflectionHKL.GetType().Name : GetType().Name), $"Intensity cant be negative");
                }
                return;
            }

            if (carrierExp.carrierRad.Count > 0 && !IsPeak && Peaks.Count > 0)
            {
                if (!double.IsNaN(Peaks[0].I))
                {
                    // The per-line scaling needs one peak per radiation line, which calculeXs
                    // provides in this branch.
                    if (carrierExp.carrierRad.Count == Peaks.Count)
                    {
                        for (int i = 1; i < carrierExp.carrierRad.Count; i++)
                        {
                            // A white line whose peak has no valid angle contributes nothing, so
                            // its intensity is set to 0 rather than scaled.
                            if (carrierExp.carrierRad[i].IsWhite && (double.IsNaN(Peaks[i].xPeak) || Peaks[i].xPeak >= 180))
                            {
                                Peaks[i].I = 0;
                            }
                            else
                            {
                                Peaks[i].I = carrierExp.carrierRad[i].Radiation[1] * Peaks[0].I / carrierExp.carrierRad[0].Radiation[1];
                            }
                        }
                    }
                    else
                    {
                        throw new Exception();
                    }
                }
            }
        }

        /// <summary>
        /// Calcula ys do paterno
        /// </summary>
        /// <param name="ys"></param>
        /// <param name="carrierExp"></param>
        /// <param name="carrierPha"></param>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public void CalculeYc(in double[][] ys, CarrierExperimental carrierExp, CarrierPhase carrierPha)
        {
            // A reflection with children only forwards to them, so the same contribution is not
            // also added from this level.
            if (subcomponentReflectionXI?.Count > 0)
            {
                for (int i = 0; i < subcomponentReflectionXI.Count; i++)
                {
                    subcomponentReflectionXI[i].CalculeYc(in ys, carrierExp, carrierPha);
                }
                return;
            }

            // Peaks at or below 1e-12 are skipped; that is the same threshold HasResults uses. The
            // bands and the step are then added from the first peak's intensity.
            for (int i = 0; i < Peaks.Count; i++)
            {
                if (Peaks[i].I > 1e-12)
                {
                    Peaks[i].CalculeYc(ys, carrierExp, carrierPha, carrierRef, carrierProf);
                }
            }
            AddWhiteBands(in ys, carrierExp);
            AddFilterStep(in ys, carrierExp, carrierPha);
        }

        /// <summary>
        /// Adds only the white-radiation bands and the filter-edge step of this reflection.
        /// </summary>
        public void CalculeWhiteYc(in double[][] ys, CarrierExperimental carrierExp, CarrierPhase carrierPha)
        {
            // Like CalculeYc without the monochromatic peaks, so only the band and step parts
            // reach ys.
            if (subcomponentReflectionXI?.Count > 0)
            {
                for (int i = 0; i < subcomponentReflectionXI.Count; i++)
                {
                    subcomponentReflectionXI[i].CalculeWhiteYc(in ys, carrierExp, carrierPha);
                }
                return;
            }
            AddWhiteBands(in ys, carrierExp);
            AddFilterStep(in ys, carrierExp, carrierPha);
        }

        /// <summary>
        /// Polychromatic (white) radiation contribution of this reflection: each white
        /// spectrum produces a band between the angles given by its LambdaMin and LambdaMax
        /// for the reflection's d-spacing, scaled by the peak intensity.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void AddWhiteBands(in double[][] ys, CarrierExperimental carrierExp)
        {
            // The band height is taken from the first peak, normalized by the first line's
            // Radiation[1] and, when set, divided by that line's FilterTransmission. Example: I =
            // 1000, Radiation[1] = 0.8 and transmission 0.5 give a divisor of 1.6 and iNorm = 625.
            // A spectrum Intensity of 2 then scales the cached shape by 1250.
            var spectra = carrierExp.WhiteSpectra;
            if (spectra == null || spectra.Count == 0)
            {
                return;
            }

            if (IsPeak)
            {
                return;
            }

            if (Peaks.Count == 0)
            {
                return;
            }

            var i0 = Peaks[0].I;
            var dp = carrierRef.d;
            // Nothing is added for a non-positive or NaN intensity or spacing, since the band
            // limits need a positive d.
            if (double.IsNaN(i0) || i0 <= 0 || double.IsNaN(dp) || dp <= 0)
            {
                return;
            }
            if (carrierExp.carrierRad.Count == 0)
            {
                return;
            }
            var lambda = carrierExp.carrierRad[0].Radiation[1];
            if (carrierExp.carrierRad[0].FilterTransmission != 1)
            {
                lambda /= carrierExp.carrierRad[0].FilterTransmission;
            }
            if (double.IsNaN(lambda) || lambda <= 0)
            {
                return;
            }
            var iNorm = i0 / lambda;

            // The band shapes depend only on (spacing, spectra, grid) and are cached;
            // per call only the scaled intensity is applied.
            double[][] X = carrierExp.carrierCalc.X;
            // The spectrum Intensity is not part of the cache signature because it is applied
            // below on every call.
            if (WhiteBandCacheStale(dp, spectra, X, ys.Length))
            {
                BuildWhiteBandCache(dp, spectra, carrierExp, X, ys.Length);
            }
            double[][][] cache = _whiteBandCache;
            if (cache == null)
            {
                return;
            }

            // The loop is bounded by both counts, so a spectra list that grew since the last build
            // is clipped to the cached entries.
            for (int k = 0; k < spectra.Count && k < cache.Length; k++)
            {
                double[][] shape = cache[k];
                if (shape == null)
                {
                    continue;
                }
                double scaled = iNorm * spectra[k].Intensity;
                if (scaled == 0 || double.IsNaN(scaled))
                {
                    continue;
                }

                // Shape values are stored relative to lo. Example: lo = 100 and hi = 104 means
                // shape[s] holds 5 values added to ys[s][100..104].
                int[] lo = _whiteBandLo[k];
                int[] hi = _whiteBandHi[k];
                for (int s = 0; s < shape.Length && s < ys.Length; s++)
                {
                    double[] shs = shape[s];
                    if (shs == null)
                    {
                        continue;
                    }
                    double[] ysS = ys[s];
                    int slo = lo[s];
                    int shi = hi[s];
                    for (int n = slo; n <= shi; n++)
                    {
                        var v = shs[n - slo];
                        if (v != 0)
                        {
                            ysS[n] += scaled * v;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Filter K-edge step of this reflection: the peak profile, shifted by the angular
        /// distance between the K edge and the reflection, is accumulated into a step that
        /// is optionally broadened by a Gaussian of the step width.
        /// </summary>
        private void AddFilterStep(in double[][] ys, CarrierExperimental carrierExp, CarrierPhase carrierPha)
        {
            // Runs only when the experiment carries a FilterEdgeStep. Peak-type reflections and
            // reflections without peaks are skipped.
            if (carrierExp.FilterStep is not FilterEdgeStep step)
            {
                return;
            }
            if (IsPeak || Peaks.Count == 0)
            {
                return;
            }

            var p = Peaks[0];
            double i0 = p.I;
            double d = carrierRef.d;
            if (double.IsNaN(i0) || i0 <= 0 || double.IsNaN(d) || d <= 0)
            {
                return;
            }

            // The step height is proportional to the first peak's intensity, so a zero Height or
            // intensity skips all further work.
            double height = step.Height * i0;
            if (height == 0 || double.IsNaN(height))
            {
                return;
            }

            // The wavelength comes from the line the first peak belongs to. An IndexLambda outside
            // the radiation list means no valid line, so nothing is added.
            int ridx = p.IndexLambda;
            if (ridx < 0 || ridx >= carrierExp.carrierRad.Count)
            {
                return;
            }

            double lambda = carrierExp.carrierRad[ridx].Radiation[0];
            // x0 is the sine of the Bragg angle, lambda / (2d). The negated comparisons also
            // reject NaN: the edge must lie below the wavelength, and the reflection must be
            // reachable (x0 < 1).
            double x0 = lambda / (2.0 * d);
            if (!(step.LambdaK < lambda) || !(x0 < 1.0))
            {
                return;
            }

            // Angular distance (degrees 2theta) between the K edge and the reflection
            double edgeShift = 2.0 * (System.Math.Asin(step.LambdaK / (2.0 * d)) - System.Math.Asin(x0)) * (180.0 / System.Math.PI);

            // The scratch pattern is reshaped to match ys and zeroed, so it holds only this peak's
            // profile drawn by Peak.CalculeYc.
            if (_stepPeak == null || _stepPeak.Length != ys.Length)
            {
                _stepPeak = new double[ys.Length][];
            }
            for (int s = 0; s < ys.Length; s++)
            {
                if (_stepPeak[s] == null || _stepPeak[s].Length != ys[s].Length)
                {
                    _stepPeak[s] = new double[ys[s].Length];
                }
                else
                {
                    System.Array.Clear(_stepPeak[s]);
                }
            }
            p.CalculeYc(_stepPeak, carrierExp, carrierPha, carrierRef, carrierProf);

            var X = carrierExp.carrierCalc.X;
            var steps = carrierExp.carrierCalc.Steps;
            // Only segments present in both ys and X are processed. Segments with fewer than two X
            // values cannot be interpolated and are skipped.
            int segments = ys.Length < X.Length ? ys.Length : X.Length;
            for (int s = 0; s < segments; s++)
            {
                double[] XS = X[s];
                double[] ps = _stepPeak[s];
                if (XS == null || XS.Length < 2)
                {
                    continue;
                }
                int m = ps.Length < XS.Length ? ps.Length : XS.Length;

                // The peak's own support on this segment
                int lo = -1, hi = -1;
                double sum = 0;
                // Finds the first and last nonzero values and their total. Zeros inside lo..hi
                // remain part of the support.
                for (int n = 0; n < m; n++)
                {
                    if (ps[n] != 0)
                    {
                        if (lo < 0)
                        {
                            lo = n;
                        }
                        hi = n;
                        sum += ps[n];
                    }
                }
                if (lo < 0 || sum <= 0)
                {
                    continue;
                }
                // cum[n] is the fraction of the area up to the middle of bar n. Example: values 1,
                // 2, 1 (sum 4) give cum = 0.125, 0.5, 0.875.
                if (_stepCum == null || _stepCum.Length < m)
                {
                    _stepCum = new double[m];
                }
                var cum = _stepCum;
                double before = 0;
                for (int n = lo; n <= hi; n++)
                {
                    cum[n] = (before + 0.5 * ps[n]) / sum; // [0,1], mid-bar
                    before += ps[n];
                }

                // Indexes before lo get a nonzero step only when their shifted position passes
                // XS[lo], which happens when XS[n] exceeds threshold. The loop walks o0 left over
                // those indexes and then takes one more index as margin. The box ends at hi.
                double threshold = XS[lo] + edgeShift;
                int o0 = lo;
                while (o0 > 0 && XS[o0 - 1] >= threshold)
                {
                    o0--;
                }
                if (o0 > 0)
                {
                    o0--;
                }
                int o1 = hi;
                int count = o1 - o0 + 1;
                if (_stepBox == null || _stepBox.Length < count)
                {
                    _stepBox = new double[count];
                }
                double[] box = _stepBox;

                // seg only moves forward. This relies on XS being ascending, so shifted grows with
                // n.
                int seg = lo;
                for (int n = o0; n <= o1; n++)
                {
                    // box[n] is the fraction of the peak's area lying between index n and the
                    // position moved by -edgeShift, read from cum by linear interpolation and
                    // clipped at 0. Example with cum above and the shifted point between bars 0
                    // and 1: upper is interpolated between 0.125 and 0.5.
                    double shifted = XS[n] - edgeShift;
                    double upper;
                    if (shifted <= XS[lo])
                    {
                        upper = shifted < XS[lo] ? 0 : cum[lo];
                    }
                    else if (shifted >= XS[hi])
                    {
                        upper = shifted > XS[hi] ? 1 : cum[hi];
                    }
                    else
                    {
                        while (seg < hi && XS[seg + 1] <= shifted)
                        {
                            seg++;
                        }
                        upper = seg >= hi
                            ? cum[hi]
                            : BaseLibrary.Math.NumericMethods.Interpolation(ref XS[seg], ref cum[seg], ref XS[seg + 1], ref cum[seg + 1], ref shifted);
                    }
                    double lower = n < lo ? 0 : cum[n];
                    double diff = upper - lower;
                    box[n - o0] = diff > 0 ? diff : 0;
                }

                double[] ysRow = ys[s];
                // With a positive Width the box is convolved with a normalized Gaussian of that
                // FWHM. The sample step comes from Steps[s], or from the first X spacing when
                // Steps is missing or NaN. The continue skips the unbroadened add below.
                if (step.Width > 0)
                {
                    double st = steps != null && !double.IsNaN(steps[s])
                        ? steps[s]
                        : XS[1] - XS[0];
                    if (st > 0)
                    {
                        int kh = BuildGaussianKernel(step.Width, st, ref _stepKernel);
                        // The convolution result may reach up to kh indexes beyond o0..o1, clipped
                        // to the segment.
                        double[] conv = ConvolveWithGaussianKernel(box,
                            count, o0, XS.Length, _stepKernel, kh,
                            out int cLo, out int cHi);
                        for (int n = cLo; n <= cHi; n++)
                        {
                            double v = conv[n - cLo];
                            if (v != 0)
                            {
                                ysRow[n] += height * v;
                            }
                        }
                        continue;
                    }
                }
                // Without broadening, or with a non-positive step, the box is added as is.
                for (int n = o0; n <= o1; n++)
                {
                    double v = box[n - o0];
                    if (v != 0)
                    {
                        ysRow[n] += height * v;
                    }
                }
            }
        }

        /// <summary>
        /// Direct discrete convolution of buf (placed at kLo on the segment) with the
        /// normalized kernel, limited to the segment.
        /// </summary>
        private static double[] ConvolveWithGaussianKernel(double[] buf, int nn,
            int kLo, int segLength, double[] kernel, int hh, out int outLo, out int outHi)
        {
            // The output covers the input placement kLo..kLo+nn-1 widened by hh on each side and
            // clipped to the segment. Example: nn = 3, kLo = 10, hh = 2 gives indexes 8..14. The
            // kernel is symmetric, so index order inside the sum does not matter.
            int m = 2 * hh + 1;
            int outX = kLo + nn - 1;
            outLo = kLo - hh;
            if (outLo < 0)
            {
                outLo = 0;
            }
            outHi = outX + hh;
            if (outHi > segLength - 1)
            {
                outHi = segLength - 1;
            }
            double[] res = new double[outHi - outLo + 1];
            for (int i = outLo; i <= outHi; i++)
            {
                double s = 0;
                int nBase = i - kLo;
                for (int mm = 0; mm < m; mm++)
                {
                    int nIdx = nBase - (mm - hh);
                    // The unsigned cast rejects both negative indexes and indexes of nn or more in
                    // one comparison.
                    if ((uint)nIdx >= (uint)nn)
                    {
                        continue;
                    }
                    s += buf[nIdx] * kernel[mm];
                }
                res[i - outLo] = s;
            }
            return res;
        }

        /// <summary>
        /// The white-band cache is stale when the spacing, the grid segments or any
        /// white spectrum parameter changed.
        /// </summary>
        private bool WhiteBandCacheStale(double d,
            List<WhiteSpectrum> spectra, double[][] X, int segCount)
        {
            // Signature layout: d, spectrum count, segment count, one length per segment, then 7
            // values per spectrum. Example: 2 segments and 1 spectrum give 3 + 2 + 7 = 12 entries.
            // A size mismatch already means stale.
            double[] s = _whiteBandSig;
            if (_whiteBandCache == null || s == null)
            {
                return true;
            }
            int segCommit = segCount < X.Length ? segCount : X.Length;
            if (s.Length != 3 + segCommit + 7 * spectra.Count)
            {
                return true;
            }
            int m = 0;
            // Exact double equality is used, so any change in d, however small, rebuilds the
            // shapes. Only segment lengths enter the signature, not the X values themselves.
            if (s[m++] != d || s[m++] != spectra.Count || s[m++] != segCommit)
            {
                return true;
            }
            for (int i = 0; i < segCommit; i++)
            {
                if (s[m++] != (X[i]?.Length ?? -1))
                {
                    return true;
                }
            }
            for (int k = 0; k < spectra.Count; k++)
            {
                var sp = spectra[k];
                if (s[m++] != sp.LambdaMin || s[m++] != sp.LambdaMax ||
                    s[m++] != sp.Edge || s[m++] != sp.Tau || s[m++] != sp.Jump ||
                    s[m++] != sp.Broadening || s[m++] != sp.DetectorAbs)
                {
                    return true;
                }
            }
            return false;
        }

        private void BuildWhiteBandCache(double d,
            List<WhiteSpectrum> spectra, CarrierExperimental carrierExp, double[][] X, int segCount)
        {
            // Every call allocates new cache arrays, so shapes from the previous build are dropped
            // as a whole.
            var steps = carrierExp.carrierCalc.Steps;
            int segments = segCount < X.Length ? segCount : X.Length;
            int nSpec = spectra.Count;

            _whiteBandCache = new double[nSpec][][];
            _whiteBandLo = new int[nSpec][];
            _whiteBandHi = new int[nSpec][];

            // cosTwoTheta holds 2d, so stepLow and stepHigh are the sines of the Bragg angle at
            // LambdaMin and LambdaMax.
            double cosTwoTheta = 2 * d;
            for (int k = 0; k < nSpec; k++)
            {
                var spec = spectra[k];
                var shape = new double[segments][];
                var lo = new int[segments];
                var hi = new int[segments];
                _whiteBandCache[k] = shape;
                _whiteBandLo[k] = lo;
                _whiteBandHi[k] = hi;

                double stepLow = spec.LambdaMin / cosTwoTheta;
                double stepHigh = spec.LambdaMax / cosTwoTheta;
                // Example: d = 2, LambdaMin = 0.8 and LambdaMax = 5 give stepLow = 0.2, so xLow =
                // 2 * asin(0.2) = 23.07 degrees, and stepHigh = 1.25, so xHigh is capped at 180. A
                // stepLow of 1 or more means the band cannot appear at any angle.
                double xLow = stepLow >= 1 ? double.NaN
                    : 2.0 * System.Math.Asin(stepLow) * (180.0 / System.Math.PI);
                double xHigh = stepHigh >= 1 ? 180.0
                    : 2.0 * System.Math.Asin(stepHigh) * (180.0 / System.Math.PI);

                for (int s = 0; s < segments; s++)
                {
                    double[] xs = X[s];
                    lo[s] = 0;
                    hi[s] = -1;
                    shape[s] = null;

                    // Each segment starts as empty (lo 0, hi -1, null shape), and it stays empty
                    // when the band is unreachable or the segment is too short.
                    if (stepLow >= 1 || xs == null || xs.Length < 2)
                    {
                        continue;
                    }

                    // The located index range is widened by one sample on each side so the band
                    // edges are not cut at the first and last grid points.
                    int first = BaseLibrary.Math.NumericMethods.GetIndexX(X, xLow, s, steps);
                    if (first > 0)
                    {
                        first--;
                    }
                    int last = BaseLibrary.Math.NumericMethods.GetIndexX(X, xHigh, s, steps);
                    if (last < xs.Length - 1)
                    {
                        last++;
                    }
                    if (last < first)
                    {
                        continue;
                    }

                    // Without broadening, the band is sampled directly on lo..hi with unit
                    // intensity, since the spectrum Intensity is applied per call in
                    // AddWhiteBands.
                    if (spec.Broadening <= 0)
                    {
                        int n = last - first + 1;
                        var buf = new double[n];
                        for (int kk = 0; kk < n; kk++)
                        {
                            buf[kk] = WhiteRadiationMath.BandShape(xs[first + kk], d,
                                spec.LambdaMin, spec.LambdaMax, 1.0, spec.Edge,
                                spec.Tau, spec.Jump, spec.DetectorAbs);
                        }
                        shape[s] = buf;
                        lo[s] = first;
                        hi[s] = last;
                        continue;
                    }

                    // The sample step comes from Steps[s], or from the first spacing inside the
                    // range when Steps is missing or NaN. A non-positive step leaves the segment
                    // empty.
                    double step = steps != null && !double.IsNaN(steps[s])
                        ? steps[s] : xs[first + 1] - xs[first];
                    if (step <= 0)
                    {
                        continue;
                    }

                    int nn = last - first + 1;
                    if (_whiteBandBuf == null || _whiteBandBuf.Length < nn)
                    {
                        _whiteBandBuf = new double[nn];
                    }
                    // Negative band values are clamped to 0 before convolution. The shared buffer
                    // can be reused because the convolution returns a new array that the cache
                    // keeps.
                    var buf0 = _whiteBandBuf;
                    for (int kk = 0; kk < nn; kk++)
                    {
                        double v = WhiteRadiationMath.BandShape(xs[first + kk], d,
                            spec.LambdaMin, spec.LambdaMax, 1.0, spec.Edge,
                            spec.Tau, spec.Jump, spec.DetectorAbs);
                        buf0[kk] = v > 0 ? v : 0;
                    }

                    int hh = BuildGaussianKernel(spec.Broadening, step, ref _whiteBandKernel);
                    // The broadened band may extend hh indexes past first..last, so lo and hi come
                    // from the convolution output.
                    shape[s] = ConvolveWithGaussianKernel(buf0, nn, first,
                        xs.Length, _whiteBandKernel, hh, out int sLo, out int sHi);
                    lo[s] = sLo;
                    hi[s] = sHi;
                }
            }

            // Signature of the inputs the cache depends on
            int total = 3 + segments + 7 * nSpec;
            // The signature is written after all shapes are built, matching the layout
            // WhiteBandCacheStale reads.
            var sig = new double[total];
            int m = 0;
            sig[m++] = d;
            sig[m++] = nSpec;
            sig[m++] = segments;
            for (int i = 0; i < segments; i++)
            {
                sig[m++] = X[i]?.Length ?? -1;
            }
            for (int k = 0; k < nSpec; k++)
            {
                var s = spectra[k];
                sig[m++] = s.LambdaMin;
                sig[m++] = s.LambdaMax;
                sig[m++] = s.Edge;
                sig[m++] = s.Tau;
                sig[m++] = s.Jump;
                sig[m++] = s.Broadening;
                sig[m++] = s.DetectorAbs;
            }
            _whiteBandSig = sig;
        }

        /// <summary>
        /// Builds a normalized discrete Gaussian with sigma in samples, using FWHM = 2.35482 sigma,
        /// and half-width ceil(3 sigma) clamped to 1..256. Example: fwhm 0.1 and step 0.02 give
        /// sigma = 2.12, hh = 7 and 15 taps. Normalizing to sum 1 keeps the area of whatever is
        /// convolved. The array only grows, and callers read just the first 2hh+1 entries.
        /// </summary>
        private static int BuildGaussianKernel(double fwhm, double step,
            ref double[] kernel)
        {
            double sigma = fwhm / 2.35482004503 / step;
            int hh = (int)System.Math.Ceiling(3.0 * sigma);
            if (hh < 1)
            {
                hh = 1;
            }
            if (hh > 256)
            {
                hh = 256;
            }

            int m = 2 * hh + 1;
            if (kernel == null || kernel.Length < m)
            {
                kernel = new double[m];
            }

            double sum = 0;
            double inv2s2 = 1.0 / (2.0 * sigma * sigma);
            for (int kk = 0; kk < m; kk++)
            {
                double u = kk - hh;
                double v = System.Math.Exp(-u * u * inv2s2);
                kernel[kk] = v;
                sum += v;
            }
            double inv = 1.0 / sum;
            for (int kk = 0; kk < m; kk++)
            {
                kernel[kk] *= inv;
            }
            return hh;
        }

        //***********************************   CalculeYc   **********************************
        /// <summary>
        /// A Fault profile or subfamily-splitting profiles (VoigtianSize/VoigtianStrain/VoigtianSizeDistribution)
        /// Need reflections for each subcomponente
        /// </summary>
        /// <param name="carrierExp"></param>
        private bool VerifyProfilesWithSubcomponents(CarrierExperimental carrierExp, CarrierPhase carrierPha)
        {
            if (pools.IsCancel)
            {
                return false;
            }

            //ler subcomponentes dos perfis do experimento ou do padrão
            List<ProfileBase> refSubcomponents = null;
            byte countFaults = 0;
            GatherSubFamilyProfiles(carrierExp.Profiles, ref refSubcomponents, ref countFaults);
            GatherSubFamilyProfiles(carrierPha.Profiles, ref refSubcomponents, ref countFaults);
            GatherSubFamilyProfiles(Profiles, ref refSubcomponents, ref countFaults);
            // Example: one Fault plus one VoigtianSize gives countFaults 1 and two collected
            // profiles, so the combination is rejected. Two Faults are rejected by the first
            // check.
            if (countFaults > 1)
            {
                pools.ErrorsWrite(Line, 4120, ObjectType, "It is not possible to have more than one Fault profile");
                return false;
            }
            if (countFaults >= 1 && refSubcomponents != null && refSubcomponents.Count > countFaults)
            {
                pools.ErrorsWrite(Line, 4120, ObjectType, "A Fault profile cannot be combined with subfamily-splitting " +
                    "size/strain profiles (VoigtianSize/VoigtianStrain/VoigtianSizeDistribution) in the same phase");
                return false;
            }

            ProfileBase refProf = null;
            IList<ReflectionToSubcomponent> subcomponents = null;
            if (refSubcomponents != null)
            {
                // Splitting needs equivalent reflections and a cell, so a user-only reflection
                // logs 4120 and ends up without children.
                if (reflectionHKL == null)
                {
                    pools.ErrorsWrite(Line, 4120, ObjectType, "ReflectionHKL is necessary to use a profile with subcomponents");
                }
                else
                {
                    for (int i = 0; i < refSubcomponents.Count; i++)
                    {
                        // The profile that created this child is skipped so the child does not
                        // split again by it. Another splitting profile can still nest a further
                        // level, which GetFirstLeaf and the recursive helpers walk. The first
                        // profile yielding more than one subcomponent wins.
                        if (refSubcomponents[i] != ProfileSubcomponent)
                        {
                            var auxSub = refSubcomponents[i].GetSubcomponents(EquivalentRelfections, carrierPha);

                            if (auxSub != null && auxSub.Count > 1)
                            {
                                refProf = refSubcomponents[i];
                                subcomponents = auxSub;
                                break;
                            }
                        }
                    }
                }
            }

            //vejo se contém o perfil subcomponente alvo 
            if (refProf == null || subcomponents == null)
            {
                if (subcomponentReflectionXI != null)
                {
                    subcomponentReflectionXI = null;
                }
                return false;
            }

            if(subcomponentReflectionXI == null)
            {
                subcomponentReflectionXI = new List<ReflectionXI>();
            }

            for (int i = 0; i < subcomponents.Count; i++)
            {
                if (pools.IsCancel)
                {
                    return false;
                }

                // The count check comes first and short-circuits, so the indexed lookups never run
                // past the current list. When the counts differ, every index is rebuilt. Otherwise
                // a child is reused only when its HKL, multiplicity and splitting profile all
                // still match.
                if (subcomponentReflectionXI.Count != subcomponents.Count ||
                    !subcomponentReflectionXI[i].HKL.IsEqual(subcomponents[i].HKL) ||
                    subcomponentReflectionXI[i].Multiplicity != subcomponents[i].Mult ||
                    subcomponentReflectionXI[i].ProfileSubcomponent != refProf)
                {
                    // A new child shares the parent's source object and differs only in its
                    // subcomponent link. Its peaks, caches and profile state start empty.
                    var aux = (reflectionUser == null) ? 
                                new ReflectionXI(reflectionHKL, pools) { reflectionToSubcomponent = subcomponents[i] } :
                                new ReflectionXI(reflectionUser, pools) { reflectionToSubcomponent = subcomponents[i] };

                    if (i < subcomponentReflectionXI.Count)
                    {
                        subcomponentReflectionXI[i] = aux;
                    }
                    else
                    {
                        subcomponentReflectionXI.Add(aux);
                    }
                }
            }
            // Drops children left over from a split that produced more subcomponents last time.
            while (subcomponentReflectionXI.Count > subcomponents.Count)
            {
                subcomponentReflectionXI.RemoveAt(subcomponentReflectionXI.Count - 1);
            }

            return true;
        }

        /// <summary>
        /// Appends matching profiles to the shared list, creating it on first use, and counts the
        /// Fault ones. A null input list adds nothing.
        /// </summary>
        private static void GatherSubFamilyProfiles(List<ProfileBase> list,
            ref List<ProfileBase> subProfiles, ref byte countFaults)
        {
            if (list == null)
            {
                return;
            }
            foreach (var profile in list)
            {
                if (profile.NeedSubFamilyReflection)
                {
                    if (profile is Fault)
                    {
                        countFaults++;
                    }
                    (subProfiles ??= new List<ProfileBase>()).Add(profile);
                }
            }
        }

        /// <summary>
        /// Follows the first child at each level down to a reflection without children. Used as the
        /// profile source when a parent has no profile of its own.
        /// </summary>
        private ReflectionXI GetFirstLeaf()
        {
            var result = this;
            while (result.subcomponentReflectionXI?.Count > 0)
            {
                result = result.subcomponentReflectionXI[0];
            }
            return result;
        }

        /// <summary>
        /// The result entries are resized to one per child. Each child fills its own entry through
        /// GetResultsCore, so folded data is released once for the whole tree by the top-level
        /// GetResults.
        /// </summary>
        private void GetResultsSubFamilies(ResultsReflection resultsRef, CarrierExperimental carrierExp,
                                           CarrierPhase carrierPha, double scale, double scaleEsd)
        {
            resultsRef.SubReflections ??= new List<ResultsReflection>();

            while (resultsRef.SubReflections.Count < subcomponentReflectionXI.Count)
            {
                resultsRef.SubReflections.Add(new ResultsReflection());
            }
            while (resultsRef.SubReflections.Count > subcomponentReflectionXI.Count)
            {
                resultsRef.SubReflections.RemoveAt(resultsRef.SubReflections.Count - 1);
            }

            for (int i = 0; i < subcomponentReflectionXI.Count; i++)
            {
                if (pools.IsCancel)
                {
                    return;
                }

                var aux = resultsRef.SubReflections[i];
                subcomponentReflectionXI[i].GetResultsCore(in aux, carrierExp, carrierPha, scale, scaleEsd);
            }
            ConsolidateProfileFromSubFamilies(resultsRef, carrierExp);

            SubfamilyConsolidation.ConsolidateMicrostructure(resultsRef);
        }

        /// <summary>
        /// Starts from the sum of the children's non-NaN Y values. When transform data exist, the
        /// composite is rebuilt from the leaves weighted by intensity over area. Its geometry then
        /// sets FWHM, area and beta, and Y becomes the total intensity over beta. Y is written only
        /// when positive.
        /// </summary>
        private void ConsolidateProfileFromSubFamilies(ResultsReflection resultsRef, CarrierExperimental carrierExp)
        {
            resultsRef.ProfileTotal ??= new ResultsProfile();

            var carrierProfWithYFT = FindLeafCarrierProfWithYFT();

            double totalY = 0;
            for (int i = 0; i < resultsRef.SubReflections.Count; i++)
            {
                var subY = resultsRef.SubReflections[i].Y;
                if (!double.IsNaN(subY.Value))
                {
                    totalY += subY.Value;
                }
            }

            var yft = carrierProfWithYFT?.infoResult?.YFT;
            var sc = carrierExp.SC;
            if (yft != null && yft.Length > 0 && sc != null && sc.Length > 0 && carrierExp.carrierRad?.Count > 0)
            {
                // The composite array takes its length from the first leaf found with transform
                // data. Longer or shorter leaf arrays are added up to the shorter length by
                // AccumulateLeafYFT.
                var compositeYFT = new System.Numerics.Complex[carrierProfWithYFT.infoResult.YFT.Length];
                AccumulateLeafYFT(compositeYFT);

                double lambda1 = carrierExp.carrierRad[0].Radiation[0];
                var (_, area, fwhm, beta) = SubfamilyConsolidation.ComputeCompositeGeometry(
                    in compositeYFT, in sc, lambda1, peaks[0].xPeak);

                resultsRef.ProfileTotal.Fwhm = new NumberESD(fwhm, "F4");
                resultsRef.ProfileTotal.Area = new NumberESD(area, "F4");
                resultsRef.ProfileTotal.Beta = new NumberESD(beta, "F4");
                resultsRef.ProfileTotal.IsCutoff = false;
                totalY = resultsRef.SubReflections.Sum(s => s.I.Value) / beta; // the sub-peaks are shifted: their heights do not add, Y = I / beta
            }
            else if (resultsRef.SubReflections.Count > 0)
            {
                // Without transform data, the scalar consolidation combines the children's profile
                // results instead.
                SubfamilyConsolidation.ConsolidateProfileScalar(resultsRef);
            }

            if (totalY > 0)
            {
                resultsRef.Y = new NumberESD(totalY, double.NaN, "G6", "");
            }
        }

        /// <summary>
        /// Recursively adds each leaf's transform scaled by its intensity over its profile area.
        /// Example: I = 500 and Area = 2 add 250 times that leaf's values. Leaves with NaN or zero
        /// area, or NaN intensity, are left out.
        /// </summary>
        private void AccumulateLeafYFT(System.Numerics.Complex[] acc)
        {
            if (subcomponentReflectionXI?.Count > 0)
            {
                for (int i = 0; i < subcomponentReflectionXI.Count; i++)
                {
                    subcomponentReflectionXI[i].AccumulateLeafYFT(acc);
                }
                return;
            }

            if (peaks == null || peaks.Count == 0)
            {
                return;
            }

            // The first peak's own profile is preferred, with the reflection's profile as
            // fallback.
            var leafProf = peaks[0].GetCarrierProfile() ?? carrierProf;
            var yft = leafProf?.infoResult?.YFT;
            if (yft == null || yft.Length <= 0)
            {
                return;
            }

            double subI = peaks[0].I;
            double subArea = leafProf.infoResult.Area;
            if (double.IsNaN(subArea) || subArea == 0 || double.IsNaN(subI))
            {
                return;
            }

            double weight = subI / subArea;
            int len = System.Math.Min(acc.Length, yft.Length);
            for (int n = 0; n < len; n++)
            {
                acc[n] += weight * yft[n];
            }
        }

        /// <summary>
        /// Depth-first search for the first leaf whose profile has transform data. It returns null
        /// when no leaf has any.
        /// </summary>
        private CarrierProfile FindLeafCarrierProfWithYFT()
        {
            if (subcomponentReflectionXI?.Count > 0)
            {
                for (int i = 0; i < subcomponentReflectionXI.Count; i++)
                {
                    var leaf = subcomponentReflectionXI[i].FindLeafCarrierProfWithYFT();
                    if (leaf != null)
                    {
                        return leaf;
                    }
                }
                return null;
            }

            var leafProf = peaks?.Count > 0
                ? peaks[0].GetCarrierProfile() ?? carrierProf
                : carrierProf;

            var yft = leafProf?.infoResult?.YFT;
            if (yft == null || yft.Length <= 0)
            {
                return null;
            }

            return leafProf;
        }

        /// <summary>
        /// True when this reflection's profile or the first peak's profile holds Y or transform
        /// data. Otherwise it is true only when every child, checked recursively, has one. An empty
        /// child list is treated as having none.
        /// </summary>
        public bool VerifyHasProfile()
        {
            if (carrierProf != null && carrierProf.infoResult != null)
            {
                if ((carrierProf.infoResult.Y != null && carrierProf.infoResult.Y.Length > 0) ||
                    (carrierProf.infoResult.YFT != null && carrierProf.infoResult.YFT.Length > 0))
                {
                    return true;
                }
            }
            if (peaks != null && peaks.Count > 0 && peaks[0].GetCarrierProfile() != null && peaks[0].GetCarrierProfile().infoResult != null)
            {
                if ((peaks[0].GetCarrierProfile().infoResult.Y != null && peaks[0].GetCarrierProfile().infoResult.Y.Length > 0) ||
                    (peaks[0].GetCarrierProfile().infoResult.YFT != null && peaks[0].GetCarrierProfile().infoResult.YFT.Length > 0))
                {
                    return true;
                }
            }
            if (subcomponentReflectionXI?.Count > 0)
            {
                var contains = true;
                for (int i = 0; i < subcomponentReflectionXI.Count; i++)
                {
                    contains = subcomponentReflectionXI[i].VerifyHasProfile();
                    if (!contains)
                    {
                        break;
                    }
                }
                if (contains)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Each Verify method returns the evaluated node value only when the node depends on
        /// internal values and the value is invalid, and null otherwise or when there are no peaks.
        /// Here, invalid means NaN or infinite. Evaluation uses carrierRef, so the check is per
        /// reflection.
        /// </summary>
        public double? VerifyZero(CarrierExperimental carrierExp)
        {
            if (peaks == null || peaks.Count == 0)
            {
                return null;
            }

            if (carrierExp.nZero is not null && carrierExp.nZero.IsInternalDependent)
            {
                if(double.IsNaN(pools.EvaluateNode(carrierExp.nZero, carrierExp.carrierCalc, carrierRef)) ||
                    double.IsInfinity(pools.EvaluateNode(carrierExp.nZero, carrierExp.carrierCalc, carrierRef)))
                {
                    return pools.EvaluateNode(carrierExp.nZero, carrierExp.carrierCalc, carrierRef);
                }
            }

            return null;
        }

        /// <summary>
        /// Checked only when some coefficient depends on internal values and some coefficient
        /// evaluates to NaN or infinity. The result is NaN if any coefficient is NaN, and positive
        /// infinity otherwise.
        /// </summary>
        public double? VerifyShiftTan(CarrierExperimental carrierExp)
        {
            if (peaks == null || peaks.Count == 0)
            {
                return null;
            }

            if (carrierExp.nShiftTanCoef is not null)
            {
                if (carrierExp.nShiftTanCoef.Any(x => x.IsInternalDependent) &&
                    carrierExp.nShiftTanCoef.Any(x =>
                    {
                        var aux = pools.EvaluateNode(x, carrierExp.carrierCalc, carrierRef);
                        return double.IsNaN(aux) || double.IsInfinity(aux);
                    }))
                {
                    return carrierExp.nShiftTanCoef.Any(x => double.IsNaN(pools.EvaluateNode(x, carrierExp.carrierCalc, carrierRef))) ?
                                double.NaN : double.PositiveInfinity;
                }
            }

            return null;
        }

        /// <summary>
        /// Rejects a NaN or infinite displacement evaluated for this reflection.
        /// </summary>
        public double? VerifyDisplacement(CarrierExperimental carrierExp)
        {
            if (peaks == null || peaks.Count == 0)
            {
                return null;
            }

            if (carrierExp.nDisplacement is not null && carrierExp.nDisplacement.IsInternalDependent)
            {
                if (double.IsNaN(pools.EvaluateNode(carrierExp.nDisplacement, carrierExp.carrierCalc, carrierRef)) ||
                    double.IsInfinity(pools.EvaluateNode(carrierExp.nDisplacement, carrierExp.carrierCalc, carrierRef)))
                {
                    return pools.EvaluateNode(carrierExp.nDisplacement, carrierExp.carrierCalc, carrierRef);
                }
            }

            return null;
        }
        /// <summary>
        /// Accepted range is 0 to 90 inclusive; NaN and infinity are also rejected.
        /// </summary>
        public double? VerifyTwoThetaMono(CarrierExperimental carrierExp)
        {
            if (peaks == null || peaks.Count == 0)
            {
                return null;
            }

            if (carrierExp.nTwoThetaMono is not null && carrierExp.nTwoThetaMono.IsInternalDependent)
            {
                if (double.IsNaN(pools.EvaluateNode(carrierExp.nTwoThetaMono, carrierExp.carrierCalc, carrierRef)) ||
                    double.IsInfinity(pools.EvaluateNode(carrierExp.nTwoThetaMono, carrierExp.carrierCalc, carrierRef)) ||
                    pools.EvaluateNode(carrierExp.nTwoThetaMono, carrierExp.carrierCalc, carrierRef) > 90 ||
                    pools.EvaluateNode(carrierExp.nTwoThetaMono, carrierExp.carrierCalc, carrierRef) < 0)
                {
                    return pools.EvaluateNode(carrierExp.nTwoThetaMono, carrierExp.carrierCalc, carrierRef);
                }
            }

            return null;
        }
        /// <summary>
        /// Accepted range is 0 to 1 inclusive.
        /// </summary>
        public double? VerifyPK(CarrierExperimental carrierExp)
        {
            if (peaks == null || peaks.Count == 0)
            {
                return null;
            }

            if (carrierExp.nPK is not null && carrierExp.nPK.IsInternalDependent)
            {
                if (double.IsNaN(pools.EvaluateNode(carrierExp.nPK, carrierExp.carrierCalc, carrierRef)) ||
                    double.IsInfinity(pools.EvaluateNode(carrierExp.nPK, carrierExp.carrierCalc, carrierRef)) ||
                    pools.EvaluateNode(carrierExp.nPK, carrierExp.carrierCalc, carrierRef) > 1 ||
                    pools.EvaluateNode(carrierExp.nPK, carrierExp.carrierCalc, carrierRef) < 0)
                {
                    return pools.EvaluateNode(carrierExp.nPK, carrierExp.carrierCalc, carrierRef);
                }
            }

            return null;
        }
        /// <summary>
        /// Accepted range is 0 inclusive to 90 exclusive.
        /// </summary>
        public double? VerifyAlpha(CarrierExperimental carrierExp)
        {
            if (peaks == null || peaks.Count == 0)
            {
                return null;
            }

            if (carrierExp.nAlpha is not null && carrierExp.nAlpha.IsInternalDependent)
            {
                if (double.IsNaN(pools.EvaluateNode(carrierExp.nAlpha, carrierExp.carrierCalc, carrierRef)) ||
                    double.IsInfinity(pools.EvaluateNode(carrierExp.nAlpha, carrierExp.carrierCalc, carrierRef)) ||
                    pools.EvaluateNode(carrierExp.nAlpha, carrierExp.carrierCalc, carrierRef) >= 90 ||
                    pools.EvaluateNode(carrierExp.nAlpha, carrierExp.carrierCalc, carrierRef) < 0)
                {
                    return pools.EvaluateNode(carrierExp.nAlpha, carrierExp.carrierCalc, carrierRef);
                }
            }

            return null;
        }
        /// <summary>
        /// Rejects negative values besides NaN and infinity.
        /// </summary>
        public double? VerifyMuT(CarrierExperimental carrierExp)
        {
            if (peaks == null || peaks.Count == 0)
            {
                return null;
            }

            if (carrierExp.nMuT is not null && carrierExp.nMuT.IsInternalDependent)
            {
                if (double.IsNaN(pools.EvaluateNode(carrierExp.nMuT, carrierExp.carrierCalc, carrierRef)) ||
                    double.IsInfinity(pools.EvaluateNode(carrierExp.nMuT, carrierExp.carrierCalc, carrierRef)) ||
                    pools.EvaluateNode(carrierExp.nMuT, carrierExp.carrierCalc, carrierRef) < 0)
                {
                    return pools.EvaluateNode(carrierExp.nMuT, carrierExp.carrierCalc, carrierRef);
                }
            }

            return null;
        }

        /// <summary>
        /// Rejects negative values besides NaN and infinity.
        /// </summary>
        public double? VerifyMuR(CarrierExperimental carrierExp)
        {
            if (peaks == null || peaks.Count == 0)
            {
                return null;
            }

            if (carrierExp.nMuR is not null && carrierExp.nMuR.IsInternalDependent)
            {
                if (double.IsNaN(pools.EvaluateNode(carrierExp.nMuR, carrierExp.carrierCalc, carrierRef)) ||
                    double.IsInfinity(pools.EvaluateNode(carrierExp.nMuR, carrierExp.carrierCalc, carrierRef)) ||
                    pools.EvaluateNode(carrierExp.nMuR, carrierExp.carrierCalc, carrierRef) < 0)
                {
                    return pools.EvaluateNode(carrierExp.nMuR, carrierExp.carrierCalc, carrierRef);
                }
            }

            return null;
        }

        /// <summary>
        /// Requires a strictly positive value.
        /// </summary>
        public double? VerifyDispL(CarrierExperimental carrierExp)
        {
            if (peaks == null || peaks.Count == 0)
            {
                return null;
            }

            if (carrierExp.nDispL is not null && carrierExp.nDispL.IsInternalDependent)
            {
                if (double.IsNaN(pools.EvaluateNode(carrierExp.nDispL, carrierExp.carrierCalc, carrierRef)) ||
                    double.IsInfinity(pools.EvaluateNode(carrierExp.nDispL, carrierExp.carrierCalc, carrierRef)) ||
                    pools.EvaluateNode(carrierExp.nDispL, carrierExp.carrierCalc, carrierRef) <= 0)
                {
                    return pools.EvaluateNode(carrierExp.nDispL, carrierExp.carrierCalc, carrierRef);
                }
            }

            return null;
        }

        /// <summary>
        /// Requires a strictly positive value.
        /// </summary>
        public double? VerifyDispV(CarrierExperimental carrierExp)
        {
            if (peaks == null || peaks.Count == 0)
            {
                return null;
            }

            if (carrierExp.nDispV is not null && carrierExp.nDispV.IsInternalDependent)
            {
                if (double.IsNaN(pools.EvaluateNode(carrierExp.nDispV, carrierExp.carrierCalc, carrierRef)) ||
                    double.IsInfinity(pools.EvaluateNode(carrierExp.nDispV, carrierExp.carrierCalc, carrierRef)) ||
                    pools.EvaluateNode(carrierExp.nDispV, carrierExp.carrierCalc, carrierRef) <= 0)
                {
                    return pools.EvaluateNode(carrierExp.nDispV, carrierExp.carrierCalc, carrierRef);
                }
            }

            return null;
        }        
        /// <summary>
        /// Requires a strictly positive value.
        /// </summary>
        public double? VerifyAbsFunction(CarrierExperimental carrierExp)
        {
            if (peaks == null || peaks.Count == 0)
            {
                return null;
            }

            if (carrierExp.nAbsFunction is not null && carrierExp.nAbsFunction.IsInternalDependent)
            {
                if (double.IsNaN(pools.EvaluateNode(carrierExp.nAbsFunction, carrierExp.carrierCalc, carrierRef)) ||
                    double.IsInfinity(pools.EvaluateNode(carrierExp.nAbsFunction, carrierExp.carrierCalc, carrierRef)) ||
                    pools.EvaluateNode(carrierExp.nAbsFunction, carrierExp.carrierCalc, carrierRef) <= 0)
                {
                    return pools.EvaluateNode(carrierExp.nAbsFunction, carrierExp.carrierCalc, carrierRef);
                }
            }

            return null;
        }

        /// <summary>
        /// Peaks on white lines are skipped. A position at or below 0, at or above 180, or NaN
        /// marks the point as absurd, but only NaN or 180 and above write an error. Checking stops
        /// at the first peak that writes an error.
        /// </summary>
        private void verifyXPeak(CarrierExperimental carrierExp)
        {
            for (int i = 0; i < peaks.Count; i++)
            {
                var indexLambda = peaks[i].IndexLambda;
                // A white (continuous) radiation line may legitimately lie outside the angular range
                bool whiteRadiation = indexLambda >= 0 && indexLambda < carrierExp.carrierRad.Count
                    && carrierExp.carrierRad[indexLambda].IsWhite;
                if (whiteRadiation)
                {
                    continue;
                }
                if (!(peaks[i].xPeak > 0) || !(peaks[i].xPeak < 180))
                {
                    pools.MarkFunctionLimitPointAbsurd();
                }
                if (double.IsNaN(peaks[i].xPeak) || peaks[i].xPeak >= 180)
                {
                    string text = string.Empty;
                    if (HKL != null)
                    {
                        text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "of Reflection [{0} {1} {2}] ", HKL[0], HKL[1], HKL[2]);
                    }

                    if (double.IsNaN(peaks[i].xPeak))
                    {
                        pools.ErrorsWrite(Line, 2210, ObjectType, string.Format(System.Globalization.CultureInfo.InvariantCulture, "X {0}is NaN", text));
                    }
                    else
                    {
                        pools.ErrorsWrite(Line, 2220, ObjectType, string.Format(System.Globalization.CultureInfo.InvariantCulture, "X (={0}) {1}is greater than 180",
                                          peaks[i].xPeak.ToString("G4", System.Globalization.CultureInfo.InvariantCulture), text));
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// Builds the leaf's profile state from the first peak's position and intensity. The stages
        /// run in order: info initialization, separation, info processing, pre-convolution, Voigt
        /// convolutions, profile calculation and profile convolutions. Two keyed gates skip the
        /// whole pipeline, or the separation alone, when their inputs are unchanged.
        /// </summary>
        protected void ProcessProfiles(CarrierExperimental carrierExp, CarrierPhase carrierPha)
        {
            if (pools.IsCancel)
            {
                return;
            }
            // When profiles are computed inside each peak, the reflection-level profile is
            // dropped.
            if (pools.IsCalculationProfileInPeak)
            {
                if (carrierProf != null)
                {
                    carrierProf = null;
                }
                return;
            }

            // With no profiles on the experiment, the phase or the reflection, there is nothing to
            // build and the state is cleared.
            if (carrierExp.Profiles == null || carrierExp.Profiles.Count == 0)
            {
                if (carrierPha.Profiles == null || carrierPha.Profiles.Count == 0)
                {
                    if (Profiles == null || Profiles.Count == 0)
                    {
                        if (carrierProf != null)
                        {
                            carrierProf = null;
                        }
                        return;
                    }
                }
            }

            carrierProf ??= new CarrierProfile();
            // Recomputed each call: true when any radiation line carries its own profiles. That
            // disables both reuse gates and the Voigt separation and convolution steps below.
            carrierProf.hasProfileRad = false;
            if (carrierExp.carrierRad?.Count > 0)
            {
                for (int i = 0; i < carrierExp.carrierRad.Count; i++)
                {
                    if (carrierExp.carrierRad[i].Profiles?.Count > 0)
                    {
                        carrierProf.hasProfileRad = true;
                        break;
                    }
                }
            }
            carrierProf.IsPeak = IsPeak;
            carrierProf.xPeak = Peaks[0].xPeak;
            carrierProf.IndexLambda = 0;
            carrierProf.I = Peaks[0].I;

            // The whole profile pipeline is skipped while its inputs are unchanged
            bool masterKeyValid = false;
            // Reuse is disabled during node-only passes and by the pool switches. masterValid is
            // cleared before a rerun and restored only at the end, so a cancelled or partial run
            // forces a full rebuild next time.
            if (!carrierProf.hasProfileRad && !pools.OnlyCalculeNode && !pools.DisableShapeReuse && !pools.DisableMasterGate)
            {
                double lambda1 = carrierExp.carrierRad?.Count > 0
                    ? carrierExp.carrierRad[0].Radiation[0] : double.NaN;
                var masterKeyBuf = new double[
                    ProcessProfileMethods.MasterKeyLength(carrierExp, carrierPha, Profiles)];
                masterKeyValid = ProcessProfileMethods.BuildMasterKey(carrierExp, carrierPha, Profiles,
                    IsPeak, Peaks[0].xPeak, lambda1, carrierExp.dConvolutionSMax,
                    carrierExp.dProfileXMax, carrierExp.dCutOff, masterKeyBuf);
                if (masterKeyValid)
                {
                    bool changed = carrierProf.MasterInputsChanged(masterKeyBuf);
                    if (carrierProf.masterValid && !changed)
                    {
                        pools.Profiler.CountMasterReused();
                        return;
                    }
                }
                carrierProf.masterValid = false;
            }
            var stepInfo = pools.Profiler.Begin();
            ProcessProfileMethods.InitializeInfoResult(carrierExp, carrierProf);
            pools.Profiler.EndPpInit(stepInfo);
            if (pools.IsCancel)
            {
                return;
            }

            // The profile separation is reused while every factor it consumes is unchanged
            bool separateValid = false;
            bool canKey = false;
            if (!carrierProf.hasProfileRad && !pools.DisableShapeReuse &&
                !pools.DisableSeparateCache)
            {
                int countProfiles = ProcessProfileMethods.CountProfilesForKey(
                    carrierExp, carrierPha, Profiles);
                // Key buffer of 2 + 2 entries per counted profile, filled by
                // BuildAnalyticSeparateKey. When the key cannot be built, canKey stays false and
                // the separation is never reused.
                var buf = new double[2 + 2 * countProfiles];
                canKey = ProcessProfileMethods.BuildAnalyticSeparateKey(
                    carrierExp, carrierPha, Profiles, IsPeak, buf);
                if (canKey)
                {
                    bool changed = carrierProf.SeparateInputsChanged(buf);
                    separateValid = carrierProf.separateValid && !changed;
                }
            }

            var stepSep = pools.Profiler.Begin();
            if (separateValid)
            {
                pools.Profiler.CountSeparateReused();
                pools.Profiler.EndPpSeparate(stepSep);
            }
            else
            {
                carrierProf.separateValid = false;

                ProcessProfileMethods.SeparateProfilesInitial(carrierExp, carrierPha, carrierRef,
                    Profiles != null ? Profiles : null, carrierProf, pools, -1);
                if (pools.IsCancel)
                {
                    return;
                }

                if (!carrierProf.hasProfileRad)
                {
                    ProcessProfileMethods.SeparateProfilesVoigtians(carrierExp, carrierProf, pools);
                    if (pools.IsCancel)
                    {
                        return;
                    }

                    ProcessProfileMethods.SepareteProfilesFinal(carrierProf, pools);
                    if (pools.IsCancel)
                    {
                        return;
                    }

                    ProcessProfileMethods.VerifyConvFFT(carrierExp, carrierProf, pools);
                    if (pools.IsCancel)
                    {
                        return;
                    }
                }

                // The separation is marked reusable only when a key was built to detect later
                // changes.
                carrierProf.separateValid = canKey;
                pools.Profiler.CountSeparateRan();
                pools.Profiler.EndPpSeparate(stepSep);
            }

            var stepPa = pools.Profiler.Begin();
            ProcessProfileMethods.ProcessInfos(carrierExp, carrierPha, carrierRef, carrierProf, pools);
            pools.Profiler.EndPpProcess(stepPa);
            if (pools.IsCancel)
            {
                return;
            }

            var stepConv = pools.Profiler.Begin();

            var stepPreConv = pools.Profiler.Begin();
            ProcessProfileMethods.preCalculeConv(carrierExp, carrierPha, carrierRef, carrierProf, pools);
            pools.Profiler.EndPpPreConv(stepPreConv);

            var stepVoigt = pools.Profiler.Begin();
            if (!carrierProf.hasProfileRad)
            {
                ProcessProfileMethods.calculeConvolutionsVoigtians(carrierExp, carrierPha, carrierRef, carrierProf, pools);
            }
            pools.Profiler.EndPpConvVoigt(stepVoigt);
            pools.Profiler.EndPpConv(stepConv);
            if (pools.IsCancel)
            {
                return;
            }

            // A node-only pass skips the profile calculation and convolutions and releases the
            // shapes instead.
            if (!pools.OnlyCalculeNode)
            {
                var stepCalcule = pools.Profiler.Begin();
                ProcessProfileMethods.CalculeProfiles(carrierExp, carrierPha, carrierRef, carrierProf, false, pools);
                pools.Profiler.EndPpCalcule(stepCalcule);
                if (pools.IsCancel)
                {
                    return;
                }

                var stepConvProf = pools.Profiler.Begin();
                if (!carrierProf.hasProfileRad)
                {
                    ProcessProfileMethods.calculeConvolutionsProfiles(carrierExp, carrierPha, carrierRef, carrierProf, pools);
                }
                pools.Profiler.EndPpConv(stepConvProf);
                if (pools.IsCancel)
                {
                    return;
                }

                // A fold still in the pipeline and not in peak mode is released right after use.
                // GetResults restores it later through RestoreFoldedForResults.
                if (carrierProf.Fold is CompositionFold fold &&
                    fold.InPipeline && !fold.PeakMode)
                {
                    fold.Release(carrierProf);
                }
            }
            else
            {
                CompositionFold.ReleaseShapesAfterNodePass(carrierProf);
            }

            carrierProf.masterValid = masterKeyValid;
        }

        /// <summary>
        /// Same 1e-12 threshold as CalculeYc, so reflections that add nothing report nothing.
        /// </summary>
        public bool HasResults => Peaks != null && Peaks.Count > 0 && Peaks[0].I >= 1e-12;

        /// <summary>
        /// Restores folded profile data on the reflection's profile, on every peak and recursively
        /// on every child before results are read.
        /// </summary>
        private void RestoreFoldedForResults(CarrierExperimental carrierExp,
        CarrierPhase carrierPha)
        {
            carrierProf?.Fold?.Restore(carrierExp, carrierPha, carrierRef, carrierProf);

            for (int i = 0; i < peaks?.Count; i++)
            {
                peaks[i].RestoreFoldedForResults(carrierExp, carrierPha);
            }

            for (int i = 0; i < subcomponentReflectionXI?.Count; i++)
            {
                subcomponentReflectionXI[i].RestoreFoldedForResults(carrierExp, carrierPha);
            }
        }

        /// <summary>
        /// Releases only run folds that have left the pipeline and were not already released. It
        /// walks peaks and children like the restore.
        /// </summary>
        private void ReleaseFoldedAfterResults()
        {
            var fold = carrierProf?.Fold;
            if (fold is not null && fold.IsRunFold && !fold.InPipeline && !fold.Released)
            {
                fold.Release(carrierProf);
            }

            for (int i = 0; i < peaks?.Count; i++)
            {
                peaks[i].ReleaseFoldedAfterResults();
            }

            for (int i = 0; i < subcomponentReflectionXI?.Count; i++)
            {
                subcomponentReflectionXI[i].ReleaseFoldedAfterResults();
            }
        }

        /// <summary>
        /// True if this reflection, any of its peaks or any descendant holds a run fold that is
        /// currently released.
        /// </summary>
        internal bool HasReleasedRunFold()
        {
            var fold = carrierProf?.Fold;
            if (fold is CompositionFold f && f.IsRunFold && f.Released)
            {
                return true;
            }
            for (int count = 0; count < peaks?.Count; count++)
            {
                if (peaks[count].HasReleasedRunFold)
                {
                    return true;
                }
            }
            for (int i = 0; i < subcomponentReflectionXI?.Count; i++)
            {
                if (subcomponentReflectionXI[i].HasReleasedRunFold())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Restores folded data only for reflections that will report results.
        /// </summary>
        internal void RestoreRunFoldForResults(CarrierExperimental carrierExp, CarrierPhase carrierPha)
        {
            if (pools.IsCancel || !HasResults)
            {
                return;
            }
            RestoreFoldedForResults(carrierExp, carrierPha);
        }

        /// <summary>
        /// Results are gathered first and the folded data released afterwards, once for the whole
        /// tree.
        /// </summary>
        public void GetResults(in ResultsReflection resultsRef, CarrierExperimental carrierExp,
                               CarrierPhase carrierPha, double scale, double scaleEsd)
        {
            GetResultsCore(in resultsRef, carrierExp, carrierPha, scale, scaleEsd);
            ReleaseFoldedAfterResults();
        }

        /// <summary>
        /// Fills identity, D, F, F2 and equivalents for HKL reflections, then the profile results,
        /// either direct or consolidated from children. It then computes position, absorption,
        /// polarization and intensity, each with an ESD built up from the contributing nodes, the
        /// absorption coefficient, the position and other ESDs already stored in resultsRef.
        /// </summary>
        private void GetResultsCore(in ResultsReflection resultsRef, CarrierExperimental carrierExp,
                                    CarrierPhase carrierPha, double scale, double scaleEsd)
        {
            if (pools.IsCancel)
            {
                return;
            }

            if (!HasResults)
            {
                return;
            }

            RestoreFoldedForResults(carrierExp, carrierPha);

            //X
            var xpeak = Peaks[0].xPeak;

            double esd;
            if (reflectionHKL != null)
            {
                // The property prefers the subcomponent's HKL, so children report their own
                // indexes. Without three indexes the HKL entry's H, K and L are used.
                var HKL = this.HKL;
                if (HKL != null && HKL.Length == 3)
                {
                    if (resultsRef.H != HKL[0])
                    {
                        resultsRef.H = HKL[0];
                    }
                    if (resultsRef.K != HKL[1])
                    {
                        resultsRef.K = HKL[1];
                    }
                    if (resultsRef.L != HKL[2])
                    {
                        resultsRef.L = HKL[2];
                    }
                }
                else
                {
                    if (resultsRef.H != reflectionHKL.H)
                    {
                        resultsRef.H = reflectionHKL.H;
                    }
                    if (resultsRef.K != reflectionHKL.K)
                    {
                        resultsRef.K = reflectionHKL.K;
                    }
                    if (resultsRef.L != reflectionHKL.L)
                    {
                        resultsRef.L = reflectionHKL.L;
                    }
                }
                // An existing D result keeps its ESD and text; only the value is refreshed.
                resultsRef.D = resultsRef.D.HasValue == false ? new NumberESD(D, "F4") : new NumberESD(D, resultsRef.D.ESD, "F4", resultsRef.D.Text);

                if (reflectionHKL.HasStructureFactor)
                {
                    // The F ESD is derived from the F2 ESD as sigma(F2) / (2F). Example: F = 10
                    // and sigma(F2) = 4 give 0.2. Without a usable F2 ESD, the previous F ESD is
                    // kept.
                    var esdF = double.IsFinite(resultsRef.F2.ESD) && reflectionHKL.FStruct > 0 ?
                                    resultsRef.F2.ESD / (2.0 * reflectionHKL.FStruct) : (resultsRef.F.HasValue ? resultsRef.F.ESD : double.NaN);
                    resultsRef.F = double.IsFinite(esdF)
                        ? new NumberESD(reflectionHKL.FStruct, esdF, "F2", resultsRef.F.Text)
                        : new NumberESD(reflectionHKL.FStruct, "F2");
                }
                else
                {
                    resultsRef.F = new NumberESD();
                }

                if (reflectionHKL.HasStructureFactor)
                {
                    double F2 = this.F2;
                    resultsRef.F2 = resultsRef.F2.HasValue
                        ? new NumberESD(F2, resultsRef.F2.ESD, "F2", resultsRef.F2.Text)
                        : new NumberESD(F2, "F2");
                }
                else
                {
                    resultsRef.F2 = new NumberESD();
                }

                // The list is replaced only when it has entries. It is then filled sorted
                // descending by h, k, l and followed by the negated copies. Example: [1 0 0], [0 1
                // 0] becomes [1 0 0], [0 1 0], [-1 0 0], [0 -1 0].
                if ((resultsRef.EquivalentRelfections ??= new List<int[]>()).Count != 0)
                {
                    resultsRef.EquivalentRelfections = new List<int[]>();
                }
                var equiv = EquivalentRelfections ?? reflectionHKL.EquivalentRelfections;
                if (equiv != null && equiv.Count > 0)
                {
                    foreach (var item in equiv.OrderByDescending(x => x[0]).ThenByDescending(x => x[1]).ThenByDescending(x => x[2]))
                    {
                        resultsRef.EquivalentRelfections.Add(item);
                    }
                    int count = resultsRef.EquivalentRelfections.Count;
                    for (int i = 0; i < count; i++)
                    {
                        resultsRef.EquivalentRelfections.Add(new int[]{ - resultsRef.EquivalentRelfections[i][0],
                                                       - resultsRef.EquivalentRelfections[i][1],
                                                       - resultsRef.EquivalentRelfections[i][2] });
                    }
                }

                // A reflection with children reports consolidated profile and microstructure
                // results; a leaf reports its own.
                if (subcomponentReflectionXI?.Count > 0)
                {
                    GetResultsSubFamilies(resultsRef, carrierExp, carrierPha, scale, scaleEsd);
                }
                else
                {
                    var profilesRef = Profiles ?? reflectionHKL?.Profiles;
                    GetResultsProfiles(resultsRef, carrierExp, carrierPha, in profilesRef);
                    GetResultsMicrostructure(resultsRef, carrierExp, carrierPha, in profilesRef);
                }
            }
            else
            {
                // User reflections report no indexes. Their D is refreshed only when it is nonzero
                // and the stored two-theta differs from the current position by more than 1e-12. A
                // zero D clears the stored value.
                if (resultsRef.H != null)
                {
                    resultsRef.H = null;
                }
                if (resultsRef.K != null)
                {
                    resultsRef.K = null;
                }
                if (resultsRef.L != null)
                {
                    resultsRef.L = null;
                }

                if(D != 0)
                {
                    if (!double.IsNaN(resultsRef.TwoTheta.Value) && System.Math.Abs(resultsRef.TwoTheta.Value - Peaks[0].xPeak) > 1e-12)
                    {
                        resultsRef.D = resultsRef.D.HasValue == false ? new NumberESD(D, "F4") : new NumberESD(D, resultsRef.D.ESD, "F4", resultsRef.D.Text);
                    }
                }
                else
                {
                    if (!double.IsNaN(resultsRef.D.Value))
                    {
                        resultsRef.D = new NumberESD();
                    }
                }

                var profilesRef = Profiles ?? reflectionHKL?.Profiles;
                GetResultsProfiles(resultsRef, carrierExp, carrierPha, in profilesRef);
                GetResultsMicrostructure(resultsRef, carrierExp, carrierPha, in profilesRef);
            }
            if (pools.IsCancel)
            {
                return;
            }

            // The position ESD is propagated through the listed position nodes, using nX when
            // present and D otherwise. For an HKL reflection the D ESD is then added. Each step
            // passes the running esd on as its last argument.
            esd = NodeMethods.CalculeESD(
                nX == null ? () => PeakPosition.Calcule(carrierExp, carrierRef, nShift, carrierExp.carrierRad[0].Radiation[0], D, double.NaN) :
                () => PeakPosition.Calcule(carrierExp, carrierRef, nShift, nX, double.NaN),
                carrierExp.carrierCalc, carrierRef, null,
                carrierExp.nShiftTanCoef,
                nShift, carrierExp.nZero, carrierExp.nDisplacement, carrierExp.nDispL, carrierExp.nDispV, carrierExp.nMuR,
                carrierExp.nFlatSpecimenAlphaDiv, carrierExp.nFlatSpecimenLSample);

            if (nX == null)
            {
                esd = Statistic.CalculeESD(d =>
                    PeakPosition.Calcule(carrierExp, carrierRef, nShift, carrierExp.carrierRad[0].Radiation[0], d, double.NaN),
                    D, resultsRef.D.ESD, esd);
            }
            esd = AddMuTeoEsd(esd, carrierExp, nX == null ? () => PeakPosition.Calcule(carrierExp, carrierRef, nShift, carrierExp.carrierRad[0].Radiation[0], D, double.NaN) :
                                                            () => PeakPosition.Calcule(carrierExp, carrierRef, nShift, nX, double.NaN));

            // The stored two-theta and its ESD are replaced only when the position value changed.
            if (resultsRef.TwoTheta.Value != peaks[0].xPeak)
            {
                resultsRef.TwoTheta = new NumberESD(peaks[0].xPeak, esd, "F4", resultsRef.TwoTheta.Text);
            }

            // For nX-driven reflections without a D ESD, one is derived numerically from the nX
            // ESD.
            if (nX is not null)
            {
                if (resultsRef.D.ESD == 0 || double.IsNaN(resultsRef.D.ESD))
                {
                    if (carrierExp?.carrierRad?.Count > 0)
                    {
                        esd = CalculeDEsdFromXNode(carrierExp, carrierRef, nX);
                        resultsRef.D = new NumberESD(D, esd, "F6", resultsRef.D.Text);
                    }
                }
            }
            if (pools.IsCancel)
            {
                return;
            }

            // Absorption and its ESD at the first peak's position, including the two-theta ESD
            // stored just above.
            var Absorption = AbsorptionCorrection.Calcule(carrierExp, carrierRef, xpeak);
            esd = NodeMethods.CalculeESD(() => AbsorptionCorrection.Calcule(carrierExp, carrierRef, xpeak),
                                         carrierExp.carrierCalc, carrierRef, null, null, carrierExp.nAlpha, carrierExp.nMuT, carrierExp.nMuR, carrierExp.nAbsFunction,
                                         carrierExp.nSurfaceRoughnessP, carrierExp.nSurfaceRoughnessQ, carrierExp.nSpillOverLSample, carrierExp.nSpillOverDivergence, carrierExp.nSpillOverEdge);
            esd = AddMuTeoEsd(esd, carrierExp, () => AbsorptionCorrection.Calcule(carrierExp, carrierRef, xpeak));
            esd = Statistic.CalculeESD(value => AbsorptionCorrection.Calcule(carrierExp, carrierRef, value), xpeak, resultsRef.TwoTheta.ESD, esd);
            resultsRef.Absorption = new NumberESD(Absorption, esd);
            if (pools.IsCancel)
            {
                return;
            }

            // Polarization and its ESD at the same position.
            var Polarization = PolarizationCorrection.Calcule(carrierExp, carrierRef, xpeak);
            esd = NodeMethods.CalculeESD(() => PolarizationCorrection.Calcule(carrierExp, carrierRef, xpeak),
                                         carrierExp.carrierCalc, carrierRef, null, null, carrierExp.nTwoThetaMono, carrierExp.nMonochromator, carrierExp.nPK);
            esd = Statistic.CalculeESD(value => PolarizationCorrection.Calcule(carrierExp, carrierRef, value),
                                       xpeak, resultsRef.TwoTheta.ESD, esd);
            resultsRef.Polarization = new NumberESD(Polarization, esd, "F5");
            if (pools.IsCancel)
            {
                return;
            }

            resultsRef.Multiplicity = Multiplicity;
            resultsRef.MultPO = new NumberESD(MultPO, resultsRef.MultPO.ESD, "F4");

            // The intensity ESD chains the node contributions, the absorption coefficient, the
            // position, the scale and F2, in that order.
            esd = NodeMethods.CalculeESD(() => CalculeI(carrierExp, carrierRef, MultPO, nI, F2, Multiplicity, scale, xpeak),
                                         carrierExp.carrierCalc, carrierRef, null, null, nI, carrierExp.nAlpha, carrierExp.nMuT, carrierExp.nMuR, carrierExp.nAbsFunction,
                                         carrierExp.nSurfaceRoughnessP, carrierExp.nSurfaceRoughnessQ, carrierExp.nSpillOverLSample, carrierExp.nSpillOverDivergence, carrierExp.nSpillOverEdge,
                                         carrierExp.nTwoThetaMono, carrierExp.nMonochromator, carrierExp.nPK);
            esd = AddMuTeoEsd(esd, carrierExp, () => CalculeI(carrierExp, carrierRef, MultPO, nI, F2, Multiplicity, scale, xpeak));
            esd = Statistic.CalculeESD(value => CalculeI(carrierExp, carrierRef, MultPO, nI, F2, Multiplicity, scale, value), xpeak, resultsRef.TwoTheta.ESD, esd);
            esd = Statistic.CalculeESD(value => CalculeI(carrierExp, carrierRef, MultPO, nI, F2, Multiplicity, value, xpeak), scale, scaleEsd, esd);
            esd = Statistic.CalculeESD(value => CalculeI(carrierExp, carrierRef, MultPO, nI, value, Multiplicity, scale, xpeak), F2, resultsRef.F2.ESD, esd);
            resultsRef.I = new NumberESD(Peaks[0].I, esd, "G6");
            // Example: I = 1000 with ESD 50 and Y = 200 gives a Y ESD of 10. It is skipped when
            // the intensity is effectively zero.
            if (resultsRef.Y.HasValue &&
                double.IsFinite(esd) && System.Math.Abs(Peaks[0].I) > 1e-12)
            {
                // Relative intensity error times the total bin intensity.
                resultsRef.Y = new NumberESD(resultsRef.Y.Value,
                    esd * System.Math.Abs(resultsRef.Y.Value / Peaks[0].I),
                    "G6", "");
            }

            //***************************  Profiles ******************************
            List<ProfileBase> profilesInObject = null;
            // The per-profile results come from the profiles attached to the HKL entry, or else
            // from those of the user definition.
            if (reflectionHKL != null)
            {
                profilesInObject = reflectionHKL.Profiles;
            }
            else if (reflectionUser != null)
            {
                profilesInObject = reflectionUser.Profiles;
            }

            if (profilesInObject?.Count > 0)
            {
                resultsRef.ProfilesObjects ??= new List<ResultsObjectsGeneral>();

                for (int i = 0; i < profilesInObject.Count; i++)
                {
                    if (i <= resultsRef.ProfilesObjects.Count)
                    {
                        resultsRef.ProfilesObjects.Add(new ResultsObjectsGeneral());
                    }

                    profilesInObject[i].GetResults(resultsRef.ProfilesObjects[i], null, null, null);
                }
                if (resultsRef.ProfilesObjects.Count > profilesInObject?.Count)
                {
                    resultsRef.ProfilesObjects.RemoveRange(profilesInObject.Count, resultsRef.ProfilesObjects.Count - profilesInObject.Count);
                }
            }

            // A reflection counts as user defined whenever a user definition exists, even
            // alongside an HKL entry.
            resultsRef.IsUserDefined = reflectionUser != null;
            if (nShift != null)
            {
                resultsRef.Shift = GetterResultsObjectsMethods.GetNumberESD(nShift, "G9", carrierExp.carrierCalc, carrierPha, carrierRef);
            }
            else
            {
                resultsRef.Shift = new NumberESD(0, "G9");
            }

            GetResultsPositionContributions(resultsRef, carrierExp, carrierPha);
        }

        /// <summary>
        /// Reports the zero offset, the sample displacement when a displacement mode or capillary
        /// shift applies, and the total peak shift, each with an ESD from its nodes and the
        /// absorption coefficient.
        /// </summary>
        private void GetResultsPositionContributions(ResultsReflection resultsRef, CarrierExperimental carrierExp,
                                                     CarrierPhase carrierPha)
        {
            if (pools.IsCancel)
            {
                return;
            }

            resultsRef.Zero = carrierExp.nZero is not null
                ? GetterResultsObjectsMethods.GetNumberESD(carrierExp.nZero, "G6", carrierExp.carrierCalc, carrierPha, carrierRef)
                : new NumberESD();

            var inputs = PeakPosition.Resolve(carrierExp, carrierRef, nShift);

            double displacement;
            NumberESD dispESD = new NumberESD();
            if (inputs.Mode != PeakPosition.DisplacementMode.None || inputs.HasCapillaryShift)
            {
                displacement = PeakPosition.ComputeDisplacement(carrierRef.xPeak, in inputs);
                // The source re-resolves the inputs on every evaluation, so the node values
                // perturbed during ESD estimation reach the displacement.
                Func<double> dispEsdSource = () =>
                {
                    double p = carrierRef.xPeak;
                    var local = PeakPosition.Resolve(carrierExp, carrierRef, nShift);
                    return PeakPosition.ComputeDisplacement(p, in local);
                };
                double esdDispl = NodeMethods.CalculeESD(dispEsdSource, carrierExp.carrierCalc, carrierRef,
                    null, null,
                    carrierExp.nDisplacement, carrierExp.nDispL, carrierExp.nDispV, carrierExp.nMuR);

                esdDispl = AddMuTeoEsd(esdDispl, carrierExp, dispEsdSource);
                dispESD = new NumberESD(displacement, esdDispl, "G6");
            }
            else
            {
                displacement = 0;
            }
            resultsRef.Displacement = dispESD;

            double shiftRad = PeakPosition.ComputeShift(carrierRef.xPeak, in inputs);
            Func<double> shiftEsdSource = () => PeakPosition.CalculeShift(carrierExp, carrierRef, nShift);
            double esdShift = NodeMethods.CalculeESD(shiftEsdSource, carrierExp.carrierCalc, carrierRef,
                null, carrierExp.nShiftTanCoef,
                nShift, carrierExp.nZero, carrierExp.nDisplacement, carrierExp.nDispL, carrierExp.nDispV, carrierExp.nMuR,
                carrierExp.nFlatSpecimenAlphaDiv, carrierExp.nFlatSpecimenLSample);
            resultsRef.ShiftPeak = new NumberESD(shiftRad, AddMuTeoEsd(esdShift, carrierExp, shiftEsdSource), "G6");
        }

        /// <summary>
        /// The profile is taken from the first peak, else from the reflection, else from the first
        /// leaf of the children. Radiation, XC and LC are filled only when still empty. FWHM, area,
        /// beta and Y come from that profile's info result.
        /// </summary>
        private void GetResultsProfiles(ResultsReflection resultsRef, CarrierExperimental carrierExp, CarrierPhase carrierPha,
                                        in List<ProfileBase> profileReflection)
        {
            if (pools.IsCancel)
            {
                return;
            }

            if (peaks == null || peaks.Count == 0)
            {
                return;
            }

            var carrierProf = peaks[0].GetCarrierProfile();
            if (carrierProf == null)
            {
                if (this.carrierProf != null)
                {
                    carrierProf = this.carrierProf;
                }
                else if (subcomponentReflectionXI?.Count > 0)
                {
                    carrierProf = GetFirstLeaf().carrierProf;
                }
                else
                {
                    return;
                }
            }
            if (carrierProf == null)
            {
                return;
            }

            resultsRef.ProfileTotal ??= new ResultsProfile();

            if (resultsRef.Radiation == 0 || double.IsNaN(resultsRef.Radiation))
            {
                if (carrierExp.carrierRad != null && carrierExp.carrierRad.Count > 0 && carrierExp.carrierRad[carrierProf.IndexLambda].Radiation.Length != 0)
                {
                    resultsRef.Radiation = carrierExp.carrierRad[carrierProf.IndexLambda].Radiation[0];
                }
            }
            if (carrierExp.carrierRad?.Count > 0)
            {
                if (resultsRef.XC == null)
                {
                    resultsRef.XC = CalculeXCFTResult(carrierExp);
                }
                if (resultsRef.LC == null)
                {
                    resultsRef.LC = carrierExp.LC;
                }

                // Scales an entry of SC by the stored radiation and 180 / (pi cos(XMax.X / 2)).
                resultsRef.xCMax = carrierExp.SC[carrierExp.SC.Length / 2 - 1] * resultsRef.Radiation * 180 / (System.Math.PI * System.Math.Cos(BaseLibrary.Math.MathMethods.Radians(carrierExp.carrierCalc.XMax.X / 2.0)));
            }

            // Numeric geometry is recomputed only when the profile combines several profiles or
            // includes Fourier-space ones.
            if (carrierProf.ProfilesTotal > 1 || (carrierProf.profilesFT != null && carrierProf.profilesFT.Count > 0))
            {
                CalculeNumericProfileGeometryResult(carrierProf.infoResult, carrierExp, carrierProf.infoResult.YFT, carrierProf.infoResult.Y);
            }
            resultsRef.ProfileTotal.Fwhm = new NumberESD(carrierProf.infoResult.Fwhm, "F4");
            resultsRef.ProfileTotal.Area = new NumberESD(carrierProf.infoResult.Area, "F4");
            resultsRef.ProfileTotal.Beta = new NumberESD(carrierProf.infoResult.Beta, "F4");
            resultsRef.ProfileTotal.IsCutoff = false;
            // Y is the intensity times I0 over area. Example: I = 1000, I0 = 0.5 and Area = 0.25
            // give 2000. The intensity ESD is scaled by the same factor.
            double esdY = resultsRef.I.HasValue && !double.IsNaN(resultsRef.I.ESD) ?
                            resultsRef.I.ESD * carrierProf.infoResult.I0 / carrierProf.infoResult.Area : double.NaN;
            resultsRef.Y = new NumberESD(Peaks[0].I * carrierProf.infoResult.I0 / carrierProf.infoResult.Area, esdY, "G6", "");
        }

        /// <summary>
        /// Size is reported only when exactly one size-type profile appears across the four info
        /// lists, and strain only when exactly one strain-type profile appears. With a first-leaf
        /// fallback, that leaf's carrierRef is passed to the size and strain getters.
        /// </summary>
        private void GetResultsMicrostructure(ResultsReflection resultsRef, CarrierExperimental carrierExp, CarrierPhase carrierPha,
                                              in List<ProfileBase> profileReflection)
        {
            if (pools.IsCancel)
            {
                return;
            }

            if (peaks == null || peaks.Count == 0)
            {
                return;
            }

            var auxReflectionXI = this;
            var carrierProf = peaks[0].GetCarrierProfile();
            if (carrierProf == null)
            {
                if (this.carrierProf != null)
                {
                    carrierProf = this.carrierProf;
                }
                else if (subcomponentReflectionXI?.Count > 0)
                {
                    auxReflectionXI = GetFirstLeaf();
                    carrierProf = auxReflectionXI.carrierProf;
                }
                else
                {
                    return;
                }
            }
            if ((carrierProf?.infosVoigtSize?.Count(x => x.Profile is ISizeProfile) ?? 0) +
                (carrierProf?.infosFT?.Count(x => x.Profile is ISizeProfile) ?? 0) +
                (carrierProf?.infosPsVoigt?.Count(x => x.Profile is VoigtianSizeDistribution || x.Profile is DoubleVoigtianSize) ?? 0) +
                (carrierProf?.infosVoigt?.Count(x => x.Profile is VoigtianSizeDistribution || x.Profile is DoubleVoigtianSize) ?? 0) == 1)
            {
                var size = double.NaN;
                var sizeESD = double.NaN;
                var apparentSize = double.NaN;
                var apparentSizeESD = double.NaN;

                Pelrenia.Objects.Profiles.ProfileInfo sizeInfo = null;
                // The lists are searched in a fixed order: Voigt size infos, Fourier infos,
                // pseudo-Voigt infos, Voigt infos. The first match is used.
                sizeInfo ??= carrierProf?.infosVoigtSize?.Where(x => x.Profile is ISizeProfile)?.FirstOrDefault();
                sizeInfo ??= carrierProf?.infosFT?.Where(x => x.Profile is ISizeProfile)?.FirstOrDefault();
                sizeInfo ??= carrierProf?.infosPsVoigt?.Where(x => x.Profile is VoigtianSizeDistribution || x.Profile is DoubleVoigtianSize)?.FirstOrDefault();
                sizeInfo ??= carrierProf?.infosVoigt?.Where(x => x.Profile is VoigtianSizeDistribution || x.Profile is DoubleVoigtianSize)?.FirstOrDefault();

                if (sizeInfo is not null)
                {
                    if (sizeInfo.Profile is ISizeProfile size1)
                    {
                        (size, sizeESD) = size1.GetSize(sizeInfo, carrierExp, carrierPha, auxReflectionXI.carrierRef);
                        (apparentSize, apparentSizeESD) = size1.GetApparentSize(sizeInfo, carrierExp, carrierPha, auxReflectionXI.carrierRef);
                    }
                    // Both results are written even when the matching profile does not implement
                    // the size interface; they then stay NaN.
                    resultsRef.ApparentSize = new NumberESD(apparentSize, apparentSizeESD, "G4", null);
                    resultsRef.Size = new NumberESD(size, sizeESD, "G4", null);
                }
            }

            if ((carrierProf?.infosVoigtStrain?.Count(x => x.Profile is IStrainProfile) ?? 0) +
                (carrierProf?.infosFT?.Count(x => x.Profile is IStrainProfile) ?? 0) +
                (carrierProf?.infosPsVoigt?.Count(x => x.Profile is DoubleVoigtianStrain) ?? 0) +
                (carrierProf?.infosVoigt?.Count(x => x.Profile is DoubleVoigtianStrain) ?? 0) == 1)
            {
                var rms = double.NaN;
                var rmsESD = double.NaN;
                var max = double.NaN;
                var maxESD = double.NaN;

                Pelrenia.Objects.Profiles.ProfileInfo rmsInfo = null;
                // Same search order as for size, with the strain profile types.
                rmsInfo ??= carrierProf?.infosVoigtStrain?.Where(x => x.Profile is IStrainProfile)?.FirstOrDefault();
                rmsInfo ??= carrierProf?.infosFT?.Where(x => x.Profile is IStrainProfile)?.FirstOrDefault();
                rmsInfo ??= carrierProf?.infosPsVoigt?.Where(x => x.Profile is DoubleVoigtianStrain)?.FirstOrDefault();
                rmsInfo ??= carrierProf?.infosVoigt?.Where(x => x.Profile is DoubleVoigtianStrain)?.FirstOrDefault();
                if (rmsInfo is not null)
                {
                    if (rmsInfo.Profile is IStrainProfile rms1)
                    {
                        (rms, rmsESD) = rms1.GetStrainRMS(rmsInfo, carrierExp, carrierPha, auxReflectionXI.carrierRef);
                        (max, maxESD) = rms1.GetStrainMax(rmsInfo, carrierExp, carrierPha, auxReflectionXI.carrierRef);
                    }
                    resultsRef.StrainRMS = new NumberESD(rms, rmsESD, "G4", null);
                    resultsRef.StrainMax = new NumberESD(max, maxESD, "G4", null);
                }
            }
        }

        public (ResultsProfile, System.Collections.ObjectModel.ObservableCollection<ResultsProfile>)
            GetResultProfileXY(int[] index, CarrierExperimental carrierExp, CarrierPhase carrierPha)
        {
            // Only index[4] is checked, against the number of peaks. The returned results always
            // come from the first peak's profile.
            if (peaks != null && peaks.Count > index[4])
            {
                return GetResultProfileXY(carrierExp, carrierPha);
            }

            return default;
        }

        /// <summary>
        /// Builds one result per component profile plus the combined profile. Each component is
        /// evaluated from the same profile chosen as in GetResultsProfiles.
        /// </summary>
        public (ResultsProfile, System.Collections.ObjectModel.ObservableCollection<ResultsProfile>)
            GetResultProfileXY(CarrierExperimental carrierExp, CarrierPhase carrierPha)
        {
            RestoreFoldedForResults(carrierExp, carrierPha);
            var carrierProf = peaks[0].GetCarrierProfile();
            if (carrierProf == null)
            {
                if (this.carrierProf != null)
                {
                    carrierProf = this.carrierProf;
                }
                else if (subcomponentReflectionXI?.Count > 0)
                {
                    carrierProf = GetFirstLeaf().carrierProf;
                }
                else
                {
                    return default;
                }
            }

            if (carrierProf == null)
            {
                return default;
            }

            var profileResults = new ResultsProfile();
            var listResults = new System.Collections.ObjectModel.ObservableCollection<ResultsProfile>();

            // Voigt infos are copied before evaluation, so CalculeProfileResults does not
            // overwrite the profile state used by the calculation.
            for (int i = 0; i < carrierProf.infosVoigtSize?.Count; i++)
            {
                if (carrierProf.infosVoigtSize[i].Profile != null)
                {
                    var newResultProfile = new ResultsProfile();
                    var aux = new ProfileInfo(null);
                    BaseLibrary.ObjectProcess.CopyTo(carrierProf.infosVoigtSize[i], ref aux);
                    CalculeProfileResults(carrierExp, carrierPha, aux, newResultProfile);
                    listResults.Add(newResultProfile);
                }
            }

            for (int i = 0; i < carrierProf.infosVoigtStrain?.Count; i++)
            {
                if (carrierProf.infosVoigtStrain[i].Profile != null)
                {
                    var newResultProfile = new ResultsProfile();
                    var aux = new ProfileInfo(null);
                    BaseLibrary.ObjectProcess.CopyTo(carrierProf.infosVoigtStrain[i], ref aux);
                    CalculeProfileResults(carrierExp, carrierPha, aux, newResultProfile);
                    listResults.Add(newResultProfile);
                }
            }

            for (int i = 0; i < carrierProf.infosVoigt?.Count; i++)
            {
                // Voigt and pseudo-Voigt infos are skipped when they are the profile's own size or
                // strain result profiles.
                if (carrierProf.infosVoigt[i].Profile != null &&
                    carrierProf.infosVoigt[i].Profile != carrierProf.voigtSizeResult &&
                    carrierProf.infosVoigt[i].Profile != carrierProf.voigtStrainResult)
                {
                    var newResultProfile = new ResultsProfile();
                    var aux = new ProfileInfo(null);
                    BaseLibrary.ObjectProcess.CopyTo(carrierProf.infosVoigt[i], ref aux);
                    CalculeProfileResults(carrierExp, carrierPha, aux, newResultProfile);
                    listResults.Add(newResultProfile);
                }
            }

            for (int i = 0; i < carrierProf.infosPsVoigt?.Count; i++)
            {
                if (carrierProf.infosPsVoigt[i].Profile != null &&
                    carrierProf.infosPsVoigt[i].Profile != carrierProf.voigtSizeResult &&
                    carrierProf.infosPsVoigt[i].Profile != carrierProf.voigtStrainResult)
                {
                    var newResultProfile = new ResultsProfile();
                    var aux = new ProfileInfo(null);
                    BaseLibrary.ObjectProcess.CopyTo(carrierProf.infosPsVoigt[i], ref aux);
                    CalculeProfileResults(carrierExp, carrierPha, aux, newResultProfile);
                    listResults.Add(newResultProfile);
                }
            }

            // Fourier and plain infos are evaluated in place. The summary result profiles among
            // them are evaluated but not listed.
            for (int i = 0; i < carrierProf.infosFT?.Count; i++)
            {
                if (carrierProf.infosFT[i].Profile != null)
                {
                    var newResultProfile = new ResultsProfile();
                    var aux = carrierProf.infosFT[i];
                    CalculeProfileResults(carrierExp, carrierPha, carrierProf.infosFT[i], newResultProfile);
                    if (!IsAProfileResult(carrierProf, carrierProf.infosFT[i].Profile))
                    {
                        listResults.Add(newResultProfile);
                    }
                }
            }

            for (int i = 0; i < carrierProf.infos?.Count; i++)
            {
                if (carrierProf.infos[i].Profile != null)
                {
                    var newResultProfile = new ResultsProfile();
                    var aux = carrierProf.infos[i];
                    CalculeProfileResults(carrierExp, carrierPha, carrierProf.infos[i], newResultProfile);
                    if (!IsAProfileResult(carrierProf, carrierProf.infos[i].Profile))
                    {
                        listResults.Add(newResultProfile);
                    }
                }
            }

            // The combined profile is the Fourier-space convolution of every Fourier and plain
            // info with a non-NaN, nonzero I0. Its array length comes from the first such info.
            var list = new List<ProfileInfo>();
            for (int i = 0; i < carrierProf.infosFT?.Count; i++)
            {
                if (!double.IsNaN(carrierProf.infosFT[i].I0) && carrierProf.infosFT[i].I0 != 0)
                {
                    list.Add(carrierProf.infosFT[i]);
                }
            }
            for (int i = 0; i < carrierProf.infos?.Count; i++)
            {
                if (!double.IsNaN(carrierProf.infos[i].I0) && carrierProf.infos[i].I0 != 0)
                {
                    list.Add(carrierProf.infos[i]);
                }
            }

            profileResults.YFT = new System.Numerics.Complex[list[0].YFT.Length];
            var arryYFT = profileResults.YFT;
            ProfileMethods.ConvolutionFFT(ref list, ref arryYFT);
            profileResults.Y = new System.Numerics.Complex[profileResults.YFT.Length];
            for (int i = 0; i < profileResults.YFT.Length; i++)
            {
                profileResults.Y[i] = profileResults.YFT[i];
            }
            // Results of the convolved profile
            var combinedInfo = new ProfileInfo(null);
            // The combined info takes the current grid generation, so CalculeProfileResults
            // accepts its transform without recalculating it.
            combinedInfo.YFT = profileResults.YFT;
            combinedInfo.YFTGridGeneration = carrierExp.GridGeneration;
            CalculeProfileResults(carrierExp, carrierPha, combinedInfo, profileResults, true);

            return (profileResults, listResults);
        }

        /// <summary>
        /// Check if <see cref="ProfileBase"/> is a result calculated by <see cref="CarrierProfile"/>
        /// The idea is to not duplicate results columns in <see cref="ProfileUC"/>
        /// </summary>
        /// <param name="profile"></param>
        private bool IsAProfileResult(CarrierProfile carrierProfile, ProfileBase profile)
        {
            if (profile == carrierProfile.voigtSizeResult)
            {
                return true;
            }
            else if (profile == carrierProfile.voigtStrainResult)
            {
                return true;
            }
            else if (profile == carrierProfile.voigtResult)
            {
                return true;
            }
            else if (profile == carrierProfile.psVoigtResult)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the profile parameters and ESDs, resizing the lists to the parameter count. It
        /// then builds Y and YFT in one of two ways and derives I0FT, AreaFT, I0, FWHM, area and
        /// beta. A null SpaceToCalcule, a true one, or isResult selects the path starting from YFT;
        /// otherwise the profile computes its values through CalculeYNC2FT on the XCFT positions.
        /// </summary>
        private void CalculeProfileResults(CarrierExperimental carrierExp, CarrierPhase carrierPha, ProfileInfo info, ResultsProfile resProf,
                                           bool isResult = false)
        {
            resProf.Level = info.Level.ToString();
            resProf.Type = info.Type;
            if (info.Profile != null)
            {
                resProf.IsCutoff = info.Profile.IsCutoff;
                resProf.IsCutoffFT = info.Profile.IsCutoffFT;
                for (int i = 0; i < info.Profile.CountDecimalParamters; i++)
                {
                    if (resProf.Parameters.Count > i)
                    {
                        resProf.ParametersESD[i] = info.Profile.GetParameterEsd(i);
                        resProf.Parameters[i] = info.Profile.GetParameterValue(i);
                    }
                    else
                    {
                        resProf.ParametersESD.Add(info.Profile.GetParameterEsd(i));
                        resProf.Parameters.Add(info.Profile.GetParameterValue(i));
                    }
                }
                while (resProf.Parameters.Count > info.Profile.CountDecimalParamters)
                {
                    resProf.ParametersESD.Remove(resProf.ParametersESD.Last());
                    resProf.Parameters.Remove(resProf.Parameters.Last());
                }
            }

            double[] xcft = null;
            if (isResult || info.Profile.SpaceToCalcule == null || (bool)info.Profile.SpaceToCalcule)
            {
                // A YFT of the wrong length or from an older grid generation is recalculated
                // before copying.
                if (info.YFT == null || info.YFT.Length != carrierExp.SC.Length ||
                    info.YFTGridGeneration != carrierExp.GridGeneration)
                {
                    info.Profile.CalculeYFT(carrierExp, carrierPha, carrierRef, info);
                }
                if (resProf.YFT == null || resProf.YFT.Length != carrierExp.SC.Length)
                {
                    resProf.YFT = new System.Numerics.Complex[info.YFT.Length];
                }

                resProf.Y = new System.Numerics.Complex[info.YFT.Length];
                for (int i = 0; i < info.YFT.Length; i++)
                {
                    resProf.YFT[i] = info.YFT[i];
                    resProf.Y[i] = info.YFT[i];
                }
                var temp = resProf.Y;
                BaseLibrary.Math.MathMethods.FFTCalcule(ref temp, true);
            }
            else
            {
                // In this path both resProf.YFT and info.YFT are transformed with the false flag
                // after copying.
                xcft = CalculeXCFTResult(carrierExp);
                info.Profile.CalculeYNC2FT(carrierExp, carrierPha, carrierRef, info);

                resProf.Y = new System.Numerics.Complex[info.YFT.Length];
                resProf.YFT = new System.Numerics.Complex[info.YFT.Length];
                for (int i = 0; i < info.YFT.Length; i++)
                {
                    resProf.Y[i] = info.YFT[i];
                    resProf.YFT[i] = info.YFT[i];
                }
                if (double.IsNaN(resProf.YFT[0].Real))
                {
                    // A NaN DC term is reset before the FFT
                    resProf.YFT[0] = 0;
                }
                var YFTTemp = resProf.YFT;
                BaseLibrary.Math.MathMethods.FFTCalcule(ref YFTTemp, false);
                BaseLibrary.Math.MathMethods.FFTCalcule(ref info.YFT, false);
            }
            // I0FT climbs from each end while values keep rising, which finds the largest value
            // when the curve rises monotonically to it from both sides. Example: real parts 1, 3,
            // 2, 5, 4 stop at 3 from the front, then rise 4, 5 from the back, giving 5.
            int i0 = 0;
            resProf.I0FT = resProf.YFT[i0].Real;
            for (i0++; i0 < resProf.YFT.Length && resProf.I0FT < resProf.YFT[i0].Real; i0++)
            {
                resProf.I0FT = resProf.YFT[i0].Real;
            }
            i0 = resProf.YFT.Length - 1;
            for (; i0 >= 0 && resProf.I0FT < resProf.YFT[i0].Real; i0--)
            {
                resProf.I0FT = resProf.YFT[i0].Real;
            }
            var yftli = resProf.YFT;
            resProf.AreaFT = ProfileMethods.CalculeNumericArea(ref yftli, ref carrierExp.LC);

            //All nan
            if (double.IsNaN(info.I0) || info.I0 == 0 || double.IsPositiveInfinity(info.I0))
            {
                // Same two-ended climb on Y, but NaN or infinite values keep the climb going so a
                // NaN start does not end it.
                i0 = 0;
                info.I0 = resProf.Y[i0].Real;
                for (i0++; i0 < resProf.Y.Length && (info.I0 < resProf.Y[i0].Real || double.IsNaN(info.I0) || double.IsInfinity(info.I0)); i0++)
                {
                    info.I0 = resProf.Y[i0].Real;
                }
                i0 = resProf.Y.Length - 1;
                for (; i0 >= 0 && (info.I0 < resProf.Y[i0].Real || double.IsNaN(info.I0) || double.IsInfinity(info.I0)); i0--)
                {
                    info.I0 = resProf.Y[i0].Real;
                }
            }

            //***********************************
            if (double.IsNaN(info.Fwhm) || info.Fwhm == 0)
            {
                // Values from the Y path are converted to degrees with 180 lambda / (pi cos(xPeak
                // / 2)), using the first radiation line. Negative results are clamped to 0.
                if (isResult || info.Profile.SpaceToCalcule == null || (bool)info.Profile.SpaceToCalcule)
                {
                    var yLocal = resProf.Y;
                    info.Fwhm = ProfileMethods.CalculeNumericFwhm(ref yLocal, ref carrierExp.SC, info.I0, (info.I0 != resProf.Y[0].Real)) *
                                180 * carrierExp.carrierRad[0].Radiation[0] / (System.Math.PI * System.Math.Cos(BaseLibrary.Math.MathMethods.Radians(info.xPeak / 2.0)));
                }
                else
                {
                    info.Fwhm = ProfileMethods.CalculeNumericFwhm(ref info.Y, ref xcft, info.I0);
                }
                if (info.Fwhm < 0)
                {
                    info.Fwhm = 0;
                }
            }
            //***********************************
            if (double.IsNaN(info.Area) || info.Area == 0)
            {
                // Area uses the same conversion and clamping as FWHM. Only a NaN or zero area is
                // recomputed.
                if (isResult || info.Profile.SpaceToCalcule == null || (bool)info.Profile.SpaceToCalcule)
                {
                    var yLocal = resProf.Y;
                    info.Area = ProfileMethods.CalculeNumericArea(ref yLocal, ref carrierExp.SC) *
                                180 * carrierExp.carrierRad[0].Radiation[0] / (System.Math.PI * System.Math.Cos(BaseLibrary.Math.MathMethods.Radians(info.xPeak / 2.0)));
                }
                else
                {
                    info.Area = ProfileMethods.CalculeNumericArea(ref info.Y, ref xcft, ref carrierExp.carrierCalc.Steps[0]);
                }
                if (info.Area < 0)
                {
                    info.Area = 0;
                }
            }
            //********************************************************

            resProf.Fwhm = new NumberESD(info.Fwhm, "F4");
            resProf.Area = new NumberESD(info.Area, "F4");
            // Beta is area over I0, so a zero I0 gives an infinite or NaN beta.
            resProf.Beta = new NumberESD(info.Area / info.I0, "F4");
            resProf.I0 = info.I0;
        }

        /// <summary>
        /// Fills a missing I0, area, FWHM and beta of the info from the direct curve YC when
        /// present, otherwise from YFT. Existing nonzero values are kept. It returns early when no
        /// profile exists or both curves are empty.
        /// </summary>
        private void CalculeNumericProfileGeometryResult(ProfileInfo info, CarrierExperimental carrierExp,
                                                         System.Numerics.Complex[] YFT, double[] YC)
        {
            CarrierProfile carrierProf;
            if (this.carrierProf != null)
            {
                carrierProf = this.carrierProf;
            }
            else if (Peaks != null && Peaks.Count > 0 && Peaks[0].GetCarrierProfile() != null)
            {
                carrierProf = Peaks[0].GetCarrierProfile();
            }
            else
            {
                return;
            }

            //***********************************
            if (double.IsNaN(info.I0) || info.I0 == 0)
            {
                if (YC != null && YC.Length != 0)
                {
                    // The peak search climbs outward from the middle of YC in both directions,
                    // stopping before the ends.
                    int i0 = (YC.Length - 1) / 2;
                    info.I0 = YC[i0];
                    for (i0++; info.I0 < YC[i0] && i0 < YC.Length - 1; i0++)
                    {
                        info.I0 = YC[i0];
                    }
                    i0 = (YC.Length - 1) / 2 - 1;
                    for (; info.I0 < YC[i0] && i0 > 0; i0--)
                    {
                        info.I0 = YC[i0];
                    }
                }
                else
                {
                    // Without YC, the climb runs on the real part of YFT from each end toward the
                    // middle.
                    int i0 = 0;
                    info.I0 = YFT[i0].Real;
                    for (i0++; info.I0 < YFT[i0].Real && i0 < YFT.Length / 2; i0++)
                    {
                        info.I0 = YFT[i0].Real;
                    }
                    i0 = YFT.Length - 1;
                    for (; info.I0 < YFT[i0].Real && i0 > YFT.Length / 2; i0--)
                    {
                        info.I0 = YFT[i0].Real;
                    }
                }
            }

            //***********************************
            var xpeak = info.xPeak;
            if (double.IsNaN(info.Area) || info.Area == 0)
            {
                if (YC != null && YC.Length != 0)
                {
                    // A single profile has its area computed by ProfileMethods from the info;
                    // combined profiles integrate YC over XNC.
                    if (carrierProf.ProfilesTotal != 1)
                    {
                        var steps = carrierExp.carrierCalc.Steps;
                        info.Area = ProfileMethods.CalculeNumericArea(ref YC, ref carrierExp.XNC, ref steps[0]);
                    }
                    else
                    {
                        info.Area = ProfileMethods.CalculeNumericArea(carrierExp, info);
                    }
                }
                else if (YFT != null && YFT.Length != 0)
                {
                    info.Area = ProfileMethods.CalculeNumericArea(ref YFT, ref carrierExp.SC) * carrierExp.carrierRad[0].Radiation[0] * 180 /
                                (System.Math.Cos(BaseLibrary.Math.MathMethods.Radians(xpeak / 2.0)) * System.Math.PI);
                }
                else
                {
                    return;
                }
            }
            if (double.IsNaN(info.Fwhm) || info.Fwhm == 0 || double.IsInfinity(info.Fwhm))
            {
                if (YC != null && YC.Length != 0)
                {
                    // Values from YFT are converted to degrees with the first wavelength and the
                    // peak position, as in CalculeProfileResults.
                    if (carrierProf.ProfilesTotal != 1 || carrierProf.profilesFT?.Count > 0) // a lone Fourier-space profile is on XNC
                    {
                        info.Fwhm = ProfileMethods.CalculeNumericFwhm(ref YC, ref carrierExp.XNC, info.I0);
                    }
                    else
                    {
                        info.Fwhm = ProfileMethods.CalculeNumericFwhm(ref info, carrierExp);
                    }
                }
                else if (YFT != null && YFT.Length != 0)
                {
                    info.Fwhm = ProfileMethods.CalculeNumericFwhm(ref YFT, ref carrierExp.SC, info.I0, (info.I0 != YFT[0])) * carrierExp.carrierRad[0].Radiation[0] * 180 /
                                (System.Math.Cos(BaseLibrary.Math.MathMethods.Radians(xpeak / 2.0)) * System.Math.PI);
                }
                else
                {
                    return;
                }
            }

            if (double.IsNaN(info.Beta) || info.Beta == 0)
            {
                info.Beta = info.Area / info.I0;
            }
        }

        /// <summary>
        /// Converts each SC entry to degrees as SC[i] * lambda / cos(xPeak / 2). The first
        /// wavelength and the position of the chosen profile are used. Returns null when SC is
        /// empty or no profile is found.
        /// </summary>
        private double[] CalculeXCFTResult(CarrierExperimental carrierExp)
        {
            //**************************************************************
            if (carrierExp.SC == null || carrierExp.SC.Length == 0)
            {
                return null;
            }

            var XC = new double[carrierExp.SC.Length];
            var detProf = peaks[0].GetCarrierProfile();
            if (detProf == null)
            {
                if (this.carrierProf != null)
                {
                    detProf = this.carrierProf;
                }
                else if (subcomponentReflectionXI?.Count > 0)
                {
                    detProf = GetFirstLeaf().carrierProf;
                }
                else
                {
                    return null;
                }
            }
            if (detProf == null)
            {
                return null;
            }
            for (int i = 0; i < XC.Length; i++)
            {
                XC[i] = BaseLibrary.Math.MathMethods.Degrees(carrierExp.SC[i] * carrierExp.carrierRad[0].Radiation[0] / System.Math.Cos(BaseLibrary.Math.MathMethods.Radians(detProf.xPeak / 2.0)));
            }

            return XC;
        }

        /// <summary>
        /// Evaluates absorption and polarization at the given position and delegates. This lets ESD
        /// estimates perturb the position.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static double CalculeI(CarrierExperimental carrierExp, CarrierReflection carrierRef, double MultPO, Node nI,
                                       double F2, double Multiplicity, double scale, double xpeak)
        {
            var Absorption = AbsorptionCorrection.Calcule(carrierExp, carrierRef, xpeak);
            var Polarization = PolarizationCorrection.Calcule(carrierExp, carrierRef, xpeak);
            return CalculeI(carrierExp, carrierRef, MultPO, nI, F2, Multiplicity, scale, Absorption, Polarization);
        }

        /// <summary>
        /// I = (nI or 1) * MultPO * F2 * Multiplicity * scale * polarization * absorption. Example:
        /// no nI, MultPO 1.2, F2 100, multiplicity 6, scale 0.01, polarization 0.9, absorption 1
        /// gives 6.48.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static double CalculeI(CarrierExperimental carrierExp, CarrierReflection carrierRef, double MultPO, Node nI,
                                       double F2, double Multiplicity, double scale, double absorption, double polar)
        {
            double I;
            if (nI != null)
            {
                I = carrierExp.pools.EvaluateNode(nI, carrierExp.carrierCalc, carrierRef) * MultPO;
            }
            else
            {
                I = MultPO;
            }

            I *= F2 * Multiplicity;
            I *= scale * polar * absorption;

            return I;
        }
        /// <summary>
        /// Propagates the nX ESD to d with a forward difference of relative step 1e-4 at the
        /// current position. Returns 0 when the node has no ESD. The square root of the single
        /// square term is the absolute value.
        /// </summary>
        private static double CalculeDEsdFromXNode(CarrierExperimental carrierExp, CarrierReflection carrierRef, Node nX)
        {
            double esd = 0;
            if (nX == null)
            {
                return 0;
            }
            
            nX.CalculeESD(carrierExp.carrierCalc, carrierRef);

            if (nX.ESD != 0)
            {
                var x1 = carrierExp.pools.EvaluateNode(nX, carrierExp.carrierCalc, carrierRef);
                var dx = 0.0001;
                var y1 = DiffractionMethods.CalculeDBragg(x1, carrierExp.carrierRad[0].Radiation[0]);

                esd += System.Math.Pow(nX.ESD * (DiffractionMethods.CalculeDBragg(x1 * (1 + dx), carrierExp.carrierRad[0].Radiation[0]) - y1) / (x1 * dx), 2);
            }

            return System.Math.Sqrt(esd);
        }
        /// <summary>
        /// Adds the uncertainty of the sample absorption coefficient to the uncertainty
        /// of the requested quantity, by evaluating it with the coefficient varied.
        /// </summary>
        private static double AddMuTeoEsd(double esdGlobal, CarrierExperimental carrierExp,
                                          Func<double> quantity)
        {
            // Skipped when no coefficient ESD is given or the coefficient is 0.
            if (carrierExp.AbsortionCoefficientSampleEsd <= 0 ||
                carrierExp.AbsortionCoefficientSample == 0)
            {
                return esdGlobal;
            }
            double saved = carrierExp.AbsortionCoefficientSample;
            // Each evaluation sets the coefficient temporarily on the shared experiment and
            // restores the saved value before returning the quantity.
            return Statistic.CalculeESD(value =>
            {
                carrierExp.SetAbsortionCoefficientSample(value);
                double result = quantity();
                carrierExp.SetAbsortionCoefficientSample(saved);
                return result;
            }, saved, carrierExp.AbsortionCoefficientSampleEsd, esdGlobal);
        }
    }
}
