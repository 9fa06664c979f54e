// The profile, crystallography and property objects name this catalogue ErrorCode
global using ErrorCode = Pelrenia.Basic.PelreniaErrorCode;

namespace Pelrenia.Basic;

/// <summary>
/// Single integer code per error or codified error message. Organizes them and provides a reference for the manual <para/>
/// Codes are organized to begin with 1 when critical or the errors is unclear (1xx, NConfig), <para/>
/// Numeration issues begin with 2 (2xx, CNumerasn), <para/>
/// Coputational issues begin with 3 (3xx, ExpEngine), <para/>
/// Application specific issues begin with 4 (4xx, AppEngin). <para/>
/// Subissues in that order and so on. Similar code for warnings (messages) is only sufixed with "w". <para/>
/// Codes forgottem and freed can be be reassigned <para/>
/// About the prefixes, as specified in the documentation: <para/>
/// "B" for "Breakpoint/settings" errors, <para/>
/// "C" for "Optimization/Convergence" errors, <para/>
/// "E" for "Execution/runtime" errors, <para/>
/// "J" for "I/O-System" errors, <para/>
/// "S" for "Script/model" errors and <para/>
/// "X" for "undefined/unhandled" or other errors
/// </summary>
public enum PelreniaErrorCode
{
    //  ┌───────────────────────────────────────────────────┐
    //  │                        Level 0                    │╒══════════╕
    //  └───────────────────────────────────────────────────┘│   Crit.  │
    // Ferious errors from which the program simply can't   ╘══════════╛
    // proceed, either because of exceptions known from numerical libraries or Microsoft's code,
    // or because they're too common to tell from source
    /// <summary> Dummy error code </summary>
    InternalException = 1,

    //  ┌───────────────────────────────────────────────────┐
    //  │                        Level 1                    │╒══════════╕
    //  └───────────────────────────────────────────────────┘│Argument  │
    // File-handling related errors (I/O)                    ╘══════════╛
    /// <summary> File not found </summary>
    FileNotFound = 110,
    /// <summary> Partially wrong directory </summary>
    PathFileNotFound = 120,
    /// <summary> No working directory attributed </summary>
    UnassignedWorkingDirectory,
    /// <summary> Unreadable IFF format </summary>
    CorruptedFileOrFormat = 130,
    /// <summary> Data file is corrupted </summary>
    ExperimentalDataFileError = 140,
    /// <summary> File has correct extension but something is wrong when reading from </summary>
    ExperimentalDataError = 150,
    /// <summary> An experimental file was loaded, but no .sint file </summary>
    OnlyExperimentalFileLoaded = 210,
    /// <summary> Neiter .sint nor data file were given </summary>
    MissingExperimentalFileName = 220,
    /// <summary> Pelrenia file is empty </summary>
    PelreniaFileEmpty = 310,

    //  ┌───────────────────────────────────────────────────┐
    //  │                        Level 2                    │╒══════════╕
    //  └───────────────────────────────────────────────────┘│   Opt.   │
    // Pelrenia language grammar related errors (syntax + semantics ╘══════════╛
    /// <summary> First word not correct </summary>
    FirstWordNotRecognized = 1110,
    /// <summary> Other syntax errors </summary>
    SyntaxError,
    /// <summary> Missing TAB </summary>
    IndentationError,
    /// <summary> Wrong father - child </summary>
    WrongParentalRelationship,
    /// <summary> Statement not accepted in model </summary>
    ObjectDoesNotAcceptChild = 1120,
    /// <summary> Data is not in the correct format </summary>
    WrongDataType = 1131,
    /// <summary> Parameters is not of correct length </summary>
    WrongAmountParameters,
    /// <summary> Parameter does not accept children </summary>
    ObjectDoesNotAcceptParameter,
    /// <summary> Parameter must have only one data </summary>
    ParameterMustHaveExactlyOneData,
    /// <summary> Properties requires a block </summary>
    PropertiesWithoutBlock = 1141,
    /// <summary> Properties cannot be set simultaneously </summary>
    PropertiesNotSimultaneous,
    /// <summary> Property requires specification to be assigned </summary>
    SpecificObjectMustBeAssigned,
    /// <summary> Conditional property needs TAB ending </summary>
    ConditionalAssignmentRequired,
    /// <summary> Datablock requires at least one child </summary>
    AtLeastOneChildRequired = 1150,
    /// <summary> Object must be instantiated only once </summary>
    MustBeInstantiatedOnce = 1160,
    /// <summary> Wrong amount of model </summary>
    WrongAmountObject = 1170,
    /// <summary> Expression error </summary>
    ExpressionError = 1210,
    /// <summary> Function unknown </summary>
    UnknownFunction = 1220,
    /// <summary> Cannot convert token into a number </summary>
    WrongNumberFormat = 1230,
    /// <summary> String not recognized as valid </summary>
    IdentifierNotRecognized = 1240,
    /// <summary> Word is internaly used </summary>
    ReservedInternalWord,
    /// <summary> Internal data not assigned </summary>
    InternalDataNotAssigned = 1250,
    /// <summary> Not allowed inside datablock </summary>
    DataDependenceNotAllowed = 2100,
    /// <summary> Is NaN (0/0) </summary>
    DataValueNaN = 2210,
    /// <summary> Value is outside the allowed limits </summary>
    DataValueOutsideLimits = 2220,
    /// <summary> Data does not follow the format </summary>
    DataValueNotAllowed = 2230,
    /// <summary> Value is too large (x/0) </summary>
    DataValueInfinity = 2240,
    /// <summary> Parameter can't be refinable </summary>
    ParameterCannotBeRefinable = 2250,
    /// <summary> Not the correct length </summary>
    WrongArrayLength = 2310,
    /// <summary> Array index out of range </summary>
    WrongArrayIndex = 2320,
    /// <summary> String not recognized </summary>
    UnrecognizedString = 2410,
    /// <summary> Index is not within the enumeration </summary>
    WrongEnumerator = 2420,
    /// <summary> Wrong amount of paramters in the function </summary>
    WrongAmountFunctionParameters = 2430,
    /// <summary> x data must increase monotonically for exdpected frequency calculations  </summary>
    IncoherentDataSeries = 2500,
    /// <summary> Data not within the allowed limits </summary>
    VariableOutsideRestraints = 3110,
    /// <summary> Variable is NaN </summary>
    VariableNaN = 3210,
    /// <summary> Assignment is saturated </summary>
    VariableAssignedMoreThanOnce = 3300,
    /// <summary> Object dependson on an actively optimized parameter (recursive: p0 = p0 + 1) </summary>
    VariableRecursiveDependence = 3320,
    /// <summary> Variable is not assigned to a specific object </summary>
    VariableNotAttributed = 3330,
    /// <summary> Required object is missing </summary>
    MissingSpecificObject = 4110,
    /// <summary> Required object does not conform to specification </summary>
    MissingSpecificData = 4120,
    /// <summary> Q outside crystal resolution </summary>
    DataOutsideLimits = 4130,
    /// <summary> Theoretical diffractogram is outside limits, possibly because it is not periodic </summary>
    TheoreticalDiffractogramError = 4210,
    /// <summary> Normal matrix det == 0 </summary>
    SingularNormalMatrix = 4310,
    /// <summary> Unalbe to calculate function derivative at a given point </summary>
    UnableToCalculateDerivative = 4320,
    /// <summary> Wrong order of refinement intervals </summary>
    IntervalsSuperimposed = 4410,
    /// <summary> Wrong requirements </summary>
    SimulationCannotRefine = 4420,

    // Names the objects use for the codes above
    E2100_PropertyForbiddenDependencies = DataDependenceNotAllowed,
    /// <summary>
    /// These members add no new codes. Each takes the value of the member it names, so renumbering
    /// DataValueNaN also moves E2210_ExecutionReturnedNaN, though the number in its name would then
    /// no longer match. Because the values are shared, ToString or Enum.GetName on such a value may
    /// return either name, so logs and lookups should not depend on which one appears.
    /// </summary>
    E2210_ExecutionReturnedNaN = DataValueNaN,
    /// <summary>
    /// Code 2220 has four names here and below. Comparing with == treats them all as one code, and
    /// a switch cannot list two of them as separate case labels.
    /// </summary>
    E2220_ValueOutsideRange = DataValueOutsideLimits,
    /// <summary>
    /// Follows WrongArrayLength, so it stays equal to 2310 if that code is renumbered.
    /// </summary>
    E2310_ValueNotArrayLength = WrongArrayLength,
    /// <summary>
    /// Same value as E2220_ValueOutsideRange and DislocationLanvono, so a check for any one of them
    /// also matches the others.
    /// </summary>
    ValueHigher0 = DataValueOutsideLimits,
    DislocationLanvono = DataValueOutsideLimits,
    /// <summary>
    /// WrongAmountParameters has no explicit value and is one past WrongDataType: 1131 + 1 = 1132.
    /// Inserting a member between them, or renumbering WrongDataType, shifts this code as well as
    /// the two implicit codes after it, 1133 and 1134.
    /// </summary>
    ProfileAmountParameter = WrongAmountParameters,
    /// <summary>
    /// Maps to 4120, the code for a required object that does not conform to specification, not to
    /// MissingSpecificObject at 4110.
    /// </summary>
    ProfileConditionDependencies = MissingSpecificData,
}
