/*
 * Holds shared, precompiled regular expressions that break indented text into nested blocks, then
 * into lines, statements and tokens. All of them use ExplicitCapture, so only named groups are
 * captured, and most use Multiline, so ^ matches at the start of each line. Objects groups a line
 * with the more deeply indented lines under it. Line splits each line into its code and comment.
 * The remaining patterns normalise spacing and pick out numbers, assignments and bracketed groups.
 */
using System.Text.RegularExpressions;

namespace Pelrenia.FileTools
{
	public static class RegExSyntax
	{
		/// <summary>
		/// Matches the leading spaces of each line. The atomic group stops backtracking, so the
		/// spaces capture is always the full indent.
		/// </summary>
		public static readonly Regex CountIdentations = new(@"^(?>(?<spaces> *))(?=(\S|[^\r\n]))", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
		/// <summary>
		/// Construct is a header line. Block gathers the lines after it that are indented more than
		/// the captured spaces, plus blank lines and lines holding only a // comment. For example,
		/// "a\n  b\n  c\nd" gives one match with Construct "a" and Block "  b\n  c\n".
		/// </summary>
		public static readonly Regex Objects = new(@"^(?>(?<spaces> *))(?<Construct>[^\r\n]+(?>\r\n|\r|\n|\z))?(?<Block>(^\k<spaces> +\S[^\r\n]*((?>\r\n|\r|\n|\z)|(?=\/\/[^\r\n]*)(?>\r\n|\r|\n|\z))|^ *(?>\r\n|\r|\n|\z)|^ *(?<WithoutSpace>((\/\/[^\r\n]*)(?>(\r\n|\r(?!\n)|\n)(?!\z)))))+)?", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
		/// <summary>
		/// Spaces holds the indent, Code runs up to the first //, and Comment holds the rest of the
		/// line.
		/// </summary>
		public static readonly Regex Line = new(@"^(?<Spaces> *)(?<Code>(?!\/\/[^\r\n]*)\S[^\r\n]*?)?(((?!\/\/[^\r\n]*)(\r\n|\r|\n|\z))|(?<Comment>\/\/[^\r\n]*)(?>\r\n|\r|\n|\z|\/\/))", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
		/// <summary>
		/// Matches trailing spaces just before a line break or the end of the text.
		/// </summary>
		public static readonly Regex SpaceR = new(@"( +(?=\r\n|\r|\n|\z))", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
		/// <summary>
		/// Matches runs of two or more spaces inside a line. Leading indentation is left alone
		/// because a non-space must come before the run.
		/// </summary>
		public static readonly Regex Spaces = new(@"(?<=\S) {2,}", RegexOptions.ExplicitCapture);
		public static readonly Regex Equal = new(@"( +)?=( +)?", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
		public static readonly Regex ParenthesesOpen = new(@"((?<Function>\b(?>[A-Za-z0-9_]+))|( +)?)\(( +)?", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
		public static readonly Regex ParenthesesClose = new(@"( +)?\)( +)?", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
		/// <summary>
		/// The optional prefix records what comes before the operator: a word or bracket, an @, an
		/// =, or only spaces at the line start.
		/// </summary>
		public static readonly Regex BinaryOperator = new(@"((?<Function>[A-Za-z\(\[]+)|(?<Hidden>\@ *)|(?<Equal>= *)|(?<Nothing>^ *))?(?<Operator>\+|\-|\/|\*|\^)(?<SpaceL> +)?(?<NumberPos>(\d+))?", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
		/// <summary>
		/// Balancing groups pair each ( or [ with its closer. The final (?(Open)(?!)) rejects any
		/// group that is left unclosed.
		/// </summary>
		public static readonly Regex Bracket = new(@"(?![A-Za-z])\[( *)((?<Parameter>(([^\f\n\r\t\v\x85\p{Z}\(\)\[\]]\S*)|((((?<Open>\()[^\(\)]*)+((?<Parenthesis-Open>\))[^\(\)]*?)+)+?(?(Open)(?!)))|(?<Array>(?<Identifier>\S[^\[\]]*)((((?<Open>\[)[^\[\]]*)+((?<Bracket-Open>\])[^\[\]]*?)+)+?(?(Open)(?!))))))( +|(?<Final>\])))+( *)(?(Final) *|\])", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
		/// <summary>
		/// For example, "x[ 3 ]" gives Identifier "x" and Content "3".
		/// </summary>
		public static readonly Regex Array = new(@"(?<Identifier>[a-zA-Z][a-zA-Z0-9]*)\[ *(?<Content>\d+) *\]", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
		public static readonly Regex Braces = new(@"( +)?\{( +)?(?<Content>\S[^\r\n]*?)?( +)?\}", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
		/// <summary>
		/// Matches a mantissa that ends in E or e without exponent digits, such as "1.5e".
		/// </summary>
		public static readonly Regex PreNumber = new(@"(?<Number>(?>(\-|\+)?\d+(\.\d+)?(E|e)))", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
		public static readonly Regex VarHidden = new(@"^(?<Coefficients> *((?<HiddenIdentifier>\@*(?<Number>(\-|\+)?\d+(\.\d+)?((E|e)(\-|\+)?\d+)?) *(?>\{[^\{\}]+\})?)))", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
		/// <summary>
		/// The right side is either a number, with an optional @ and a trailing {…} group, or an
		/// equation with balanced parentheses. Zero or more min/max restraints may follow.
		/// </summary>
		public static readonly Regex Variable = new(@"^(?<Identifier>(?>[A-Za-z][A-Za-z_0-9]*)) *?(?<Calculated>\{[^\{\}]*?\})? *= *(?<Attribution>(?<Refine>\@)? *?(?<Value> *?(?>(\-|\+)? *?\d+ *?(\. *?\d+)? *?((?<Scientific>E|e) *?(\-|\+)? *?\d+)?)) *?(?<ESD>\{[^\{\}]*?\})?|(?<Equation>(?(\/)\/[^\/]|[^\r\n\(\)])*?(((?<Open>\()[^\r\n\(\)]*)+((?<Close-Open>\))[^\r\n\(\)]*?)+)*))(?<Restrain> +(?<RestType>min|max) +(?<RestValue>(?(\/)\/[^\/]|[^\r\n\(\)])*?(((?<Open>\()[^\r\n\(\)]*?)+((?<Close-Open>\))[^\r\n\(\)]*?)+)*?))*(?=\r\n|\r|\n|\z)", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
		/// <summary>
		/// Spaces are allowed between the parts. For example, "-1 . 5e3" gives Sign "-", Part1 "1",
		/// Part2 "5", Scientific "e" and Part3 "3".
		/// </summary>
		public static readonly Regex Number = new(@"(?>(?<Sign>\-|\+)?(?<Part1>\d+) *?(\. *?(?<Part2>\d+))? *?((?<Scientific>E|e) *?(?<Sign2>\-|\+)? *?(?<Part3>\d+))?)", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
		/// <summary>
		/// The first alternative reads the leading Name, with an optional NoxNumber and NoxSign
		/// such as "2+" or "-3". Each later space-separated token is a quoted string, a number, a
		/// variable, a parenthesised or bracketed group, or an @ number.
		/// </summary>
		public static readonly Regex Parts = new(@"(^(?<Name>(?>[A-Za-z][A-Za-z]*))((?<NoxNumber>\d+)(?<NoxSign>\+|\-)|(?<NoxSign>\+|\-)(?<NoxNumber>\d+))?|( +((?<NotChange>(?<Quotes>"".*?"")|(?<Number>((?>(\-|\+)?\d+(\.\d+)?((?<Scientific>E|e)(\-|\+)?\d+)?))(?>(?<DeleteSpace> *)\{[^\{\}]+\})?)|(?<Variable>(([A-Za-z][A-Za-z_0-9]*(?=[^A-Za-z_0-9])))))|(?<Parentheses>(((?<Open>\()[^\(\)]*)+((?<Content-Open>\))[^\(\)]*?)+)+?(?(Open)(?!)))|((((?<Open>\[)[^\[\]]*)+((?<Bracket-Open>\])[^\[\]]*?)+)+?(?(Open)(?!)))|(?<Hidden>\@ *(?<NumberHidden>(\-|\+)? *?\d+ *?(\. *?\d+)? *?((E|e) *?(\-|\+)? *?\d+)?) *?(?<ESD>\{[^\{\}]+\})?))))", RegexOptions.Multiline | RegexOptions.ExplicitCapture);
	}
}
