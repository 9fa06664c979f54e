using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Pelrenia.ProcessCodeBasic
{
	/// <summary>
	/// Index methods return -1 when the text at offSet is not the construct at all, and
	/// int.MinValue when it starts like one but is malformed. Callers branch on that difference.
	/// </summary>
	public class ProcessTextServices : IProcessTextServices
	{
		public enum NodeType : byte
		{
			None = 0,
			Wrong = 1,
			Sum = 2,
			Subtraction = 3,
			Multiplication = 4,
			Division = 5,
			Power = 6,
			Number = 7,
			Variable = 8,
			VariableImplicit = 9,
			VariableImplicitInOriginalForm = 10,
			Function = 11,
			Parentheses = 12,
			Array = 13,
			ArrayIndex = 14,
			String = 15,
			ObjReference = 16,
			CDATA = 17,
			OpenCurlyBraket = 18,
			Operator = 19,
			Unit = 20,
			subOpExpr = 21,
			CLOSEPARENTHESESNODE = 22,
			// Names the parser, the parameter reader and the properties use for the kinds above
			EMPTY = None, ADDNODE = Sum, SUBTRACTNODE = Subtraction, MULTIPLYNODE = Multiplication, DIVIDENODE = Division,
			POWERNODE = Power, DECIMALNODE = Number, ParamFixedEcVariable = Number,
			CONSTNODE = Variable, Const = Variable, IDENTIFIER = Variable, Identifier = Variable, ParamIdentifier = Variable,
			VARIABLENODE = VariableImplicit, ParamImplicitVariable = VariableImplicit,
			ParamImplicitVariableOriginal = VariableImplicitInOriginalForm, Fit = VariableImplicitInOriginalForm,
			FUNCNODE = Function, PARENTHESESNODE = Parentheses, ParamParentheses = Parentheses, OpenParentese = Parentheses,
			Expression = Parentheses, ARRAYNODE = ArrayIndex, ParamArrayFloat = ArrayIndex,
			ParamBrackets = Array, OpenCurvesBraket = Array, VECTOR_NATURAL = Array, ParamString = String, XML = String
		}
		
		/// <summary>
		/// Stays null when built with the parameterless constructor until SetCancelTextOperation is
		/// called.
		/// </summary>
		public CancelTextOperation cancelTextOperation { get; private set; } = null;
		
		public ProcessTextServices ( CancelTextOperation cancel )
		{
			cancelTextOperation = cancel;
		}
		
		public ProcessTextServices ( )
		{
		}
		public void SetCancelTextOperation ( CancelTextOperation cancel )
		{
			cancelTextOperation = cancel;
		}
		/// <summary>
		/// Ends one past the run of spaces and tabs. Forward it may end at sin.Length; backward
		/// from a run that begins at index 0 it ends at -1. Example: "a  b" forward from 1 gives 3.
		/// </summary>
		public void SkipWhiteSpace(in string sin, ref int offSet, bool isFarward)
        {
			if(offSet < 0 || offSet >= sin.Length)
				return ;
			if (isFarward)
			{
				if (WhiteSpace(in sin, ref offSet, isFarward))
				{
					offSet++;
				}
			}
			else
			{
				if (WhiteSpace(in sin, ref offSet, isFarward))
				{
					offSet--;
				}
			}
        }
		public void SkipEndLine(in string sin, ref int offSet, bool isFarward)
        {
			if (offSet < 0 || offSet >= sin.Length)
				return;
			if (isFarward)
			{
				while (IsEndLine(in sin, offSet, isFarward) && offSet < sin.Length)
				{
					if (offSet >= 0)
						offSet++;
					else
						break;
				}
			}
			else
			{
				while ((IsEndLine(in sin, offSet, isFarward) && (offSet < sin.Length && offSet > 0)))
				{
					offSet--;
				}
			}
		}
		
		/// <summary>
		/// Go to the beginning or end of a line, for example, the 0 element of the next line that has text or a comment.
		/// </summary>
		/// <param name="sin"></param>
		/// <param name="offSet"></param>
		/// <param name="isFarward">true start</param>
		public void GoStartLine(in string sin, ref int offSet, bool isFarward)
        {
			if (offSet < 0 || offSet >= sin.Length)
				return;
			// Forward moves to the first character after the next break, treating "\r\n" as one
			// break. Example: "ab\r\ncd" from 0 gives 4; with no break ahead it gives sin.Length.
			if (isFarward)
			{
				if (sin[offSet] != '\n' && sin[offSet] != '\r')
				{
					while (sin[offSet] != '\n' && sin[offSet] != '\r')
					{
						offSet++;
						if (offSet >= sin.Length)
							break;
					}
					if (offSet < sin.Length && IsEndLineChar(sin[offSet]))
					{
						if (sin[offSet] == '\r'  && (offSet < sin.Length - 1 && sin[offSet + 1] == '\n'))
						{
							offSet += 2;
							return;
						}
						offSet++;
						return ;
					}
				}
				else
				{
					if (sin[offSet] == '\r' && offSet < sin.Length - 1 && sin[offSet + 1] == '\n')
					{
						offSet += 2;
						return;
					}
					offSet++;
					return ;
				}
			}
			else
			{
				// Backward moves to the first character of the current line, or 0 on the first
				// line. Example: "ab\ncd" from 4 gives 3.
				if (sin[offSet] != '\n' && sin[offSet] != '\r')
				{
					while (sin[offSet] != '\n' && sin[offSet] != '\r')
					{
						offSet--;
						if (offSet < 0)
						{
							offSet = 0;
							return;
						}
						if (sin[offSet] == '\n' || sin[offSet] == '\r')
						{
							offSet++;
							return ;
						}
					}
				}
				else if (offSet > 0 && IsEndLineChar(sin[offSet]))
				{
					// On the '\n' of a "\r\n" pair this steps forward past the pair. On a break
					// that ends a non-empty line it steps back and recurses to that line's start.
					// A break that follows another break, or one at index 0, stays put.
					if (sin[offSet] == '\n' && offSet > 0 && sin[offSet - 1] == '\r')
					{
						offSet++;
						return;
					}
					if (offSet > 0 && !IsEndLineChar(sin[offSet - 1]))
					{
						offSet--;
						GoStartLine(in sin, ref offSet, isFarward);
					}
					return;
				}
			}
		}
		public void GoToNextNoBlankLine(in string sin, ref int offSet, bool isCommentBlank)
        {
			if (offSet < 0 || offSet >= sin.Length)
				return;
			GoStartLine(in sin, ref offSet, true);
			if (offSet >= sin.Length)
				return;

			// The loop ends because IsLineBlanck returns false once offSet reaches sin.Length,
			// where GoStartLine no longer moves.
			while (IsLineBlanck(in sin, offSet, isCommentBlank))
			{
				GoStartLine(in sin, ref offSet, true);
			}
		}
		
		public bool IsEndLineChar (char check)
        {
			if(check == '\n' || check == '\r')
				return true;
			return false ;
        }
		/// <summary>
		/// True when "//" occurs on the same line at or before offSet, including when offSet is on
		/// the first slash.
		/// </summary>
		public bool IsInComment(in string sin, int offSet)
        {
			if (offSet < 0 || offSet >= sin.Length)
				return false;
			// A position on a line break is treated as belonging to the line it ends.
			if ((sin[offSet] == '\n' || sin[offSet] == '\r') && (offSet > 0 && (sin[offSet - 1] != '\n' && sin[offSet - 1] != '\r')))
				offSet--;
			while (offSet >= 0 && (sin[offSet] != '\n' && sin[offSet] != '\r'))
			{
				if (sin[offSet] == '/')
				{
					if (offSet > 0 && sin[offSet - 1] == '/' || offSet < sin.Length - 1 && sin[offSet + 1] == '/')
						return true;
				}
				offSet--;
			}
			return false;
		}
		/// <summary>
		/// A line is blank when it holds only spaces and tabs. With isCommentBlank, a line whose
		/// first non-space text is "//" is also blank. Past the end it is false.
		/// </summary>
		public bool IsLineBlanck(in string sin, int offSet, bool isCommentBlank)
        {
			if (offSet < 0 || offSet >= sin.Length)
				return false;
			GoStartLine(in sin, ref offSet,false);
			SkipWhiteSpace(in sin, ref offSet, true);
			if (offSet >= sin.Length || IsEndLineChar(sin[offSet]))
				return true;
			if (isCommentBlank && IsInComment(sin, offSet))
			{
				return true;
			}
			return false ;
		}
		public bool IsLineComment(in string sin, int offSet)
        {
			if (offSet < 0 || offSet >= sin.Length)
				return false;
			GoStartLine(in sin, ref offSet, false);
			SkipWhiteSpace(in sin, ref offSet, true);
			if (IsInComment(sin, offSet))
				return true;
			return false;
		}
		public bool IsEndLine ( in string sin, int offSet, bool isFarward )
        {
			// Out-of-range positions count as a line end, which is what stops every forward and
			// backward scan at either end of the string.
			if (offSet < 0 || offSet >= sin.Length)
				return true;
			if (isFarward)
			{
				// Forward, the first slash of "//" counts as a line end; backward, the second one
				// does. Scans therefore never enter a trailing comment from either side.
				if (offSet >= sin.Length || sin[offSet] == '\n' || sin[offSet] == '\r'
							|| (sin[offSet] == '/' && (offSet != sin.Length - 1 && sin[offSet + 1] == '/'))
							)
					return true;
				
			}
			else
			{
				if (offSet < 0 || sin[offSet] == '\n' || sin[offSet] == '\r'
							|| (sin[offSet] == '/' && (offSet != 0 && sin[offSet - 1] == '/'))
							)
					return true;

			}
			return false ;
		}
		/// <summary>
		/// Only space and tab count, so whitespace skipping never crosses a line break.
		/// </summary>
		public bool IsWhiteSpace( char check )
        {
			if(check == ' ' || check == '\t')
				return true;
			return false ;
        }
		public bool IsIdentifierChar(char check)
        {
			if(Char.IsLetterOrDigit(check) || check == '_')
				return true;
			return false ;
        }
		/// <summary>
		/// Leaves offSet on the last (forward) or first (backward) space or tab of the run, not
		/// past it. It returns false without moving when offSet is not on a space or tab.
		/// </summary>
		public bool WhiteSpace( in string sin, ref int offSet, bool isFarward )
        {
			if (offSet < 0 || offSet >= sin.Length)
				return false;
			if (!IsWhiteSpace(sin[offSet]))
				return false;

			if (isFarward)
			{
				while (!IsEndLine(in sin, offSet, isFarward))
				{
					if (!IsWhiteSpace(sin[offSet]))
						break;
					offSet++;
				}
				offSet--;
				return true;
			}
			else
			{
				while (!IsEndLine(in sin, offSet, isFarward))
				{
					if (!IsWhiteSpace(sin[offSet]))
						break;
					offSet--;
				}
				offSet++;
				return true;
			}
		}
		/// <summary>
		/// It returns the closing parenthesis. If it is the opening one, it returns the closing one. 
		/// If it is the one inside a parenthesis, it returns the one that closes the parenthesis.
		/// If it is the closing one, it returns the corresponding index to the opening one.
		/// </summary>
		/// <param name="sin"></param>
		/// <param name="offSet"></param>
		/// <param name="isFarward">true forward looking direction: ' ...(.*...) ', false reverse looking direction: ' ...(.*...) '</param>
		/// <returns>
		/// if the index is less than 0 it means an error
		/// int.MinValue if there is a syntax error
		/// </returns>
		public int IndexParentheses ( in string sin,int offSet, bool isFarward )
        {
			if (offSet < 0 || offSet >= sin.Length)
				return -1;

			// offSet must be on '(' (forward) or ')' (backward), otherwise -1. Only parentheses
			// are counted. The match must be on the same line before any "//", otherwise
			// int.MinValue. Example: "(6*(5))+1" from 0 gives 6.
			if (isFarward)
			{
				if (sin[offSet] != '(')
					return -1;
				int level = 0;
				int counter = 0;
				while (!IsEndLine(in sin, offSet, isFarward))
				{
					if (sin[offSet] == '(')
						level++;
					else if (sin[offSet] == ')')
						counter++;
					if (level > counter)
						offSet++;
					else
					{
						// two parentheses closing or opening pounts are detected ((6*5) + 5))
						if (level == counter && level != 0)
							return offSet;
						else
							return int.MinValue;
					}
				}
				if (level == counter && level != 0)
					return offSet;
				else
					return int.MinValue;
			}
			else
			{
				if (sin[offSet] != ')')
					return -1;
				int level = 0;
				int counter = 0;
				while (!IsEndLine(in sin, offSet, isFarward))
				{
					if (sin[offSet] == '(')
						level++;
					else if (sin[offSet] == ')')
						counter++;
					if (counter > level)
						offSet--;
					else
					{
						// two parentheses closing or opening pounts are detected ((6*5) + 5))
						if (level == counter && level != 0)
							return offSet;
						else
							return int.MinValue;
					}
				}
				if (level == counter && level != 0)
					return offSet;
				else
					return int.MinValue;
			}

		}
		/// <summary>
		/// It indexes to the end of the number, ignoring any number decimal format. 
		/// If the cursor goes backward, it indexes to the exponential symbol, the '-' or '+' sign, 
		/// or the decimal part if it exists.
		/// If it leaves the value is ok, 
		/// but if ignore the exponential symbol for the sign and the decimal value, 
		/// it produces an error.
		/// </summary>
		/// <param name="sin"></param>
		/// <param name="offSet"></param>
		/// <param name="isFarward">true forward looking direction: '1.2(12)'</param>
		/// <returns>
		/// if the index is less than 0 it means an error
		/// int.MinValue if there is a syntax error
		/// </returns>
		public int IndexNumber ( in string sin, int offSet, bool isFarward )
        {
			if (offSet < 0 || offSet >= sin.Length)
				return -1;
			if (!Char.IsDigit(sin[offSet]) && sin[offSet] != '-' && sin[offSet] != '+')
				return -1;

			// isSign means a sign may come next; it is set again after 'e'. Example: "2.5e-3*x"
			// from 0 gives 5.
			bool isSign = true;
			bool isDigit = false;
			bool isScientific = false;
			bool isIntegerOrFloat = false;
			bool isDecimalPoint = false;

			if (isFarward)
			{
				for (; !IsEndLine(in sin, offSet, isFarward); offSet++)
				{
					if (sin[offSet] == '-' || sin[offSet] == '+')
					{
						// A sign after digits ends the number, leaving it as an operator. "3-2"
						// gives 0.
						if (!isSign)
							return offSet - 1;
						else
						{
							isSign = false;
							if (isDigit)
								isDigit = false;
							if (isIntegerOrFloat)
								isIntegerOrFloat = false;
						}
					}
					else if (sin[offSet] == 'E' || sin[offSet] == 'e')
					{
						// 'e' needs a digit right before it and may appear once, so "1.e5" and
						// "1e5e2" give int.MinValue.
						if (isDigit && !isScientific)
						{
							if (!isSign)
								isSign = true;
							if (isDigit)
								isDigit = false;
							if (isIntegerOrFloat)
								isIntegerOrFloat = false;
							isScientific = true;
						}
						else
							return int.MinValue;
					}
					else if (sin[offSet] == '.')
					{
						// '.' is accepted once, and only after integer-part digits. "-.5" gives
						// int.MinValue.
						if (isIntegerOrFloat && !isDecimalPoint)
						{
							if (isSign)
								isSign = false;
							if (isDigit)
								isDigit = false;
							if (isIntegerOrFloat)
								isIntegerOrFloat = false;
							isDecimalPoint = true;
						}
						else
							return int.MinValue;
					}
					else if (Char.IsDigit(sin[offSet]))
					{
						if (isSign)
							isSign = false;
						if (!isDigit)
							isDigit = true;
						if (!isDecimalPoint && !isScientific && !isIntegerOrFloat)
							isIntegerOrFloat = true;
					}
					else
						return offSet - 1;
				}
				if (IsEndLine(in sin, offSet, isFarward))
					offSet--;
				SkipWhiteSpace(in sin, ref offSet, false);
				// A number running to the line end must not finish on 'e', '.' or a sign. "12." at
				// the end gives int.MinValue.
				if (sin[offSet] == 'E' || sin[offSet] == 'e' || sin[offSet] == '.' || sin[offSet] == '-' || sin[offSet] == '+')
					return int.MinValue;
				return offSet;
            }
			throw new NotSupportedException();
		}
		/// <summary>
		/// Sign and digits only. A second sign, '.', or an exponent gives int.MinValue. Example:
		/// "-12]" from 0 gives 2.
		/// </summary>
		public int IndexInteger(in string sin, int offSet, bool isFarward)
        {
			if (offSet < 0 || offSet >= sin.Length)
				return -1;
			if (!Char.IsDigit(sin[offSet]) && sin[offSet] != '-' && sin[offSet] != '+')
				return -1;

			bool isSign = true;

			if (isFarward)
			{
				for (; !IsEndLine(in sin, offSet, isFarward); offSet++)
				{
					if (sin[offSet] == '-' || sin[offSet] == '+')
					{
						if (!isSign)
							return int.MinValue;
						else
						{
							isSign = false;
						}
					}
					else if (sin[offSet] == 'E' || sin[offSet] == 'e')
					{
						return int.MinValue;
					}
					else if (sin[offSet] == '.')
					{
						return int.MinValue;
					}
					else if (Char.IsDigit(sin[offSet]))
					{
						if (isSign)
							isSign = false;
					}
					else
						return offSet - 1;
				}
				if (IsEndLine(in sin, offSet, isFarward))
					offSet--;
				SkipWhiteSpace(in sin, ref offSet, false);
				if (sin[offSet] == '-' || sin[offSet] == '+')
					return int.MinValue;
				return offSet;
			}
			throw new Exception();
		}
		public int IndexString ( string sin, int offSet, bool isFarward )
		{
			if (offSet < 0 || offSet >= sin.Length)
				return -1;

			if (sin[offSet] != '"')
				return -1;

			if (isFarward)
			{
				offSet++;
				// Uses IsEndLineChar rather than IsEndLine, so "//" inside the quotes does not end
				// the string. A quote preceded by '\\' does not close it.
				for (; offSet < sin.Length && !IsEndLineChar(sin[offSet]); offSet++)
				{
					if (sin[offSet] == '"' && ( offSet == 0 || sin[offSet - 1] != '\\'))
					{
						return offSet;
					}
				}
			}
			else
			{
				throw new Exception();
			}
			return int.MinValue;
		}
		/// <summary>
		/// The indexes of the key brigade '{' and '}' characters are obtained correctly in Pelrenias.
		/// </summary>
		/// <param name="sin">Is the text</param>
		/// <param name="offSet">It is the index of the text</param>
		/// <param name="isFarward">true forward looking direction</param>
		/// <returns>
		/// if the index is less than 0 it means an error
		/// int.MinValue if there is a syntax error
		/// </returns>
		public int IndexBraces ( in string sin, int offSet, bool isFarward )
        {
			if (offSet < 0 || offSet >= sin.Length)
				return -1;
			if (isFarward)
			{
				if (sin[offSet] != '{')
					return - 1;
				for ( ; !IsEndLine ( in sin, offSet, isFarward ) ; offSet ++ )
                {
					if (sin[offSet] == '}')
						return offSet;
                }
			}
			else
			{
				if (sin[offSet] != '}')
					return -1;
				for ( ; !IsEndLine ( in sin, offSet, isFarward ) ; offSet -- )
                {
					if (sin[offSet] == '{')
						return offSet;
                }
			}
			return int.MinValue;
		}
		public int IndexArrayFloat(in string sin, int offSet, bool isFarward)
        {
			if (offSet < 0 || offSet >= sin.Length)
				return -1;
			if (isFarward)
			{
				// The name must be followed directly by '['. "v[2]" gives 3, while "v [2]" gives
				// -1.
				int ret = IndexIdentifier(in sin, offSet, isFarward, false);
				if (ret >= 0)
				{
					offSet = ret + 1;
					ret = IndexBrackets(in sin, offSet, isFarward);
					return ret;
				}
				else
					return ret;
			}
			throw new Exception();
		}
		/// <summary>
		/// It returns the closing brackets. If it is the opening one, it returns the closing one. 
		/// If it is the one inside a bracket, it returns the one that closes the bracket.
		/// If it is the closing one, it returns the corresponding index to the opening one.
		/// </summary>
		/// <param name="sin"></param>
		/// <param name="offSet"></param>
		/// <param name="isFarward">true forward looking direction: ' ...[.*...] ', false reverse looking direction: ' ...[.*...] '</param>
		/// <returns>
		/// if the index is less than 0 it means an error
		/// int.MinValue if there is a syntax error
		/// </returns>
		public int IndexBrackets ( in string sin, int offSet, bool isFarward )
        {
			if (offSet < 0 || offSet >= sin.Length)
				return -1;
			// Same rules as IndexParentheses, using '[' and ']'.
			if (isFarward)
			{
				if (sin[offSet] != '[')
					return - 1;
				int level = 0;
				int counter = 0;
				while (!IsEndLine ( in sin, offSet, isFarward ))
                {
					if (sin[offSet] == '[')
						level ++;
					else if (sin[offSet] == ']')
						counter ++;
					if (level > counter)
						offSet++;
					else
                    {
						// two brackets closing or opening pounts are detected ([6*5] + 5]])
						if (level == counter && level != 0)
							return offSet;
						else
							return int.MinValue;
					}
				}
				if (level == counter && level != 0)
					return offSet;
				else
					return int.MinValue;
			}
			else
			{
				if (sin[offSet] != ']')
					return -1;
				int level = 0;
				int counter = 0;
				while (!IsEndLine(in sin, offSet, isFarward))
				{
					if (sin[offSet] == '[')
						level++;
					else if (sin[offSet] == ']')
						counter++;
					if (counter > level)
						offSet--;
					else
					{
						// two brackets closing or opening pounts are detected ([6*5] + 5]])
						if (level == counter && level != 0)
							return offSet;
						else
							return int.MinValue;
					}
				}
				if (level == counter && level != 0)
					return offSet;
				else
					return int.MinValue;
			}
		}
		/// <summary>
		/// It only indexes the closing parenthesis
		/// </summary>
		/// <param name="sin"></param>
		/// <param name="offSet"></param>
		/// <param name="isFarward"></param>
		/// <returns></returns>
		public int IndexFunction ( in string sin, int offSet, bool isFarward )
        {
			if (offSet < 0 || offSet >= sin.Length)
				return -1;
			if (isFarward)
			{
				if (!IsIdentifierChar(sin[offSet]))
					return -1;
				int ret = IndexIdentifier(in sin, offSet, true, false);
				if (ret >= 0)
				{
					offSet = ret + 1;
					// Any name not directly followed by '(' yields int.MinValue, so "x + 1" gives
					// int.MinValue rather than -1.
					ret = IndexParentheses(in sin, offSet, true);
					if (ret >= 0)
					{
						return ret;
					}
					else
						return int.MinValue;
				}
				else if (ret == int.MinValue)
					return int.MinValue;
				else
					return -1;
			}
			throw new Exception();
		}
		/// <summary>
		/// It obtains the ends of the following valid identifiers. <br/>
		/// Identifiers, implicit variables, functions (the parenthesis is not included). <br/>
		/// 'identifier', 'identifier.data', '$32{0, 1}', 'mod(2, 3)', 'Math.sin(&0 + &0)', '&02{1}', 
		/// '&[0, 1 + 1]', '& 112{1}'. <br/>
		/// </summary>
		/// <param name="sin"></param>
		/// <param name="offSet"></param>
		/// <param name="isFarward">true forward looking direction 'identifier = ...'</param>
		/// <returns>
		/// if the index is less than 0 it means an error
		/// int.MinValue if there is a syntax error
		/// </returns>
		public int IndexIdentifier ( in string sin, int offSet, bool isFarward, bool isVariable )
        {
			if (offSet < 0 || offSet >= sin.Length)
				return -1;
			if (!IsIdentifierChar(sin[offSet]))
				return -1;

			if (isFarward)
            {
				// A leading digit is a syntax error, not "not an identifier".
				if (Char.IsDigit(sin[offSet]))
					return int.MinValue;
				for (; !IsEndLine(in sin, offSet, isFarward); offSet++)
                {
					if (IsIdentifierChar(sin[offSet]))
						continue;
					else
                    {
						// Whitespace, '{' and '=' end the name. A name that is just '_' gives -1.
						if (IsWhiteSpace(sin[offSet]) || sin[offSet] == '{' || sin[offSet] == '=')
							{
								offSet--;
								if (sin[offSet] != '_' || (offSet > 0 && IsIdentifierChar(sin[offSet - 1])))
									return offSet;
								return  -1 ;
							}
						// '.' and other characters end the name, so "a.b" gives the index of 'a'.
						if (isVariable)
                        {
							if (sin[offSet] != '(' && sin[offSet] != '[')
								return offSet - 1;
							else
								return int.MinValue;

						}
						// $23{...}, @32, !32{...}
						else
                        {
							return offSet - 1;
                        }
					}

				}
				return offSet - 1;
			}
			else
			{
				// Backward walks left to the name's first character. Whitespace or '(' before it
				// is accepted, giving -1 if the name begins with a digit or '_'. Any other
				// character before it gives int.MinValue. Reaching the line start returns the
				// first character without the digit check.
				for (; !IsEndLine(in sin, offSet, isFarward); offSet--)
				{
					if (IsIdentifierChar(sin[offSet]))
						continue;
					else
					{
						if (IsWhiteSpace(sin[offSet]) || sin[offSet] == '(')
						{
							offSet++;
							if (!Char.IsDigit(sin[offSet]) && (sin[offSet] != '_' || (offSet > 0 && IsIdentifierChar(sin[offSet - 1]))))
							{
								return offSet;
							}
							return -1;
						}
						else
						{
							return int.MinValue;
						}

					}

				}
				return offSet + 1;


			}
        }
		/// <summary>
		/// To index the initial and final expression of the attribution: <br/>
		/// int var = ... <br/>
		/// int a[0], b[0] = ...   <br/>
		/// var result = a.Min(m, n).x = 32, b.Max( m, n ).y = 44; <br/>
		/// a.Min(m, n).x = 32, b.Max( m, n ).y = 44 <br/>
		/// Case 1: The variable.Min () and Max () must go first. <br/>
		/// Case 2: Min() and Max() must not have the '=' or ',' characters. <br/>
		/// </summary>
		/// <param name="sin"></param>
		/// <param name="offSet"></param>
		/// <param name="isFarward">true forward looking direction 'expression'</param>
		/// <param name="finished">character if necessary to complete a structure, such as a ')' as the end character of a parenthesis</param>
		/// <returns>
		/// if the index is less than 0 it means an error
		/// int.MinValue if there is a syntax error
		/// </returns>
		public int IndexAttribution ( in string sin, ref int offSet, bool isFarward, char finished )
        {
			if (offSet < 0 || offSet >= sin.Length)
				return -1;
			// parenth stays '\0' unless finished is ')', so nesting is tracked only for
			// parentheses. A finished of '\0' means no end character.
			char parenth = '\0';
			int openCount = 0;
			if (finished == ')')
				parenth = '(';
			if (isFarward)
			{
				SkipWhiteSpace(in sin, ref offSet, isFarward);
				int start = offSet;
				while (!IsEndLine(in sin, offSet, isFarward))
				{
					var indexMinMax = IndexMinOrMax(in sin, offSet, isFarward);
					if (indexMinMax >= 0)
					{
						// An expression that starts with a min/max word is a syntax error.
						if (offSet == start)
							return int.MinValue;
						offSet --;
						break;
					}
					if (indexMinMax == int.MinValue)
						return int.MinValue;
					if (sin[offSet] == parenth)
						openCount++;
					else if (finished != 0 && sin[offSet] == finished)
					{
						if (openCount == 0)
						{
							offSet --;
							break;
						}
						else if (openCount > 0)
							openCount--;
					}

					offSet++;
				}
				if (IsEndLine(in sin, offSet, isFarward))
					offSet --;
				SkipWhiteSpace(in sin, ref offSet, false);
				var ret = offSet;
				// offSet is put back to start, which is already past any leading spaces. The
				// result is the last non-space index before the stop. Example: "3 + 4 max y" from
				// 0 gives 4.
				offSet = start;
				return ret;
			}
			throw new NotSupportedException();
		}
		/// <summary>
		/// Indexes Min(...) and Max(...).
		/// </summary>
		/// <param name="sin"></param>
		/// <param name="offSet"></param>
		/// <param name="isForward">true forward looking direction 'Min(...)'</param>
		/// <returns>
		/// if the index is less than 0 it means an error
		/// int.MinValue if there is a syntax error
		/// </returns>
		public int IndexMinOrMax(in string sin, int offSet, bool isForward)
        {
			if (offSet < 0 || offSet >= sin.Length)
				return -1;
			if (isForward)
			{
				if (sin[offSet] != 'm' && sin[offSet] != 'M')
					return -1;
				// Three characters are needed for the word.
				if (offSet > sin.Length - 3)
					return -1;
				var word = sin.Substring(offSet, 3);
				int start = offSet;
				while (start > 0 && IsIdentifierChar(sin[start - 1]))
					start--;
				// Case-insensitive. "max(a)", "max2" and "2max" match; "amax" and "maxi" do not.
				// Returns the index of the word's last letter.
				if ((word.ToUpperInvariant() == "MIN" || word.ToUpperInvariant() == "MAX")
					&& (start == offSet || Char.IsDigit(sin[start]))
					&& (offSet + 3 >= sin.Length || !(Char.IsLetter(sin[offSet + 3]) || sin[offSet + 3] == '_')))
					return offSet + 2;
			}
			else
			{
				throw new Exception();
			}
			return -1;
		}
		/// <summary>
		/// To index the indicated expression to know the value of a variable implicit.
		/// $3 {} invalid, must contain something between the braces
		/// $3 {2} valid if the variable $3 exists
		/// </summary>
		/// <param name="sin"></param>
		/// <param name="offSet"></param>
		/// <param name="isFarwad">true forward going to the direction of the readings</param>
		/// <returns>
		/// if the index is less than 0 it means an error
		/// int.MinValue if there is a syntax error
		/// </returns>
		public int IndexVariableImplicit ( string sin, int offSet, bool isFarwad )
		{
			if (offSet < 0 || offSet >= sin.Length)
				return -1;
			if (sin[offSet] != '$' && sin[offSet] != '&')
				return -1;
			int ret = -1;
			if (isFarwad)
			{
				// The number must follow the sigil directly, and the braces must follow the number
				// directly; only their presence is checked. "$3{0}" from 0 gives 4, while "$3" and
				// "$3 {0}" give -1.
				offSet++;
				ret = IndexNumber(in sin, offSet, isFarwad);
				if (ret < 0)
					return ret;
				offSet = ret + 1;
				ret = IndexBraces(in sin, offSet, isFarwad);
				return ret ;
			}
			throw new Exception();
		}

		public int IndexVariableImplicitInOriginalForm(string sin, int offSet, bool isFarwad)
		{
			if (offSet < 0 || offSet >= sin.Length)
				return -1;
			if (sin[offSet] != '@' && sin[offSet] != '!')
				return -1;
			int ret = -1;
			if (isFarwad)
			{
				offSet++;
				ret = IndexNumber(in sin, offSet, isFarwad);
				if (ret < 0)
					return ret;
				offSet = ret + 1;
				int data;
				// Braces are optional here. "@2{1}" gives 4 and "@2" gives 1.
				data = IndexBraces(in sin, offSet, isFarwad);
				if (data > 0)
				{
					offSet = data + 1;
					return data;
				}
				return ret;
			}
			throw new Exception();
		}
		/// <summary>
		/// Handle numbers in the type #,### X ± #.#
		/// </summary>
		/// <param name="sin"></param>
		/// <param name="offSet"> sin[0] = '#' </param>
		/// <param name="isFarward"></param>
		/// <returns></returns>
		
		public int IndexFixedNumber (in string sin, int offSet, bool isFarward)
        {
			if (offSet < 0 || offSet >= sin.Length)
				return -1;
			if (sin[offSet] != '#')
                return -1;
			if (!isFarward)
            {
				throw new NotSupportedException();
            }
			else
            {
				// "#1.5{2}" gives 6 and "#12" gives 2; '#' must be followed directly by a digit or
				// sign.
				var ret = IndexNumber(in sin, offSet + 1, true);
				if (ret < 0)
					return ret;
				var stdOn = IndexBraces(in sin, ret + 1, true);
				if (stdOn >= 0)
					return stdOn;
				return ret;
            }
        }
		public NodeType GetBin1(in string sin, ref int offSet)
        {
			if (offSet < 0 || offSet >= sin.Length)
				return NodeType.None;

			NodeType ret = NodeType.None;

			// The whitespace skip stays even when None is returned. offSet passes the operator
			// character only on a match. GetBin2 and GetBin3 follow the same rule.
			SkipWhiteSpace(in sin, ref offSet, true);
			if (offSet >= sin.Length)
				return NodeType.None;

			if (sin[offSet] == '+')
				ret = NodeType.Sum;
			else if (sin[offSet] == '-')
				ret = NodeType.Subtraction;
			else
				return NodeType.None;
			offSet++;
			return ret;
		}
		public NodeType GetBin2(string sin, ref int offSet)
        {
			if (offSet < 0 || offSet >= sin.Length)
				return NodeType.None;
			NodeType ret = NodeType.None;

			SkipWhiteSpace(in sin, ref offSet, true);
			if (offSet >= sin.Length)
				return NodeType.None;

			if (sin[offSet] == '*')
				ret = NodeType.Multiplication;
			else if (sin[offSet] == '/')
				ret = NodeType.Division;
			else
				return NodeType.None;
			offSet++;
			return ret;
		}
		public NodeType GetBin3 ( in string sin, ref int offSet )
        {
			if (offSet < 0 || offSet >= sin.Length)
				return NodeType.None;
			NodeType ret = NodeType.None;

			SkipWhiteSpace(in sin, ref offSet, true);
			if (offSet >= sin.Length)
				return NodeType.None;

			if (sin[offSet] == '^')
				ret = NodeType.Power;
			else
				return NodeType.None;
			offSet++;
			return ret;
		}
		/// <summary>
		/// Tries, in order, '#' fixed number, number with optional braces, plain name, implicit
		/// variable, function, parentheses, array index and array. On success offSet ends one past
		/// the consumed text. Example: "mod(2,3)+1" from 0 gives (Function, "mod") and offSet 8.
		/// </summary>
		public (NodeType, string) GetUni(in string sin, ref int offSet)
		{
			string ret = null;
			// if the value is '#' for a list of values as in the number '#.#' and '#.# - #.#' and '#.# ± #.#'
			// if the value is '±' for #.# ± #.#

			if (offSet < 0 || offSet >= sin.Length)
				return (NodeType.None, null);
			SkipWhiteSpace(in sin, ref offSet, true);

			int last;

			if (offSet < sin.Length && sin[offSet] == '#')
            {
				last = IndexFixedNumber(in sin, offSet, true);
				if (last >= 0)
                {
					ret = sin.Substring(offSet, last - offSet + 1);
					offSet = last + 1;
					return (NodeType.Number, ret);
				}
			}

			last = IndexNumber(in sin, offSet, true);
			if (last >= 0)
			{
				int localLast = IndexBraces(in sin, last + 1, true);
				if (localLast >= 0)
					last = localLast;
				ret = sin.Substring(offSet, last - offSet + 1);
				offSet = last + 1;
				return (NodeType.Number, ret);
			}

			// isVariable is true here so a name followed directly by '(' or '[' gives int.MinValue
			// and falls through to the function and array branches below. Changing the order of
			// these tries changes how "f(x)" and "v[2]" are classified.
			last = IndexIdentifier(in sin, offSet, true, true);
			if ( last >= 0 )
			{
				ret = sin.Substring(offSet, last - offSet + 1);
				offSet = last + 1;
				int localLast = IndexBraces ( in sin, offSet, true);
				if (localLast > 0)
				{
					offSet = localLast + 1;
					last = localLast;
				}

				if (offSet < sin.Length)
				{
					last++;
					SkipWhiteSpace(in sin, ref last, isFarward: true);
					// A name followed by '=' also consumes the assigned expression and any
					// following min/max segments. Only the name is returned.
					if (last < sin.Length && sin[last] == '=')
					{
						offSet = last + 1;
						last = IndexAttribution(in sin, ref offSet, isFarward: true, '\0');
						if (last < 0)
						{
							// Wrong means the expression after '=' could not be indexed.
							return (NodeType.Wrong, null);
						}
						offSet = last + 1;
						while (!IsEndLine(in sin, offSet, true))
						{
							SkipWhiteSpace(in sin, ref offSet, true);
							last = IndexMinOrMax(in sin, offSet, true);
							if (last < 0)
								break;
							offSet = last + 1;
							last = IndexAttribution(in sin, ref offSet, isFarward: true, '\0');
							if (last < 0)
								break;
							offSet = last + 1;
						}
						SkipWhiteSpace(in sin, ref offSet, isFarward: false);
					}
				}

				return (NodeType.Variable, ret);
			}

			last = IndexVariableImplicit(sin, offSet, isFarwad: true);
			if ( last >= 0 )
			{
				int ret1 = last;
				last = offSet;
				// IndexVariableImplicit succeeds only when '{' follows the number directly, so
				// this loop always finds it. The returned text is the sigil and number without the
				// braces.
				while (sin[last] != '{')
					last++;
				last--;
				ret = sin.Substring(offSet, last - offSet + 1);
				offSet = ret1 + 1;
				// '&' and '$' forms give the same name. Example: "&2{0}" gives "$2", with offSet
				// one past '}'.
				return (NodeType.VariableImplicit, ret.Replace ( '&', '$'));
			}

			last = IndexFunction(in sin, offSet, isFarward: true);
			if (last >= 0)
			{
				int ret1 = last;
				last = IndexIdentifier(in sin, offSet, isFarward: true, false);
				ret = sin.Substring(offSet, last - offSet + 1);
				offSet = ret1 + 1;
				return (NodeType.Function, ret);
			}

			last = IndexParentheses(in sin, offSet, true);
			if ( last >= 0)
			{
				ret = sin.Substring(offSet, last - offSet + 1);
				offSet = last + 1;
				return (NodeType.Parentheses, ret);
			}

			last = IndexArrayFloat(in sin, offSet, true);
			if (last >= 0)
			{
				int ret1 = last;
				last = IndexIdentifier(in sin, offSet, true, false);
				ret = sin.Substring(offSet, last - offSet + 1);
				offSet = ret1 + 1;
				return (NodeType.ArrayIndex, ret);
			}
			last = IndexBrackets(in sin, offSet, true);
			if (last >= 0)
			{
				ret = sin.Substring(offSet, last - offSet + 1);
				offSet = last + 1;
				return (NodeType.Array, ret);
			}
			return (NodeType.None, null);
		}
		/// <summary>
		/// Returns the text between a ')' and its '(' as found forward, with nested groups skipped
		/// and trailing spaces trimmed. "f(a, (b))" with offSet 9 gives "a, (b)", and "()" gives
		/// "".
		/// </summary>
		public string GetParenthesesValue(in string sin, int offSet)
        {
			// offSet is one past a ')', so 0 is rejected and sin.Length is allowed.
			if (offSet <= 0 || offSet > sin.Length)
				return null;
			offSet--;
			var last = IndexParentheses(in sin, offSet, false);
			if (last < 0)
				return null;
			offSet = last + 1;
			int start = offSet;
			while (!IsEndLine(in sin, offSet, true))
			{
				last = IndexParentheses(in sin, offSet, true);
				if (last < 0)
				{
					if (last == int.MinValue)
						return null;
					if (sin[offSet] == ')')
					{
						offSet--;
						break;
					}
					else
						offSet++;
				}
				else
					offSet = last + 1;
			}
			if (IsEndLine(in sin, offSet, true))
				return null;
			SkipWhiteSpace(in sin, ref offSet, false);
			return sin.Substring(start, offSet - start + 1);
		}
		/// <summary>
		/// offSet is one past a ']'. Only a plain integer right after '[' is returned, so "a[12]"
		/// with offSet 5 gives "12" and "a[1+2]" gives null.
		/// </summary>
		public string GetArrayIndex(in string sin, int offSet)
		{
			if (offSet <= 0 || offSet > sin.Length)
				return null;
			offSet --;
			var last = IndexBrackets(in sin, offSet, false);
			if (last < 0)
				return null;
			offSet = last + 1;
			last = IndexInteger(in sin, offSet, true);
			if (last < 0)
				return null;
			return sin.Substring(offSet, last - offSet + 1);
		}
		
		public (string, string) GetNumberEsdParameter (string sin)
		{
			var data = GetNumberEsdFactorParameter(sin);
			var number = data.Item1;
			var esd = data.Item2;
			return (number, esd);
		}
		public (string, string, string) GetNumberEsdFactorParameter ( string sin )
		{
			string number = null;
			string esd = null;
			string factor = null;

			int last = IndexNumber(in sin, 0, true);
			if (last >= 0)
			{
				number = sin.Substring(0, last + 1);
				int localLast = IndexBraces(in sin, last + 1, true);
				if (localLast >= 0)
				{
					localLast = last + 1;
					// Only '{' and '±' are skipped, not spaces. "1.25{±0.03*2}" gives ("1.25",
					// "0.03", "2").
					while (!IsEndLine(in sin, localLast, true) && (sin[localLast] == '{' || sin[localLast] == '±'))
						localLast++;
					var start = localLast;
					localLast = IndexNumber(in sin, localLast, true);

					if (localLast >= 0)
					{
						esd = sin.Substring(start, localLast - start + 1);
						factor = GetEsdFactor ( in sin, localLast + 1 );
					}
				}
			}
			return (number, esd, factor);
		}
		public int IndexEsdFactor ( in string sin, int offSet )
        {
			int index = offSet;
			SkipWhiteSpace ( in sin, ref index, true);

			if (index < 0 || index >= sin.Length || sin[index] != '*')
				return -1;
			index++;

			SkipWhiteSpace(in sin, ref index, true);
			int last = IndexNumber ( in sin, index, true) ;
			// last < index also rejects int.MinValue.
			if (last < index)
				return -1;
			return last;
		}
		public string GetEsdFactor(in string sin, int offSet)
        {
			int last = IndexEsdFactor ( in sin, offSet );
			if (last < 0)
				return null;
			// IndexOf finds the same '*' that IndexEsdFactor accepted, because only spaces may
			// precede it.
			int start = sin.IndexOf('*', offSet) + 1;
			SkipWhiteSpace ( in sin, ref start, true);

			return sin.Substring(start, last - start + 1);
        }



		public (string esdText, string factorText) SplitEsdFactor (string esdText)
        {
			if (string.IsNullOrEmpty ( esdText))
				return (esdText, null);
			var starPos = esdText.IndexOf('*');
			if (starPos < 0)
				return (esdText, null);

			string right = esdText.Substring(starPos + 1).Trim();
			int last = IndexNumber ( in right, 0, true);

			// The Length > 0 test is needed because for an empty right side IndexNumber returns
			// -1, which equals right.Length - 1, so "0.03*" would otherwise yield "" as the
			// factor. "0.03 * 2" gives ("0.03", "2"); "0.03*2x" gives ("0.03", null).
			return 
					(
						esdText.Substring(0, starPos).Trim(),
						right.Length > 0 && last == right.Length - 1 ? right : null
					);
		}
		/// <summary>
		/// True for "1.2{±0.1*3}" and false for "1.2{±0.1}". The esd number must follow '±'
		/// directly, and a '±' inside a "//" comment is ignored.
		/// </summary>
		public bool HasCorrectedEsd(string sin)
        {
			if (string.IsNullOrEmpty(sin))
				return false;
			for (int index = sin.IndexOf('±'); index >= 0; index = sin.IndexOf('±', index + 1))
			{
				int left = index - 1;
				while (left >= 0 && IsWhiteSpace(sin[left]))
					left--;
				if (left < 0 || sin[left] != '{' || IsInComment(sin, index))
					continue;

				int esdEnd = IndexNumber(in sin, index + 1, true);
				if (esdEnd < 0)
					continue;
				if (IndexEsdFactor(sin, esdEnd + 1) >= 0)
					return true;
			}
			return false;
		}
		public string GetIdentifier ( in string sin, int offSet, bool isVariable )
        {
			int last = IndexIdentifier(in sin, offSet, isFarward : true, isVariable);
			if (last >= 0)
				return sin.Substring(offSet, last - offSet + 1);
			else
				return null;
		}
		/*
		 *  Used to check the system.
		 */
		public string VerifyOpenCloseBrackets ( string parameter)
        {
			// Returns the first problem found, or null; blank input counts as no problem.
			if (string.IsNullOrWhiteSpace(parameter))
				return null;

			// Stack para almacenar los caracteres de apertura
			Stack<char> stack = new Stack<char>();
			string sin = parameter;
			// Iterar a través de cada carácter en la cadena
			for (int i = 0; i < sin.Length; i++)
			{
				char currentChar = sin[i];
				// check for strings
				if (currentChar == '\"')
				{
					if(stack.Count == 0)
						stack.Push(currentChar);
					else
					{
						// A quote closes only when the top of the stack is a quote, and the check
						// below skips brackets while a quote is open.
						if(stack.Peek() == '\"')
							stack.Pop ( );
						else
							stack.Push(currentChar);
					}
				}
				else
				{
					// Si el carácter es un paréntesis, corchete o llave de apertura, se inserta en la pila
					if (stack.Count == 0 || stack.Peek() != '\"')
					{
						if (currentChar == '(' || currentChar == '[' || currentChar == '{')
						{
							stack.Push(currentChar);
						}
						// Si el carácter es un paréntesis, corchete o llave de cierre, se comprueba la apertura
						else if (currentChar == ')' || currentChar == ']' || currentChar == '}')
						{
							// A closer with nothing open compares against '\0' and reports the
							// mismatch. Crossed pairs such as "([)]" are reported at the first
							// closer.
							char topChar = stack.Count > 0 ? stack.Pop() : '\0'; // Obtener y remover el último carácter de la pila
															// Verify closure
							if (currentChar == ')')
							{
								if (topChar != '(')
									return "There is a close parenthesis ) without a open parenthesis";
							}
							if (currentChar == ']')
							{
								if (topChar != '[')
								{
									return "There is a close bracket ] without a open bracket";
								}
							}
							if (currentChar == '}')
							{
								if (topChar != '{')
									return "There is a close brace } without a open brace";
							}
						}
					}
				}
			}
			// Verify the stack
			if (stack.Count > 0)
			{
				// Only the innermost unclosed opener is reported.
				if(stack.Peek() == '\"')
					return "There is an open string \" without a closure";
				if ( stack.Peek ( ) == '(' )
					return "There is an open parenthesis ( without a close parenthesis";
				else if ( stack.Peek ( ) == '[' )
					return "There is an open bracket [ without a close bracket";
				else if ( stack.Peek ( ) == '{' )
					return "There is an open brace { without a close brace";
				return null;
			}
			return null;
		}
	}
}
