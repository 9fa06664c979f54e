/*
 * Holds one reported error, with its line, numeric code, message, object class, detail and an
 * optional hint, and formats it as a single line of text.
 */
using System.Globalization;

namespace Pelrenia.Math.Nodes;

public class ErrorNode(int line , int code , string messageError , string objectType ,
                       string messageObject , int? hint = null)
{
   public int Line { get; private set; } = line;

   public int Code { get; private set; } = code;

   public string MessageError { get; private set; } = messageError;

   public string ObjectClass { get; private set; } = objectType;

   public string MessageObject { get; private set; } = messageObject;

   public int? Hint { get; private set; } = hint;

   public string ErrorToString()
   {
      var formatProvider = CultureInfo.InvariantCulture;
      var s = "Line {0}, Code {1}, Message \"{2}\", Object {3}, Detail \"{4}\"";
      // Hint is left out of the text. The invariant culture keeps the numbers written the same way
      // under any locale.
      return string.Format(formatProvider , s , Line , Code , MessageError , ObjectClass ,
                           MessageObject);
   }
}
