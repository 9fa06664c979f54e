/*
 * Gathers what a fit reports for one reflection: indices, two-theta position and shifts,
 * correction factors, multiplicity, observed and calculated intensities, site contributions, size
 * and strain values, and peak profiles. Apart from the constructor, every member is a field or a
 * pass-through property, so callers fill and read them in any order. The constructor builds the
 * three named profiles, while Profiles, EquivalentRelfections, SubReflections and ProfilesObjects
 * start as empty lists. SubReflections holds further ResultsReflection objects, so reflections can
 * nest to any depth.
 */
using BaseLibrary.Numbers;
using Pelrenia.Basic;
using System.Collections.Generic;
using System.Numerics;

namespace Pelrenia.Results;
public class ResultsReflection : IResults
{

    /// <summary>
    /// Both arrays are null until assigned, and nothing here keeps their lengths equal.
    /// </summary>
    public double[] XC;     // x - as a double value (changes for time of flight)
    public double[] LC;     // calculated profiles

    public List<ResultsObjectsGeneral> ProfilesObjects { get; set; } = new List<ResultsObjectsGeneral>();

    /// <summary>
    /// These start as NaN, so every comparison with them is false until a value is set; test with
    /// double.IsNaN, not ==.
    /// </summary>
    public double IObs { get; set; } = double.NaN;
    public double ICalcInRange { get; set; } = double.NaN;
    public double F2Obs { get; set; } = double.NaN;
    public double CancellationIndex { get; set; } = double.NaN;
    /// <summary>
    /// Starts at -1, which is never a valid array index, so check for it before using the value to
    /// index anything.
    /// </summary>
    public int TopSiteIndex { get; set; } = -1;
    public double TopSiteShare { get; set; } = double.NaN;
    public double Radiation;      // radiation for ease of reference

    public double xCMax;   // position of Max peak value

    // indexing of the H,K,L data
    public int[] index = new int[5];
    public int Count
    {
        get { return _count; }
        set { _count = value; }
    }
    public bool IsUserDefined
    {
        get { return _isUserDefined; }
        set { _isUserDefined = value; }
    }
    // peak data
    private int? radiationIndex;
    private ResultsProfile profileTotal;
    private ResultsProfile profileExperimental;
    private ResultsProfile profileSample;

    /// <summary>
    /// Nullable, so null means no value, which is distinct from an index of 0.
    /// </summary>
    private int? h;
    private int? k;
    private int? l;
    private BaseLibrary.Numbers.NumberESD _twoTheta;
    private BaseLibrary.Numbers.NumberESD _shift;
    private BaseLibrary.Numbers.NumberESD _d;
    private BaseLibrary.Numbers.NumberESD _y;
    private BaseLibrary.Numbers.NumberESD _f;
    private BaseLibrary.Numbers.NumberESD _f2;
    private BaseLibrary.Numbers.NumberESD _absorption;
    private BaseLibrary.Numbers.NumberESD _polarization;
    private int? _multiplicity;
    private BaseLibrary.Numbers.NumberESD _multPO;
    private int _count;

    private BaseLibrary.Numbers.NumberESD _i;
    private BaseLibrary.Numbers.NumberESD _iRelative;
    private bool _isUserDefined;
    private BaseLibrary.Numbers.NumberESD _size;
    private BaseLibrary.Numbers.NumberESD _apparentSize;
    private BaseLibrary.Numbers.NumberESD _strainRMS;
    private BaseLibrary.Numbers.NumberESD _strainMax;

    public int? H
    {
        get { return h; }
        set { h = value; }
    }
    public int? K
    {
        get { return k; }
        set { k = value; }
    }

    public int? L
    {
        get { return l; }
        set { l = value; }
    }
    public int? RadiationIndex
    {
        get { return radiationIndex; }
        set { radiationIndex = value; }
    }
    public int? Multiplicity
    {
        get { return _multiplicity; }
        set { _multiplicity = value; }
    }
    public BaseLibrary.Numbers.NumberESD TwoTheta
    {
        get { return _twoTheta; }
        set { _twoTheta = value; }
    }
    public BaseLibrary.Numbers.NumberESD Shift
    {
        get { return _shift; }
        set { _shift = value; }
    }
    public BaseLibrary.Numbers.NumberESD D
    {
        get { return _d; }
        set { _d = value; }
    }

    public BaseLibrary.Numbers.NumberESD Y
    {
        get { return _y; }
        set { _y = value; }
    }
    public BaseLibrary.Numbers.NumberESD I
    {
        get { return _i; }
        set { _i = value; }
    }
    public BaseLibrary.Numbers.NumberESD IRelative
    {
        get { return _iRelative; }
        set { _iRelative = value; }
    }

    public BaseLibrary.Numbers.NumberESD F
    {
        get { return _f; }
        set { _f = value; }
    }
    public BaseLibrary.Numbers.NumberESD F2
    {
        get { return _f2; }
        set { _f2 = value; }
    }
    public BaseLibrary.Numbers.NumberESD Absorption
    {
        get { return _absorption; }
        set { _absorption = value; }
    }
    public BaseLibrary.Numbers.NumberESD Polarization
    {
        get { return _polarization; }
        set { _polarization = value; }
    }
    public BaseLibrary.Numbers.NumberESD MultPO
    {
        get { return _multPO; }
        set { _multPO = value; }
    }
    public ResultsProfile ProfileTotal
    {
        get { return profileTotal; }
        set { profileTotal = value; }
    }
    public ResultsProfile ProfileExperimental
    {
        get { return profileExperimental; }
        set { profileExperimental = value; }
    }
    public ResultsProfile ProfileSample
    {
        get { return profileSample; }
        set { profileSample = value; }
    }
    /// <summary>
    /// Independent of the three named profiles: the constructor adds none of them here, so this
    /// list starts empty.
    /// </summary>
    private List<ResultsProfile> _profiles = new List<ResultsProfile>();
    public List<ResultsProfile> Profiles
    {
        get { return _profiles; }
        set { _profiles = value; }
    }
    /// <summary>
    /// Each entry is an int array whose length this class neither sets nor checks.
    /// </summary>
    private List<int[]> _equivalentRelfections = new List<int[]>();
    public List<int[]> EquivalentRelfections
    {
        get { return _equivalentRelfections; }
        set { _equivalentRelfections = value; }
    }
    /// <summary>
    /// Each nested reflection runs its own constructor, so every node of the tree carries its own
    /// three profiles.
    /// </summary>
    private List<ResultsReflection> _subReflections = new List<ResultsReflection>();
    public List<ResultsReflection> SubReflections
    {
        get { return _subReflections; }
        set { _subReflections = value; }
    }
    public BaseLibrary.Numbers.NumberESD Size
    {
        get { return _size; }
        set { _size = value; }
    }
    public BaseLibrary.Numbers.NumberESD ApparentSize
    {
        get { return _apparentSize; }
        set { _apparentSize = value; }
    }
    public BaseLibrary.Numbers.NumberESD StrainRMS
    {
        get { return _strainRMS; }
        set { _strainRMS = value; }
    }
    public BaseLibrary.Numbers.NumberESD StrainMax
    {
        get { return _strainMax; }
        set { _strainMax = value; }
    }
    
    /// <summary>
    /// These auto-properties have no initializer and the constructor does not set them, so they
    /// hold the NumberESD default until assigned.
    /// </summary>
    public BaseLibrary.Numbers.NumberESD IObsNumber { get; set; }
    public BaseLibrary.Numbers.NumberESD ICalcNumber { get; set; }
    public BaseLibrary.Numbers.NumberESD DeltaNumber { get; set; }
    public BaseLibrary.Numbers.NumberESD Zero { get; set; }
    public BaseLibrary.Numbers.NumberESD Displacement { get; set; }
    public BaseLibrary.Numbers.NumberESD ShiftPeak { get; set; }
    /// <summary>
    /// Null until assigned; no length relation to other members is kept here.
    /// </summary>
    public ResultsSiteContribution[] SiteContributions { get; set; }

    /// <summary>
    /// Three separate instances, so filling one profile never touches the others; assigning through
    /// a setter replaces only that one reference.
    /// </summary>
    public ResultsReflection()
    {
        profileTotal = new ResultsProfile();
        profileExperimental = new ResultsProfile();
        profileSample = new ResultsProfile();
    }
}
