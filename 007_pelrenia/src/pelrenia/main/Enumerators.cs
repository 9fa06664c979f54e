namespace Pelrenia;

/// <summary>Task: Centralize the small enumerator and discriminator types used by parser metadata and profile phase handling.</summary>
///
/// <remarks>Solution Strategy: Group enum types as nested declarations so that each declaration stays concise while keeping explicit byte-sized values.</remarks>
public static class Enumerators
{
    /// <summary>Returns true when a text value names one of the supported EnumeratorProperty metadata names, ignoring case.</summary>
    /// <param name="str">Text value to classify.</param>
    public static bool IsEnumeratorProperty(string str)
    {
        string[] getNames = Enum.GetNames<EnumeratorProperty>();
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
        EnumeratorProperty[] allTypes = Enum.GetValues<EnumeratorProperty>();
        str = str.ToUpperInvariant();
        foreach (EnumeratorProperty p in allTypes)
        {
            if (Enum.GetName(p)!.ToUpperInvariant() == str)
                return p;
        }
        return EnumeratorProperty.Null;
    }
    /// <summary>Exposes the diffractometer geometry choices.</summary>
    public enum DiffractometerSymmetry : byte { Symmetric, Asymmetric }
    /// <summary>Stores the enumerator metadata domain.</summary>
    public enum EnumeratorProperty : byte
    {
        Null, None, Marquardt, Damping, FFT, Numerical, Sphere, Ellipsoidal, MarchDollase, Cylinder, Cube, Tetrahedron,
        Octahedron, Jarvinen, Lognormal, Gamma, York, Unit, InverseY, InverseE, Weight, SinLike, QuadraticLike, FPALike,
        BFGS, Cuboid, Lanvono, Off, Reactive, Preventive, Ellipsoid, Suortti, Pitschke, Linear, Exact, Trapezoidal, Gaussian,
        SkewGaussian, Exponential, Box
    }
    /// <summary>Distinguishes parsed parameter value kinds.</summary>
    public enum ParameterType : byte { Decimal, String, Integer, Boolean, Enumerator, ArrayDecimal, ArrayInteger }
    /// <summary>Labels the profile level of a computed profile.</summary>
    public enum ProfileLevel : byte { Experimental, Phase, Reflection, Radiation, Convolution, ConvolutionVoigt, ConvolutionPsVoigt }
    /// <summary>Names the value kind of a property.</summary>
    public enum PropertyType : byte
    {
        Decimal, Integer, String, Boolean, ArrayDecimal, ArrayInteger, Enumerator, MoreOfLast
    }
    /// <summary>Classifies the geometric sample model.</summary>
    public enum SampleGeomety : byte { FlatSpecimen, Capillary, Transmission }
    /// <summary>Stores variable alias categories.</summary>
    public enum VarialbeAliasType : byte { Variable, xPeak, IPeak, dRef, fwhm, x, xl, hkl, xMin, xMax, yMin, yMax }
}
