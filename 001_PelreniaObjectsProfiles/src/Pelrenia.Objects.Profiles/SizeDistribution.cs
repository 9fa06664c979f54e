/*
 * Models crystallite-size broadening as a lognormal or gamma distribution of grain sizes, for
 * grains shaped as a sphere, cube, tetrahedron or octahedron, and works only in Fourier space.
 * PreCalcule turns the two parameters into the mu and sigma fields, then calculeMoments derives
 * the moment ratios from them. PreCalculeConv puts the shape's coefficients for the reflection
 * into info.C. CalculeProfileFT combines mu, sigma, the moments and info.C into the transform at
 * each xL. The remaining methods reuse those fields to report the mean size, a 3D size surface and
 * a size-density chart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using BaseLibrary.Math;
using Pelrenia.Basic;
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects;
using Pelrenia.Objects.AllCarriers;
using Pelrenia.Objects.ObjectsBase;
using Pelrenia.Results;
using Pelrenia.Results.ResultsEnumerators;

namespace Pelrenia.Objects.Profiles
{
    public class SizeDistribution : ProfileBase, ISizeProfile, I3DImage, IChartResults
    {
        /// <summary>
        /// Three parameter rows of two decimal values each, lined up with the three identifier rows
        /// below.
        /// </summary>
        private static PropertyType[][] _parametersType =
        {
            new[] { PropertyType.Value | PropertyType.Num | PropertyType.Decimal, PropertyType.Value | PropertyType.Num | PropertyType.Decimal },
            new[] { PropertyType.Value | PropertyType.Num | PropertyType.Decimal, PropertyType.Value | PropertyType.Num | PropertyType.Decimal },
            new[] { PropertyType.Value | PropertyType.Num | PropertyType.Decimal, PropertyType.Value | PropertyType.Num | PropertyType.Decimal },
        };

        private static string[][] _parameterIdentifier =
        {
            new [] { "dm", "ds" },
            new [] { "Dmean", "Sigma2" },
            new [] { "Dmean", "Meansigma2" },
        };

        private static (int, object, bool)[][] _parameterMin =
        {
            new (int, object, bool)[] { (0,1, false), (1,0.01, false) }, // Lognormal
            new (int, object, bool)[] { (1,1, false), (1,0.01, false) },  // Gamma
            new (int, object, bool)[] { (1,1, false), (1,0.01, false) },  // Gamma
        };

        // Shape: [0] | [1] Type:  0->LogNormal 1->Gamma [2] Use meanand standard deviation
        private static PropertyType[] _propertiesType =
        {
            PropertyType.Enum,
            PropertyType.Enum,
            PropertyType.Bool
        };

        /// <summary>
        /// The order of these names fixes the indexes that Shape, Type and MeanStandardDeviation
        /// read from Properties: 0, 1 and 2.
        /// </summary>
        private static string[] _propertyNames = { "Shape", "DistributionType", "MeanStandardDeviation" };

        /// <summary>
        /// Each entry pairs a property index with its default, matching the fallbacks used by the
        /// Shape, Type and MeanStandardDeviation getters.
        /// </summary>
        private static (int, object)[] _propertyDefault =
        {
            (0, EnumeratorProperty.Spherical),
            (1, EnumeratorProperty.LogNormal),
            (2, true)
        };

        // Property 0:    0->Spherical 1->Cube 2->Tetrahedron 3->Octahedron
        // Property 1:    0->LogNormal 1->Gamma
        private static EnumeratorProperty[] enumShape =
        {
            EnumeratorProperty.LogNormal, EnumeratorProperty.Gamma
        };

        private static EnumeratorProperty[] enumType =
        {
            EnumeratorProperty.Spherical,
            EnumeratorProperty.Cube,
            EnumeratorProperty.Tetrahedron,
            EnumeratorProperty.Octahedron,
        };

        /// <summary>
        /// Property 0 (Shape) offers the four shapes held in enumType, and property 1
        /// (DistributionType) offers the two distributions held in enumShape.
        /// </summary>
        private static (int, object)[] _propertyPossibilities =
        {
            (0, enumType),
            (1, enumShape),
        };

        /// <summary>
        /// The same array instance is assigned to info.C for every spherical reflection in
        /// PreCalculeConv.
        /// </summary>
        private static readonly double[] constSphere = SizeDistributionMath.SphereCoefficients;

        /// <summary>
        /// Raw moments E[D^i] for i = 0..3, filled by calculeMoments for the gamma and uniform
        /// cases.
        /// </summary>
        private double[] moments;
        /// <summary>
        /// Lognormal moment ratios E[D^(3-i)] / E[D^3] / 2, filled by calculeMoments and used in
        /// the lognormal branch of CalculeProfileFT.
        /// </summary>
        private double[] momentsLog;
        /// <summary>
        /// For lognormal, mu is the mean of ln D. For gamma, it is the mean size itself.
        /// </summary>
        private double mu;
        /// <summary>
        /// For lognormal, sigma is the spread of ln D. For gamma, it is the shape value, which is
        /// (mean/spread)^2 when MeanStandardDeviation is on.
        /// </summary>
        private double sigma;
        /// <summary>
        /// PreCalculeConv sets this to the first parameter for spheres and to NaN for other shapes.
        /// GetResults3DData halves it to draw the sphere radius.
        /// </summary>
        private double SphereDiameter;
        /// <summary>
        /// Created on the first GetResults3DData call and reused by every later call.
        /// </summary>
        protected ISphericalHarmonic sh;

        protected override PropertyType[][] ParametersType => _parametersType;
        protected override string[][] ParametersIdentifier => _parameterIdentifier;
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;
        protected override PropertyType[] PropertiesType => _propertiesType;
        protected override string[] PropertyNames => _propertyNames;
        protected override (int, object)[] PropertyDefault => _propertyDefault;
        protected override (int, object)[] PropertyPossibilities => _propertyPossibilities;
        public override bool IsCutoff => false;
        public override bool CanRealSpace => false;
        /// <summary>
        /// The profile exists only as a Fourier transform, so CalculeYc is empty and
        /// CalculeProfileFT does the work.
        /// </summary>
        public override bool CanFFTSpace => true;
        internal override bool IsSymmetric => true;
        public override bool HasSpecialNumConv => false;
        protected override bool? SpaceDefault => true;

        /// <summary>
        /// Falls back to Spherical when the Shape property is null or NoValue.
        /// </summary>
        private EnumeratorProperty Shape => Properties is { Length: > 0 } && Properties[0].IsNull == false && Properties[0].ValueEnumerator != EnumeratorProperty.NoValue ? Properties[0].ValueEnumerator : EnumeratorProperty.Spherical;
        /// <summary>
        /// Falls back to LogNormal when the DistributionType property is null or NoValue.
        /// </summary>
        private EnumeratorProperty Type => Properties is { Length: > 0 } && Properties[1].IsNull == false && Properties[1].ValueEnumerator != EnumeratorProperty.NoValue ? Properties[1].ValueEnumerator : EnumeratorProperty.LogNormal;
        /// <summary>
        /// Defaults to true, which means the two parameters are read as mean and spread of D.
        /// </summary>
        private bool MeanStandardDeviation => Properties is { Length: > 0 } && Properties[2].IsNull == false ? Properties[2].ValueBoolean : true;

        public SizeDistribution(ObjectFields fields, ProfileLevel level) : base(fields, level)
        {

        }

        protected override bool ProcessChildren(ObjectFields field)
        {
            return false;
        }

        protected override void AfterProcess()
        {
            base.AfterProcess();
            // A non-spherical grain gives coefficients that change with hkl. The |= keeps a true
            // value that the base class may already have set.
            IsHKLDependent |= Shape != EnumeratorProperty.Spherical;
        }

        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            // The steps run in a fixed order: base setup, parameter verification, then mu and
            // sigma, and last the moments. calculeMoments reads mu and sigma, so it has to come
            // after them.
            base.PreCalcule(carrierCalc, carrierRef);
            if (pools.IsCancel)
            {
                return;
            }
            VerifyInfo(null);
            if (pools.IsCancel)
            {
                return;
            }
            (double, double) calcMu;
            // When the parameters are constant, their values are already in dParameters. Otherwise
            // each parameter node is evaluated against the current carriers.
            if (CanCalculateBefore)
            {
                switch (Type)
                {
                    case EnumeratorProperty.LogNormal:
                        if (MeanStandardDeviation == true)
                        {
                            // The mean and spread of D are converted into the log-space pair held
                            // in mu and sigma.
                            calcMu = BaseLibrary.Math.Functions.LogDistributionMuSigma(dParameters[0], dParameters[1]);
                            mu = calcMu.Item1;
                            sigma = calcMu.Item2;
                        }
                        else
                        {
                            mu = dParameters[0];
                            sigma = dParameters[1];
                        }
                        break;
                    case EnumeratorProperty.Gamma:
                        if (MeanStandardDeviation == true)
                        {
                            SphereDiameter = dParameters[0];
                            mu = dParameters[0];
                            // Worked example: mean 100 and spread 20 give rate 5, so mu = 100 and
                            // sigma = 25.
                            double rate = dParameters[0] / dParameters[1];
                            sigma = rate * rate;
                        }
                        else
                        {
                            mu = dParameters[0];
                            sigma = dParameters[1];
                        }
                        break;
                    default:
                        break;
                }
            }
            else
            {
                switch (Type)
                {
                    case EnumeratorProperty.LogNormal:
                        if (MeanStandardDeviation == true)
                        {
                            double dm = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierCalc, carrierRef);
                            double ds = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierCalc, carrierRef);
                            calcMu = BaseLibrary.Math.Functions.LogDistributionMuSigma(dm, ds);
                            mu = calcMu.Item1;
                            sigma = calcMu.Item2;
                        }
                        else
                        {
                            mu = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierCalc, carrierRef);
                            sigma = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierCalc, carrierRef);
                        }
                        break;
                    case EnumeratorProperty.Gamma:
                        if (MeanStandardDeviation == true)
                        {
                            double dmean = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierCalc, carrierRef);
                            double msigma = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierCalc, carrierRef);
                            mu = dmean;
                            double rate = dmean / msigma;
                            sigma = rate * rate;
                        }
                        else
                        {
                            mu = pools.EvaluateNode(Parameters[0].ValueDecimal, carrierCalc, carrierRef);
                            sigma = pools.EvaluateNode(Parameters[1].ValueDecimal, carrierCalc, carrierRef);
                        }
                        break;
                    default:
                        break;
                }
            }
             // This runs on both paths, so the moment arrays always follow the latest mu and
             // sigma.
             calculeMoments();
        }

        private void calculeMoments()
        {
            // The moments are stored per distribution type. A type with no case here leaves both
            // arrays as they are.
            switch (Type)
            {
                case EnumeratorProperty.LogNormal:
                    double[] momentsMath = new double[4];
                    if (momentsLog == null)
                    {
                        // The array is allocated once and then overwritten on later calls.
                        momentsLog = new double[4];
                    }

                    for (int i = 0; i < 4; i++)
                    {
                        // This is ln E[D^i] for a lognormal, i·mu + (i·sigma)^2/2. With mu = 0 and
                        // sigma = 1 it gives 0, 0.5, 2 and 4.5.
                        momentsMath[i] = i * mu + MathMethods.IntPow(i * sigma, 2) / 2;
                    }
                    for (int i = 0; i < 4; i++)
                    {
                        // Taking the ratio inside the exponent means the large third moment is
                        // never evaluated on its own. With the values above, momentsLog[0] = 0.5
                        // and momentsLog[3] = exp(-4.5)/2 ≈ 0.0056.
                        momentsLog[i] = System.Math.Exp(momentsMath[3 - i] - momentsMath[3]) / 2;
                    }
                    break;
                case EnumeratorProperty.Gamma:
                    if (moments == null)
                    {
                        moments = new double[4];
                    }
                    for (int i = 0; i < 4; i++)
                    {
                        // This is the gamma moment with shape sigma and scale mu/sigma. For mu =
                        // 100 and sigma = 25 the scale is 4, so moments[1] = 4·25 = 100, which is
                        // the mean.
                        moments[i] = System.Math.Pow(mu / sigma, i) * SpecialFunctions.Gamma(i + sigma) / SpecialFunctions.Gamma(sigma);
                    }
                    break;
                case EnumeratorProperty.Uniform:
                    if (moments == null)
                    {
                        moments = new double[4];
                    }
                    for (int i = 0; i < 4; i++)
                    {
                        // The same scale is used, but the gamma arguments are shifted up by one.
                        moments[i] = System.Math.Pow(mu / sigma, i) * SpecialFunctions.Gamma(1 + i + sigma) / SpecialFunctions.Gamma(1 + sigma);
                    }
                    break;
            }
        }
        public override void PreCalculeConv(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            if (pools.IsCancel)
            {
                return;
            }
            // A sphere needs neither hkl nor the shape table: the shared constants are used, and
            // the first parameter is taken as its diameter.
            if (Shape == EnumeratorProperty.Spherical)
            {
                SphereDiameter = dParameters[0];
                info.C = constSphere;
            }
            else
            {
                SphereDiameter = double.NaN;
                // The coefficients depend on the reflection's hkl through the sorted absolute
                // indices.
                double[] shapeC = SizeDistributionMath.ShapeCoefficients(Shape, carrierRef.HKL[0], carrierRef.HKL[1], carrierRef.HKL[2]);
                if (shapeC != null)
                {
                    // When the shape yields no coefficients, info.C keeps whatever value it held
                    // before, and the error below is reported unless the run was cancelled.
                    info.C = shapeC;
                }
                else if (!pools.IsCancel)
                {
                    pools.ErrorsWrite(Line, 2230, ObjectClass, $"SizeDistribution: Shape \"{Shape}\" is not valid.");
                }
            }
            // VerifyInfo runs last, so it sees the final info.C.
            VerifyInfo(info);
        }

        public override void CalculeYc(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {

        }

        protected override Complex CalculeProfileFT(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info, double xL)
        {
            if (pools.IsCancel)
            {
                // A NaN pair marks the value as unusable once the run is cancelled.
                return new (double.NaN, double.NaN);
            }

            if (xL == 0)
            {
                // The transform is normalised to 1 at xL = 0. This also keeps Log(0) out of the
                // sums below.
                return 1;
            }

            double fc = 0;
            switch (Type)
            {
                // Each of the four terms is C[i]·xL^i multiplied by a weight from the
                // distribution. C[4] scales xL inside the tail functions. For a sphere, C[2] = 0,
                // so that term drops out.
                case EnumeratorProperty.LogNormal:
                    for (int i = 0; i < 4; i++)
                    {
                        // The erfc argument moves by one extra sigma² for each lower power. This
                        // is the standard lognormal partial-moment tail above the size xL·C[4].
                        fc += SpecialFunctions.Erfc((System.Math.Log(xL * info.C[4]) - mu - (3 - i) * sigma * sigma) / (sigma * System.Math.Sqrt(2))) *
                                momentsLog[i] * info.C[i] * System.Math.Pow(xL, i);
                    }

                    break;
                case EnumeratorProperty.Gamma:
                    for (int i = 0; i < 4; i++)
                    {
                        // The upper incomplete gamma with shape sigma+3-i is evaluated at C[4]·xL
                        // divided by the scale mu/sigma, then divided by Gamma(sigma+3).
                        fc += System.Math.Pow((sigma / mu), i) * SpecialFunctions.GammaUpperIncomplete(sigma + (3 - i), info.C[4] * xL * sigma / mu) / SpecialFunctions.Gamma(sigma + 3) * info.C[i] * System.Math.Pow(xL, i);
                    }
                    break;
                case EnumeratorProperty.Uniform:
                    for (int i = 0; i < 4; i++)
                    {
                        fc += System.Math.Pow((sigma / mu), i) * SpecialFunctions.GammaUpperIncomplete(sigma + (4 - i), info.C[4] * xL * sigma / mu) / SpecialFunctions.Gamma(sigma + 4) * info.C[i] * System.Math.Pow(xL, i);
                    }
                    break;
            }

            // The real sum becomes a Complex with a zero imaginary part.
            return fc;
        }

        internal override void CalculeArea(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            // This profile gives no closed-form area, breadth or FWHM, so all three are reported
            // as NaN.
            info.Area = double.NaN;
        }

        protected override void CalculeBeta(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            info.Beta = double.NaN;
        }

        protected override void CalculeFwhm(CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef, ProfileInfo info)
        {
            info.Fwhm = double.NaN;
        }

        protected override bool SharesForcedShapeFT => true;

        // g(s) / h / moments derive from the distribution shape and the grain-model coefficients C.
        protected override bool NeedRecomputeShape(ProfileInfo info)
        {
            // The snapshot holds 12 values: the type, mu, sigma, the four lognormal ratios and the
            // five coefficients. Any missing entry is NaN, so the slot layout stays fixed. The
            // gamma path needs only mu, sigma and C, which are already in the snapshot.
            Span<double> state = stackalloc double[12];
            state[0] = (int)Type;
            state[1] = mu;
            state[2] = sigma;
            state[3] = momentsLog != null && momentsLog.Length > 0 ? momentsLog[0] : double.NaN;
            state[4] = momentsLog != null && momentsLog.Length > 1 ? momentsLog[1] : double.NaN;
            state[5] = momentsLog != null && momentsLog.Length > 2 ? momentsLog[2] : double.NaN;
            state[6] = momentsLog != null && momentsLog.Length > 3 ? momentsLog[3] : double.NaN;
            state[7] = info.C != null && info.C.Length > 0 ? info.C[0] : double.NaN;
            state[8] = info.C != null && info.C.Length > 1 ? info.C[1] : double.NaN;
            state[9] = info.C != null && info.C.Length > 2 ? info.C[2] : double.NaN;
            state[10] = info.C != null && info.C.Length > 3 ? info.C[3] : double.NaN;
            state[11] = info.C != null && info.C.Length > 4 ? info.C[4] : double.NaN;
            // info compares this snapshot with its stored inputs, and the comparison decides
            // whether the shape has to be rebuilt.
            return info.ShapeInputsChanged(state);
        }

        private double DistributionMean()
        {
            switch (Type)
            {
                case EnumeratorProperty.LogNormal:
                    // With mean/spread input the first parameter already is the mean. Otherwise
                    // the mean is derived from the log-space pair.
                    return MeanStandardDeviation == true
                        ? pools.EvaluateNode(Parameters[0].ValueDecimal)
                        : BaseLibrary.Math.Functions.LogDistributionMean(pools.EvaluateNode(Parameters[0].ValueDecimal), pools.EvaluateNode(Parameters[1].ValueDecimal));
                case EnumeratorProperty.Gamma:
                    // This is the gamma mean as set by the last PreCalcule.
                    return mu;
                default:
                    return double.NaN;
            }
        }

        public (double, double) GetSize(ProfileInfo info, CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef)
        {
            double mean = DistributionMean();
            if (double.IsNaN(mean))
            {
                // A distribution type without a mean yields no size and no uncertainty.
                return (double.NaN, double.NaN);
            }
            CarrierToCalcule calc = carrierExp?.carrierCalc;
            // The uncertainty comes from re-evaluating DistributionMean as the two parameter nodes
            // are varied. A missing parameter is passed as null.
            double uncertainty = CalculeEsdByCentralDifference(DistributionMean, calc, carrierRef, Parameters?[0]?.ValueDecimal, Parameters?[1]?.ValueDecimal);
            return (DistributionMean(), uncertainty);
        }

        public (double, double) GetApparentSize(ProfileInfo info, CarrierExperimental carrierExp, CarrierPhase carrierPha, CarrierReflection carrierRef)
        {
            return (double.NaN, double.NaN);
        }

        public Results3DData[] GetResults3DData(CarrierToCalcule carrierCalc, iMatrix G, iMatrix GS, byte lattice, byte axisChoice, byte laue)
        {
            // The symmetry set on the first call is the one kept for every later call.
            if (sh == null)
            {
                sh = new SHJarvinen();
                sh.SetSymmetry(laue, lattice, axisChoice);
            }

            List<Results3DData> results = new();
            Func<double, double, double> defaultValue = null;
            switch (Shape)
            {
                case EnumeratorProperty.Spherical:
                    // A sphere has the same radius in every direction: half its diameter.
                    defaultValue = (theta, phi) => SphereDiameter / 2;
                    break;
                case EnumeratorProperty.Cube:
                    defaultValue = (theta, phi) =>
                    {
                        double x = System.Math.Abs(System.Math.Cos(phi) * System.Math.Sin(theta));
                        double y = System.Math.Abs(System.Math.Sin(phi) * System.Math.Sin(theta));
                        double z = System.Math.Abs(System.Math.Cos(theta));
                        // This is the distance from the centre to a cube face along a unit
                        // direction, (D/2)/max(|x|,|y|,|z|). Along an axis it is D/2, and along
                        // the body diagonal it is D/2·√3 ≈ 0.866·D.
                        return 1 / System.Math.Max(x, System.Math.Max(y, z)) * dParameters[0] / 2;
                    };
                    break;
            }

            // Tetrahedra and octahedra have no surface function here, so the result array is empty
            // for them.
            if (defaultValue != null)
            {
                Results3DData data = new Results3DData(defaultValue)
                {
                    Label = nameof(SizeDistribution),
                    Description = $"{nameof(SizeDistribution)}. Mean real size. Shape {Shape}",
                    TypeData = Data3DType.SizeMaxFilled,
                    Quantity = Results3DQuantity.CrystalliteRadius
                };
                data.SetLatticeInfo(G, lattice, axisChoice, sh);
                results.Add(data);
            }

            return results.ToArray();
        }

        public ResultsChartData[] GetResultsChartData(CarrierToCalcule carrierCalc, iMatrix G, iMatrix GS, byte lattice, byte axisChoice, byte laue,
            IReadOnlyList<int[]> phaseReflections)
        {
            double dMean = mu;
            double sigma = this.sigma;

            SizeDistributionDensity density = Type switch
            {
                EnumeratorProperty.LogNormal => SizeDistributionDensity.Lognormal(dMean, sigma),
                EnumeratorProperty.Gamma => SizeDistributionDensity.Gamma(sigma, dMean / sigma),
                _ => null
            };
            if (density == null || !density.IsValid)
            {
                // An unknown type or an invalid parameter pair gives no chart.
                return Array.Empty<ResultsChartData>();
            }

            // The fitted D is the natural size of the chosen shape grain: the sphere diameter for the
            // sphere, and for a cube / tetrahedron / octahedron the shape's own dimension.
            string meaning = Shape switch
            {
                EnumeratorProperty.Cube => "the cube edge",
                EnumeratorProperty.Tetrahedron => "the tetrahedron edge",
                EnumeratorProperty.Octahedron => "the octahedron edge",
                _ => "the sphere diameter"
            };
            EnumeratorProperty type = Type;
            EnumeratorProperty shape = Shape;
            // Only a sphere has a diameter and a direction-independent size. For every other shape
            // these factors stay null, and the stated reasons are shown instead.
            bool isSphere = shape == EnumeratorProperty.Spherical;
            // A polyhedron is not described by a single diameter.
            SizeDistributionChartInfo chartInfo = new()
            {
                Density = density,
                NativeWeighting = SizeWeighting.Number,
                NativeQuantityLabel = meaning,
                NativeAxisLabel = "Crystallite size D (Å)",
                Shape = shape.ToString(),
                CubeRootVolumeFactor = SizeDistributionMath.PolyhedronCubeRootFactor(shape),
                DiameterFactor = isSphere ? 1.0 : null,
                DiameterUnavailableReason =
                    $"The crystallite is a {shape.ToString().ToLowerInvariant()}: it has no single diameter. Use the cube root of the volume, or the equivalent sphere diameter.",
                DirectionFactor = isSphere ? _ => SizeQuantityFactor.Available(1.0) : null,
                DirectionUnavailableReason =
                    $"The orientation of the {shape.ToString().ToLowerInvariant()} in the crystal is not defined in {nameof(SizeDistribution)}, so its size along a direction is unknown."
            };

            // The description text is formatted with the invariant culture, so the mean and mode
            // always print with a period as the decimal mark.
            ResultsChartData chartData = density.CreateWeightedChart(SizeWeighting.Number,
                $"{nameof(SizeDistribution)} g(D)", "Crystallite size D (Å)", "D", "Maximum D",
                (weighting, d) => string.Create(CultureInfo.InvariantCulture, $"{nameof(SizeDistribution)}. {SizeDistributionDensity.WeightingLabel(weighting)} {type} distribution of crystallite size: mean {d.Mean:G4} Å, mode {d.Mode:G4} Å. D is {meaning}."),
                chartInfo);
            return chartData != null ? new[] { chartData } : Array.Empty<ResultsChartData>();
        }
    }
}
