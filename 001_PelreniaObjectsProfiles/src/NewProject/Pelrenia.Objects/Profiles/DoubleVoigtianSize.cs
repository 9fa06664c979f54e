/*
 * Computes the size broadening of a double-Voigt peak profile. The volume-weighted and
 * surface-weighted size parameters are scaled by unit lengths that the crystallite shape gives
 * along each reflection. These scaled sizes become narrow and broad component widths, which are
 * stored in the ProfileInfo passed in. VerifyProcess checks Shape, Direction and SecondDirection
 * before any calculation, and CalculeH fills HPartial, H and three C values. GetSize and
 * GetApparentSize read C back with an ESD obtained by rerunning CalculeH on scratch ProfileInfo
 * objects. GetResults3DData builds direction-dependent real-shape and apparent-size surfaces from
 * the same unit-length math.
 */
using BaseLibrary.Math;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects.ObjectsBase;
using Pelrenia.Results;
using Pelrenia.Results.ResultsEnumerators;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Double-Voigt size profile whose crystallite shape (isotropic sphere,
    /// sphere or ellipsoid with Tau perpendicular semi-axes, cuboid oriented by
    /// Direction and SecondDirection, or spherical harmonics) sets the
    /// volume-weighted and surface-weighted lengths of each reflection.
    /// </summary>
    public class DoubleVoigtianSize : DoubleVoigtianMStructBase, ISizeProfile, I3DImage
    {
        #region Parameters, properties and shapes

        /// <summary>
        /// One parameter group with two decimals; by position, index 0 is the volume size and index
        /// 1 the surface size, which is how CalculeH and GetResults3DData read dParameters.
        /// </summary>
        private static readonly PropertyType[][] _parametersType =
            [[PropertyType.Decimal, PropertyType.Decimal]];

        private static readonly string[][] _parameterIdentifier =
            [["volumesize", "surfacesize"]];

        /// <summary>
        /// Both sizes have a minimum of 0 that is not excluded, so zero passes validation here.
        /// </summary>
        private static readonly (int Index, object MinimumValue, bool ExcludedValue)[][] _parameterMin =
            [[(0, 0d, false), (1, 0d, false)]];

        /// <summary>
        /// Property order is positional: 0 Shape, 1 Direction, 2 Width, 3 Tau, 4 SecondDirection.
        /// The SecondDirection getter and VerifyProcess read index 4 literally, so this order must
        /// not change.
        /// </summary>
        private static readonly PropertyType[] _propertiesType = [PropertyType.Enumerator, PropertyType.ArrayInteger, PropertyType.Decimal, PropertyType.Decimal, PropertyType.ArrayInteger];
        private static readonly string[] _propertyNames = ["Shape", "Direction", "Width", "Tau", "SecondDirection"];

        /// <summary>
        /// Width and Tau accept 0 here, but the shape math returns NaN for any Tau at or below
        /// zero, so a zero Tau only fails later, at calculation.
        /// </summary>
        private static readonly (int Index, object MinimumValue, bool ExcludedValue)[] _propertyMin =
            [(2, 0, false), (3, 0, false)];

        /// <summary>
        /// Shape defaults to GaussVoigt. The calculation treats it as an isotropic sphere that
        /// ignores Direction and Tau.
        /// </summary>
        private static readonly (int Index, object MinimumValue)[] _propertyDefault =
            [(0, EnumeratorProperty.GaussVoigt)];

        /// <summary>
        /// These are the values offered for Shape through _propertyPossibilities. The code below
        /// also branches on GaussVoigt, SphericalHarmonics and Ellipsoidal.
        /// </summary>
        private static readonly EnumeratorProperty[] shapeEnum = [EnumeratorProperty.Sphere, EnumeratorProperty.Ellipse, EnumeratorProperty.Cuboid];

        private static readonly int[] directionLength = [3, 4, 3];

        private static readonly (int Index, object MinimumValue)[] _propertyPossibilities =
            [(0, shapeEnum)];

        /// <summary>
        /// These overrides expose the static tables to the base class, so every instance shares the
        /// same arrays.
        /// </summary>
        protected override PropertyType[][] ParametersType
        {
            get { return _parametersType; }
        }

        protected override string[][] ParametersIdentifier
        {
            get { return _parameterIdentifier; }
        }

        protected override (int, object, bool)[][] ParameterMin
        {
            get { return _parameterMin; }
        }

        protected override PropertyType[] PropertiesType
        {
            get { return _propertiesType; }
        }

        protected override string[] PropertyNames
        {
            get { return _propertyNames; }
        }

        protected override (int, object, bool)[] PropertyMin
        {
            get { return _propertyMin; }
        }

        protected override (int, object)[] PropertyDefault
        {
            get { return _propertyDefault; }
        }

        protected override (int, object)[] PropertyPossibilities
        {
            get { return _propertyPossibilities; }
        }

        public DoubleVoigtianSize(ObjectFields fields, ProfileLevel level) : base(fields, level)
        {
        }

        #endregion

        #region Properties (the SecondDirection property of the cuboid)

        /// <summary>
        /// Second crystallographic direction of the cuboid shape; it orients the
        /// edges of the square cross-section.
        /// </summary>
        protected int[]? SecondDirection
        {
            get
            {
                var properties = Properties;
                // Returns null both when the property array has fewer than five entries and when
                // the entry is unset.
                return properties is { Length: > 4 } && !Properties[4].IsNull ? Properties[4].ValueArrayInteger.GetValue(null) : null;
            }
        }

        // Only the cuboid is oriented in azimuth, by SecondDirection.
        protected override int[]? AzimuthDirection
        {
            // The cuboid's square cross-section depends on azimuth. The other shapes use equal
            // perpendicular semi-axes, so they are symmetric about Direction and have no azimuth.
            get { return Shape == EnumeratorProperty.Cuboid ? SecondDirection : null; }
        }

        protected override void VerifyProcess()
        {
            // The old Ellipsoidal value is rejected before base.VerifyProcess runs, so no further
            // checks or errors follow for that object.
            if (IsShaped && Shape == EnumeratorProperty.Ellipsoidal)
            {
                ((IErrorSink)pools).ErrorsWrite(Line, 1142, ObjectClass, "Shape Ellipsoidal was renamed in DoubleVoigtianSize: use Shape Ellipsoid");
                return;
            }
            // Base checks run first; the rest only enforce the SecondDirection rules.
            base.VerifyProcess();
            // Uses the same test as the SecondDirection getter, so "assigned" means the same thing
            // in both places.
            bool hasSecondDirection = Properties is { Length: > 4 } && !Properties[4].IsNull;
            if (IsShaped && Shape == EnumeratorProperty.Cuboid && !hasSecondDirection)
            {
                ((IErrorSink)pools).ErrorsWrite(Line, 1143, ObjectClass, "SecondDirection property must be assigned for Cuboid shape (it orients the edges of the square cross-section)");
                return;
            }
            // SecondDirection is an error whenever the object is unshaped or the shape is not
            // Cuboid.
            if (!(IsShaped && Shape == EnumeratorProperty.Cuboid) && hasSecondDirection)
            {
                ((IErrorSink)pools).ErrorsWrite(Line, 1144, ObjectClass, "SecondDirection property can only be assigned with Cuboid shape");
                return;
            }
            if (hasSecondDirection)
            {
                int[]? direction = Direction;
                int[]? secondDirection = SecondDirection;
                // Collinearity is only tested when both directions have exactly three components;
                // other lengths are left to the base checks.
                if (direction is { Length: 3 } && secondDirection is { Length: 3 } && VoigtianSizeDistributionMath.AreCollinear(direction!, secondDirection!))
                {
                    ((IErrorSink)pools).ErrorsWrite(Line, 1142, ObjectClass, "SecondDirection must not be parallel to Direction (the azimuth of the edges would be undefined)");
                }
            }
        }

        #endregion

        #region Caglioti shape key

        /// <summary>
        /// The three components of the cuboid's SecondDirection follow the base
        /// shape key; a missing SecondDirection writes NaN components.
        /// </summary>
        public override int CountShapeKeyExtras => base.CountShapeKeyExtras + 3;

        public override bool TryWriteShapeKeyExtras(Span<double> key, ref int k)
        {
            // The base extras are written first and advance k. The three components follow in
            // order, which keeps the key layout equal to CountShapeKeyExtras.
            bool instrumentalOk = base.TryWriteShapeKeyExtras(key, ref k);
            int[]? secondDirection = SecondDirection;
            for (int d = 0; d < 3; d++)
            {
                // Non-cuboid shapes have no SecondDirection and so always write three NaN values
                // here; the returned flag reflects only the base part.
                key[k++] = secondDirection is { Length: 3 } ? secondDirection![d] : double.NaN;
            }
            return instrumentalOk;
        }

        #endregion

        #region Calcule

        protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection? carrierRef, ProfileInfo info)
        {
            // On cancellation, info is left as it was and not even set to NaN.
            if (((INodeContext)pools).IsCancel) return;

            // The arrays are reallocated only when null or of the wrong length; otherwise they are
            // reused and overwritten. Either way, the indices written below and in SetNaN are in
            // range.
            if (info.HPartial == null || info.HPartial.Length != 2)
                info.HPartial = new double[2];
            if (info.C == null || info.C.Length != 3)
                info.C = new double[3];
            // Missing radiation or fewer than two size parameters makes every output NaN.
            if (carrierExp.carrierRad == null || carrierExp.carrierRad.Count == 0 ||
                dParameters == null || dParameters.Length < 2)
            {
                SetNaN(info);
                return;
            }
            // The wavelength is the first radiation value of the line selected by IndexLambda.
            double wavelength = carrierExp.carrierRad[info.IndexLambda].Radiation[0];
            // xPeak is 2θ in degrees, so halving it gives cos θ. For example, xPeak 60 gives cos
            // 30° ≈ 0.866.
            double cosThetaHalf = System.Math.Cos(MathMethods.Radians(info.xPeak / 2));
            double volumeSize = dParameters[0];
            double surfaceSize = dParameters[1];

            double narrowFwhm;
            double broadFwhm;
            double averageByVolume;
            double averageBySurface;
            bool shaped;
            // Spherical harmonics scale both sizes by the same central value, so the volume and
            // surface averages keep the ratio volumesize : surfacesize.
            if (Shape == EnumeratorProperty.SphericalHarmonics)
            {
                double centralValue = CalculeSHValue(carrierExp.carrierCalc, carrierPha, carrierRef, 1);
                // A non-positive or NaN harmonic value cannot give a width, so the outputs become
                // NaN.
                if (double.IsNaN(centralValue) || centralValue <= 0d)
                {
                    SetNaN(info);
                    return;
                }
                averageByVolume = volumeSize * centralValue;
                averageBySurface = surfaceSize * centralValue;
                // shaped = false makes C[2] report the scaled average, not the raw volumesize.
                shaped = false;
            }
            else
            {
                (double unitSurfaceLength, double unitScherrerLength) = UnitScherrerFactors(carrierExp.carrierCalc, carrierPha, carrierRef);
                // A NaN or non-positive unit length marks indeterminate geometry and gives NaN
                // outputs.
                if (double.IsNaN(unitSurfaceLength) || double.IsNaN(unitScherrerLength) || unitSurfaceLength <= 0d || unitScherrerLength <= 0d)
                {
                    SetNaN(info);
                    return;
                }
                // The volume average uses the Scherrer length and the surface average the surface
                // length. For instance, volumesize 100 with a unit Scherrer length of 0.75 gives
                // 75.
                averageByVolume = volumeSize * unitScherrerLength;
                averageBySurface = surfaceSize * unitSurfaceLength;
                shaped = true;
            }
            (narrowFwhm, broadFwhm) =
                DoubleVoigtMath.SizeComponentFwhms(averageByVolume, averageBySurface, wavelength, cosThetaHalf);
            // Narrow and broad widths go into HPartial[0] and [1], which the following call reads
            // from info to set the combined values.
            info.HPartial[0] = narrowFwhm;
            info.HPartial[1] = broadFwhm;
            VoigtianMethods.CalculeHEtaFromVoigtComponents(info);

            // C[0] and C[1] both hold the surface-weighted average; GetApparentSize reports C[1].
            info.C[0] = averageBySurface;
            info.C[1] = averageBySurface;
            // GetSize reports C[2]. For closed shapes this is the raw volumesize, the crystallite
            // diameter along the principal axis; for spherical harmonics it is the scaled volume
            // average.
            info.C[2] = shaped ? volumeSize : averageByVolume;
        }

        /// <summary>
        /// SetNaN needs HPartial and C already allocated, which CalculeH ensures before any call to
        /// it.
        /// </summary>
        private static void SetNaN(ProfileInfo info)
        {
            info.HPartial[0] = info.HPartial[1] = double.NaN;
            info.H = double.NaN;
            info.C[0] = info.C[1] = info.C[2] = double.NaN;
        }

        /// <summary>
        /// Unit surface-weighted and volume-weighted lengths of the current shape
        /// along the reflection. NaN when the geometry is indeterminate (a
        /// missing measurement direction, or a cuboid without its directions or
        /// reflection indices).
        /// </summary>
        private (double SurfaceLength, double ScherrerLength) UnitScherrerFactors(CarrierToCalcule carrierCalc, CarrierPhase carrierPha, CarrierReflection? carrierRef)
        {
            // For a sphere, the direction does not matter, so a fixed orientation (cos φ 0, sin φ
            // 1, θ 0) is passed.
            if (Shape == EnumeratorProperty.GaussVoigt || Shape == EnumeratorProperty.Sphere)
                return UnitScherrerFactors(0d, 1d, 1d, 0d);

            double cosPhi = CosPhiOf(carrierPha, carrierRef);
            if (double.IsNaN(cosPhi)) return (double.NaN, double.NaN);
            // The clamp stops a rounding overshoot of |cos φ| above 1 from turning sin φ into NaN.
            double sinPhi = System.Math.Sqrt(System.Math.Max(0d, 1d - cosPhi * cosPhi));
            double cosTheta = 1d;
            double sinTheta = 0d;
            if (Shape == EnumeratorProperty.Cuboid)
            {
                int[]? direction = Direction;
                int[]? secondDirection = SecondDirection;
                // The cuboid needs both directions and the reflection's HKL to find its azimuth;
                // without them the result is NaN.
                if (direction is not { Length: 3 } || secondDirection is not { Length: 3 } || carrierRef?.HKL is null) return (double.NaN, double.NaN);
                cosTheta = VoigtianSizeDistributionMath.AzimuthCos(direction, secondDirection!, carrierRef.HKL, carrierPha.G, carrierPha.GS);
                if (double.IsNaN(cosTheta))
                {
                    // An undefined azimuth is taken at theta = 0.
                    cosTheta = 1d;
                }
                // sin θ is taken non-negative, so θ lies in 0 to 180 degrees.
                sinTheta = System.Math.Sqrt(System.Math.Max(0d, 1d - cosTheta * cosTheta));
            }
            return UnitScherrerFactors(cosPhi, sinPhi, cosTheta, sinTheta);
        }

        private (double SurfaceLength, double ScherrerLength) UnitScherrerFactors(double cosPhi, double sinPhi, double cosTheta, double sinTheta)
        {
            // Applies this instance's Shape and dTau to the static calculation.
            return UnitScherrerFactors(Shape, dTau, cosPhi, sinPhi, cosTheta, sinTheta);
        }

        private static (double SurfaceLength, double ScherrerLength) UnitScherrerFactors(EnumeratorProperty shape, double tau, double cosPhi, double sinPhi, double cosTheta, double sinTheta)
        {
            double cx, cy, cz;
            EnumeratorProperty vsdShape;
            if (shape == EnumeratorProperty.GaussVoigt || shape == EnumeratorProperty.Sphere)
            {
                // Semi-axes of 0.5 describe a unit-diameter sphere, so the returned lengths are
                // per unit size and are multiplied by volumesize later.
                cx = cy = cz = 0.5d;
                vsdShape = EnumeratorProperty.Ellipsoid;
            }
            else
            {
                // Non-spherical shapes need a positive Tau.
                if (double.IsNaN(tau) || tau <= 0d) return (double.NaN, double.NaN);
                // The principal semi-axis is 0.5 and the perpendicular ones are Tau times that.
                // For example, Tau 2 gives cx = cy = 1, twice the principal extent.
                cx = cy = tau * 0.5d;
                cz = 0.5d;
                // Any shape other than Cuboid, including values not listed, is computed as an
                // ellipsoid.
                vsdShape = shape switch
                {
                    EnumeratorProperty.Ellipse => EnumeratorProperty.Ellipsoid,
                    EnumeratorProperty.Cuboid => EnumeratorProperty.Cuboid,
                    _ => EnumeratorProperty.Ellipsoid,
                };
            }
            // The order matters: the volume feeds the surface factor, and the surface factor feeds
            // the volume-weighted length.
            double volume = VoigtianSizeDistributionMath.Volume(vsdShape, cx, cy, cz);
            double surfaceFactor = VoigtianSizeDistributionMath.SurfaceLength(vsdShape, cx, cy, cz, volume, cosPhi, sinPhi, cosTheta, sinTheta);
            // A non-positive surface factor would leave the volume-weighted length undefined, so
            // both results become NaN.
            if (double.IsNaN(surfaceFactor) || surfaceFactor <= 0d) return (double.NaN, double.NaN);
            double volumeFactor = VoigtianSizeDistributionMath.VolumeWeightedLength(
                vsdShape, cx, cy, cz, cosPhi, sinPhi, cosTheta, sinTheta, 1d, surfaceFactor);
            return (surfaceFactor, volumeFactor);
        }

        #endregion

        #region Nodes, apparent size, results tables and charts

        private Node[] EsdNodes(CarrierToCalcule carrierCalc, CarrierReflection? carrierRef)
        {
            // A missing parameter yields a null node in the list, not an exception.
            Node nNode = Parameters?[0]?.ValueDecimal;
            Node volumeSizeNode = Parameters?[1]?.ValueDecimal;
            Node nTauNode = nTau;
            List<Node> nList = [nNode, volumeSizeNode, nTauNode];
            // Each optional parameter set refreshes its ESD nodes before its node list is read.
            if (shPar != null)
            {
                shPar.CalculeAllESDNode(carrierCalc, carrierRef);
                var listSh = shPar.GetNodeParameters();
                if (listSh != null)
                    nList.AddRange(listSh);
            }
            if (lanvonoPar != null)
            {
                lanvonoPar.CalculeAllESDNode(carrierCalc, carrierRef);
                var listLanvono = lanvonoPar.GetNodeParameters();
                if (listLanvono != null)
                    nList.AddRange(listLanvono);
            }
            return nList.ToArray();
        }

        private double ShapeC(int k, CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection? carrierRef, ProfileInfo info)
        {
            // The scratch ProfileInfo copies only xPeak, IndexLambda and HKL, so repeated
            // evaluations for derivatives never overwrite the caller's info.
            ProfileInfo temp = new(this)
            {
                C = new double[3],
                HPartial = new double[2],
                xPeak = info.xPeak,
                IndexLambda = info.IndexLambda,
                HKL = info.HKL,
            };
            CalculeH(carrierExp, carrierPha, carrierRef, temp);
            return temp.C[k];
        }

        private (double Value, double ESD) Reported(int k, ProfileInfo info, CarrierExperimental carrierExp,
                                                     CarrierPhase carrierPha, CarrierReflection? carrierRef)
        {
            // A missing C or an index past its end gives NaN for both value and ESD.
            if (info?.C == null || info.C.Length <= k) return (double.NaN, double.NaN);
            double value = info.C[k];
            if (double.IsNaN(value)) return (double.NaN, double.NaN);
            // The null-forgiving operator assumes carrierCalc is present whenever a value exists.
            CarrierToCalcule carrierCalc = carrierExp.carrierCalc!;
            // The value comes from info as already calculated. The ESD is computed by the base
            // method from ShapeC re-evaluations against the nodes gathered by EsdNodes.
            double esd = CalculeEsdByCentralDifference(() => ShapeC(k, carrierExp, carrierPha, carrierRef, info), carrierCalc, carrierRef, EsdNodes(carrierCalc, carrierRef));
            return (value, esd);
        }

        /// <summary>
        /// Index 2 reports the size stored in C[2] by CalculeH.
        /// </summary>
        public (double, double) GetSize(ProfileInfo info, CarrierExperimental carrierExp,
                                                   CarrierPhase carrierPha, CarrierReflection? carrierRef) => Reported(2, info, carrierExp, carrierPha, carrierRef);

        /// <summary>
        /// Index 1 reports the surface-weighted average stored in C[1].
        /// </summary>
        public (double, double) GetApparentSize(ProfileInfo info, CarrierExperimental carrierExp,
                                                           CarrierPhase carrierPha, CarrierReflection? carrierRef) => Reported(1, info, carrierExp, carrierPha, carrierRef);

        public Results3DData[] GetResults3DData(CarrierToCalcule carrierCalc, iMatrix G, iMatrix GS, byte lattice, byte axisChoice, byte laue)
        {
            // Without size parameters or both metric matrices, no surface can be placed in lattice
            // coordinates.
            if (dParameters == null || dParameters.Length < 2 || G == null || GS == null)
                return Array.Empty<Results3DData>();

            double volumeSize = dParameters[0];
            // A NaN or non-positive volumesize gives no surfaces.
            if (double.IsNaN(volumeSize) || volumeSize <= 0d)
                return Array.Empty<Results3DData>();

            List<Results3DData> results = new(2);

            if (Shape == EnumeratorProperty.SphericalHarmonics)
            {
                if (sh == null || shPar == null)
                    return Array.Empty<Results3DData>();

                double[]? shPara0 = shPar.GetdParameters(carrierCalc, null);
                if (shPara0 == null || shPara0.Length == 0)
                    return Array.Empty<Results3DData>();

                // The coefficients are cloned so the stored parameters are not modified. The
                // leading coefficient is set to 1, leaving volumesize as the overall scale.
                double[] coeff = (double[])shPara0.Clone();
                coeff[0] = 1d;
                ISphericalHarmonic shJar = sh;
                // theta is the polar angle, so its cosine is passed to the harmonic evaluation
                // along with phi.
                Results3DData apparent = new((theta, phi) => volumeSize * shJar.CalculeSHFromAngles(System.Math.Cos(theta), phi, coeff, 0d))
                {
                    Label = "DoubleVoigtianSize Apparent",
                    Description = $"{nameof(DoubleVoigtianSize)}. Apparent volume-weighted size <D>_v by direction (spherical harmonics; no closed crystallite shape). Shape {Shape}",
                    TypeData = Data3DType.DiffractogramShown,
                    Quantity = Results3DQuantity.ApparentSize
                };
                apparent.SetLatticeInfo(G, lattice, axisChoice, shJar);
                results.Add(apparent);
                return results.ToArray();
            }

            // Isotropic sphere
            if (Shape == EnumeratorProperty.GaussVoigt)
            {
                (double surfaceLengthSphere, double scherrerLengthSphere) = UnitScherrerFactors(0d, 1d, 1d, 0d);
                // Only the Scherrer length is required positive here, since the apparent sphere
                // uses only that length.
                if (double.IsNaN(surfaceLengthSphere) || double.IsNaN(scherrerLengthSphere) || scherrerLengthSphere <= 0d)
                    return Array.Empty<Results3DData>();

                // volumesize is treated as the sphere's diameter, so the drawn radius is half of
                // it.
                double radius = volumeSize / 2d;
                double apparentSphere = volumeSize * scherrerLengthSphere;
                // A fresh SHJarvinen carrying the Laue symmetry is created only to give lattice
                // information to the displayed surfaces.
                ISphericalHarmonic shJarSphere = new SHJarvinen();
                shJarSphere.SetSymmetry(laue, lattice, axisChoice);
                Results3DData realSphere = new((theta, phi) => radius)
                {
                    Label = "DoubleVoigtianSize Real",
                    Description = string.Create(CultureInfo.InvariantCulture, $"{nameof(DoubleVoigtianSize)}. Real crystallite shape, sphere of diameter {volumeSize:G4} Å. Shape {Shape}"),
                    TypeData = Data3DType.CrystalShape,
                    Quantity = Results3DQuantity.CrystalliteRadius
                };
                realSphere.SetLatticeInfo(G, lattice, axisChoice, shJarSphere);
                results.Add(realSphere);

                Results3DData apparentSphereData = new((theta, phi) => apparentSphere)
                {
                    Label = "DoubleVoigtianSize Apparent",
                    Description = $"{nameof(DoubleVoigtianSize)}. Apparent volume-weighted size <D>_v = volumesize * s_V, isotropic. Shape {Shape}",
                    TypeData = Data3DType.DiffractogramShown,
                    Quantity = Results3DQuantity.ApparentSize
                };
                apparentSphereData.SetLatticeInfo(G, lattice, axisChoice, shJarSphere);
                results.Add(apparentSphereData);
                return results.ToArray();
            }

            // Real crystallite shape
            if (Shape is not (EnumeratorProperty.Sphere or EnumeratorProperty.Ellipse or EnumeratorProperty.Cuboid))
                return Array.Empty<Results3DData>();

            // The closed shapes need a three-component Direction and a positive Tau to build the
            // surface.
            int[]? direction = Direction;
            double tauLocal = dTau;
            if (direction is not { Length: 3 } || double.IsNaN(tauLocal) || tauLocal <= 0d)
                return Array.Empty<Results3DData>();

            EnumeratorProperty shapeLocal = Shape;
            // SecondDirection is passed to the frame only for the cuboid; other shapes use null.
            int[]? secondDirection = Shape == EnumeratorProperty.Cuboid ? SecondDirection : null;
            if (shapeLocal == EnumeratorProperty.Cuboid && secondDirection is not { Length: 3 })
                return Array.Empty<Results3DData>();

            ISphericalHarmonic shJarLattice = new SHJarvinen();
            shJarLattice.SetSymmetry(laue, lattice, axisChoice);
            // A frame that cannot be built from the directions and metric gives no surfaces.
            CrystalliteFrame? frame = CrystalliteFrame.TryCreate(direction, secondDirection, G, lattice);
            if (frame == null)
                return Array.Empty<Results3DData>();

            // The principal semi-axis is half of volumesize and the perpendicular ones are Tau
            // times it. For example, volumesize 100 and Tau 0.5 give 50 and 25.
            double czReal = volumeSize * 0.5d;
            double axReal = tauLocal * czReal;
            EnumeratorProperty vsdShape = shapeLocal;
            Results3DData realData = new((theta, phi) =>
            {
                (double h, double l, double m) = frame.Components(theta, phi);
                // The frame turns (theta, phi) into components, and ShapeRadius gives the shape's
                // radius along that direction.
                return VoigtianSizeDistributionMath.ShapeRadius(vsdShape, axReal, axReal, czReal, h, l, m);
            })
            {
                Label = "DoubleVoigtianSize Real",
                Description = string.Create(CultureInfo.InvariantCulture, $"{nameof(DoubleVoigtianSize)}. Real crystallite shape, principal semi-axis {czReal:G4} Å, perpendicular {axReal:G4} Å (Tau {tauLocal:G4}). Shape {Shape}"),
                TypeData = Data3DType.CrystalShape,
                Quantity = Results3DQuantity.CrystalliteRadius
            };
            realData.SetLatticeInfo(G, lattice, axisChoice, shJarLattice);
            results.Add(realData);

            // Apparent volume-weighted size by direction: volumesize·s_V with the
            // volume factor along the given (theta, phi) direction.
            Results3DData apparentData = new((theta, phi) =>
            {
                (double cosPhi, double sinPhi, double cosTheta, double sinTheta) = frame.OrientationAngles(theta, phi);
                // Only the cuboid depends on azimuth; the other shapes use θ = 0, as in
                // UnitScherrerFactors.
                if (shapeLocal != EnumeratorProperty.Cuboid)
                {
                    cosTheta = 1d;
                    sinTheta = 0d;
                }
                // The same unit Scherrer length as in CalculeH, scaled by volumesize, gives the
                // apparent size along this direction.
                double scherrerLength = UnitScherrerFactors(shapeLocal, tauLocal, cosPhi, sinPhi, cosTheta, sinTheta).ScherrerLength;
                return volumeSize * scherrerLength;
            })
            {
                Label = "DoubleVoigtianSize Apparent",
                Description = $"{nameof(DoubleVoigtianSize)}. Apparent volume-weighted size <D>_v = volumesize * s_V by direction (the reflection table reports the surface-weighted <D>_s). Shape {Shape}",
                TypeData = Data3DType.DiffractogramShown,
                Quantity = Results3DQuantity.ApparentSize
            };
            apparentData.SetLatticeInfo(G, lattice, axisChoice, shJarLattice);
            results.Add(apparentData);

            return results.ToArray();
        }

        #endregion
    }
}
