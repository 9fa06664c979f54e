/*
 * Turns a crystallite size distribution into per-reflection Gaussian and Lorentzian widths for a
 * double-Voigt size profile, and reports sizes, charts and 3D shape surfaces from the same model.
 * The number of declared parameters picks the form: two for the one-size form, four for the
 * biaxial form, six for the triaxial form. PreCalcule must run first: it caches the semi-axes,
 * reference size, tau, sd and directions in fields that CalculeH, the size getters, the chart and
 * the 3D surfaces all read. GetSubcomponents works from the raw parameters instead, grouping
 * equivalent reflections by their squared cosines to the declared directions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BaseLibrary.Math;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects.ObjectsBase;
using Pelrenia.Results;
using ResultsEnumerators = Pelrenia.Results.ResultsEnumerators;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Size-broadening profile from a crystallite size distribution (double-Voigt). The shape comes in one of three
    /// forms: the one-size form (diameter and sd), the biaxial form (main direction, length, width and sd) or the
    /// triaxial form (main and second direction, three axes and sd). The Gaussian and Lorentzian widths of each
    /// reflection follow from the extent of the shape along the reflection.
    /// </summary>
    public class VoigtianSizeDistribution:
        psVoigtBase, ISizeProfile, I3DImage, IChartResults
    {
        #region private static parameters
        /// <summary>
        /// Parameter sets are indexed in the order biaxial (four entries), triaxial (six), one-size
        /// (two); the identifier and minimum tables below follow the same order.
        /// </summary>
        private static readonly PropertyType[][] _parametersType =
            GetParametersType(
                new[] { PropertyType.VectorInteger, PropertyType.ScalarDecimalPositive, PropertyType.ScalarDecimalPositive, PropertyType.ScalarDecimalPositive },
                new[] { PropertyType.VectorInteger, PropertyType.VectorInteger, PropertyType.ScalarDecimalPositive, PropertyType.ScalarDecimalPositive, PropertyType.ScalarDecimalPositive, PropertyType.ScalarDecimalPositive },
                new[] { PropertyType.ScalarDecimalPositive, PropertyType.ScalarDecimalPositive });
        /// <summary>
        /// Names line up position by position with the types in the matching set of
        /// _parametersType.
        /// </summary>
        private static readonly string[][] _parameterIdentifier =
            GetParameterIdentifier(
                new[] { "direction", "sizemain", "sizewidth", "sd" },
                new[] { "maindirection", "secondirection", "sizex", "sizey", "sizez", "sd" },
                new[] { "size", "sd" });
        /// <summary>
        /// Each tuple gives a position within its set, a minimum and whether the minimum is
        /// included. Only the decimal positions get a bound of zero: positions 1 to 3 in the
        /// biaxial set, 2 to 5 in the triaxial set, 0 and 1 in the one-size set. The direction
        /// vectors are left out.
        /// </summary>
        private static readonly (int left, object min, bool minIncluded)[][] _parameterMin =
            GetParameterMin(
                new[] { (1, (object)0.0, true), (2, 0.0, true), (3, 0.0, true) },
                new[] { (2, (object)0.0, true), (3, 0.0, true), (4, 0.0, true), (5, 0.0, true) },
                new[] { (0, (object)0.0, true), (1, 0.0, true) });
        /// <summary>
        /// Six slots, none filled here, so no parameter has a list of allowed values.
        /// </summary>
        private static readonly (int left, object oper)[][] _parameterPossibilities = new (int left, object oper)[6][];

        private static readonly int[] arrayLength = new[] { 3, 3, 0, 0, 0, 0 };
        private static readonly PropertyType[] _propertiesType = new[] { PropertyType.Enumerator, PropertyType.Enumerator };
        private static readonly string[] _propertyNames = new[] { "Shape", "DistributionType" };
        private static readonly (int left, object defaultValue)[] _propertyDefault = new (int left, object defaultValue)[0];
        /// <summary>
        /// Ellipsoidal stays accepted as a value so that VerifyProcess can answer it with the
        /// rename message instead of a parse failure.
        /// </summary>
        private static readonly EnumeratorProperty[] shapeEnum = new[] { EnumeratorProperty.Inaplicable, EnumeratorProperty.Default, EnumeratorProperty.Sphere, EnumeratorProperty.Ellipsoidal, EnumeratorProperty.Ellipsoid, EnumeratorProperty.Cylinder, EnumeratorProperty.Cuboid };
        private static readonly EnumeratorProperty[] distributionEnum = new[] { EnumeratorProperty.Lognormal, EnumeratorProperty.Gamma };
        /// <summary>
        /// Property 0 (Shape) may take the values in shapeEnum; property 1 (DistributionType) may
        /// take those in distributionEnum.
        /// </summary>
        private static readonly (int left, object oper)[] _propertyPossibilities = new[] { (0, (object)shapeEnum), (1, (object)distributionEnum) };
        #endregion

        /// <summary>
        /// The params helpers let each parameter set be written as its own array literal while one
        /// jagged array is returned.
        /// </summary>
        private static PropertyType[][] GetParametersType(params PropertyType[][] sets) => sets;
        private static string[][] GetParameterIdentifier(params string[][] sets) => sets;
        private static (int, object, bool)[][] GetParameterMin(params (int, object, bool)[][] sets) => sets;

        #region protected override arrays
        /// <summary>
        /// These overrides hand the static tables above to the base class, which uses them to read
        /// and bound the declared parameters and properties.
        /// </summary>
        protected override PropertyType[][] ParametersType { get { return _parametersType; } }

        protected override string[][] ParametersIdentifier { get { return _parameterIdentifier; } }

        protected override (int, object, bool)[][] ParameterMin { get { return _parameterMin; } }

        protected override (int, object)[][] ParameterPossibilities { get { return _parameterPossibilities; } }

        protected override PropertyType[] PropertiesType { get { return _propertiesType; } }

        protected override string[] PropertyNames { get { return _propertyNames; } }

        protected override (int, object)[] PropertyDefault { get { return _propertyDefault; } }

        protected override (int, object)[] PropertyPossibilities { get { return _propertyPossibilities; } }
        #endregion

        #region Properties with info
        // One-size form: no directions; the directions exist only in the biaxial and triaxial forms.
        private bool biaxial;
        /// <summary>
        /// Set by PreCalcule when there are two decimal values (one-size form); biaxial is set when
        /// there are three.
        /// </summary>
        private bool isotropic;
        /// <summary>
        /// Filled by PreCalcule only in the forms with directions; null otherwise or when
        /// PreCalcule found too few values.
        /// </summary>
        private int[] mainDir;
        private int[] secondDir;
        // Effective semi-axes (Å); cz is half the reference diameter.
        private double ax;
        private double bx;
        private double cz;
        /// <summary>
        /// Always 2·cz: the diameter in the one-size form, the length along the main direction in
        /// the other forms.
        /// </summary>
        private double referenceSize;
        /// <summary>
        /// Width parameter derived from sd, the distribution type and referenceSize; NaN when
        /// PreCalcule found too few values.
        /// </summary>
        private double tau;
        /// <summary>
        /// The declared sd, kept unchanged for the chart description.
        /// </summary>
        private double sizeSd;

        /// <summary>
        /// Decided only by the count of declared parameters, so it is usable before PreCalcule has
        /// run.
        /// </summary>
        private bool IsOneSizeForm =>
            Parameters is not null && Parameters.Count == 2;

        /// <summary>
        /// An unset, null, unassigned or Default Shape becomes Sphere in the one-size form and
        /// Ellipsoid otherwise.
        /// </summary>
        private EnumeratorProperty Shape =>
            Properties is null || Properties.Length == 0 || Properties[0].IsNull || !Properties[0].IsAssigned || Properties[0].ValueEnumerator == EnumeratorProperty.Default
                ? (IsOneSizeForm ? EnumeratorProperty.Sphere : EnumeratorProperty.Ellipsoid)
                : Properties[0].ValueEnumerator;

        // The sphere is evaluated with the ellipsoid geometry (equal semi-axes).
        private EnumeratorProperty GeometryShape =>
            Shape == EnumeratorProperty.Sphere ? EnumeratorProperty.Ellipsoid : Shape;

        /// <summary>
        /// Unlike Shape, IsAssigned is not checked here; null, a missing entry or Default all give
        /// Lognormal.
        /// </summary>
        private EnumeratorProperty DistributionType =>
            Properties == null || Properties.Length < 2 || Properties[1].IsNull || Properties[1].ValueEnumerator == EnumeratorProperty.Default
                ? EnumeratorProperty.Lognormal
                : Properties[1].ValueEnumerator;
        #endregion

        #region Constructors
        public VoigtianSizeDistribution(ObjectFields fields, ProfileLevel level) : base(fields, level) { }

        protected override bool ProcessChildren(ObjectFields field) => false;
        #endregion

        #region Subfamily reflections (direction reflections split into perpendicularity subfamilies)
        // Equivalent reflections are grouped by the squared cosines to the main direction and, in the triaxial form,
        // to the azimuth of the second direction; the Friedel multiplicity is applied to the resulting subfamilies.
        private const double SubFamilyCosTolerance = 1e-9;

        /// <summary>
        /// Only the forms with directions make equivalent reflections differ in width, so only they
        /// ask for subfamilies.
        /// </summary>
        public override bool NeedSubFamilyReflection => !IsOneSizeForm;

        /// <summary>
        /// Splits a set of equivalent reflections into groups that share the same squared cosine to
        /// the main direction and, in the triaxial form, the same squared azimuth cosine. Each
        /// group gets this profile as its profile, and its first reflection serves as the group's
        /// representative. An empty or null list gives an empty result.
        /// </summary>
        public override IList<ReflectionToSubcomponent> GetSubcomponents(
            IList<int[]> equivalentReflections, CarrierPhase carrierPha)
        {
            var subcomponents = new List<ReflectionToSubcomponent>();
            if (equivalentReflections is null || equivalentReflections.Count == 0)
            {
                return subcomponents;
            }

            // The direction is read with null carriers, because this runs outside a per-reflection
            // calculation; the one-size form has no direction and yields null.
            var main = IsOneSizeForm || Parameters is null || Parameters.Count == 0 || Parameters[0].IsNull
                ? null
                : Parameters[0].ValueArrayInteger?.GetValue(null, null, null);
            // The form is taken from the parameter count, not from the biaxial field, so the
            // grouping does not depend on PreCalcule having run.
            var biaxialLocal = Parameters != null && Parameters.Count == 4;
            var second = biaxialLocal || Parameters is null || Parameters.Count <= 1 || Parameters[1].IsNull
                ? null
                : Parameters[1].ValueArrayInteger?.GetValue(null, null, null);

            // Missing or malformed directions, or a phase without G or GS, fall back to a single
            // group holding every reflection.
            if (main is null || main.Length != 3 || carrierPha?.G is null || carrierPha.GS is null)
            {
                // Without the geometry each reflection cannot be placed in the perpendicularity subfamilies.
                var megAggregated = new ReflectionToSubcomponent(equivalentReflections[0]);
                for (int reflIndex = 0; reflIndex < equivalentReflections.Count; reflIndex++)
                {
                    megAggregated.EquivalentReflections.Add(equivalentReflections[reflIndex]);
                }
                megAggregated.SetProfile(this);
                // The fallback multiplicity counts each reflection twice (six reflections give
                // 12); the grouped path leaves this to ApplyFriedelMultiplicity instead.
                megAggregated.SetMult(equivalentReflections.Count * 2);
                subcomponents.Add(megAggregated);
                return subcomponents;
            }

            var keys = new List<(double cosMain, double cosAzimuth)>();
            for (int reflIndex = 0; reflIndex < equivalentReflections.Count; reflIndex++)
            {
                // Squaring the cosine puts a reflection and its opposite (cosines c and −c) in the
                // same group; a NaN cosine is given the key 0, the same key as a reflection
                // perpendicular to the main direction.
                var cosMain = VoigtianSizeDistributionMath.PolarCos(main, equivalentReflections[reflIndex], carrierPha.G, carrierPha.GS);
                double cosMainClean = double.IsNaN(cosMain) ? 0d : cosMain * cosMain;

                double cosAzimuthClean = 0d;
                // The azimuth key exists only in the triaxial form with a three-component second
                // direction; elsewhere it stays 0 for every reflection, so grouping uses the polar
                // key alone.
                if (!biaxialLocal && second is not null && second.Length == 3)
                {
                    var cosAzimuth = VoigtianSizeDistributionMath.AzimuthCos(main, second, equivalentReflections[reflIndex], carrierPha.G, carrierPha.GS);
                    cosAzimuthClean = double.IsNaN(cosAzimuth) ? 0d : cosAzimuth * cosAzimuth;
                }

                // Linear search for an existing key within 1e-9 on both components; the first
                // match wins. For example, keys 0.5 and 0.5 + 1e-12 share a group, while 0.5 and
                // 0.5001 do not.
                int subIndex = -1;
                for (int subIndexLoop = 0; subIndexLoop < keys.Count; subIndexLoop++)
                {
                    if (System.Math.Abs(keys[subIndexLoop].cosMain - cosMainClean) <= SubFamilyCosTolerance
                        && System.Math.Abs(keys[subIndexLoop].cosAzimuth - cosAzimuthClean) <= SubFamilyCosTolerance)
                    {
                        subIndex = subIndexLoop;
                        break;
                    }
                }

                // keys and subcomponents grow together, so a key's index is also the index of its
                // group.
                if (subIndex >= 0)
                {
                    subcomponents[subIndex].EquivalentReflections.Add(equivalentReflections[reflIndex]);
                }
                else
                {
                    // A new group takes this reflection as its representative and as the first
                    // member of its list.
                    var subcomponent = new ReflectionToSubcomponent(equivalentReflections[reflIndex]);
                    subcomponent.EquivalentReflections.Add(equivalentReflections[reflIndex]);
                    subcomponent.SetProfile(this);
                    keys.Add((cosMainClean, cosAzimuthClean));
                    subcomponents.Add(subcomponent);
                }
            }

            // Multiplicities are assigned only after all reflections are grouped, so each group's
            // final size is known.
            ApplyFriedelMultiplicity(subcomponents);
            return subcomponents;
        }
        #endregion

        #region override calcules
        /// <summary>
        /// Reports declaration errors for shape and form combinations and for parallel directions;
        /// it writes errors but changes no state.
        /// </summary>
        protected override void VerifyProcess()
        {
            // Only a Shape that is explicitly assigned and not null is checked in the first three
            // tests; a defaulted Shape always suits its form.
            var shapeImperative = Properties is not null && Properties.Length > 0
                && Properties[0].IsAssigned && !Properties[0].IsNull;
            // Shape Ellipsoidal was renamed to Ellipsoid.
            if (shapeImperative && Properties[0].ValueEnumerator == EnumeratorProperty.Ellipsoidal)
            {
                pools.ErrorsWrite(Line, 1142, ObjectClass, "Shape Ellipsoidal was renamed in VoigtianSizeDistribution: use Shape Ellipsoid");
            }
            // The one-size form has no direction and describes only the sphere.
            if (shapeImperative && IsOneSizeForm
                && Properties[0].ValueEnumerator is not EnumeratorProperty.Sphere
                and not EnumeratorProperty.Ellipsoidal)
            {
                pools.ErrorsWrite(Line, 1142, ObjectClass, $"the one-size form (size sd) has no direction and describes only Shape Sphere; Shape {Properties[0].ValueEnumerator} needs the biaxial or the triaxial form");
            }
            // The forms with directions do not describe a sphere.
            if (shapeImperative && !IsOneSizeForm && Properties[0].ValueEnumerator == EnumeratorProperty.Sphere)
            {
                pools.ErrorsWrite(Line, 1142, ObjectClass, "Shape Sphere is only valid in the one-size form (size sd); the biaxial and the triaxial forms describe Ellipsoid, Cylinder or Cuboid");
            }
            // The cuboid needs the triaxial form.
            if (Parameters is not null && Parameters.Count == 4 && Shape == EnumeratorProperty.Cuboid)
            {
                pools.ErrorsWrite(Line, 1142, ObjectClass, "Cuboid shape requires the triaxial form (maindirection + secondirection); the biaxial form supports only Ellipsoid and Cylinder");
            }
            // A second direction parallel to the main one leaves the azimuth undefined.
            if (Parameters is not null && Parameters.Count == 6 && !Parameters[0].IsNull && !Parameters[1].IsNull)
            {
                var mainVector = Parameters[0].ValueArrayInteger?.GetValue(null, null, null);
                var secondVector = Parameters[1].ValueArrayInteger?.GetValue(null, null, null);
                if (mainVector is not null && mainVector.Length == 3 && secondVector is not null && secondVector.Length == 3
                    && VoigtianSizeDistributionMath.AreCollinear(mainVector, secondVector))
                {
                    pools.ErrorsWrite(Line, 1142, ObjectClass, "secondirection must not be parallel to maindirection (the perpendicular plane that defines the azimuth would be undefined)");
                }
            }
        }

        /// <summary>
        /// Caches everything the per-reflection and result methods read: form flags, directions,
        /// semi-axes, reference size, tau and sd. Fewer than two decimal values set every cached
        /// number to NaN and the directions to null, which the later guards treat as not computed.
        /// </summary>
        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            base.PreCalcule(carrierCalc, carrierRef);
            if (pools.IsCancel)
            {
                return;
            }
            if (dParameters == null || dParameters.Length < 2)
            {
                mainDir = secondDir = null;
                ax = bx = cz = referenceSize = tau = sizeSd = double.NaN;
                return;
            }
            isotropic = dParameters.Length == 2;
            biaxial = dParameters.Length == 3;
            // Here the directions are evaluated with the calculation carriers, unlike the
            // null-carrier reads in GetSubcomponents and VerifyProcess.
            mainDir = isotropic || Parameters.Count == 0 || Parameters[0].IsNull
                ? null
                : Parameters[0].ValueArrayInteger.GetValue(carrierCalc, carrierRef, null);
            secondDir = isotropic || biaxial || Parameters.Count <= 1 || Parameters[1].IsNull
                ? null
                : Parameters[1].ValueArrayInteger.GetValue(carrierCalc, carrierRef, null);

            // Semi-axes and sd per form: one-size (D, sd), biaxial (length, width, sd), triaxial (x, y, z, sd).
            double a;
            // One-size example: D = 100 Å and sd = 20 Å give ax = bx = cz = 50 and referenceSize =
            // 100.
            if (isotropic)
            {
                ax = bx = cz = dParameters[0] / 2.0;
                a = dParameters[1];
            }
            else if (biaxial)
            {
                // Biaxial example: length 200 Å and width 50 Å give cz = 100 and ax = bx = 25, so
                // referenceSize = 200.
                cz = dParameters[0] / 2.0;
                ax = bx = dParameters[1] / 2.0;
                a = dParameters[2];
            }
            else
            {
                // In the triaxial form sd is the fourth decimal value; the sizes are halved into
                // semi-axes in the x, y, z order.
                ax = dParameters[0] / 2.0;
                bx = dParameters[1] / 2.0;
                cz = dParameters[2] / 2.0;
                a = dParameters[3];
            }
            referenceSize = 2.0 * cz;
            tau = VoigtianSizeDistributionMath.TauFromSd(DistributionType, a, referenceSize);
            sizeSd = a;
            // The distribution must stay narrow enough for the double-Voigt method.
            double tauCap = VoigtianSizeDistributionMath.TauCap(GeometryShape);
            if (!double.IsNaN(tau) && tau > tauCap)
            {
                // The sd parameter is the last declared one in each form (index 1, 3 or 5), so the
                // error is attached to that node. The cached fields keep their values, including
                // the over-limit tau.
                var sdNode = Parameters[isotropic ? 1 : biaxial ? 3 : 5].ValueDecimal;
                pools.AddErrorNode(TerminalLevel, Line, 2220, ObjectClass,
                    string.Create(CultureInfo.InvariantCulture, $"sd is too large for the double-Voigt size-distribution method: tau={tau:G4} exceeds the limit {tauCap:G4} for shape {Shape} (the Gaussian component vanishes: reduce sd or use a narrower distribution)"), sdNode);
                return;
            }
        }

        /// <summary>
        /// Computes the Gaussian and Lorentzian widths of one reflection from the cached semi-axes
        /// and tau. It also fills C with the Gaussian-derived size, the Lorentzian apparent size
        /// and the reference diameter along the reflection. Missing geometry or radiation gives NaN
        /// for H, both partial widths and all of C.
        /// </summary>
        protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            if (pools.IsCancel)
            {
                return;
            }
            // The partial widths and C are resized in place so the caller's info always comes back
            // with two and three entries.
            if (info.HPartial == null || info.HPartial.Length != 2)
            {
                info.HPartial = new double[2];
            }
            if (info.C == null || info.C.Length != 3)
            {
                info.C = new double[3];
            }

            if (carrierRef?.HKL == null || (mainDir == null && !isotropic) || carrierPha == null || carrierExp.carrierRad == null || carrierExp.carrierRad.Count == 0)
            {
                info.HPartial[0] = info.HPartial[1] = double.NaN;
                info.H = double.NaN;
                if (info.C != null && info.C.Length > 2)
                {
                    info.C[0] = info.C[1] = info.C[2] = double.NaN;
                }
                return;
            }

            // In the one-size form the reflection is treated as lying along the main axis; with
            // equal semi-axes the direction does not change the result.
            var cosMain = isotropic ? 1d : VoigtianSizeDistributionMath.PolarCos(mainDir, carrierRef.HKL, carrierPha.G, carrierPha.GS);
            var sinMain = System.Math.Sqrt(System.Math.Max(0d, 1d - cosMain * cosMain));
            double cosAngle, sinAngle;
            // Without a second direction the azimuth is fixed at 0 (cos 1, sin 0); in the biaxial
            // form ax equals bx, so the azimuth would not change the extent anyway.
            if (isotropic || biaxial || secondDir == null)
            {
                cosAngle = 1d;
                sinAngle = 0d;
            }
            else
            {
                cosAngle = VoigtianSizeDistributionMath.AzimuthCos(mainDir, secondDir, carrierRef.HKL, carrierPha.G, carrierPha.GS);
                sinAngle = System.Math.Sqrt(System.Math.Max(0d, 1d - cosAngle * cosAngle));
            }

            // The wavelength is the first Radiation value of the radiation selected by
            // IndexLambda.
            double lambda = carrierExp.carrierRad[info.IndexLambda].Radiation[0];
            // Cosine of half of xPeak, converted to radians before Cos is applied.
            double xcos = System.Math.Cos(MathMethods.Radians(info.xPeak / 2d));

            var (hGau, hLorBroad, distortedParticleSize, distortedParticleSizeLor) =
                VoigtianSizeDistributionMath.ComputeComponentFwhms(
                    GeometryShape, ax, bx, cz, cosMain, sinMain, cosAngle, sinAngle, tau, lambda, xcos);

            info.HPartial[0] = hGau;
            info.HPartial[1] = hLorBroad;
            // Combines the two partial widths into the total H and the mixing parameter on info.
            VoigtianMethods.CalculeHEtaFromVoigtComponents(info);

            info.C[0] = distortedParticleSize;
            info.C[1] = distortedParticleSizeLor;
            // Reference diameter: 2·cz in the one-size form, otherwise twice the shape radius along the reflection.
            info.C[2] = isotropic
                ? 2.0 * cz
                : 2.0 * VoigtianSizeDistributionMath.ShapeRadius(GeometryShape, ax, bx, cz, sinMain * cosAngle, sinMain * sinAngle, cosMain);
        }

        /// <summary>
        /// The carrier arguments are not used; only parameters that are PropertyDecimal contribute,
        /// so the direction vectors are skipped. The triaxial form gives four nodes, the one-size
        /// form two.
        /// </summary>
        private Node[] EsdNodes(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            // The decimal parameters, in declared order, are the nodes the ESD is differentiated against.
            var nodes = new List<Node>();
            int paramIndex = 0;
            while (paramIndex < Parameters?.Count)
            {
                if (Parameters[paramIndex] is PropertyDecimal)
                {
                    nodes.Add(Parameters[paramIndex].ValueDecimal);
                }
                paramIndex++;
            }
            return nodes.ToArray();
        }

        // Component k of C evaluated on a fresh copy of the reflection info.
        private double ShapeC(int k, CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            var evalInfo = new ProfileInfo(this)
            {
                C = new double[3],
                HPartial = new double[2],
                xPeak = info.xPeak,
                IndexLambda = info.IndexLambda,
                HKL = info.HKL
            };
            CalculeH(carrierExp, carrierPha, carrierRef, evalInfo);
            return evalInfo.C[k];
        }

        /// <summary>
        /// Returns C[k] with its ESD; a missing C, a too-short C or a NaN value gives NaN for both,
        /// and no differentiation is attempted.
        /// </summary>
        private (double value, double esd) Reported(int k, ProfileInfo info, CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef)
        {
            if (info?.C is null || info.C.Length <= k)
            {
                return (double.NaN, double.NaN);
            }
            var value = info.C[k];
            if (double.IsNaN(value))
            {
                return (double.NaN, double.NaN);
            }
            // The ESD is computed by CalculeEsdByCentralDifference, which evaluates C[k] again
            // through ShapeC over the decimal parameter nodes.
            var carrierCalc = carrierExp.carrierCalc;
            // The ESD comes from central differences of the value over the decimal parameter nodes.
            double sd = CalculeEsdByCentralDifference(() => ShapeC(k, carrierExp, carrierPha, carrierRef, info), carrierCalc, carrierRef, EsdNodes(carrierCalc, carrierRef));
            return (value, sd);
        }

        // Reference diameter along the reflection and its ESD.
        public (double, double) GetSize(ProfileInfo info, CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef)
        {
            return Reported(2, info, carrierExp, carrierPha, carrierRef);
        }

        // Lorentzian apparent size along the reflection and its ESD.
        public (double, double) GetApparentSize(ProfileInfo info, CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef)
        {
            return Reported(1, info, carrierExp, carrierPha, carrierRef);
        }
        #endregion

        #region Charting (IChartResults)

        /// <summary>
        /// Volume-weighted size distribution chart of the crystallite diameter (one-size form) or of the size along
        /// the main direction.
        /// </summary>
        public ResultsChartData[] GetResultsChartData(CarrierToCalcule carrierCalc, iMatrix G, iMatrix GS, byte lattice, byte axisChoice, byte laue,
            IReadOnlyList<int[]> phaseReflections)
        {
            if (dParameters == null || dParameters.Length < 2)
            {
                return Array.Empty<ResultsChartData>();
            }
            double referenceD = referenceSize;
            double referenceSd = sizeSd;
            var density = SizeDistributionDensity.FromMeanSd(DistributionType, referenceD, referenceSd);
            if (density is null || !density.IsValid)
            {
                return Array.Empty<ResultsChartData>();
            }
            var type = DistributionType;
            var shape = Shape;
            // The size is labelled by the main direction only when one was cached with three
            // components; otherwise it is labelled as a plain diameter.
            string mainLabel = isotropic || mainDir is not { Length: 3 }
                ? null
                : $"[{mainDir[0]} {mainDir[1]} {mainDir[2]}]";
            string axisLabel = mainLabel is null
                ? "Crystallite diameter D (Å)"
                : "Crystallite size D along " + mainLabel + " (Å)";
            string sizeText = mainLabel is null
                ? "crystallite diameter D"
                : "crystallite size D along the main direction " + mainLabel;
            var info = BuildSizeDistributionInfo(density, axisLabel, sizeText, G, lattice, axisChoice, laue);
            // The description shows the declared sd for the volume weighting and the density's own
            // sd for any other weighting.
            var chart = density.CreateWeightedChart(
                SizeWeighting.Volume, "VoigtianSizeDistribution g(D)", axisLabel, "D", "Maximum D",
                (weighting, d) => string.Create(CultureInfo.InvariantCulture,
                    $"{nameof(VoigtianSizeDistribution)}. {SizeDistributionDensity.WeightingLabel(weighting)} {type} distribution of the {sizeText}: mean {d.Mean:G4} Å, sd {(weighting == SizeWeighting.Volume ? referenceSd : d.Sd):G4} Å, mode {d.Mode:G4} Å. Shape {shape}."),
                info);
            return chart is null ? Array.Empty<ResultsChartData>() : new ResultsChartData[] { chart };
        }

        // Chart information: shape, aspect ratios, cube-root volume factor and, where the crystallite frame is known,
        // the size factor along any direction.
        private SizeDistributionChartInfo BuildSizeDistributionInfo(SizeDistributionDensity density, string axisLabel, string sizeText,
            iMatrix G, byte lattice, byte axisChoice, byte laue)
        {
            // Local copies are captured by the direction lambda, so it keeps the values in force
            // when the info was built.
            var axLocal = ax;
            var bxLocal = bx;
            var czLocal = cz;
            if (!(axLocal > 0.0 && bxLocal > 0.0 && czLocal > 0.0) || !double.IsFinite(axLocal + bxLocal + czLocal))
            {
                return null;
            }
            var shape = GeometryShape;
            bool sphere = isotropic && shape == EnumeratorProperty.Ellipsoid;
            // The directions are cloned for the same reason: the lambda must not see later changes
            // to the cached arrays.
            var mainDirCopy = mainDir is { Length: 3 } ? (int[])mainDir.Clone() : null;
            var secondDirCopy = secondDir is { Length: 3 } ? (int[])secondDir.Clone() : null;
            // Cube root of the shape volume divided by the reference size 2·cz.
            double cubeCrystalliteRootVolumeFactor = System.Math.Cbrt(VoigtianSizeDistributionMath.Volume(shape, axLocal, bxLocal, czLocal)) / (2.0 * czLocal);
            Func<int[], SizeQuantityFactor> directionFactor = null;
            // This reason is shown whenever directionFactor stays null, including when G or the
            // directions are missing or the frame cannot be built.
            string directionReason = "The crystallite frame could not be built from the declared directions.";
            if (sphere)
            {
                // the sphere: one size along every direction
                directionFactor = _ => SizeQuantityFactor.Available(1.0);
            }
            else if (isotropic)
            {
                directionReason = $"The orientation of the {shape.ToString().ToLowerInvariant()} in the crystal is not declared (one size only), so its size along a direction is unknown.";
            }
            else if (G is not null && mainDirCopy is not null && (biaxial || secondDirCopy is not null))
            {
                var frame = CrystalliteFrame.TryCreate(mainDirCopy, biaxial ? null : secondDirCopy, G, lattice);
                if (frame is not null)
                {
                    // The factor is the shape radius along the Cartesian direction of uvw, scaled
                    // by cz.
                    directionFactor = uvw =>
                    {
                        var components = frame.Components(uvw, G, lattice);
                        if (components is null)
                        {
                            return SizeQuantityFactor.Unavailable("The direction has no Cartesian conversion in this lattice.");
                        }
                        return SizeQuantityFactor.Available(
                            VoigtianSizeDistributionMath.ShapeRadius(shape, axLocal, bxLocal, czLocal, components.Value.e1, components.Value.e2, components.Value.e3) / czLocal);
                    };
                }
            }
            // Biaxial example: cz = 100 and ax = 25 give "length/width = 4". The triaxial text
            // divides ax and bx by cz, so z always shows as 1.
            string aspectText = isotropic
                ? ""
                : (biaxial
                    ? string.Create(CultureInfo.InvariantCulture, $"length/width = {czLocal / axLocal:G4}")
                    : string.Create(CultureInfo.InvariantCulture, $"x : y : z = {axLocal / czLocal:G4} : {bxLocal / czLocal:G4} : 1"));
            return new SizeDistributionChartInfo
            {
                Density = density,
                NativeWeighting = SizeWeighting.Volume,
                NativeQuantityLabel = "the " + sizeText,
                NativeAxisLabel = axisLabel,
                Shape = sphere ? EnumeratorProperty.Sphere.ToString() : shape.ToString(),
                AspectText = aspectText,
                CubeRootVolumeFactor = cubeCrystalliteRootVolumeFactor,
                DiameterFactor = sphere ? 1.0 : null,
                DirectionFactor = directionFactor,
                DirectionUnavailableReason = directionReason
            };
        }
        #endregion

        #region Visualization (I3DImage, GetViEwData)
        /// <summary>
        /// Two surfaces: the volume-weighted mean crystallite shape (radius per direction) and the apparent
        /// volume-weighted column length per direction.
        /// </summary>
        public Results3DData[] GetResults3DData(CarrierToCalcule carrierCalc, iMatrix G, iMatrix GS, byte lattice, byte axisChoice, byte laue)
        {
            if (dParameters == null || dParameters.Length < 2 || G is null || GS is null)
            {
                return Array.Empty<Results3DData>();
            }
            if ((!isotropic && (mainDir is null || mainDir.Length != 3)) || (!isotropic && !biaxial && (secondDir is null || secondDir.Length != 3)))
            {
                return Array.Empty<Results3DData>();
            }
            var shape = GeometryShape;
            // The biaxial form cannot describe a cuboid (VerifyProcess reports it), so no surface
            // is drawn.
            if (biaxial && shape == EnumeratorProperty.Cuboid)
            {
                return Array.Empty<Results3DData>();
            }
            var axLocal = ax;
            var bxLocal = bx;
            var czLocal = cz;
            var tauLocal = tau;
            // tau must be positive here, although the chart path does not need it.
            if (double.IsNaN(axLocal) || axLocal <= 0.0 || double.IsNaN(bxLocal) || bxLocal <= 0.0 || double.IsNaN(czLocal) || czLocal <= 0.0 || double.IsNaN(tauLocal) || tauLocal <= 0.0)
            {
                return Array.Empty<Results3DData>();
            }
            double volume = VoigtianSizeDistributionMath.Volume(shape, axLocal, bxLocal, czLocal);
            if (double.IsNaN(volume) || volume <= 0.0)
            {
                return Array.Empty<Results3DData>();
            }
            // The same symmetry object is attached to both surfaces.
            var sphereHarmonic = new SHJarvinen();
            sphereHarmonic.SetSymmetry(laue, lattice, axisChoice);
            // The one-size form uses [0 0 1] as its main axis only to build a frame; with equal
            // semi-axes the radius is the same in every direction.
            var frame = CrystalliteFrame.TryCreate(isotropic ? new[] { 0, 0, 1 } : mainDir, biaxial || isotropic ? null : secondDir, G, lattice);
            if (frame is null)
            {
                return Array.Empty<Results3DData>();
            }
            var surfaces = new List<Results3DData>(2);
            // The radius is evaluated in the crystallite frame for each (theta, phi).
            var crystallite3DData = new Results3DData((theta, phi) =>
            {
                var c = frame.Components(theta, phi);
                return VoigtianSizeDistributionMath.ShapeRadius(shape, axLocal, bxLocal, czLocal, c.e1, c.e2, c.e3);
            })
            {
                Label = "VoigtianSizeDistribution Real",
                Description = string.Create(CultureInfo.InvariantCulture, $"{nameof(VoigtianSizeDistribution)}. Volume-weighted mean crystallite shape, semi-axes {axLocal:G4} {bxLocal:G4} {czLocal:G4} Å. Shape {shape}"),
                TypeData = ResultsEnumerators.Data3DType.Shape,
                Quantity = Results3DQuantity.CrystalliteRadius
            };
            crystallite3DData.SetLatticeInfo(G, lattice, axisChoice, sphereHarmonic);
            surfaces.Add(crystallite3DData);
            // apparent volume-weighted column length <L>_V per direction
            var apparentCrystallite3DData = new Results3DData((theta, phi) =>
            {
                var orientation = frame.OrientationAngles(theta, phi);
                double surface = VoigtianSizeDistributionMath.SurfaceLength(shape, axLocal, bxLocal, czLocal, volume, orientation.cosTheta, orientation.sinTheta, orientation.cosPhi, orientation.sinPhi);
                return VoigtianSizeDistributionMath.VolumeWeightedLength(shape, axLocal, bxLocal, czLocal, orientation.cosTheta, orientation.sinTheta, orientation.cosPhi, orientation.sinPhi, 1d, surface);
            })
            {
                Label = "VoigtianSizeDistribution Apparent",
                Description = $"{nameof(VoigtianSizeDistribution)}. Apparent volume-weighted column length <L>_V by direction (the same value reported per reflection). Shape {shape}",
                TypeData = ResultsEnumerators.Data3DType.DomainSize,
                Quantity = Results3DQuantity.ApparentSize
            };
            apparentCrystallite3DData.SetLatticeInfo(G, lattice, axisChoice, sphereHarmonic);
            surfaces.Add(apparentCrystallite3DData);
            return surfaces.ToArray();
        }

        #endregion
    }
}
