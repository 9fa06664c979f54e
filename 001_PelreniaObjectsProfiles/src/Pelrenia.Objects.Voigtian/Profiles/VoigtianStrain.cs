/*
 * Models Voigt peak broadening from microstrain. The static tables declare the parameters (strain
 * and eta, or strain, eta and k), the properties, their bounds and their allowed values, and the
 * base class reads them through the overriding properties. Child slot 1 takes at most one Lanvono
 * coefficient object, and VerifyProcess checks that it is present exactly when the shape is
 * StrainLanvono. For each reflection, CalculeMStructureShape sets C[2] from the shape and sets
 * C[0] to four times C[2]. GetStrainMax and GetStrainRMS report C[2] with an ESD, and
 * GetResults3DData builds a strain surface for the sphere and ellipsoidal shapes.
 */
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects.ObjectsBase;

using BaseLibrary.Math;
using System;
using System.Collections.Generic;
using System.Globalization;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects;
using Pelrenia.Results;

namespace Pelrenia.Objects.Profiles
{
    public class VoigtianStrain : VoigtianMStructBase, IStrainProfile, I3DImage
    {
        /// <summary>
        /// There are two parameter layouts, two decimals or three, and they line up by index with
        /// the names in _parameterIdentifier.
        /// </summary>
        private static readonly PropertyType[][] _parametersType = [[PropertyType.Decimal, PropertyType.Decimal], [PropertyType.Decimal, PropertyType.Decimal, PropertyType.Decimal]];
        /// <summary>
        /// In both layouts, parameter 0 (the strain) has a lower bound of 0.
        /// </summary>
        private static (int, object, bool)[][] _parameterMin = [[(0, 0d, false)], [(0, 0d, false)]];
        /// <summary>
        /// This field is never assigned in the class, so ParameterMax returns null.
        /// </summary>
        private static (int, object, bool)[][] _parameterMax;
        private static string[][] _parameterIdentifier = [["Strain", "eta"], ["Strain", "eta", "k"]];
        /// <summary>
        /// Each property type lines up by index with _propertyNames: Radiation is a string, Shape
        /// an enumerator, Direction an integer array, and Width and Tau are decimals.
        /// </summary>
        private static readonly PropertyType[] _propertiesType = [PropertyType.String, PropertyType.Enumerator, PropertyType.ArrayInteger, PropertyType.Decimal, PropertyType.Decimal];
        private static string[] _propertyNames = ["Radiation", "Shape", "Direction", "Width", "Tau"];
        private static (int, object)[] _propertyDefault;
        /// <summary>
        /// Width (index 3) and Tau (index 4) both have a lower bound of 0.
        /// </summary>
        private static (int, object, bool)[] _propertyMin = [(3, 0.0, false), (4, 0.0, false)];
        private static EnumeratorProperty[] shapeEnum = [EnumeratorProperty.Sphere, EnumeratorProperty.Ellipsoidal, EnumeratorProperty.StrainLanvono];
        private static int[] directionLength = [3];
        /// <summary>
        /// Entries are keyed by property index: Shape (1) is limited to shapeEnum, and Direction
        /// (2) must have length 3.
        /// </summary>
        private static (int, object)[] _propertyPossibilities = [(1, shapeEnum), (2, directionLength)];

        protected override PropertyType[][] ParametersType
        {
            get { return VoigtianStrain._parametersType; }
        }

        protected override (int, object, bool)[][] ParameterMin
        {
            get { return VoigtianStrain._parameterMin; }
        }

        protected override (int, object, bool)[][] ParameterMax
        {
            get { return VoigtianStrain._parameterMax; }
        }

        protected override string[][] ParametersIdentifier
        {
            get { return VoigtianStrain._parameterIdentifier; }
        }

        protected override PropertyType[] PropertiesType
        {
            get { return VoigtianStrain._propertiesType; }
        }

        protected override string[] PropertyNames
        {
            get { return VoigtianStrain._propertyNames; }
        }

        protected override (int, object)[] PropertyDefault
        {
            get { return VoigtianStrain._propertyDefault; }
        }

        protected override (int, object, bool)[] PropertyMin
        {
            get { return VoigtianStrain._propertyMin; }
        }

        protected override (int, object)[] PropertyPossibilities
        {
            get { return VoigtianStrain._propertyPossibilities; }
        }

        protected override int TotalChildren
        {
            // There are two child slots, and slot 1 holds the Lanvono coefficients read through
            // lanvonoPar.
            get { return 2; }
        }

        /// <summary>
        /// Lanvono anisotropic-strain parameters (optional; LanvonoParameters object). Present only for Lanvono shape.
        /// </summary>
        protected LanvonoParameters lanvonoPar
        {
            // The `as` cast yields null when slot 1 is empty or holds another type.
            get { return (Children[1]) as LanvonoParameters; }
            private set { Children[1] = value; }
        }


        public VoigtianStrain(ObjectFields fields, ProfileLevel level) : base(fields, level) { }

        public override int CountShapeKeyExtras
        {
            get
            {
                int c = base.CountShapeKeyExtras;
                // The length check guards against a Children array shorter than two; with no
                // Lanvono child, nothing is added to the base count.
                LanvonoParameters? p = (Children?.Length > 1) ? Children[1] as LanvonoParameters : null;
                return c + (p?.ShapeKeyCount ?? 0);
            }
        }

        public override bool TryWriteShapeKeyExtras(Span<double> key, ref int k)
        {
            // The base extras are written first so that the Lanvono key follows them at k, in the
            // same order CountShapeKeyExtras counts them; the result is the AND of both writes.
            bool overflow = base.TryWriteShapeKeyExtras(key, ref k);
            if ((Children?.Length > 1) && Children[1] is LanvonoParameters p)
                overflow &= p.TryWriteShapeKey(key, ref k);
            return overflow;
        }

        protected override bool ProcessChildren(ObjectFields field)
        {
            // Fields claimed by the base class are not examined here.
            if (base.ProcessChildren(field)) { return true; }

            var upper = field.ObjectClass.ToUpperInvariant();
            // Both object class names are accepted, and the comparison ignores case because the
            // name is upper-cased first.
            if (upper == "POPAPARAMETERS" || upper == "LANVONOPARAMETERS")
            {
                // The counter grows on every matching field, so only the first one creates or
                // updates the child.
                CountChildren[1]++;
                if (CountChildren[1] == 1)
                {
                    if (lanvonoPar == null) { lanvonoPar = new LanvonoParameters(field); }
                    else { lanvonoPar.Update(field); }
                }
                else
                {
                    // A second or later occurrence is reported as error 1160 and otherwise
                    // ignored, but the method still returns true, so the field counts as consumed.
                    pools.ErrorsWrite(field.Line, 1160, field.ObjectClass, "");
                }
                return true;
            }
            return false;
        }

        protected override void VerifyProcess()
        {
            base.VerifyProcess();
            // Lanvono shape requires LanvonoParameters object (cross-check).
            if (Shape == EnumeratorProperty.StrainLanvono)
            {
                // The StrainLanvono shape requires a child with at least one coefficient; any
                // other shape that has a child is reported as error 1144.
                if (lanvonoPar == null || lanvonoPar.CountParameters < 1)
                    pools.ErrorsWrite(Line, 1143, ObjectClass, "LanvonoParameters object must be assigned for the Lanvono shape");
            }
            else if (lanvonoPar != null)
            {
                pools.ErrorsWrite(Line, 1144, ObjectClass, "LanvonoParameters object can only be assigned for the Lanvono shape");
            }
        }

        protected override void CalculeShape()
        {
            // Only Sphere caches a value here, copying the strain parameter. The other shapes
            // compute their value per reflection in CalculeMStructureShape.
            switch (Shape)
            {
                case EnumeratorProperty.Sphere:
                    SphereDiameterOrStrain = dParameters![0];
                    break;
            }
        }

        protected override void CalculeMStructureShape(CarrierToCalcule carrierCalc, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            // When the run is cancelled, info.C is left unchanged.
            if (pools.IsCancel) { return; }

            switch(Shape)
            {
                case EnumeratorProperty.Sphere:
                    // For example, a strain of 0.002 gives C[2] = 0.002 and C[0] = 0.008.
                    info.C![0] = SphereDiameterOrStrain * 4.0;
                    info.C![2] = SphereDiameterOrStrain;
                    break;
                case EnumeratorProperty.Ellipsoidal:
                    info.C![2] = CalculeEllipsoidal(carrierPha, carrierRef);
                    info.C![0] = 4.0 * info.C![2];
                    break;
                case EnumeratorProperty.StrainLanvono:
                    // CalculeLanvono can return NaN, which then also makes C[0] NaN.
                    info.C![2] = CalculeLanvono(carrierCalc, carrierPha, carrierRef);
                    info.C![0] = 4.0 * info.C![2];
                    break;
                // This case uses the same ellipsoidal calculation as Ellipsoidal.
                case EnumeratorProperty.sphene:
                    info.C![2] = CalculeEllipsoidal(carrierPha, carrierRef);
                    info.C![0] = 4.0 * info.C![2];
                    break;
            }
        }

        protected override void CalculeHFromMStructure(ProfileInfo info, double Lambda)
        {
            // The width comes from the strain coefficients already stored in info, using the given
            // wavelength.
            CalculeHFromStrain(in info, Lambda);
        }

        /// <summary>
        /// Lanvono anisotropic strain: the first parameter times the anisotropy factor of the
        /// reflection computed from the Lanvono coefficients (es) of the Laue group.
        /// NaN when the data are missing or the number of coefficients does not match the Laue group.
        /// </summary>
        private double CalculeLanvono(CarrierToCalcule carrierCalc, CarrierPhase carrierPha, CarrierReflection carrierRef)
        {
            // Missing input returns NaN without writing an error.
            if (carrierRef?.HKL == null || lanvonoPar == null || dParameters == null || dParameters.Length < 1) return double.NaN;
            int np = DislocationMethods.AmountParameterLanvono(carrierPha.Laue);
            // When np is 255 or the coefficient count differs from np, error 1132 is written and
            // the result is NaN.
            if (np == 255 || lanvonoPar.CountParameters != np)
            {
                pools.ErrorsWrite(Line, 1132, ObjectClass, $"\"{DiffractionMethods.GetLaueString(carrierPha.Laue)}\" Laue group requires {np} Lanvono anisotropy coefficients (es) in LanvonoParameters; got {lanvonoPar.CountParameters}");
                return double.NaN;
            }
            double[] es = lanvonoPar.GetEs(carrierCalc, carrierRef);
            double g = DislocationMethods.LanvonoStrainAnisotropyFactor(carrierRef.HKL, es, carrierPha.Laue, carrierPha.AxisChoice, carrierRef.d, carrierPha.A);
            // For example, a strain of 0.001 and a factor g of 1.5 give 0.0015.
            return dParameters[0] * g;
        }

        protected override void VerifyInfo(ProfileInfo info)
        {
            // A NaN C[0] fails the ≤ 0 test, so only a zero or negative value raises error 2220.
            // The error carries the main node plus the width node, or the tau node when width is
            // absent.
            if (info.C![0] <= 0)
            {
                List<Node> nodes = new List<Node>();
                nodes.Add(nMainMStruct!);
                if (nWidth != null) nodes.Add(nWidth);
                else if (nTau != null) nodes.Add(nTau);

                pools.AddErrorNode(TerminalLevel, Line, 2220, ObjectClass,
                    string.Create(CultureInfo.InvariantCulture,
                    $"Microstructure parameter must be more than zero (exlcuding): Current {info.C[0]:G4} for {info.PeakToString()}"), nodes, false);
            }
            // The base checks run whether or not error 2220 was raised.
            base.VerifyInfo(info);
        }

        /// <summary>
        /// Nodes used for the ESD of the microstructure: main parameter, width, tau and the Lanvono coefficients.
        /// </summary>
        private Pelrenia.Math.Nodes.Node[] EsdNodes(CarrierToCalcule? carrierCalc, CarrierReflection? carrierRef)
        {
            // The main, width and tau nodes always come first. The Lanvono nodes are appended
            // after their ESDs have been calculated.
            var list = new List<Node> { nMainMStruct!, nWidth!, nTau! };
            if (lanvonoPar != null)
            {
                lanvonoPar.CalculeAllESDNode(carrierCalc!, carrierRef!, null);
                var pListNodes = lanvonoPar.GetNodeParameters();
                if (pListNodes != null)
                    list.AddRange(pListNodes);
            }
            return list.ToArray();
        }

        /// <summary>Computes c[2] for the current parameter values.</summary>
        private double ShapeStrain(
            CarrierToCalcule? carrierCalc,
            CarrierPhase? carrierPha,
            CarrierReflection? carrierRef, ProfileInfo info)
        {
            // A scratch ProfileInfo lets the repeated evaluations leave the caller's C untouched;
            // it copies the peak position, wavelength index and HKL.
            var infoEsd = new ProfileInfo(this)
            {
                C = new double[3],
                xPeak = info.xPeak,
                IndexLambda = info.IndexLambda,
                HKL = info.HKL,
            };
            CalculeMStructureShape(carrierCalc!, carrierPha!, carrierRef!, infoEsd);
            return infoEsd.C![2];
        }

        public (double, double) GetStrainRMS(ProfileInfo? info, CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef)
        {
            //Verify peak shape
            if (info == null || info.eta >= 1.0e-06)
            {
                return (double.NaN, double.NaN);
            }

            var (value, esd) = GetStrainMax(info, carrierExp, carrierPha, carrierRef);
            // The factor converts the maximum to an RMS value; for example, 0.002 becomes about
            // 0.0015958, and the ESD is scaled the same way.
            double factor = 0.7978845608028654; //sqrt(2/pi())
            return (value * factor, esd * factor);
        }

        public (double, double) GetStrainMax(ProfileInfo? info, CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef)
        {
            if (info == null) { return (double.NaN, double.NaN); }

            // The value is the C[2] already stored in info; a NaN there returns NaN for both the
            // value and the ESD.
            double value = info.C![2];
            if (double.IsNaN(value)) { return (double.NaN, double.NaN); }
            CarrierToCalcule? carrierCalc = carrierExp.carrierCalc;

            // The ESD comes from central differences of ShapeStrain taken over the nodes from
            // EsdNodes. Each evaluation recomputes C[2] on a scratch info.
            double esd = CalculeEsdByCentralDifference(
                () => ShapeStrain(carrierCalc, carrierPha, carrierRef, info),
                carrierCalc, carrierRef, EsdNodes(carrierCalc, carrierRef));

            return (value, esd);
        }

        public Results3DData[] GetResults3DData(CarrierToCalcule carrierCalc, iMatrix G, iMatrix GS, Byte lattice, Byte axisChoice, Byte laue)
        {
            // The harmonics object is created once, with the symmetry of the first call, and is
            // reused on later calls.
            if (sh == null)
            {
                sh = new SHJarvinen();
                sh.SetSymmetry(laue, lattice, axisChoice);
            }

            var lResults = new List<Results3DData>();

            Func<double, double, double>? fpx = null;

            switch(Shape)
            {
                case EnumeratorProperty.Ellipsoidal:
                    // The Direction is converted to Cartesian through G. The function takes the
                    // cosine between the (theta, phi) direction and that axis, applies the
                    // ellipsoidal equation with tau, and scales the result by the width.
                    double[] axis = CrystallographyMethods.PointFromLatticeToCartesian(Direction!.ToDouble(), G, lattice);
                    fpx = (theta, phi) =>
                    {
                        return DiffractionMethods.EllipsoidalEquation(MathMethods.CosPhi2Directions(MathMethods.XFromPointSpherical(1, theta, phi), MathMethods.YFromPointSpherical(1, theta, phi), MathMethods.ZFromPointSpherical(1, theta), axis[0], axis[1], axis[2]), dTau) * dWidth;
                    };
                    break;
                case EnumeratorProperty.Sphere:
                    fpx = (theta, phi) =>
                    {
                        // The sphere surface is a constant radius equal to the cached strain.
                        return SphereDiameterOrStrain;
                    };
                    break;
            }

            // For StrainLanvono, no surface is built and the array returned is empty.
            if (fpx != null)
            {
                var pResult = new Results3DData(fpx) { Quantity = Results3DQuantity.Strain };
                pResult.Label = nameof(VoigtianStrain);
                pResult.Description = $"{nameof(VoigtianStrain)}. Mean strain. Shape {Shape}";
                pResult.TypeData = Pelrenia.Results.ResultsEnumerators.Data3DType.Profile;
                pResult.SetLatticeInfo(G, lattice, axisChoice, sh);

                lResults.Add(pResult);
            }
            return lResults.ToArray();
        }

        public double SphericalFunction(double theta, double phi, double thetaDirection, double phiDirection, double h, double diameter)
        {
            // Every shape except ellips3d returns NaN; ellips3d returns the CylinderRadius value.
            if (Shape == EnumeratorProperty.ellips3d)
            {
                return BaseLibrary.Math.Functions.CylinderRadius(h, diameter, theta, phi, thetaDirection, phiDirection);
            }
            return double.NaN;
        }
    }
}
