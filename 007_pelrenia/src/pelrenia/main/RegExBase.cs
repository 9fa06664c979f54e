using System.Text.RegularExpressions;

namespace Pelrenia;

/// <summary>Task: Compile and expose the regular expressions that parsers use to recognize Pelrenia text structure, variable attributions, hidden values, peak lists, strings, operators, and identifiers.</summary>
///
/// <remarks>Solution Strategy: Define one static regular expression per syntactic concern and keep the patterns centralized so the parsing modules share identical lexical boundaries.</remarks>
public static class RegExBase
{
    /// <summary>Matches attributions followed by min/max restriction clauses.</summary>
    public static readonly Regex Regex = new Regex("(?i)(?<Initial>(?<Open>\\())?(?: |\t)*(?<Identifier>(?>[a-z_][a-z_0-9]*))(?<Calculated>\\{[^\\{\\}]*?\\})?(?: |\t)*(=)(?: |\t)*(?<Atribution>[^\n\r]*)( |\t)*((min|max)[^\r\n]*?){1,2}(?=(?(Initial)(?<Close-Open>\\))|(?>(\r\n|\r|\n|\\z)|(\\/\\/[^\r\n]*(\r\n|\r|\n|\\z)))))(?(Open)(?!))");
    /// <summary>Captures indentation, object names, optional brace payloads, parameter text, and indented child blocks.</summary>
    public static readonly Regex Objects = new Regex("^(?<spaces>( *|\\t*))(?!\\/\\/[^\\r\\n]*)(?<Name>(?>\\S(?(\\/)\\/[^\\f\\n\\r\\t\\v\\x85\\p{Z}\\{\\/]|[^\\f\\n\\r\\t\\v\\x85\\p{Z}\\{])*))( *\\{[^\\}]+\\})?( +(?<Parameters>(?>(?(\\/)\\/[^\\r\\n\\/]|[^\\r\\n])+)))? *((\\r\\n|\\r|\\n|\\z)|(\\/\\/[^\\r\\n]*(\\r\\n|\\r|\\n|\\z)))(?<Block>(^\\k<spaces>( +|\\t+)\\S[^\\r\\n]*((\\r\\n|\\r|\\n|\\z)|(?=\\/\\/[^\\r\\n]*)(\\r\\n|\\r|\\n|\\z))|^( *|\\t*)((\\r\\n|\\r|\\n|\\z)|(\\/\\/[^\\r\\n]*)(\\r\\n|\\r|\\n|\\z)))+)", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
    /// <summary>Finds non-comment, non-empty text lines.</summary>
    public static readonly Regex LineField = new Regex("^(?!\\/\\/[^\\r\\n]*)[^\\r\\n]+((?>\\r\\n|\\r|\\n|\\z)|\\/\\/)", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
    /// <summary>Matches parameter identifiers, values or equations, and min/max restrictions.</summary>
    public static readonly Regex VariablesAttribution = new Regex("(?<!\\/\\/[^\\r\\n]*)((?<Initial>(?<Open>\\()) *)?(?<Identifier>(?>[A-Za-z][A-Za-z_0-9]*))(?<Calculated>\\{[^\\{\\}]*?\\})? *= *(?<Attribution>(?<Refine>\\@)?(?<Value>(?>(\\-|\\+)?\\d+(\\.\\d+)?((E|e)(\\-|\\+)?\\d+)?))(\\{(?<IsESD>±)?(?<ESD>[^\\{\\}]*?)\\})?|(?<Equation>(?(\\/)\\/[^\\/\\(\\)]*|[^\\r\\n\\(\\)])*?(((?<Open>\\()[^\\r\\n\\(\\)]*)+((?<Close-Open>\\))[^\\r\\n\\(\\)]*?)+)*))(?<Restrain> +(?<RestType>min|max) +(?<RestValue>(?(\\/)\\/[^\\/]|[^\\r\\n\\(\\)])*?(((?<Open>\\()[^\\r\\n\\(\\)]*?)+((?<Close-Open>\\))[^\\r\\n\\(\\)]*?)+)*?))* *(?=(?(Initial)(?<Close-Open>\\))|(?>(\\r\\n|\\r|\\n|\\z)|(\\/\\/[^\\r\\n]*(\\r\\n|\\r|\\n|\\z)))))(?(Open)(?!)|(?(Attribution)(?=)|(?!)))", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
    /// <summary>Finds identifiers that start with a letter.</summary>
    public static readonly Regex IdentifiersFinder = new Regex("[A-Za-z][A-Za-z_0-9]*", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
    /// <summary>Finds identifiers not preceded by a letter or quote, and quoted strings.</summary>
    public static readonly Regex VariableUse = new Regex("((?<=[^A-Za-z\"])(?<Identifier>([A-Za-z_][A-Za-z_0-9]*(?=[^A-Za-z_0-9])))|(((?<Open>\")[^\"]*)+((?<Quotes-Open>\"))+)+?(?(Open)(?!)))", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
    /// <summary>Finds xMin, xMax, yMin and yMax identifiers with an optional X or Y suffix.</summary>
    public static readonly Regex ExpDependent = new Regex("[^A-Za-z_](?<Identifier>(x|y)(Min|Max)(X|Y)?)[^A-Za-z0-9_]", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
    /// <summary>Matches hidden values written with a leading @.</summary>
    public static readonly Regex HiddenConv = new Regex("(?<!\\/\\/[^\\r\\n]*)(((?<!= *)\\@(?<HiddenVar>(?>(?<Value>(\\-|\\+)?\\d+(\\.\\d+)?((E|e)(\\-|\\+)?\\d+)?(\\{(?<IsESD>±)?(?<ESD>[^\\{\\}]*?)\\})?))))|((?<== *)\\@(?<HiddenVar>(?>(?<Value>(\\-|\\+)?\\d+(\\.\\d+)?((E|e)(\\-|\\+)?\\d+)?(\\{(?<IsESD>±)?(?<ESD>[^\\{\\}]*?)\\})?))) *(?!(min|max|\\/\\/))(?=[^\\f\\n\\r\\t\\v\\x85\\p{Z}\\).Ee](?#.Ee é para não pegar atribuições de )[^\\n\\r]*(?>\\r\\n|\\r|\\n|\\z)|(\\/\\/[^\\r\\n]*(?>\\r\\n|\\r|\\n|\\z)))))", RegexOptions.ExplicitCapture);
    /// <summary>Matches hidden constants introduced by $1{...} syntax.</summary>
    public static readonly Regex HiddenConstruct = new Regex("(?<!\\/\\/[^\\r\\n]*)(?<Identifier>\\$\\d+)\\{(?<Value>(\\-|\\+)?\\d+(\\.\\d+)?((E|e)(\\-|\\+)?\\d+)?) *(\\{(?<IsESD>±)?(?<ESD>[^\\{\\}]*?)\\})? *\\}", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
    /// <summary>Matches quoted string literals.</summary>
    public static readonly Regex Strings = new Regex("((((?<Open>\")[^\"]*?)+?((?<Aspas-Open>\")[^\"]*?)+?)+?(?(Open)(?!)))", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
    /// <summary>Matches standalone numeric values followed by a brace payload and not preceded by @ or an identifier character.</summary>
    public static readonly Regex HiddenEX = new Regex("(?<!\\/\\/[^\\r\\n]*)((?<!(\\@|[A-Za-z_0-9.]))(?>(?<Value>(\\-|\\+)?\\d+(\\.\\d+)?((E|e)(\\-|\\+)?\\d+)?)(?> *\\{[^\\{\\}\\r\\n]*\\})))", RegexOptions.ExplicitCapture);
    /// <summary>Recognizes GETLISTREFLECTION markers.</summary>
    public static readonly Regex ListPeaks = new Regex("^(?>(?<spaces> *))(?!\\/\\/[^\\r\\n]*)GETLISTREFLECTION *((?>\\r\\n|\\r|\\n|\\z)|\\/\\/)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.ExplicitCapture);
    /// <summary>Finds non-empty peak lines.</summary>
    public static readonly Regex PeakSpace = new Regex("^(?<peak>[^\\r\\n]+)((?>\\r\\n|\\r|\\n|\\z)|\\/\\/)", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
    /// <summary>Matches ReflectionHKL lines that end with a value of -1.</summary>
    public static readonly Regex IntensityPeaks = new Regex("^(?>(?<peak> *(?!\\/\\/[^\\r\\n]*)ReflectionHKL +[^\\r\\n]+ )-1 *((?>\\r\\n|\\r|\\n|\\z)|\\/\\/))", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.ExplicitCapture);
    /// <summary>Splits a leading additive operator from the remainder.</summary>
    public static readonly Regex NodeBin1 = new Regex("^(?<Coefficients> *(?<Operator>(?>[\\+\\-])) *)(?<Right>(?>\\S[^\\r\\n]*))(?=(\\r\\n|\\r|\\n|\\z)|\\/\\/)", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
    /// <summary>Splits a leading multiplicative operator from the remainder.</summary>
    public static readonly Regex NodeBin2 = new Regex("^(?<Coefficients> *(?<Operator>(?>[\\*\\/])) *)(?<Right>(?>\\S[^\\r\\n]*))(?=(\\r\\n|\\r|\\n|\\z)|\\/\\/)", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
    /// <summary>Splits a leading power operator from the remainder.</summary>
    public static readonly Regex NodeBin3 = new Regex("^(?<Coefficients> *(?<Operator>(?>[\\^])) *)(?<Right>(?>\\S[^\\r\\n]*))(?=(\\r\\n|\\r|\\n|\\z)|\\/\\/)", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
    /// <summary>Recognizes reserved generated parameter identifiers v, var, and numbered suffixed forms.</summary>
    public static readonly Regex IdentifierAvailable = new Regex("^(?<Identifier>(var|var_|v|v_)\\d*$)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.ExplicitCapture);
    /// <summary>Provides candidate generated parameter identifiers.</summary>
    public static readonly IReadOnlyList<string> IdentifiersAvailable = new List<string>() { "var", "VAR", "Var", "VaR", "_var", "_VAR", "_Var", "_VaR", "var_", "VAR_", "Var_", "VaR_", "v", "V", "_v", "_V" };
    /// <summary>Splits a full Hall symbol into lattice token, operation tokens, and optional origin tokens.</summary>
    public static readonly Regex reHall = new Regex("^(?<Inverse>-)?(?<Lattice>[PABCIRF]) ((?<Operations>(?<Improprer>-)?(?<N>[12346])(?<A>[XYZ\"'*]?)(?<T>[ABCNUVWD12345])*) ?)+(?<V>\\((?<VA>-?\\d+) (?<VB>-?\\d+) (?<VC>-?\\d+)\\))?", RegexOptions.ExplicitCapture);
    /// <summary>Splits a simple Hall symbol into improper flag, rotation order, axis, and translation tokens.</summary>
    public static readonly Regex reOperation = new Regex("^(?<Improprer>-)?(?<N>[12346])(?<A>[XYZ\"'*]?)(?<T>[ABCNUVWD12345])*", RegexOptions.ExplicitCapture);
    /// <summary>Detects the identity operation token.</summary>
    public static readonly Regex reIdentity = new Regex(" 1( |$)", RegexOptions.ExplicitCapture);
}
