namespace Pelrenia.Enumerators;

/// <summary>Task: Centralize the small enumerator and discriminator types used by parser metadata and profile phase handling.</summary>
///
/// <remarks>Solution Strategy: Group enum types as nested declarations so that each declaration stays concise while keeping explicit byte-sized values.</remarks>
public static class EnumeratorPropertyExtensions
{
    /// <summary>Returns true when a text value names one of the supported EnumeratorProperty metadata names, ignoring case.</summary>
    /// <param name="str">Text value to classify.</param>
    public static bool IsEnumeratorProperty(string str)
    {
        // GetNames also returns every alias name, so text such as LM or Gauss is accepted as well.
        string[] getNames = Enum.GetNames<EnumeratorProperty>();
        // Upper-casing both sides makes the match ignore case independently of the current
        // culture; a null str throws here.
        str = str.ToUpperInvariant();
        foreach (string name in getNames)
        {
            if (name.ToUpperInvariant() == str)
                return true;
        }
        return false;
    }
    /// <summary>Returns the parser enumerator metadata value matching the supplied text, ignoring case, or Null when no metadata name matches.</summary>
    /// <param name="str">Text value to classify.</param>
    public static EnumeratorProperty GetEnumeratorProperty(string str)
    {
        // Alias names are searched too; a match on an alias yields the value of the member it is
        // bound to.
        string[] allTypes = Enum.GetNames<EnumeratorProperty>();
        str = str.ToUpperInvariant();
        foreach (string p in allTypes)
        {
            if (p.ToUpperInvariant() == str)
                return Enum.Parse<EnumeratorProperty>(p);
        }
        // Null is the first member, value 0, which is also default(EnumeratorProperty).
        return EnumeratorProperty.Null;
    }
    /// <summary>Returns the first declared name of an enumerator value: the aliases below share the values, and Enum.GetName may give any of them.</summary>
    /// <param name="value">Enumerator value to name.</param>
    public static string Name(EnumeratorProperty value) =>
        Array.Find(typeof(EnumeratorProperty).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static), f => value.Equals(f.GetValue(null)))!.Name;
}
    /// <summary>Exposes the diffractometer geometry choices.</summary>
    public enum DiffractometerSymmetry : byte { Symmetric, Asymmetric }
    /// <summary>Stores the enumerator metadata domain.</summary>
    public enum EnumeratorProperty : byte
    {
        /// <summary>
        /// Members take implicit values in declaration order from 0, limited to 255 by the byte
        /// base; inserting a member renumbers every later one.
        /// </summary>
        Null, None, Marquardt, Damping, FFT, Numerical, Sphere, Ellipsoidal, MarchDollase, Cylinder, Cube, Tetrahedron,
        Octahedron, Jarvinen, Lognormal, Gamma, York, Unit, InverseY, InverseE, Weight, SinLike, QuadraticLike, FPALike,
        BFGS, Cuboid, Lanvono, Off, Reactive, Preventive, Ellipsoid, Suortti, Pitschke, Linear, Exact, Trapezoidal, Gaussian,
        SkewGaussian, Exponential, Box,
        Ellipse, Lorentzian, Uniform, Default, Inaplicable, Real, Sample, Pearson, PseudoVoigt, GaussVoigt,
        Triaxial, Uniaxial, Fiber, Binary, Triple, Biplane, Combined, CircularLozengeCrystal, LozengeCrystal, HexahedronCrystal,
        SandwichBox, SandwichCylinder, Voigtian, StrainElZ, StrainSphZ, Sphene, Lefebvre, Suryanarayana1993, Soboiyko2023,
        SizeDistributionCurve2Parameter, SizeDistributionCurveBands,
        // Aliases: names used by the parts for the members above
        none = None, EMPTY = Null, NoValue = Null, LM = Marquardt, Fft = FFT, SPHERE = Sphere, sphere = Ellipsoid, Spherical = Sphere,
        ELLIPSOIDAL = Ellipsoidal, ellips3d = Cylinder, ellips2d = Cuboid, MARCH_DOLLASE = MarchDollase, JarvinenSH = Jarvinen, SphericalHarmonics = Jarvinen,
        LOG_NORMAL = Cylinder, ROAMING = Cuboid, BLIMP = SandwichBox, TriaxialEllipsoid = Ellipsoidal, OblateEllipsoid = Ellipse,
        ProlateEllipsoid = Ellipse, YoungLamellae = Cuboid, CosBiAxialEllipsoid = MarchDollase, LogNormal = Lognormal,
        DistributionLognormal = Lognormal, gamma = Gamma, DistributionGamma = Gamma,
        SINLIKE = SinLike, FPADependency2022 = SinLike, QUADRATICLIKE = QuadraticLike, AngularDependencyQuadratic = QuadraticLike,
        FPALIKE = FPALike, FPADependency2024 = FPALike, YSigma = InverseY, E_ErrorSigma = InverseE, StrainLanvono = Lanvono,
        Gauss = Gaussian, GaussianDistribution = Gaussian, SkewGaussianDistribution = SkewGaussian,
        ExponentialDistribution = Exponential, BoxDistribution = Box, UniformDistribution = Uniform, Lorentz = Lorentzian,
        pseudoVoigt = PseudoVoigt, VOIGTIAN = Voigtian, sphene = Sphene
    }
    /// <summary>Distinguishes parsed parameter value kinds.</summary>
    public enum ParameterType : byte
    {
        /// <summary>
        /// Values run 0 to 7; the aliases below reuse them.
        /// </summary>
        Decimal, String, Integer, Boolean, Enumerator, ArrayDecimal, ArrayInteger, Range,
        Double = Decimal, Int = Integer, Bool = Boolean, Label = Enumerator, DoubleArray = ArrayDecimal
    }
    /// <summary>Labels the profile level of a computed profile.</summary>
    public enum ProfileLevel : byte
    {
        /// <summary>
        /// Num2 takes the value of Reflection (2); Level5 and Level6 share values with the
        /// convolution members.
        /// </summary>
        Experimental, Phase, Reflection, Radiation, Convolution, ConvolutionVoigt, ConvolutionPsVoigt,
        Combination3, Lorentzian_Calculated, Intermediate_SSL, Intermediate_SYL_ISL,
        Num2 = Reflection, Combination5 = ConvolutionVoigt, Level5 = ConvolutionVoigt, Combination6 = ConvolutionPsVoigt, Level6 = ConvolutionPsVoigt
    }
    /// <summary>Names the value kind of a property.</summary>
    public enum PropertyType : byte
    {
        /// <summary>
        /// The order differs from ParameterType: Integer is 1 here but 2 there, and String is 2
        /// here but 1 there. A numeric cast between the two enums therefore mixes up kinds; only
        /// Decimal (0) matches.
        /// </summary>
        Decimal, Integer, String, Boolean, ArrayDecimal, ArrayInteger, Enumerator, MoreOfLast,
        Unknow, Private, Radiation, EnumeratorPropertiesTuple,
        // Aliases: the value kinds under the names the parts use
        Float = Decimal, Double = Decimal, Real = Decimal, @decimal = Decimal, Num = Decimal, Number = Decimal, Value = Decimal,
        NUMBER_DOUBLE = Decimal, DecimalNode = Decimal, ScalarDecimalPositive = Decimal, realPositive = Decimal, realRCS = Decimal,
        angle = Decimal, Degrees = Decimal, Decimal_0_1 = Decimal, decimalOrNull = Decimal, Microstructure = Decimal,
        DecimalOrNoneOrCloseParenthesis = Decimal, DecimalDecimalOrClosedParenthesis = Decimal, DecimalDecimalDecimalOrClosedParenthesis = Decimal, VerifyFunction = Decimal,
        Int = Integer, INTEGER = Integer, integer = Integer, UNSIGNED = Integer,
        Bool = Boolean, BOOLEAN = Boolean, boolean = Boolean,
        XML = String, Identifier = String, NodeIdentifier = String, ByName = String, file = String, NUMBER_DOUBLE_SL = String,
        Enum = Enumerator, EnumeratorValue = Enumerator, RangeType = Enumerator,
        ArrayFloat = ArrayDecimal, ArrayInt = ArrayInteger, ArrayField = ArrayInteger, VectorInteger = ArrayInteger,
        /// <summary>
        /// Infinity is MoreOfLast under another name.
        /// </summary>
        Infinity = MoreOfLast
    }
    /// <summary>Classifies the geometric sample model.</summary>
    public enum SampleGeomety : byte { FlatSpecimen, Capillary, Transmission, StripPowder }
