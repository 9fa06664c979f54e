/*
 * Matches one leading operand in a line of text and trims consumed text off the string.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Pelrenia.ProcessCodeBasic {
public static class NodeRegex
{
    /// <summary>
    /// Anchored alternatives: number, variable not followed by ( or [, indexed array, $-identifier
    /// with braced value, function call, parentheses, quoted text, brackets; balancing groups close
    /// nesting.
    /// </summary>
    public static readonly Regex NodeUni = new Regex(@"^(?<Coefficients> *((?<Number>(?>(\-|\+)?\d+(\.\d+)?((E|e)(\-|\+)?\d+)?))(?> *\{[^\{\}]+\})?|(?<Variable>(([A-Za-z][A-Za-z_0-9]*((?=[^A-Za-z_0-9])|(?=(\r\n|\r|\n|\z)|\/\/)))(?!\(|\[)))|(?<Array>(?<Identifier>[A-Za-z][A-Za-z_0-9]*)\[ *(?<Index>\d+) *\])|((?<HiddenIdentifier>\$\d+)\{(\-|\+)?\d+(\.\d+)?((E|e)(\-|\+)?\d+)? *(?>±[^\{\}]+)?\})|((?<FuncName>[A-Za-z]+)(((?<Open>\()[^\(\)]*)+((?<FuncValue-Open>\))[^\(\)]*?)+)+?(?(Open)(?!)))|((((?<Open>\()[^\(\)]*)+((?<Parentheses-Open>\))[^\(\)]*?)+)+?(?(Open)(?!)))|""(?<Quotes>.*?)""(?=(?(/)//|( |\r\n|\r|\n|\z)))|(((?<Open>\[)[^\[\]]*)+((?<Bracket-Open>\])[^\[\]]*?)+)+?(?(Open)(?!))))",
    RegexOptions.Multiline | RegexOptions.ExplicitCapture
);
    
    /// <summary>
    /// Drops everything through the group's end: a group at index 2 with length 3 removes 5
    /// characters.
    /// </summary>
    public static void removeStr(ref string parString, in Group parGroup) => parString = parString.Remove(0, LengthRemove(parGroup));

    public static int LengthRemove(Group par) => par.Index + par.Length;
}
}
