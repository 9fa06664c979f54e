/*
 * Turns error codes and script-object names into readable messages. GetErrorDescription looks a
 * code up in the static dictionary below, which the shown code only reads. GetObjectsError and
 * GetSyntaxError both ask ClassList for a ClassInfo: the first explains why an object is not
 * accepted where it stands, and the second lists the forms it may take. The methods share no other
 * state and can be called in any order.
 */
using System.Text;
using Pelrenia.Enumerators;

namespace Pelrenia.Basic;

/// <summary>
/// Messages of the error codes (<see cref="PelreniaErrorCode"/>) and of the syntax of the script objects (<see cref="ClassList"/>).
/// </summary>
public static class ErrorMethods
{
    // The descriptions of the codes of PelreniaErrorCode
    private static readonly Dictionary<int, string> descriptions = new()
    {
        [1] = "Dummy error code",
        [110] = "File not found",
        [120] = "Partially wrong directory",
        [121] = "No working directory attributed",
        [130] = "Unreadable IFF format",
        [140] = "Data file is corrupted",
        [150] = "File has correct extension but something is wrong when reading from",
        [210] = "An experimental file was loaded, but no .sint file",
        [220] = "Neiter .sint nor data file were given",
        [310] = "Pelrenia file is empty",
        [1110] = "First word not correct",
        [1111] = "Other syntax errors",
        [1112] = "Missing TAB",
        [1113] = "Wrong father - child",
        [1120] = "Statement not accepted in model",
        [1131] = "Data is not in the correct format",
        [1132] = "Parameters is not of correct length",
        [1133] = "Parameter does not accept children",
        [1134] = "Parameter must have only one data",
        [1141] = "Properties requires a block",
        [1142] = "Properties cannot be set simultaneously",
        [1143] = "Property requires specification to be assigned",
        [1144] = "Conditional property needs TAB ending",
        [1150] = "Datablock requires at least one child",
        [1160] = "Object must be instantiated only once",
        [1170] = "Wrong amount of model",
        [1210] = "Expression error",
        [1220] = "Function unknown",
        [1230] = "Cannot convert token into a number",
        [1240] = "String not recognized as valid",
        [1241] = "Word is internaly used",
        [1250] = "Internal data not assigned",
        [2100] = "Not allowed inside datablock",
        [2210] = "Is NaN (0/0)",
        [2220] = "Value is outside the allowed limits",
        [2230] = "Data does not follow the format",
        [2240] = "Value is too large (x/0)",
        [2250] = "Parameter can't be refinable",
        [2310] = "Not the correct length",
        [2320] = "Array index out of range",
        [2410] = "String not recognized",
        [2420] = "Index is not within the enumeration",
        [2430] = "Wrong amount of paramters in the function",
        [2500] = "x data must increase monotonically for exdpected frequency calculations",
        [3110] = "Data not within the allowed limits",
        [3210] = "Variable is NaN",
        [3300] = "Assignment is saturated",
        [3320] = "Object dependson on an actively optimized parameter (recursive: p0 = p0 + 1)",
        [3330] = "Variable is not assigned to a specific object",
        [4110] = "Required object is missing",
        [4120] = "Required object does not conform to specification",
        [4130] = "Q outside crystal resolution",
        [4210] = "Theoretical diffractogram is outside limits, possibly because it is not periodic",
        [4310] = "Normal matrix det == 0",
        [4320] = "Unalbe to calculate function derivative at a given point",
        [4410] = "Wrong order of refinement intervals",
        [4420] = "Wrong requirements",
    };

    /// <summary>
    /// Description of an error code; empty when the catalogue does not hold it.
    /// </summary>
    public static string GetErrorDescription(int code)
    {
        // TryGetValue avoids an exception for unknown codes. For example, 1111 gives "Other syntax
        // errors" and 9999 gives an empty string, so callers must treat empty as "no description".
        return descriptions.TryGetValue(code, out string? description) ? description : string.Empty;
    }

    /// <summary>
    /// Code and message of a script object that is not accepted where it is written: unknown word, or a known object
    /// under a parent that does not take it.
    /// </summary>
    public static (int errorCode, string errorMsg) GetObjectsError(string objectClass)
    {
        // The lookup uses the class name alone, with no parent, so it only tells whether the word
        // is known at all; GetSyntaxError also passes the parent.
        ClassInfo? info = ClassList.GetClassInfo(objectClass);
        if (info == null)
        {
            // A null result means the word is not in the class list, so the word is quoted exactly
            // as the user typed it.
            return ((int)PelreniaErrorCode.FirstWordNotRecognized, $"\"{objectClass}\" is not a recognized object");
        }
        // A known class that reaches here is reported as misplaced. With no parents it must be a
        // top-level paragraph; otherwise the parents are joined with " or ", e.g. ["Phase",
        // "Calculation"] gives "must be inside Phase or Calculation". The name comes from the
        // ClassInfo, not from the typed word.
        return ((int)PelreniaErrorCode.WrongParentalRelationship, info.Parents.Length == 0
            ? $"\"{info.ObjectClass}\" must be a main paragraph"
            : $"\"{info.ObjectClass}\" must be inside {string.Join(" or ", info.Parents)}");
    }

    /// <summary>
    /// The accepted forms of a script object (its declarations with their parameters), to show with a syntax error.
    /// </summary>
    public static string GetSyntaxError(string objectClass, string? parent)
    {
        ClassInfo? info = ClassList.GetClassInfo(objectClass, parent);
        if (info == null)
        {
            // Empty rather than null, so callers can append the result to a message without a
            // check.
            return string.Empty;
        }
        StringBuilder syntax = new StringBuilder("Syntax:");
        foreach (DeclarationInfo declaration in info.Declaration)
        {
            // Each declaration goes on its own tab-indented line under the "Syntax:" header.
            syntax.Append(Environment.NewLine).Append('\t').Append(declaration.Name);
            foreach ((ParameterType type, string label, string? value) in declaration.Parameters)
            {
                // The label is shown when present; otherwise the lower-cased type name is used.
                // For example, (Decimal, "", null) prints " decimal".
                syntax.Append(' ').Append(string.IsNullOrEmpty(label) ? type.ToString().ToLowerInvariant() : label);
                // Only a null default is omitted. An empty-string default still prints "()".
                if (value != null)
                {
                    syntax.Append('(').Append(value).Append(')');
                }
            }
        }
        return syntax.ToString();
    }
}
