/*
 * Computes Voigtian size broadening for one of several crystallite shapes, giving each reflection
 * an apparent size in info.C[0] and, for finite shapes, a real size in info.C[2], and also
 * producing volumes, size ESDs and angular 3D maps. Setup runs through ProcessChildren, which
 * takes at most one SHParameters child, then VerifyProcess, which checks the shape against the
 * properties that are set, then AfterProcess, which creates or drops the spherical-harmonic
 * calculator sh. Before shape results are read, PreCalcule must fill dKSphere, and for harmonics
 * SetLatticeAndLaue must precede PreCalculeWithCellInfo. GetSize and GetApparentSize recompute the
 * shape on a scratch ProfileInfo to get ESDs, while GetResults3DData wraps the same shape math in
 * functions of direction angles.
 */
using System.Collections.Generic;
using System.Linq;
using BaseLibrary.Math;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using System.Runtime.InteropServices;
using System;
using System.Data;
using System.Collections.Concurrent;
using System.Numerics;
using BaseLibrary;
using Pelrenia;
using System.Globalization;
using Pelrenia.Results;
using Pelrenia.Results.ResultsEnumerators;
using Pelrenia.Objects;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects.ObjectsBase;
using BaseLibrary.Numbers;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Of the two child slots, slot 1 holds the SHParameters object; the other slot is not touched
    /// by this class.
    /// </summary>
    public class VoigtianSize : VoigtianMStructBase, INeedCellInfoPreCalcule, ISizeProfile, I3DImage
    {
        /// <summary>
        /// Set true in AfterProcess only for the JarvinenSH shape, and set false again when an
        /// existing harmonic calculator is dropped for another shape.
        /// </summary>
        public override bool NeedLatticeAndLaue { get; protected set; }
        protected override int TotalChildren => 2;
        /// <summary>
        /// The getter uses `as`, so it returns null both when slot 1 is empty and when it holds
        /// some other type.
        /// </summary>
        protected SHParameters shPar
        {
            get => Children[1] as SHParameters;
            private set => Children[1] = value;
        }
        /// <summary>
        /// byte.MaxValue stands for "not yet supplied"; ProcessSHParameters skips its work while
        /// Laue still holds it.
        /// </summary>
        public byte Lattice { get; protected set; } = byte.MaxValue;
        public byte Laue { get; protected set; } = byte.MaxValue;
        public byte AxisChoice { get; protected set; } = byte.MaxValue;

        /// <summary>
        /// KSphere is property index 5; PreCalcule evaluates this node into dKSphere for each
        /// calculation.
        /// </summary>
        protected Node nKSphere => Properties[5].ValueDecimal;

        protected override PropertyType[][] ParametersType => _parametersType;
        /// <summary>
        /// The two parameter layouts are two decimals (Size, eta) or three (Size, eta, k), matched
        /// by position to _parameterIdentifier.
        /// </summary>
        private static readonly PropertyType[][] _parametersType = new PropertyType[][] { new PropertyType[] { PropertyType.Decimal, PropertyType.Decimal }, new PropertyType[] { PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal } };

        protected override (int, object, bool)[][] ParameterMin => _parameterMin;
        /// <summary>
        /// In both layouts only parameter 0 (Size) has a lower bound, zero; _parameterMax is null,
        /// so no upper bounds are declared here.
        /// </summary>
        private static (int Encode, object Value, bool Adimensional)[][] _parameterMin = new (int, object, bool)[][] { new (int, object, bool)[] { new (0, 0d, false) }, new (int, object, bool)[] { new (0, 0d, false) } };

        protected override (int, object, bool)[][] ParameterMax => _parameterMax;
        private static (int Encode, object Value, bool Adimensional)[][] _parameterMax = null;

        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        private static string[][] _parameterIdentifier = new string[][] { new string[] { "Size", "eta" }, new string[] { "Size", "eta", "k" } };

        protected override PropertyType[] PropertiesType => _propertiesType;
        /// <summary>
        /// Indexes used throughout the class: 0 Radiation, 1 Shape, 2 Direction, 3 Width, 4 Tau, 5
        /// KSphere, 6 SecondDirection; types and names line up by position.
        /// </summary>
        private static readonly PropertyType[] _propertiesType = new PropertyType[] { PropertyType.String, PropertyType.Enumerator, PropertyType.ArrayInteger, PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal, PropertyType.ArrayInteger };
        protected override string[] PropertyNames => _propertyNames;
        private static string[] _propertyNames = new string[] { "Radiation", "Shape", "Direction", "Width", "Tau", "KSphere", "SecondDirection" };

        protected override (int, object)[] PropertyDefault => _propertyDefault;
        /// <summary>
        /// Only KSphere gets a default, 1.0, so a sphere's apparent size equals its Size unless
        /// KSphere is set; VerifyProcess uses IsDefault to detect an explicit value.
        /// </summary>
        private static (int Encode, object Value)[] _propertyDefault = new (int, object)[] { (5, 1.0) };

        protected override (int, object, bool)[] PropertyMin => _propertyMin;
        /// <summary>
        /// Width, Tau and KSphere (indexes 3, 4, 5) each have a lower bound of 0.
        /// </summary>
        private static (int Encode, object Value, bool Adimentional)[] _propertyMin = new (int, object, bool)[] { (3, 0.0, false), (4, 0.0, false), (5, 0.0, false) };

        /// <summary>
        /// Allowed Shape values; Sample, CircularLozengeCrystal, LozengeCrystal, HexahedronCrystal
        /// and SandwichCylinder match no case in any switch of this class.
        /// </summary>
        private static EnumeratorProperty[] shapeEnum = new EnumeratorProperty[] { EnumeratorProperty.Sample, EnumeratorProperty.Sphere, EnumeratorProperty.Cylinder, EnumeratorProperty.CircularLozengeCrystal, EnumeratorProperty.LozengeCrystal, EnumeratorProperty.HexahedronCrystal, EnumeratorProperty.Cuboid, EnumeratorProperty.Ellipsoidal, EnumeratorProperty.MarchDollase, EnumeratorProperty.JarvinenSH, EnumeratorProperty.SandwichBox, EnumeratorProperty.SandwichCylinder };
        private static int[] directionLength = new int[] { 3 };

        protected override (int, object)[] PropertyPossibilities => _propertyPossibilities;
        /// <summary>
        /// Direction (2) and SecondDirection (6) must both be integer arrays of length 3.
        /// </summary>
        private static (int Encode, object Value)[] _propertyPossibilities = new (int, object)[] { (1, shapeEnum), (2, directionLength), (6, directionLength) };

        public VoigtianSize(ObjectFields fields, ProfileLevel level) : base(fields, level)
        {
        }

        /// <summary>
        /// The base class gets the first chance at the child; SHParameters is matched
        /// case-insensitively. The first occurrence in a pass either creates the child or updates
        /// the existing one, which keeps the same object across reprocessing. Later occurrences
        /// raise error 1160 but still return true, so the caller treats them as handled. Any other
        /// class returns false.
        /// </summary>
        protected override bool ProcessChildren(ObjectFields field)
        {
            if (base.ProcessChildren(field) ) return true;

            if (field.ObjectClass.ToUpperInvariant() == "SHPARAMETERS")
            {
                ++CountChildren[1];
                if (1 == CountChildren[1])
                {
                    if (shPar is null)
                        shPar = new SHParameters(field);
                    else
                        shPar.Update(field);
                }
                else
                    pools.ErrorsWrite(field.Line, 1160, field.ObjectClass, "");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks run after the base checks. JarvinenSH needs an SHParameters child with at least
        /// one parameter and forbids Direction and Width, and an SHParameters child is rejected for
        /// every other shape. KSphere is allowed only with Sphere, and SecondDirection is required
        /// for Cuboid and rejected otherwise. The parallelism test runs only when neither
        /// SecondDirection error fired and Direction is assigned.
        /// </summary>
        protected override void VerifyProcess()
        {
            base.VerifyProcess();

            if (Shape == EnumeratorProperty.JarvinenSH)
            {
                if (shPar is null || shPar.CountParameters < 1)
                   pools.ErrorsWrite(Line, 1143, ObjectClass,
                   $"SHPatameters object must be assigned if Jarvinen shape is used");
                // Index 2 is Direction and 3 is Width; the non-short-circuit `|` tests both, and
                // either one being assigned raises the error.
                if (!Properties[2].IsNull | !Properties[3].IsNull)
                    pools.ErrorsWrite(Line, 1142, ObjectClass,
                    $"Width and Direction properties can't be assigned for Jarvinen shape");
            }
            else if (shPar != null)
                pools.ErrorsWrite(Line, 1144, ObjectClass,
                $"SHPatameters object only can be assigned if Jarvinen shape is used");

            // IsDefault is used instead of IsNull because KSphere always carries its 1.0 default.
            if ((Shape != EnumeratorProperty.Sphere) && (!Properties[5].IsDefault))
                pools.ErrorsWrite(Line, 1141, ObjectClass,
                    $"KSphere property can only be assigned in conjunction with Sphere shape");

            // Cuboid orients its edges with a second lattice direction, not parallel
            // to the first.
            if (Shape == EnumeratorProperty.Cuboid && Properties[6].IsNull)
                pools.ErrorsWrite(Line, 1143, ObjectClass,
                    $"SecondDirection property must be assigned for Cuboid shape (it orients the edges of the square cross-section)");
            else if (Shape != EnumeratorProperty.Cuboid && !Properties[6].IsNull)
                pools.ErrorsWrite(Line, 1144, ObjectClass,
                    $"SecondDirection property can only be assigned with Cuboid shape");
            else if (Shape == EnumeratorProperty.Cuboid && !Properties[2].IsNull)
            {
                // Both arrays must have exactly three components before the collinearity test is
                // applied; otherwise the test is skipped.
                int[] b0 = Direction;
                int[] a0 = SecondDirection;
                if (b0 != null && b0.Length == 3 && a0 != null && a0.Length == 3
                    && VoigtianSizeDistributionMath.AreCollinear(b0, a0))
                    pools.ErrorsWrite(Line, 1142, ObjectClass,
                        $"SecondDirection must not be parallel to Direction (the azimuth of the edges would be undefined)");
            }
        }

        /// <summary>Second lattice direction orienting the cuboid edges (null if absent).</summary>
        protected int[] SecondDirection =>
            Properties is not null && Properties.Length > 6 && !Properties[6].IsNull
                ? Properties[6].ValueArrayInteger.GetValue(null, null, null)
                : null;

        /// <summary>
        /// A fresh SHJarvinen replaces any earlier calculator on every pass for the Jarvinen shape,
        /// so its symmetry must be set again through ProcessSHParameters before harmonics are
        /// evaluated.
        /// </summary>
        protected override void AfterProcess()
        {
            if (Shape == EnumeratorProperty.JarvinenSH)
            {
                sh = new SHJarvinen();
                NeedLatticeAndLaue = true;
            }
            else if (sh is not null) 
            {
                sh = null;
                NeedLatticeAndLaue = false;
            }
        }

        /// <summary>
        /// Must match the number of slots TryWriteShapeKeyExtras writes: one for KSphere, three for
        /// SecondDirection, plus the SHParameters key length. With no SHParameters child the total
        /// is base + 4.
        /// </summary>
        public override int CountShapeKeyExtras => base.CountShapeKeyExtras + 4
            + (Children is not null && Children.Length > 1 && Children[1] is SHParameters shParC ? shParC.ShapeKeyCount : 0);

        /// <summary>
        /// Writes the base extras, then dKSphere, then the three SecondDirection components, using
        /// NaN when the direction is absent, then the SHParameters key. k advances past every slot
        /// written, and the result is the AND of the base and SH outcomes.
        /// </summary>
        public override bool TryWriteShapeKeyExtras(Span<double> key, ref int k)
        {
            bool ok = base.TryWriteShapeKeyExtras(key, ref k);
            key[k++] = dKSphere;
            int[] bb = SecondDirection;
            for (int xk = 0; xk < 3; xk++)
                key[k++] = (bb is not null && bb.Length == 3) ? bb[xk] : double.NaN;
            if (Children is not null && Children.Length > 1 && Children[1] is SHParameters shParK)
                ok &= shParK.TryWriteShapeKey(key, ref k);
            return ok;
        }

        /// <summary>
        /// Stays NaN until PreCalcule runs, which makes a sphere's apparent size NaN if the order
        /// of calls is broken.
        /// </summary>
        protected double dKSphere = double.NaN;

        /// <summary>
        /// Evaluates the KSphere node against the current calculation and reflection carriers after
        /// the base pre-calculation.
        /// </summary>
        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            base.PreCalcule(carrierCalc, carrierRef);
            dKSphere = pools.EvaluateNode(nKSphere, carrierCalc, carrierRef);
        }

        /// <summary>
        /// Sets Volume only for Sphere, Cylinder, Cuboid and SandwichBox; other shapes leave it as
        /// it was. Sphere also stores Size in SphereDiameterOrStrain, which later supplies the real
        /// size in C[2].
        /// </summary>
        protected override void CalculeShape()
        {
            switch (Shape)
            {
                case EnumeratorProperty.Sphere:
                    SphereDiameterOrStrain = dParameters[0];
                    Volume = BaseLibrary.Math.MathMethods.SphereVolumeFromDiameter(SphereDiameterOrStrain);
                    break;
                case EnumeratorProperty.Cylinder:
                    // A NaN or zero Width gives a NaN volume instead of calling the cylinder
                    // formula.
                    if (!double.IsNaN(dWidth) && dWidth != 0)
                        Volume = Math.DiffractionMethods.CylinderVolume(dParameters[0], dWidth);
                    else
                        Volume = double.NaN;
                    break;
                // Cuboid/sandwich box: Direction = height direction, Width = edge.
                case EnumeratorProperty.Cuboid:
                case EnumeratorProperty.SandwichBox:
                    // Half-lengths are Width/2 for both cross-section edges and Size/2 for the
                    // height. For example, Width 10 and Size 20 call Volume(shape, 5, 5, 10).
                    Volume = (!double.IsNaN(dWidth) && dWidth != 0)
                        ? VoigtianSizeDistributionMath.Volume(Shape, dWidth / 2, dWidth / 2, dParameters[0] / 2)
                        : double.NaN;
                    break;
            }
        }

        protected override void CalculeMStructureShape(CarrierToCalcule carrierCalc, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            // On cancel the method returns before touching info, so the previous C values remain.
            if (pools.IsCancel) return;
            switch (Shape)
            {
                // Sphere: apparent size scaled by KSphere, real size is the diameter.
                case EnumeratorProperty.Sphere:
                    // With Size 100 and KSphere 0.8, C[0] = 125, while C[2] keeps the diameter
                    // stored by CalculeShape.
                    info.C[0] = dParameters[0] / dKSphere;
                    info.C[2] = SphereDiameterOrStrain;
                    break;

                // Family shapes: apparent size only.
                case EnumeratorProperty.Ellipsoidal:
                    info.C[0] = CalculeEllipsoidal(carrierPha, carrierRef);
                    info.C[2] = double.NaN;
                    break;
                case EnumeratorProperty.MarchDollase:
                    info.C[0] = CalculeMarchDollase(carrierPha, carrierRef);
                    info.C[2] = double.NaN;
                    break;

                // Finite shapes: real size and apparent size per diffraction.
                case EnumeratorProperty.Cuboid:
                case EnumeratorProperty.SandwichBox:
                    (info.C[2], info.C[0]) = CalculeRealShapeSizes(carrierPha, carrierRef);
                    // k is the real-to-apparent ratio, for example h 30 and D 20 give 1.5; NaN
                    // sizes give a NaN ratio.
                    info.k = info.C[2] / info.C[0];
                    break;

                // Cylinder: real size and apparent size per diffraction.
                case EnumeratorProperty.Cylinder:
                    (info.C[2], info.C[0]) = CalculeCylinderSizes(carrierPha, carrierRef);
                    info.k = info.C[2] / info.C[0];
                    break;
                
                // Spherical harmonics
                case EnumeratorProperty.JarvinenSH:
                    string errorMessage = null;
                    // Slot 0 of the harmonic coefficients is overwritten with Size, so Size acts
                    // as the leading coefficient; the reflection's HKL, d-spacing and metric
                    // tensors select the value for this reflection.
                    double[] p = shPar.GetdParameters(carrierCalc, carrierRef);
                    p[0] = dParameters[0];
                    info.C[0] = sh.CalculeSH(carrierRef.HKL, p, alpha: 0d, carrierRef.d, carrierPha.G, carrierPha.GS, carrierPha.AxisChoice);
                    if (!string.IsNullOrWhiteSpace(errorMessage))
                        pools.AddErrorNode(TerminalLevel, Line, 2220, ObjectClass,
                            errorMessage, shPar.GetNodeParameters());
                    break;
            }
        }

        /// <summary>
        /// The size results in info are turned into a width through the base routine for the given
        /// wavelength.
        /// </summary>
        protected override void CalculeHFromMStructure(ProfileInfo info, double Lambda) => CalculeHFromSize(in info, Lambda);

        /// <summary>
        /// A non-positive apparent size raises error 2220. The node list gives the main parameter
        /// plus the first available of Width, Tau or the SH parameters, so the user can see which
        /// values produced it. The base check still runs afterwards.
        /// </summary>
        protected override void VerifyInfo(ProfileInfo info)
        {
            if (info.C[0] <= 0)
            {
                List<Node> list = new List<Node> { nMainMStruct, };
                if (nWidth is not null) list.Add(nWidth);
                else if (nTau is not null) list.Add(nTau);
                else if (shPar != null && shPar.CountParameters > 0) list.AddRange(shPar.GetNodeParameters());
                pools.AddErrorNode(TerminalLevel, Line, 2220, ObjectClass,
                    string.Create(CultureInfo.InvariantCulture, $"Microstructure parameter must be more than zero (exlcuding): Current {info.C[0]:G4} for {info.PeakToString()}"), list);
            }
            base.VerifyInfo(info);
        }

        /// <summary>Real-size (h) and apparent-size (D) lengths of the cylinder for this diffraction.</summary>
        protected (double H, double D) CalculeCylinderSizes(CarrierPhase carrierPha, CarrierReflection carrierRef)
        {
            // Width is the face diameter; index 0 is the height.
            if (double.IsNaN(dWidth) || dWidth == 0
                || carrierRef?.HKL == null || carrierPha?.G == null || carrierPha.GS == null
                || Direction == null || Direction.Length != 3) { return (double.NaN, double.NaN); }

            // cosPhi is the cosine between the cylinder axis (Direction) and the reflection normal
            // HKL, computed with the direct and reciprocal metric tensors.
            double cosPhi = CrystallographyMethods.CosPhiDirection(Direction, carrierRef.HKL, carrierPha.G, carrierPha.GS);
            double height = dParameters[0];
            double width = dWidth;
            // Max(0, …) keeps rounding from pushing 1 - cos² slightly negative when |cosPhi| comes
            // out marginally above 1. For example, cosPhi 0.6 gives sinPhi 0.8.
            double sinPhi = System.Math.Sqrt(System.Math.Max(0, 1 - cosPhi * cosPhi));
            // The direction in the cylinder frame is (sinPhi, 0, cosPhi); doubling the radius
            // along it gives the real chord length h.
            double h = 2 * VoigtianSizeDistributionMath.ShapeRadius(EnumeratorProperty.Cylinder, width / 2, width / 2, height / 2, sinPhi, 0, cosPhi);
            // Apparent length of the revolution body for this diffraction.
            double D = VoigtianSizeDistributionMath.RevolutionApparentLength(EnumeratorProperty.Cylinder, height, width, cosPhi);
            return (h, D);
        }
        
        /// <summary>Real-size (h) and apparent-size (D) lengths of a faceted crystal for
        /// this diffraction.</summary>
        protected (double H, double D) CalculeRealShapeSizes(CarrierPhase carrierPha, CarrierReflection carrierRef)
        {
            // Direction is the height axis; SecondDirection orients the cuboid edges.
            if (double.IsNaN(dWidth) || dWidth == 0
                || carrierRef?.HKL == null || carrierPha?.G == null || carrierPha.GS == null
                || Direction == null || Direction.Length != 3)
                return (double.NaN, double.NaN);

            var shape = Shape;
            // Polar angle between the height axis and the reflection normal, computed as in the
            // cylinder case.
            double cosPhi = CrystallographyMethods.CosPhiDirection(Direction, carrierRef.HKL, carrierPha.G, carrierPha.GS);
            double sinPhi = System.Math.Sqrt(System.Math.Max(0, 1 - cosPhi * cosPhi));
            // Azimuth of the cuboid edges about the height axis; an undefined azimuth
            // falls back to zero.
            double cosTheta = 1;
            // SandwichBox keeps cosTheta 1 and sinTheta 0, so its azimuth is always zero.
            double sinTheta = 0;
            if (shape == EnumeratorProperty.Cuboid)
            {
                int[] sec = SecondDirection;
                // A Cuboid without a valid SecondDirection gets NaN sizes instead of an arbitrary
                // edge orientation.
                if (sec == null || sec.Length != 3) return (double.NaN, double.NaN);
                cosTheta = VoigtianSizeDistributionMath.AzimuthCos(Direction, sec, carrierRef.HKL, carrierPha.G, carrierPha.GS);
                if (double.IsNaN(cosTheta)) cosTheta = 1;
                // Clamped like sinPhi, so sinTheta is never negative.
                sinTheta = System.Math.Sqrt(System.Math.Max(0, 1 - cosTheta * cosTheta));
            }
            // Size (parameter 0) is the height and Width the edge length.
            return RealShapeLengths(shape, dParameters[0], dWidth, cosPhi, sinPhi, cosTheta, sinTheta);
        }

        /// <summary>h (real-size) and D (apparent-size) lengths of a crystallite with height
        /// size and edge width, at polar cosines cosPhi/sinPhi and azimuth cosines
        /// cosTheta/sinTheta; NaNs for non-positive dimensions.</summary>
        private static (double H, double D) RealShapeLengths(
            EnumeratorProperty shape, double size, double width, double cosPhi, double sinPhi, double cosTheta, double sinTheta)
        {
            // `!(x > 0)` also rejects NaN, because any comparison with NaN is false.
            if (!(size > 0) || !(width > 0))
                return (double.NaN, double.NaN);

            double a = width / 2, b = size / 2; // cross-section half-lengths; height half-length
            // Absolute cosines fold the direction into the first octant, for example cosPhi -0.6
            // with cosTheta 1 becomes (0.8, 0, 0.6).
            double h = 2 * VoigtianSizeDistributionMath.ShapeRadius(shape, a, a, b,
                sinPhi * System.Math.Abs(cosTheta), sinPhi * sinTheta, System.Math.Abs(cosPhi));
            // V and the surface term S feed the volume-weighted length D, with tau fixed at 1.
            double V = VoigtianSizeDistributionMath.Volume(shape, a, a, b);
            double S = VoigtianSizeDistributionMath.SurfaceLength(shape, a, a, b, V, cosPhi, sinPhi, cosTheta, sinTheta);
            double D = VoigtianSizeDistributionMath.VolumeWeightedLength(shape, a, a, b, cosPhi, sinPhi, cosTheta, sinTheta, tau: 1, S);
            return (h, D);
        }

        /// <summary>
        /// Only Cuboid splits equivalent reflections; other shapes use the base grouping.
        /// Reflections whose squared polar and azimuth cosines agree within SubFamilyCosTolerance
        /// share a sub-group, whose first member is its representative. Squaring merges
        /// sign-flipped partners, for example cosines 0.5 and -0.5 both give 0.25. When either
        /// direction or a metric tensor is missing, all reflections form one group. An empty or
        /// null input returns an empty list.
        /// </summary>
        public override IList<ReflectionToSubcomponent> GetSubcomponents(IList<int[]> equivalentReflections, CarrierPhase carrierPha)
        {
            if (Shape != EnumeratorProperty.Cuboid) return base.GetSubcomponents(equivalentReflections, carrierPha);
            // Cuboid: the equivalent reflections form one sub-group per distinct pair
            // (cos^2 phi, cos^2 psi).
            var result = new List<ReflectionToSubcomponent>();
            if (equivalentReflections is null || equivalentReflections.Count == 0) return result;
            // Properties[2] is checked first so Direction is read only when it is assigned.
            int[] bb = Properties[2].IsNull ? null : Direction;
            int[] aa = SecondDirection;
            if (bb is null || bb.Length != 3 || aa is null || aa.Length != 3
                || carrierPha?.G == null || carrierPha.GS == null)
            {
                AddSingleGroup(result, equivalentReflections);
                return result;
            }
            var keys = new List<(double cc, double ss)>();
            for (int i = 0; i < equivalentReflections.Count; i++)
            {
                double cc = CrystallographyMethods.CosPhiDirection(bb, equivalentReflections[i], carrierPha.G, carrierPha.GS);
                double ss = VoigtianSizeDistributionMath.AzimuthCos(bb, aa, equivalentReflections[i], carrierPha.G, carrierPha.GS);
                // A NaN cosine is keyed as 0, so such reflections group together instead of never
                // matching.
                double kc = double.IsNaN(cc) ? 0 : cc * cc;
                double ks = double.IsNaN(ss) ? 0 : ss * ss;
                int idx = -1;
                for (int g = 0; g < keys.Count; g++)
                    if (System.Math.Abs(keys[g].cc - kc) <= SubFamilyCosTolerance && System.Math.Abs(keys[g].ss - ks) <= SubFamilyCosTolerance)
                    { idx = g; break; }
                // keys and result grow together, so index g in keys matches result[g].
                if (idx >= 0) result[idx].EquivalentReflections.Add(equivalentReflections[i]);
                else
                {
                    var sc = new ReflectionToSubcomponent(equivalentReflections[i]);
                    sc.EquivalentReflections.Add(equivalentReflections[i]);
                    sc.SetProfile(this);
                    keys.Add((kc, ks));
                    result.Add(sc);
                }
            }
            // Multiplicities are adjusted for Friedel pairs once all groups are built.
            ApplyFriedelMultiplicity(result);
            return result;
        }

        /// <summary>
        /// Must run before PreCalculeWithCellInfo, because ProcessSHParameters does nothing while
        /// Laue still holds byte.MaxValue.
        /// </summary>
        public void SetLatticeAndLaue(byte lattice, byte laue, byte axisChoice)
        {
            Lattice = lattice;
            Laue = laue;
            AxisChoice = axisChoice;
        }
        /// <summary>
        /// Both carriers are ignored; only the harmonic set-up is done.
        /// </summary>
        public void PreCalculeWithCellInfo(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            ProcessSHParameters();
        }

        private void ProcessSHParameters()
        {
            // Runs only for the Jarvinen shape with an SHParameters child and a known Laue group.
            if (sh is null || shPar is null || Laue == byte.MaxValue)
                return;
            sh.SetSymmetry(Laue, Lattice, AxisChoice);
            // On failure ret.Object, when present, holds an (index, maximum) pair that is used to
            // build the message; otherwise both stay 0.
            var ret = sh.ProcessIndexFromLaue(shPar.CountParameters);
            if (!ret.Success)
            {
                int index = 0, maximum = 0;
                if (ret.Object is not null)
                    (index, maximum) = ((int, int))ret.Object;
                string erroMsg = $"Spherical harmonic for Laue group \"{Math.DiffractionMethods.GetLaueString(Laue)}\" of order {maximum} must have {index - 1} parameters";
                pools.ErrorsWrite(Line, 1132, ObjectClass, erroMsg);
                return;
            }
        }

        private Node[] EsdNodes(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            // The list starts with main, Width, Tau and KSphere nodes, and the SHParameters nodes
            // are appended after their ESD nodes are computed. 4 is only the initial capacity.
            int nPars = 4;
            List<Node> result = new List<Node>(nPars) { nMainMStruct, nWidth, nTau, nKSphere };
            if (shPar is not null)
            {
                shPar.CalculeAllESDNode(carrierCalc, carrierRef);
                List<Node> ns = shPar.GetNodeParameters();
                if (ns is not null)
                    result.AddRange(ns);
            }
            return result.ToArray();
        }

        // Evaluates slot k of the shape results on a scratch ProfileInfo,
        // so this profile's own info is never touched.
        private double ShapeC(int k, CarrierToCalcule carrierCalc, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            // xPeak, IndexLambda and HKL are copied so the scratch calculation sees the same peak.
            // C has three slots for indexes 0 to 2.
            var info0 = new ProfileInfo(this) { C = new double[3], xPeak = info.xPeak, IndexLambda = info.IndexLambda, HKL = info.HKL };
            CalculeMStructureShape(carrierCalc, carrierPha, carrierRef, info0);
            return info0.C[k];
        }

        /// <summary>
        /// Family and harmonic shapes define no real size and return NaNs.
        /// </summary>
        public (double, double) GetSize(ProfileInfo info, CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef)
        {
            if (info is null) return (double.NaN, double.NaN);
            switch (Shape)
            {
                case EnumeratorProperty.Ellipsoidal:
                case EnumeratorProperty.MarchDollase:
                case EnumeratorProperty.JarvinenSH:
                    return (double.NaN, double.NaN);
            }
            // C[2] holds the real size computed during calculation.
            double mean = info.C[2];
            if (double.IsNaN(mean)) return (double.NaN, double.NaN);
            var carrierCalc = carrierExp.carrierCalc;
            // The lambda recomputes the real size on a fresh scratch info, which lets the
            // central-difference routine re-evaluate it as each node in EsdNodes changes.
            double esd = CalculeEsdByCentralDifference(() => ShapeC(2, carrierCalc, carrierPha, carrierRef, info), carrierCalc, carrierRef, EsdNodes(carrierCalc, carrierRef));
            return (mean, esd);
        }

        /// <summary>
        /// Works for every shape with a non-NaN apparent size, using slot 0 in place of slot 2.
        /// </summary>
        public (double, double) GetApparentSize(ProfileInfo info, CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef)
        {
            if (info is null) return (double.NaN, double.NaN);
            double mean = info.C[0];
            if (double.IsNaN(mean)) return (double.NaN, double.NaN);
            var carrierCalc = carrierExp.carrierCalc;
            double esd = CalculeEsdByCentralDifference(() => ShapeC(0, carrierCalc, carrierPha, carrierRef, info), carrierCalc, carrierRef, EsdNodes(carrierCalc, carrierRef));
            return (mean, esd);
        }

        /// <summary>
        /// Returns up to two maps: a real crystallite radius and an apparent size, each a function
        /// of (theta, phi). If sh is null it is created and given the supplied symmetry, since both
        /// maps receive sh through SetLatticeInfo. A map is left out when its function stays null.
        /// </summary>
        public Results3DData[] GetResults3DData(CarrierToCalcule carrierCalc, Math.Matrix.iMatrix G, Math.Matrix.iMatrix GS, byte lattice, byte axisChoice, byte laue)
        {
            if (sh is null)
            {
                sh = new SHJarvinen();
                sh.SetSymmetry(laue, lattice, axisChoice);
            }
            List<Results3DData> list = new List<Results3DData>();
            // Parameter 0 is the height for Cylinder, Cuboid and SandwichBox; it is NaN when no
            // parameters exist.
            double cylinderH = (dParameters is not null && dParameters.Length > 0) ? dParameters[0] : double.NaN;
            double cylinderW = dWidth;
            // Crystallite frame shared by the real-size and apparent-size maps.
            CrystalliteFrame frame = null;
            Func<double, double, double> fReal = null;
            switch (Shape)
            {
                case EnumeratorProperty.Sphere:
                    // Real map for a sphere is the constant radius, half of the stored diameter.
                    fReal = (double theta, double phi) => SphereDiameterOrStrain / 2;
                    break;
                case EnumeratorProperty.Cylinder:
                    // Radius of the cylinder along each direction of the crystallite frame.
                    frame = CrystalliteFrame.TryCreate(Direction, null, G, lattice);
                    if (frame != null && cylinderH > 0 && cylinderW > 0)
                    {
                        var fr = frame;
                        fReal = (double theta, double phi) =>
                        {
                            var (uk, vk, wk) = fr.Components(theta, phi);
                            return VoigtianSizeDistributionMath.ShapeRadius(EnumeratorProperty.Cylinder, cylinderW / 2, cylinderW / 2, cylinderH / 2, uk, vk, wk);
                        };
                    }
                    break;
                case EnumeratorProperty.Cuboid:
                case EnumeratorProperty.SandwichBox:
                    // Radius along the crystallite's own axes (Direction = height, SecondDirection = cuboid edges).
                    frame = CrystalliteFrame.TryCreate(Direction, Shape == EnumeratorProperty.Cuboid ? SecondDirection : null, G, lattice);
                    if (frame != null && cylinderH > 0 && cylinderW > 0)
                    {
                        // Copies go into locals so each lambda keeps the frame and shape it was
                        // built with.
                        var fh = frame; var sh0 = Shape;
                        fReal = (double theta, double phi) =>
                        {
                            var (uk, vk, wk) = fh.Components(theta, phi);
                            return VoigtianSizeDistributionMath.ShapeRadius(sh0, cylinderW / 2, cylinderW / 2, cylinderH / 2, uk, vk, wk);
                        };
                    }
                    break;
            }
            if (fReal != null)
            {
                Results3DData real = new Results3DData(fReal) { Label = $"{nameof(VoigtianSize)} Real", Description = $"{nameof(VoigtianSize)}. Mean real size. Shape {Shape}",
                    TypeData = Data3DType.Real, Quantity = Results3DQuantity.CrystalliteRadius };
                real.SetLatticeInfo(G, lattice, axisChoice, sh);
                list.Add(real);
            }
            Func<double, double, double> f = null;
            switch (Shape)
            {
                case EnumeratorProperty.Sphere:
                    // Apparent sphere size is constant: diameter divided by KSphere, as in
                    // CalculeMStructureShape.
                    f = (double theta, double phi) => SphereDiameterOrStrain / dKSphere;
                    break;
                case EnumeratorProperty.Cylinder:
                    // Apparent length of the cylinder for the polar angle to its axis.
                    if (frame != null && cylinderH > 0 && cylinderW > 0)
                    {
                        var fa = frame;
                        f = (double theta, double phi) =>
                        {
                            // Only the polar cosine is used, because the cylinder's apparent
                            // length depends on its tilt from the axis alone.
                            var (cosPhi, _, _, _) = fa.OrientationAngles(theta, phi);
                            return VoigtianSizeDistributionMath.RevolutionApparentLength(EnumeratorProperty.Cylinder, cylinderH, cylinderW, cosPhi);
                        };
                    }
                    break;
                case EnumeratorProperty.Cuboid:
                case EnumeratorProperty.SandwichBox:
                    // Volume-weighted apparent length along the crystallite's own axes.
                    if (frame != null && cylinderH > 0 && cylinderW > 0)
                    {
                        var fa = frame;
                        var sh0 = Shape;
                        f = (double theta, double phi) =>
                        {
                            var (cosPhi, sinPhi, cosTheta, sinTheta) = fa.OrientationAngles(theta, phi);
                            // Uses the same routine as CalculeRealShapeSizes, keeping only D.
                            return RealShapeLengths(sh0, cylinderH, cylinderW, cosPhi, sinPhi, cosTheta, sinTheta).D;
                        };
                    }
                    break;
                case EnumeratorProperty.Ellipsoidal:
                case EnumeratorProperty.MarchDollase:
                    // Direction is converted once to a Cartesian axis, and the lambda captures
                    // that axis.
                    double[] axis = CrystallographyMethods.PointFromLatticeToCartesian(Direction.ToDouble(), G, lattice);
                    f = (double theta, double phi) => SphericalFunctionApparent(theta, phi, axis[0], axis[1], axis[2], carrierCalc);
                    break;
                case EnumeratorProperty.JarvinenSH:
                    double[] pSH = shPar.GetdParameters(carrierCalc, null);
                    if (pSH is null || pSH.Length == 0) break;
                    // Cloning means that writing Size into slot 0 leaves the array returned by
                    // SHParameters unchanged.
                    double[] cs = (double[])pSH.Clone();
                    cs[0] = dParameters[0];
                    var shLocal = sh;
                    // The harmonic is evaluated from cos(theta) and phi directly, with the
                    // captured coefficients.
                    f = (double theta, double phi) => shLocal.CalculeSHFromAngles(System.Math.Cos(theta), phi, cs, 0);
                    break;    
            }
            if (f != null)
            {
                Results3DData apparent = new Results3DData(f) { Label = $"{nameof(VoigtianSize)} Apparent", Description = $"{nameof(VoigtianSize)}. Apparent mean size. Shape {Shape}",
                    TypeData = Data3DType.Apparent, Quantity = Results3DQuantity.ApparentSize };
                apparent.SetLatticeInfo(G, lattice, axisChoice, sh);
                list.Add(apparent);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Gives the apparent size of the Ellipsoidal and MarchDollase families along (theta, phi),
        /// and NaN for other shapes.
        /// </summary>
        private double SphericalFunctionApparent(double theta, double phi, double xDir, double yDir, double zDir, CarrierToCalcule carrierCalc)
        {
            switch (Shape)
            {
                case EnumeratorProperty.Ellipsoidal: case EnumeratorProperty.MarchDollase:
                    // Cosine of the angle between this direction and the family axis.
                    double x = BaseLibrary.Math.MathMethods.XFromPointSpherical(1, theta, phi);
                    double y = BaseLibrary.Math.MathMethods.YFromPointSpherical(1, theta, phi);
                    double z = BaseLibrary.Math.MathMethods.ZFromPointSpherical(1, theta);
                    double cosPhi = BaseLibrary.Math.MathMethods.CosPhi2Directions(x, y, z, xDir, yDir, zDir);
                    double tau = double.NaN;
                    double shapeValue = double.NaN;
                    // A NaN dTau falls back to evaluating the Tau node against the calculation
                    // carrier.
                    if (double.IsNaN(dTau))
                    {
                        tau = pools.EvaluateNode(nTau, carrierCalc);
                        if (double.IsNaN(tau)) shapeValue = double.NaN;
                    }
                    else tau = dTau;
                    // MarchDollase takes tau^(2/9), for example tau 512 gives 4. Both families
                    // scale the shape factor by Width.
                    if (Shape == EnumeratorProperty.MarchDollase)
                        shapeValue = Math.DiffractionMethods.MarchDollaseEquation(cosPhi, System.Math.Pow(tau, 2d / 9d)) * dWidth;
                    else
                        shapeValue = Math.DiffractionMethods.EllipsoidalEquation(cosPhi, tau) * dWidth;
                    return shapeValue;
            }
            return double.NaN;
        }
    }
}
