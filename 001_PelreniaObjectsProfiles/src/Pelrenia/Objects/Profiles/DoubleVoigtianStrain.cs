/*
 * Computes strain broadening for one reflection. Two strains, maxstrain and rmsstrain, feed
 * DoubleVoigtMath.StrainComponentFwhms, which returns a Gaussian and a Lorentzian FWHM at the
 * peak. When a shape is selected, the maximum strain is first replaced by a direction-dependent
 * value, and the rms strain keeps its ratio to it. PreCalcule checks the rms/max relation once per
 * setup. CalculeH runs per reflection, fills info.HPartial and then info.C, which GetStrainMax and
 * GetStrainRMS read back. Their ESDs come from a central difference that reruns CalculeH on a
 * scratch ProfileInfo.
 */
using System.Collections.Generic;
using BaseLibrary.Math;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.AllCarriers;

namespace Pelrenia.Objects.Profiles
{
    /// <summary>
    /// Double-Voigt phenomenological <b>strain-broadening</b> profile, parameterised by the maximum strain
    /// <c>maxstrain</c> and the r.m.s. strain <c>rmsstrain</c>. The Gaussian and Lorentzian strain FWHMs are
    /// returned as <c>HPartial</c>. When a shape is selected, both strains are scaled by a directional factor
    /// (spherical harmonics, Lanvono anisotropy coefficients, or an ellipsoidal / March–Dollase law in tau).
    /// </summary>
    public class DoubleVoigtianStrain : DoubleVoigtianMStructBase, IStrainProfile
    {
        /// <summary>
        /// Relative slack on the rms cap, so an rmsstrain equal to sqrt(2/pi)*maxstrain up to
        /// rounding is not reported as an error.
        /// </summary>
        private const double StrainDomainTolerance = 1e-9;

        /// <summary>
        /// A single parameter form with two decimals: index 0 is maxstrain and index 1 is
        /// rmsstrain, the order CalculeH reads from dParameters.
        /// </summary>
        private static readonly PropertyType[][] _parametersType =
        {
            new PropertyType[]
            {
                PropertyType.Decimal,           // Ident 0 (maxstrain)
                PropertyType.Decimal            // Ident 1 (rmsstrain)
            }
        };

        private static readonly string[][] _parameterIdentifier =
        {
            new[]
            {
                "maxstrain", "rmsstrain"
            }
        };

        /// <summary>
        /// Both strains get a minimum of 0, in line with StrainComponentFwhms returning NaN for
        /// negative strains.
        /// </summary>
        private static readonly (int, object, bool)[][] _parameterMin =
        {
            new (int, object, bool)[]
            {
                (0, 0, false),
                (1, 0, false)
            }
        };

        /// <summary>
        /// Property slots by index: 0 Shape (enumerator), 1 Direction (integer array), 2 Width and
        /// 3 Tau (decimals).
        /// </summary>
        private static readonly PropertyType[] _propertiesType =
        {
            PropertyType.Enumerator,
            PropertyType.ArrayInteger,
            PropertyType.Decimal,
            PropertyType.Decimal
        };

        private static readonly string[] _propertyNames =
        {
            "Shape", "Direction", "Width", "Tau"
        };

        /// <summary>
        /// Width (index 2) and Tau (index 3) get a minimum of 0; DirectionFactor still rejects a
        /// Tau of exactly 0.
        /// </summary>
        private static readonly (int, object, bool)[] _propertyMin =
        {
            (2, 0, false), (3, 0, false)
        };

        private static readonly (int, object)[] _propertyDefault =
        {
        };

        private static readonly EnumeratorProperty[] shapeEnum = new[] { EnumeratorProperty.None, EnumeratorProperty.Gaussian, EnumeratorProperty.Lorentzian, EnumeratorProperty.pseudoVoigt, EnumeratorProperty.Uniaxial, EnumeratorProperty.Triaxial };
        private static readonly int[] directionLength = { 0, 0, 1, 3, 0, 2 };

        protected override PropertyType[][] ParametersType => _parametersType;
        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;

        protected override PropertyType[] PropertiesType => _propertiesType;
        protected override string[] PropertyNames => _propertyNames;
        protected override (int, object, bool)[] PropertyMin => _propertyMin;
        protected override (int, object)[] PropertyDefault => _propertyDefault;
        protected override (int, object)[] PropertyPossibilities => _propertyPossibilities;

        /// <summary>
        /// Restricts Shape (property 0) to these values; each value other than None has a matching
        /// case in DirectionFactor.
        /// </summary>
        private static readonly (int, object)[] _propertyPossibilities =
        {
            (0, new[]
            {
                EnumeratorProperty.None, EnumeratorProperty.Sphere, EnumeratorProperty.Ellipsoidal,
                EnumeratorProperty.Jarvinen, EnumeratorProperty.Lanvono, EnumeratorProperty.MarchDollase
            })
        };

        public DoubleVoigtianStrain(ObjectFields fields, ProfileLevel level) : base(fields, level) { }

        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            base.PreCalcule(carrierCalc, carrierRef);

            // Without two parameter values there is nothing to check.
            if (pools.IsCancel || dParameters is null || dParameters.Length < 2)
                return;

            double maxStrain = dParameters[0];
            double rmsStrain = dParameters[1];

            // The cap sqrt(2/pi)*maxStrain is the point where the Voigt breadth 4*max equals the
            // Gaussian breadth 2*sqrt(2pi)*rms, so CauchyBreadth drops to 0. Example: maxStrain
            // 0.001 gives a cap of about 0.000798, and rmsstrain 0.0008 is reported.
            double rmsCap = DoubleVoigtMath.SqrtTwoOverPi * maxStrain;

            if (maxStrain > 0d && !double.IsNaN(rmsStrain) && rmsStrain > rmsCap * (1d + StrainDomainTolerance))
                pools.AddErrorNode(TerminalLevel, Line, 2220, ObjectClass,
                    string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"rmsstrain is too large for the double-Voigt strain method: it must not exceed " +
                        $"sqrt(2/pi)*maxstrain = {rmsCap:G4} (the Cauchy component would be negative: " +
                        $"reduce rmsstrain or increase maxstrain)"), Parameters[1].ValueDecimal);
        }

        /// <summary>
        /// Gaussian and Lorentzian strain FWHMs at the peak position, with the effective
        /// (maxStrain, rmsStrain) stored in <c>info.C</c>.
        /// </summary>
        protected override void CalculeH(CarrierExperimental carrierExp, CarrierPhase carrierPha,
            CarrierReflection carrierRef, ProfileInfo info)
        {
            if (pools.IsCancel)
                return;

            // The output arrays are reallocated only when missing or the wrong length, so a reused
            // ProfileInfo keeps its arrays.
            if (info.HPartial is null || info.HPartial.Length != 2)
                info.HPartial = new double[2];

            if (info.C is null || info.C.Length != 3)
                info.C = new double[3];

            // Missing parameters set every output to NaN rather than leaving values from an
            // earlier reflection.
            if (dParameters is null || dParameters.Length < 2)
            {
                info.HPartial[0] = info.HPartial[1] = double.NaN;
                info.H = double.NaN;
                info.C[0] = info.C[1] = info.C[2] = double.NaN;
                return;
            }

            double maxStrain = dParameters[0];
            double rmsStrain = dParameters[1];

            if (IsShaped)
            {
                // The directional value replaces maxStrain itself, not just a factor on it. A NaN
                // result, such as an unknown shape or Tau <= 0, sets all outputs to NaN.
                double shapeFactor = DirectionFactor(carrierExp.carrierCalc, carrierPha, carrierRef, maxStrain);
                if (double.IsNaN(shapeFactor))
                {
                    info.HPartial[0] = info.HPartial[1] = double.NaN;
                    info.H = double.NaN;
                    info.C[0] = info.C[1] = info.C[2] = double.NaN;
                    return;
                }
                // Keeps the rms/max ratio: max 0.002 and rms 0.001 give frms 0.5, so a shaped max
                // of 0.003 gives rms 0.0015. A zero maxStrain forces rms to 0.
                double frms = maxStrain != 0d ? rmsStrain / maxStrain : 0d;
                maxStrain = shapeFactor;
                rmsStrain = shapeFactor * frms;
            }

            // Half of xPeak is used, so the tangent is of the Bragg angle when xPeak is 2θ.
            double tanPeak = System.Math.Tan(MathMethods.Radians(info.xPeak / 2d));
            (double xg, double xp) = DoubleVoigtMath.StrainComponentFwhms(maxStrain, rmsStrain, tanPeak);

            info.HPartial[0] = xg;  // Gaussian-strain FWHM
            info.HPartial[1] = xp;  // Lorentzian-strain FWHM
            // HPartial must hold both components before this call, which builds the combined width
            // from them.
            VoigtianMethods.CalculeHEtaFromVoigtComponents(info);

            // Expose the effective (maxStrain, rmsStrain) for the reported strain values
            info.C[0] = maxStrain;
            // Reported reads C[0] as the maximum strain and C[1] as the rms strain, both after
            // shaping.
            info.C[1] = rmsStrain;
            info.C[2] = maxStrain;
        }


        /// <summary>
        /// Returns the shaped maximum strain for the current Shape, or NaN when it cannot be
        /// formed.
        /// </summary>
        private double DirectionFactor(CarrierToCalcule carrierCalc, CarrierPhase carrierPha,
            CarrierReflection carrierRef, double maxStrain)
        {
            switch (Shape)
            {
                case EnumeratorProperty.Sphere:
                    // Sphere is isotropic, so the strain passes through unchanged.
                    return maxStrain;
                case EnumeratorProperty.Jarvinen:
                    // Spherical-harmonics factor
                    double shValue = CalculeSHValue(carrierCalc, carrierPha, carrierRef, 1d);
                    // The spherical-harmonics value is taken with unit scale, then multiplied by
                    // maxStrain.
                    if (!double.IsNaN(shValue))
                        return maxStrain * shValue;
                    return double.NaN;
                case EnumeratorProperty.Lanvono:
                    return CalculeLanvono(carrierCalc, carrierPha, carrierRef, maxStrain);
                case EnumeratorProperty.Ellipsoidal:
                case EnumeratorProperty.MarchDollase:
                    // Ellipsoidal or March-Dollase law in tau at the reflection's cos(phi)
                    if (double.IsNaN(dTau) || dTau <= 0d)
                        return double.NaN;
                    double cosPhi = CosPhiOf(carrierPha, carrierRef);
                    if (double.IsNaN(cosPhi))
                        return double.NaN;
                    // Tau multiplies the strain directly. March-Dollase receives tau^(2/9), so tau
                    // 8 gives about 1.587, while Ellipsoidal receives tau itself.
                    double scaled = dTau * maxStrain;
                    if (Shape != EnumeratorProperty.MarchDollase)
                        return DiffractionMethods.EllipsoidalEquation(cosPhi, dTau) * scaled;
                    return DiffractionMethods.MarchDollaseEquation(cosPhi, System.Math.Pow(dTau, 2d / 9d)) * scaled;
                default:
                    return double.NaN;
            }
        }

        /// <summary>
        /// Scales maxStrain by the Lanvono anisotropy factor of this reflection's HKL. This needs
        /// an HKL and the Lanvono parameter set.
        /// </summary>
        private double CalculeLanvono(CarrierToCalcule carrierCalc, CarrierPhase carrierPha, CarrierReflection carrierRef, double maxStrain)
        {
            if (carrierRef?.HKL is null || lanvonoPar is null)
                return double.NaN;

            int ePar = DislocationMethods.AmountParameterLanvono(carrierPha.Laue);
            // A count of 255, or a coefficient count that differs from the Laue group's
            // requirement, logs an error and yields NaN.
            if (ePar == 255 || lanvonoPar.CountParameters != ePar)
            {
                pools.ErrorsWrite(Line, 1132, ObjectClass, $"\"{DiffractionMethods.GetLaueString(carrierPha.Laue)}\" Laue group requires {ePar} Lanvono anisotropy coefficients (es) in LanvonoParameters; got {lanvonoPar.CountParameters}");
                return double.NaN;
            }

            double[] es = lanvonoPar.GetEs(carrierCalc, carrierRef);
            double strainSq = DislocationMethods.LanvonoStrainAnisotropyFactor(carrierRef.HKL, es, carrierPha.Laue, carrierPha.AxisChoice, carrierRef.d, carrierPha.A);
            return maxStrain * strainSq;
        }

        /// <summary>
        /// Gathers every node the shaped strain depends on: the two strains, Tau, and any
        /// spherical-harmonics or Lanvono nodes. This is the set the central difference perturbs.
        /// </summary>
        private Node[] EsdNodes(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            List<Node> nodes = [Parameters?[0]?.ValueDecimal, Parameters?[1]?.ValueDecimal, nTau];

            if (shPar is not null)
            {
                // Refreshes the spherical-harmonics ESD nodes for this reflection before its node
                // list is read.
                shPar.CalculeAllESDNode(carrierCalc, carrierRef, null);
                List<Node> shNodes = shPar.GetNodeParameters();
                if (shNodes is not null)
                    nodes.AddRange(shNodes);
            }

            if (lanvonoPar is not null)
            {
                lanvonoPar.CalculeAllESDNode(carrierCalc, carrierRef, null);
                List<Node> lanvonoNodes = lanvonoPar.GetNodeParameters();
                if (lanvonoNodes is not null)
                    nodes.AddRange(lanvonoNodes);
            }

            return nodes.ToArray();
        }

        private double ShapeC(int k, CarrierExperimental carrierExp, CarrierPhase carrierPha,
            CarrierReflection carrierRef, ProfileInfo info)
        {
            // A scratch ProfileInfo carries only what CalculeH reads, so perturbed evaluations
            // never overwrite the caller's info.
            ProfileInfo probe = new ProfileInfo(this)
            {
                C = new double[3],
                HPartial = new double[2],
                xPeak = info.xPeak,
                IndexLambda = info.IndexLambda,
                HKL = info.HKL
            };
            CalculeH(carrierExp, carrierPha, carrierRef, probe);
            return probe.C[k];
        }

        private (double, double) Reported(int k, ProfileInfo info, CarrierExperimental carrierExp,
            CarrierPhase carrierPha, CarrierReflection carrierRef)
        {
            // An index beyond info.C, or a NaN stored value, gives a NaN value and ESD.
            if (info?.C is null || info.C.Length <= k)
                return (double.NaN, double.NaN);

            double value = info.C[k];
            if (double.IsNaN(value))
                return (double.NaN, double.NaN);

            CarrierToCalcule carrierCalc = carrierExp.carrierCalc;
            // The ESD is the central-difference sensitivity of C[k], recomputed through ShapeC,
            // over the nodes from EsdNodes.
            double esd = CalculeEsdByCentralDifference(() => ShapeC(k, carrierExp, carrierPha, carrierRef, info),
                carrierCalc, carrierRef, EsdNodes(carrierCalc, carrierRef));
            return (value, esd);
        }

        public (double, double) GetStrainRMS(ProfileInfo info, CarrierExperimental carrierExp,
            CarrierPhase carrierPha, CarrierReflection carrierRef)
        {
            // Index 1 of info.C holds the rms strain.
            return Reported(1, info, carrierExp, carrierPha, carrierRef);
        }

        public (double, double) GetStrainMax(ProfileInfo info, CarrierExperimental carrierExp,
            CarrierPhase carrierPha, CarrierReflection carrierRef)
        {
            // Index 0 of info.C holds the maximum strain.
            return Reported(0, info, carrierExp, carrierPha, carrierRef);
        }
    }
}
