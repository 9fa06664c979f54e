using System.Globalization;

namespace Pelrenia;

/// <summary>Task: Keep parser failures portable by storing just enough source context to render a diagnostic without retaining parser references.</summary>
///
/// <remarks>Solution Strategy: Pass line, code, messages, and optional hint through constructor parameters instead of retaining the analyzed object.</remarks>
public class Error
{
    /// <summary>Reports the source line of the diagnostic.</summary>
    public int Line { get; private set; }
    /// <summary>Reports the numeric diagnostic code.</summary>
    public int Code { get; private set; }
    /// <summary>Reports the human-readable cause of the diagnostic.</summary>
    public string MessageError { get; private set; }
    /// <summary>Reports the source object class where the diagnostic occurred.</summary>
    public string ObjectClass { get; private set; }
    /// <summary>Reports the source identifier, value, or attribution associated with the diagnostic.</summary>
    public string MessageObject { get; private set; }
    /// <summary>Carries an optional nested diagnostic code.</summary>
    public int? Hint { get; private set; }
    /// <summary>Creates a diagnostic from source and failure data.</summary>
    /// <param name="line">Source line where the diagnostic occurred.</param>
    /// <param name="code">Numeric diagnostic code assigned by the parser.</param>
    /// <param name="messageError">Human-readable explanation of the failure.</param>
    /// <param name="objectType">Source object class associated with the diagnostic.</param>
    /// <param name="messageObject">Source text or identifier associated with the diagnostic.</param>
    /// <param name="hint">Optional nested diagnostic code.</param>
    public Error(int line, int code, string messageError, string objectType, string messageObject, int? hint = null)
    {
        // Values are stored as given, with no null or range checks.
        Line = line;
        Code = code;
        MessageError = messageError;
        ObjectClass = objectType;
        MessageObject = messageObject;
        // Hint stays null when the caller leaves it out.
        Hint = hint;
    }
    /// <summary>Formats the diagnostic as a single-line string using the invariant culture for numeric formatting.</summary>
    public string ErrorToString()
    {
        // Hint is not part of this text. The invariant culture makes the output independent of the
        // current culture, and null strings format as empty.
        return String.Format(CultureInfo.InvariantCulture, "Line {0}, Code {1}, Message \"{2}\", Object {3}, Detail \"{4}\"", Line, Code, MessageError, ObjectClass, MessageObject);
    }
}
