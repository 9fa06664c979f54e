/*
 * Parses, reformats and edits Pelrenia source text. It reads explicit assignments such as "x =
 * @2.5 {±0.1} min 0 max 3", and rewrites inline '@'/'!' numeric markers into numbered
 * "$n{...}"/"&n{...}" implicit variables that it can read back. It also parses indentation-nested
 * object declarations with typed parameters and comment trivia. Low-level scanning goes through
 * one ProcessTextServices instance, whose Index* methods return where the match ends in the scan
 * direction, a negative value for no match, or int.MinValue, which callers here treat as a reason
 * to stop. Positions travel as offsets passed by ref; editing helpers also take the string by ref
 * and replace it on every Insert or Remove, so lengths and later offsets must be re-read after
 * each call. Further groups handle tab-based indentation, spacing inside parameters, selection
 * indenting and commenting, identifier renaming, clipboard marker lines and Uiso/Uanis directive
 * rewriting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BaseLibrary.Collections;
using BaseLibrary.DependencyInjection;
using BaseLibrary.Numbers;
using BaseLibrary.Text;
using Pelrenia.ProcessCodeBasic;
using Pelrenia.Math.Nodes;
using NodeType = Pelrenia.ProcessCodeBasic.ProcessTextServices.NodeType;

namespace Pelrenia.Objects;


public partial class PelreniaTextServices : IPelreniaTextServices
{
    /// <summary>
    /// Exposes the same scanner instance this class uses internally, so a cancellation callback set
    /// through it is the one SetCancelTextOperation would set.
    /// </summary>
    public IProcessTextServices ProcessTextServices => processTextServices;

    /// <summary>
    /// Created once per instance and never replaced; every scan here and in
    /// ParameterSpacingNormalizer goes through this one object.
    /// </summary>
    private readonly IProcessTextServices processTextServices
        = new ProcessTextServices();
        

    /// <summary>
    /// Passes the cancellation callback to the shared scanner at construction; the parameterless
    /// constructor makes no such call, and SetCancelTextOperation can supply one later.
    /// </summary>
    public PelreniaTextServices(CancelTextOperation cancel)
    {
        processTextServices.SetCancelTextOperation(cancel);
    }

    public PelreniaTextServices() { }

    public void SetCancelTextOperation(CancelTextOperation cancel)
    {
        processTextServices.SetCancelTextOperation(cancel);
    }

    /// <summary>
    /// Returns true when find occurs in sin as a whole identifier. The match must start at offset 0
    /// or after a character IsIdentifierChar rejects, and must end at the end of sin or before such
    /// a character. The outer scan runs until IsEndLine reports an end at the current offset.
    /// Example: in "xab ab" with find "ab", the candidate at 1 is rejected because 'x' precedes it,
    /// while the one at 4 reaches the end of the string, so the result is true.
    /// </summary>
    public bool ContainIdentifier(in string sin, string find)
    {
        string text = sin;
        for (int offSet = 0; !processTextServices.IsEndLine(ref text, offSet, true); offSet++)
        {
            if (sin[offSet] == find[0])
            {
                if ((offSet == 0 || !processTextServices.IsIdentifierChar(sin[offSet - 1])))
                {
                    int k = 0;

                    // The first character already matched, so offSet and k both step past it and
                    // the inner loop compares from the second character of find; a partial match
                    // leaves offSet past the compared characters, and the outer loop resumes from
                    // there.
                    offSet++;
                    k++;

                    bool isfind = true;
                    for (; k < find.Length; k++)
                    {
                        if (offSet >= sin.Length || sin[offSet] != find[k])
                        {
                            isfind = false;
                            break;
                        }

                        offSet++;

                    }
                    if (isfind)
                    {
                        // Right-side whole-word check: the character after the match must lie
                        // outside sin or not be an identifier character, so "ab" inside "abc" is
                        // not reported.
                        if (!(offSet < sin.Length) || (!processTextServices.IsIdentifierChar(sin[offSet])))
                        {
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Decides whether offSet lies inside a double-quoted string on its line by counting quotes on
    /// each side, ignoring a quote that follows a backslash; both counts must be odd. Example: in a
    /// "bc" d, the 'b' at 3 has one quote before and one after, so true; the 'd' at 7 has two
    /// before, so false. Out-of-range offsets return false.
    /// </summary>
    public bool IsInString(in string sin, int offSet)
    {
        string text = sin;
        if (offSet < 0 || offSet >= sin.Length)
        {
            return false;
        }

        // An offset sitting on a quote counts as inside, so callers treat an opening or closing
        // quote the same way as string content.
        if (sin[offSet] == '\u0022')
        {
            return true;
        }

        int initOffSet = offSet;

        int countBefore = 0;
        // The backward count starts at offSet itself, which is known not to be a quote here, and
        // stops where IsEndLine reports the start of the line.
        for (; !processTextServices.IsEndLine(ref text, offSet, false); offSet--)
        {
            if (sin[offSet] == '\u0022')
            {
                if (offSet == 0 || sin[offSet - 1] != '\u005c')
                {
                    countBefore++;
                }
            }
        }

        // The forward count starts one past the original position and runs until IsEndLine reports
        // the line end.
        offSet = initOffSet + 1;
        int countAfter = 0;
        for (; !processTextServices.IsEndLine(ref text, offSet, true); offSet++)
        {
            if (sin[offSet] == '\u0022')
            {
                if (offSet == 0 || sin[offSet - 1] != '\u005c')
                {
                    countAfter++;
                }
            }
        }

        return countBefore.IsOdd() && countAfter.IsOdd();
    }

    /// <summary>
    /// Moves offSet forward to the last character of the word it sits on. The word ends before
    /// whitespace, before endChar or at a line end, and offSet is stepped back one onto its final
    /// character. An offset already on whitespace or a line end is left unchanged, and isForward
    /// false throws. Example: on "abc=1" from 0 with endChar '=', the loop stops on '=' at 3 and
    /// steps back to 2, so the word is sin[0..2]. The default endChar (char)0 lets only whitespace
    /// and line ends stop it.
    /// </summary>
    private void GoBeforeNextWhiteSpace(in string sin, ref int offSet,
        bool isForward = true, char endChar = (char)0)
    {
        if (offSet < 0 || offSet >= sin.Length)
        {
            return;
        }

        string text = sin;
        if (processTextServices.IsWhiteSpace(sin[offSet]) || processTextServices.IsEndLine(ref text, offSet, isForward))
        {
            return;
        }

        if (isForward)
        {
            while (!processTextServices.IsEndLine(ref text, offSet, isForward))
            {
                if (!processTextServices.IsWhiteSpace(sin[offSet])
                    && sin[offSet] != endChar)
                {
                    offSet++;
                }
                else
                {
                    offSet--;
                    return;
                }
            }

            // Reaching a line end inside the loop leaves offSet on the end position, so the same
            // step back puts it on the last word character.
            if (processTextServices.IsEndLine(ref text, offSet, isForward))
            {
                offSet--;
                return;
            }
        }
        else
        {
            throw new Exception();
        }
    }

    /// <summary>
    /// Returns the index of the count-th character (counting from 1) that belongs to check,
    /// scanning sin from its start on every call, or -1 when there are fewer matches. Callers walk
    /// occurrences by raising count, so an edit that removes one of the searched characters must
    /// lower their count. Example: FindChar("a=b=c", ['='], 2) returns 3.
    /// </summary>
    private int FindChar(in string sin, char[] check, int count)
    {
        int idx = 0;
        for (int i = 0; i < sin.Length; i++)
        {
            if (check.Contains(sin[i]))
            {
                idx++;
                if (count == idx)
                {
                    return i;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Uses the pools' precomputed line table to map offsets to line numbers, and the same pools
    /// object is stored in every VariableFields built.
    /// </summary>
    public List<VariableFields> ReadVariableExplicit(string sin, IPools pools)
    {
        return ReadVariableExplicitInternal(sin, pools, pools.Lines);
    }

    /// <summary>
    /// Builds a line table from sin itself and passes null pools, so the resulting VariableFields
    /// carry no pools reference.
    /// </summary>
    public List<VariableFields> ReadVariableExplicit(string sin)
    {
        return ReadVariableExplicitInternal(sin, null, Methods.GetLineList(sin));
    }

    /// <summary>
    /// Finds explicit assignments by visiting each '=' outside comments and strings, reading the
    /// identifier to its left and the value to its right. The value may start with '@' or '!'
    /// (mutable, with '!' also setting isExclamation), may be a number followed by a braced "{±
    /// esd}" group, and may be followed by min and max limits. At most one VariableFields is added
    /// per '=', and an '=' whose right side yields neither a number nor a longer value is skipped.
    /// </summary>
    private List<VariableFields> ReadVariableExplicitInternal(string sin, IPools pools, List<int> lines)
    {
        List<VariableFields> variables = [];

        int idx = 1;
        int offSet = FindChar(sin, ['='], idx);
        while (offSet >= 0)
        {
            string ident = string.Empty,
                value = string.Empty,
                esd = string.Empty,
                esdFactor = string.Empty,
                esdEc = null;
            bool isMutable = false,
                isExclamation = false;
            var limitNames = new List<string>();
            var limitValues = new List<string>();

            int initOffSet = offSet;
            // An '=' inside a comment or string is not an assignment; the occurrence count moves
            // on and the loop restarts.
            if (processTextServices.IsInComment(ref sin, offSet) || IsInString(sin, offSet))
            {
                idx++;
                offSet = FindChar(sin, ['='], idx);
                continue;
            }

            // The backward scan starts on the character just before '='.
            offSet--;

            int startOffSet = -1;
            int endOffSet = -1;
            bool isParenthesis = false;

            // Walks left past whitespace and an optional braced group to the identifier;
            // int.MinValue from IndexBraces stops the walk before any identifier is read, leaving
            // ident empty and startOffSet at -1.
            while (!processTextServices.IsEndLine(ref sin, offSet, false))
            {
                processTextServices.SkipWhiteSpace(ref sin, ref offSet, false);

                var iB = processTextServices.IndexBraces(in sin, offSet, false);
                if (iB >= 0)
                {
                    // A braced group directly left of '=' is jumped over and the search continues
                    // before its opening brace.
                    offSet = iB - 1;
                    continue;
                }
                else if (iB == int.MinValue)
                {
                    break;
                }
                var iI = processTextServices.IndexIdentifier(in sin, offSet, false, true);
                if (iI >= 0)
                {
                    // Scanning backward, IndexIdentifier returns the identifier's first index, so
                    // ident spans from there to the current offset, and startOffSet records where
                    // the variable's text begins.
                    ident = sin.Substring(iI, offSet - iI + 1);
                    startOffSet = iI;
                    offSet = iI - 1;

                    processTextServices.SkipWhiteSpace(ref sin, ref offSet, false);
                    if (offSet < 0) break;

                    // An opening parenthesis just before the identifier means the assignment sits
                    // inside parentheses, so the forward scans below pass ')' to IndexAttribution
                    // as the character that ends the value.
                    isParenthesis = sin[offSet]=='(';

                    break;
                }
                else if (iI != int.MinValue && processTextServices.WhiteSpace(ref sin, ref offSet, false))
                {
                    offSet--;
                    continue;
                }
                break;
            }

            string number = string.Empty;
            bool isValid = false;
            string minValue = string.Empty,
                maxValue = string.Empty;

            // The forward scan starts right after '='; offSet as left by IndexAttribution marks
            // where the value text begins, and found is the value's last index.
            offSet = initOffSet + 1;
            while (!processTextServices.IsEndLine(ref sin, offSet))
            {
                var found = processTextServices.IndexAttribution(in sin, ref offSet, true, isParenthesis?')':'\0');
                if (found >= 0)
                {
                    int initOffSetValue = offSet;
                    int endValueAS = found;
                    endOffSet = found;

                    // A leading '@' or '!' marks the variable as mutable and is excluded from the
                    // number; only '!' sets isExclamation.
                    if (sin[offSet]=='@' || sin[offSet]=='!')
                    {
                        isMutable = true;
                        isExclamation = sin[offSet] == '!';
                        offSet++;
                    }

                    found = processTextServices.IndexNumber(in sin, offSet);
                    if (found >= 0)
                    {
                        // number holds the numeric literal from the value start through
                        // IndexNumber's end index, inclusive.
                        number = sin.Substring(offSet, found - offSet + 1);
                        offSet = found + 1;
                        processTextServices.SkipWhiteSpace(ref sin, ref offSet);

                        // A braced group right after the number carries the uncertainty: when its
                        // first non-blank character is '±', the text up to the closing brace is
                        // split by SplitEsdFactor into the esd and its factor, and offSet moves
                        // past the brace.
                        found = processTextServices.IndexBraces(in sin, offSet);
                        if (found >= 0)
                        {
                            offSet++;
                            processTextServices.SkipWhiteSpace(ref sin, ref offSet);
                            if (sin[offSet] == '±')
                            {
                                offSet++;
                                esd = sin.Substring(offSet, found - offSet);
                                (esd, esdEc) = processTextServices.SplitEsdFactor(esd);
                                offSet = found + 1;
                            }
                        }
                        else if (found == int.MinValue) break;

                    }

                    // If the number and braces did not reach the value's end, the value is an
                    // expression rather than a plain number: the whole text from the value start
                    // through the attribution end is kept as esdFactor and value stays empty.
                    if ((offSet < endValueAS))
                    {
                        isValid = true;
                        esdFactor = sin.Substring(initOffSetValue, endValueAS - initOffSetValue + 1);
                    }

                    // A plain number covering the whole value becomes value; no number and no
                    // longer value means the '=' carries nothing readable, and no variable is
                    // added.
                    if (!isValid && !string.IsNullOrWhiteSpace(number))
                    {
                        value = number;
                    }
                    else if (!isValid && string.IsNullOrWhiteSpace(number))
                    {
                        break;
                    }

                    // Limits follow the value. Each pass expects a min or max keyword, then an
                    // attribution giving its value, and the loop stops as soon as either is
                    // missing. Names and values are kept in order of appearance, so "max 3 min 0"
                    // yields names max then min with values 3 then 0.
                    offSet = endValueAS + 1;
                    processTextServices.SkipWhiteSpace(ref sin, ref offSet);
                    while (!processTextServices.IsEndLine(ref sin, offSet) || (string.IsNullOrWhiteSpace(minValue) || string.IsNullOrWhiteSpace(maxValue)))
                    {
                        found = processTextServices.IndexMinOrMax(in sin, offSet);
                        if (found < 0) break;

                        // The three characters at the keyword start decide min versus max;
                        // anything other than MIN in any case is stored as a max limit.
                        var sub = sin.Substring(offSet, 3);

                        offSet = found + 1;

                        found = processTextServices.IndexAttribution(in sin, ref offSet, true, isParenthesis ? ')' : '\0');
                        if (found < 0) break;

                        if (sub.ToUpperInvariant() == "MIN")
                        {
                            minValue = sin.Substring(offSet, found - offSet + 1);
                            limitNames.Add("min");
                            limitValues.Add(minValue);
                        }
                        else
                        {
                            maxValue = sin.Substring(offSet, found - offSet + 1);
                            limitNames.Add("max");
                            limitValues.Add(maxValue);
                        }

                        // endOffSet grows to cover each limit, so the recorded span length runs
                        // from the identifier through the last limit value.
                        endOffSet = found;

                        offSet = found + 1;

                        processTextServices.SkipWhiteSpace(ref sin, ref offSet);
                    }

                    // int.MinValue from either limit search drops this assignment without adding a
                    // variable.
                    if (found == int.MinValue) break;

                    // Position data: the line from the line table at startOffSet, the offset
                    // startOffSet, and a length from the identifier start through endOffSet
                    // inclusive; the fifth argument is true only when a non-blank esd was read.
                    variables.Add(new VariableFields(
                            ident,
                            value,
                            esdFactor,
                            esd,
                            !string.IsNullOrWhiteSpace(esd),
                            isMutable,
                            isExclamation,
                            limitNames,
                            limitValues,
                            Methods.GetLine(lines, startOffSet),
                            startOffSet,
                            endOffSet - startOffSet + 1,
                            pools)
                    {
                        ESDFactor = esdEc
                    });

                    break;
                }
                else if (found == int.MinValue)
                {
                    processTextServices.GoStartLine(ref sin, ref offSet);
                }
                break;
            }

            // Occurrence numbers rather than offsets drive the loop, so the next '=' is found by
            // asking FindChar for occurrence idx from the start of sin.
            idx++;
            offSet = FindChar(sin, ['='], idx);
        }

        return variables;
    }

    public string TransformVariableImplicit(string sin,
        List<int> Lines)
    {
        int idx = 1;
        int offSet = FindChar(sin, ['@', '!'], idx);

        int count = 0;
        while (offSet >= 0)
        {
            if (processTextServices.IsInComment(ref sin, offSet)
                || IsInString(sin, offSet))
            {
                idx++;
                offSet = FindChar(sin, ['@', '!'], idx);
                continue;
            }
            else
            {
                // A marker glued to a letter, digit or underscore belongs to a word rather than
                // starting a number, so it is skipped.
                if (offSet > 0)
                {
                    if (char.IsLetterOrDigit(sin[offSet - 1])
                        || sin[offSet - 1] == '_')
                    {
                        idx++;
                        offSet = FindChar(sin, ['@', '!'], idx);
                        continue;
                    }
                }
            }

            int initOffSet = offSet;
            string modifier = string.Empty,
                value = string.Empty,
                esdFactor = null,
                sub;
            int startOffSet = -1;
            int endOffSet = -1;
            bool isParenthesis=false;
            bool isExclamation = sin[offSet] == '!';

            // Runs at most once; any failed check breaks out and leaves sin unchanged for this
            // marker.
            while (!processTextServices.IsEndLine(ref sin, offSet, false))
            {
                int iV = -1;

                startOffSet = initOffSet;

                offSet = initOffSet + 1;
                // The number must start immediately after the marker; otherwise the marker is not
                // numeric and is left alone.
                iV = processTextServices.IndexNumber(in sin, offSet);
                if (iV < 0)
                {
                    break;
                }

                offSet = initOffSet - 1;
                processTextServices.SkipWhiteSpace(ref sin, ref offSet, false);

                //si es igual a = entonces viene con modificacion infija

                if (sin[offSet] == '=')
                {
                    // When '=' precedes the marker, the checks below require an identifier left of
                    // '=', optionally after a braced group, and note a '(' before it so
                    // IndexAttribution stops at ')'.
                    offSet--;
                    processTextServices.SkipWhiteSpace(ref sin, ref offSet, false);

                    var iB = processTextServices.IndexBraces(in sin, offSet, false);
                    if (iB >= 0)
                    {
                        offSet = iB - 1;
                    }
                    else if (iB == int.MinValue)
                    {
                        break;
                    }

                    var iIN = processTextServices.IndexIdentifier(in sin, offSet, false, true);
                    if (iIN < 0)
                    {
                        break;
                    }

                    iIN--;
                    processTextServices.SkipWhiteSpace(ref sin, ref iIN, false);
                    if (iIN >= 0 && iIN < sin.Length && sin[iIN] == '(')
                    {
                        isParenthesis = true;
                    }

                    offSet = initOffSet;    
                    var iA = processTextServices.IndexAttribution(in sin, ref offSet, true, isParenthesis?')':'\0');
                    // If the attribution ends exactly where the marker's number ends, or at the
                    // brace group right after it, the marker is the entire assigned value; it
                    // stays as written and ReadVariableExplicit reads it as a mutable explicit
                    // variable. Only a marker inside a longer right-hand expression goes on to be
                    // rewritten.
                    if (iA <= 0 || iA == iV)
                    {
                        break;
                    }
                    offSet = iV + 1;
                    int iETemp = processTextServices.IndexBraces(in sin, offSet, true);
                    if (iA==iETemp)
                    {
                        break;
                    }
                }

                // count only grows for markers that are rewritten, so numbering has no gaps: the
                // first rewritten marker becomes 1, the second 2.
                count++;

                endOffSet = iV;

                offSet = initOffSet + 1;
                // modifier is the number text between the marker and IndexNumber's end, for
                // example "2.5" for "@2.5".
                modifier = sin.Substring(offSet, iV - offSet + 1);

                offSet = iV + 1;
                processTextServices.SkipWhiteSpace(ref sin, ref offSet);

                // A braced group after the number is swallowed into the replaced span; only a '±'
                // inside it supplies an esd value, plus a factor read by GetEsdFactor right after
                // that value.
                var iE = processTextServices.IndexBraces(in sin, offSet);
                if (iE >= 0)
                {  //si existe una esd antes entonces modificar el ultimo endOffset
                    endOffSet = iE;
                    for (; offSet <= iE; offSet++)
                    {
                        if (sin[offSet]=='±')
                        {
                            break;
                        }
                    }

                    if (offSet <= iE)
                    {
                        offSet++;
                        iV = processTextServices.IndexNumber(in sin, offSet);
                        if (iV >= 0)
                        {
                            value = sin.Substring(offSet, iV - offSet + 1);
                            esdFactor = processTextServices.GetEsdFactor(in sin, iV + 1);
                        }
                    }
                }
                else if (iE == int.MinValue) break;

                // Builds the replacement, for example "$1{2.5}" without esd, "&2{3±0.1}" with esd,
                // and "$3{3±0.1*f}" when a factor f exists; the doubled braces in the
                // interpolation produce literal braces.
                sub = $"{(isExclamation ? "&" : "$")}{count}{{{modifier}{(string.IsNullOrWhiteSpace(value) ? "" : $"±{value}"
                    + (esdFactor == null ? "" : $"*{esdFactor}"))}}}";
                // The span from the marker through the number or closing brace is replaced in
                // place, so later offsets shift by the difference in length.
                sin = sin.Remove(startOffSet, endOffSet - startOffSet + 1);
                sin = sin.Insert(startOffSet, sub);

                // The replacement starts with '$' or '&' instead of the marker, so the next marker
                // now carries the same occurrence number; lowering idx here cancels the increment
                // below.
                idx--; 

                break;
            }

            idx++;
            offSet = FindChar(sin, ['@', '!'], idx);
        }

        return sin;
    }

    /// <summary>
    /// Reads the "$n{value ± esd}" and "&amp;n{...}" forms produced above into VariableFields, one
    /// per marker outside comments and strings. The identifier is "$" plus the digits for both
    /// forms; '&amp;' shows only through the isExclamation argument. Each variable built here is
    /// mutable, carries no limits and spans from the marker through the closing brace. pools must
    /// be non-null because its line table supplies the line number. Example: "$1{2.5±0.1}" gives
    /// identifier "$1", value "2.5" and esd "0.1".
    /// </summary>
    public List<VariableFields> ReadVariableImplicit(string sin, IPools pools)
    {
        List<VariableFields> variables = [];

        int idx = 1;
        int offSet = FindChar(sin, ['$', '&'], idx);
        while (offSet >= 0)
        {
            if (processTextServices.IsInComment(ref sin, offSet)
                || IsInString(sin, offSet))
            {
                idx++;
                offSet = FindChar(sin, ['$', '&'], idx);
                continue;
            }

            bool isAmpersand = sin[offSet] == '&';

            string ident = string.Empty,
                value = string.Empty,
                esdFactor = string.Empty,
                esdEc = null;

            int initOffSet = offSet;
            offSet--;

            int startOffSet = -1;
            int endOffSet = -1;

            while (!processTextServices.IsEndLine(ref sin, offSet, false))
            {

                startOffSet = initOffSet;
                offSet = initOffSet + 1;

                // A '$' or '&' not followed by a digit is not an implicit variable.
                if (offSet >= sin.Length || !char.IsDigit(sin[offSet]))
                {
                    break;
                }

                // Advances through the whole digit run; stepping back puts offSet on the last
                // digit so the Substring below is inclusive.
                for (; offSet < sin.Length && char.IsDigit(sin[offSet]); offSet++){}

                offSet--;

                ident = "$" + sin.Substring(initOffSet + 1, offSet - (initOffSet + 1) + 1);
                offSet++;

                // The braces must start right after the digits; without them the marker is
                // ignored.
                var iE = processTextServices.IndexBraces(in sin, offSet);
                if (iE < 0)
                {
                    break;
                }
                endOffSet = iE;

                offSet++;

                var iV = processTextServices.IndexNumber(in sin, offSet);
                if (iV < 0)
                {
                    break;
                }
                value = sin.Substring(offSet, iV - offSet + 1);
                offSet = iV + 1;
                processTextServices.SkipWhiteSpace(ref sin, ref offSet);

                // The esd part is optional: only a '±' after the value, past whitespace, adds an
                // esd number and its factor.
                if (sin[offSet]=='±')
                {
                    offSet++;
                    var iEsd = processTextServices.IndexNumber(in sin, offSet);
                    if (iEsd>=0)
                    {
                        esdFactor = sin.Substring(offSet, iEsd - offSet + 1);
                        esdEc = processTextServices.GetEsdFactor(in sin, iEsd + 1);
                    }
                }

                variables.Add(new VariableFields(
                        ident,
                        value,
                        null,
                        esdFactor,
                        !string.IsNullOrWhiteSpace(esdFactor),
                        true,
                        isAmpersand,
                        null,
                        null,
                        Methods.GetLine(pools.Lines, startOffSet),
                        startOffSet,
                        endOffSet - startOffSet + 1,
                        pools)
                {
                    ESDFactor = esdEc
                });

                break;
            }

            idx++;
            offSet = FindChar(sin, ['$', '&'], idx);
        }

        return variables;
    }

    /// <summary>
    /// Lists, in ascending order, the offset of every '$' and '&amp;' outside comments and strings,
    /// without checking that digits or braces follow.
    /// </summary>
    public List<int> GetVarImplicitOffsets(string sin)
    {
        List<int> result = [];

        int idx = 1;
        int offSet = FindChar(sin, ['$', '&'], idx);
        while (offSet >= 0)
        {
            if (processTextServices.IsInComment(ref sin, offSet)
                || IsInString(sin, offSet))
            {
                idx++;
                offSet = FindChar(sin, ['$', '&'], idx);
                continue;
            }

            result.Add(offSet);

            idx++;
            offSet = FindChar(sin, ['$', '&'], idx);
        }

        return result;
    }

    /// <summary>
    /// Parses the whole text into a tree of objects by indentation. ProcessLevel starts with
    /// indentStart -1, so even an unindented line opens a top-level object. Lines IsLineBlanck
    /// accepts are held in pending with their indentation until a later object or the end of a
    /// level shows which list they belong to.
    /// </summary>
    public List<ObjectFields> GetObjects(in string sin, IPools Pools)
    {
        List<ObjectFields> list = [];

        var offSet = 0;

        var pending = new List<(ObjectFields Obj, int Indent)>();

        bool? isTab = null;
        ProcessLevel(in sin, ref offSet, -1, ref isTab, list, pending, Pools);

        // Trivia left at end-of-input: nothing follows it, so it is
        // closed out alongside everything else.
        FlushPendingTrivia(pending, list, int.MinValue);

        return list;
    }

    /// <summary>
    /// Serializes the object tree back to text through ObjectFields.ToPelreniaText; the overload
    /// below passes level through as well.
    /// </summary>
    public string GetPelreniaText(List<ObjectFields> objects)
    {
        return ObjectFields.ToPelreniaText(objects);
    }

    public string GetPelreniaText(List<ObjectFields> objects, int level)
    {
        return ObjectFields.ToPelreniaText(objects, level);
    }

    /// <summary>
    /// Moves every pending entry whose indentation exceeds indentThreshold into list, in original
    /// order, and compacts the remaining entries to the front of pending. Example: indents [8, 0,
    /// 4] with threshold 4 move the entry at 8 and leave [0, 4]; int.MinValue as threshold moves
    /// all of them.
    /// </summary>
    private static void FlushPendingTrivia(List<(ObjectFields Obj, int Indent)> pending,
        List<ObjectFields> list, int indentThreshold)
    {
        if (pending.Count == 0) return;

        int keep = 0;
        for (int i = 0; i < pending.Count; i++)
        {
            if (pending[i].Indent > indentThreshold)
            {
                list.Add(pending[i].Obj);
            }
            else
            {
                // keep never passes i, so entries are copied forward in place without overwriting
                // any not yet visited.
                pending[keep++] = pending[i];
            }
        }
        if (keep < pending.Count)
        {
            pending.RemoveRange(keep, pending.Count - keep);
        }
    }

    /// <summary>
    /// Reads the sibling objects of one indentation level and recurses for each object's children.
    /// A line indented no deeper than indentStart belongs to an ancestor: offSet is reset to its
    /// start and the method returns so the caller reads it again. Example: for "A", "  B", "  C",
    /// "D", the top call reads A and recurses with 0; that call reads B and recurses with 2, which
    /// returns at C; C becomes A's second child, and D at indentation 0 ends A's children, giving
    /// A{B, C} and D.
    /// </summary>
    private void ProcessLevel(in string sin, ref int offSet, int indentStart,
        ref bool? isTab, List<ObjectFields> list, List<(ObjectFields Obj, int Indent)> pending, IPools Pools)
    {
        string text = sin;
        while (offSet >= 0 && offSet < sin.Length)
        {
            // Lines IsLineBlanck accepts are not objects; each becomes trivia, possibly holding a
            // '//' comment, and waits in pending until its level is known.
            while (offSet < sin.Length && processTextServices.IsLineBlanck(ref text, offSet))
            {
                CaptureTriviaLine(in sin, ref offSet, pending, Pools);
            }

            if (offSet < 0 || offSet >= sin.Length)
            {
                FlushPendingTrivia(pending, list, indentStart);
                return;
            }

            // Returns to the start of the current line so indentation is measured from the first
            // column.
            processTextServices.GoStartLine(ref text, ref offSet, false);

            var offSetStart = offSet;

            bool? localIsTab = null;
            // localIsTab is reset per line so the check below compares only this line's leading
            // whitespace.
            int indentation = SkipCountIdentation(in sin, ref offSet, true, ref localIsTab);
            if (offSet < 0 || offSet >= sin.Length)
            {
                FlushPendingTrivia(pending, list, indentStart);
                return;
            }

            // Before returning, trivia indented deeper than this level is attached to this level's
            // list; shallower trivia stays pending for an ancestor.
            if (indentation <= indentStart)
            {
                FlushPendingTrivia(pending, list, indentStart);
                offSet = offSetStart;
                return;
            }

            // The first indented line fixes isTab for the whole parse, since it is shared by ref
            // across recursion; a later line of the other kind logs error 1112 and parsing
            // continues.
            if (isTab == null)
            {
                if (localIsTab.HasValue)
                    isTab = localIsTab;
            }
            else if (localIsTab.HasValue && localIsTab != isTab)
            {
                Pools.ErrorsWrite(Methods.GetLine(Pools.Lines, offSet), 1112, "Interpreter",
                    "Indentation can't be a mix of space and tab in the same paragraph");
            }

            // Trivia pending before this object is emitted at the current level.
            FlushPendingTrivia(pending, list, int.MinValue);

            // An empty identifier means the header ran off the end of the text, and the level
            // stops without adding anything.
            var (ident, param, objectComment, identLine, identStart) = ReadObjectHeader(in sin, ref offSet, Pools);
            if (string.IsNullOrWhiteSpace(ident))
            {
                return;
            }

            var objchild = new List<ObjectFields>();

            // Children are the following lines indented deeper than this header's line; the shared
            // pending list lets trivia between them be placed by indentation.
            ProcessLevel(in sin, ref offSet, indentation, ref isTab, objchild, pending, Pools);

            // The object is appended only after its children are read, and trivia flushed before
            // it at this level precedes it in list.
            list.Add(new ObjectFields(Pools, ident, param, objchild, identLine, identStart)
            {
                Comment = objectComment,
            });
        }
    }

    /// <summary>
    /// Parses one object at offSet with its indented children and returns it, or default when the
    /// text from offSet holds no object. Children are read with a new pending list, so trivia is
    /// not shared with any other parse. A non-null isTab from the caller takes the place of the
    /// kind found on this object's own line for the consistency check.
    /// </summary>
    public ObjectFields ProcessObject(in string sin, ref int offSet, bool? isTab, IPools Pools)
    {
        if (offSet < 0 || offSet >= sin.Length)
        {
            return default;
        }

        string text = sin;
        // Leading blank lines are skipped outright here instead of being captured as trivia the
        // way ProcessLevel does.
        while (offSet < sin.Length && processTextServices.IsLineBlanck(ref text, offSet))
        {
            processTextServices.GoStartLine(ref text, ref offSet);
        }

        if (offSet < 0 || offSet >= sin.Length)
        {
            return default;
        }

        processTextServices.GoStartLine(ref text, ref offSet, false);

        bool? localIsTab = null;
        int indentation = SkipCountIdentation(in sin, ref offSet, true, ref localIsTab);
        if (offSet < 0 || offSet >= sin.Length)
        {
            return default;
        }

        var (ident, param, objectComment, identLine, identStart) = ReadObjectHeader(in sin, ref offSet, Pools);
        if (string.IsNullOrWhiteSpace(ident))
        {
            return default;
        }

        var objChild = new List<ObjectFields>();

        bool? levelIsTab = isTab ?? localIsTab;
        ProcessLevel(in sin, ref offSet, indentation, ref levelIsTab, objChild, new(), Pools);

        var result = new ObjectFields(Pools, ident, param, objChild, identLine, identStart)
        {
            Comment = objectComment,
        };

        return result;
    }

    /// <summary>
    /// Reads an object header line. The first word, ending at whitespace or '=', is the identifier;
    /// each following token is classified by ProcessParameter until IsEndLine reports the end, and
    /// tokens of type None are dropped, so ParamIndex counts only kept parameters from 0. offSet
    /// finishes at the start of the next line, and identLine and identStart locate the identifier.
    /// </summary>
    private (string Ident, List<(NodeType TypeParam, string ParamString, int ParamIndex)> Param, string ObjectComment,
        int IdentLine, int IdentStart) ReadObjectHeader(in string sin, ref int offSet, IPools Pools)
    {
        int offSetStart = offSet;
        int identLine = Methods.GetLine(Pools.Lines, offSetStart);

        GoBeforeNextWhiteSpace(in sin, ref offSet, true, '=');
        if (offSet < 0 || offSet >= sin.Length)
        {
            return (string.Empty, new(), null, identLine, offSetStart);
        }

        string ident = sin.Substring(offSetStart, offSet - offSetStart + 1);
        // Step off the identifier's last character and past whitespace to the first parameter.
        offSet++;
        string text = sin;
        processTextServices.SkipWhiteSpace(ref text, ref offSet);

        var param = new List<(NodeType TypeParam, string ParamString, int ParamIndex)>();
        while (!processTextServices.IsEndLine(ref text, offSet))
        {
            var p = ProcessParameter(in sin, ref offSet);
            if (p.Type != NodeType.None)
            {
                param.Add((p.Type, p.Param, param.Count));
            }
            processTextServices.SkipWhiteSpace(ref text, ref offSet);
        }

        // If a '//' comment starts where the parameter loop stopped, its text becomes the object
        // comment; otherwise ReadCommentAt gives null.
        string objectComment = ReadCommentAt(sin, offSet);

        processTextServices.GoStartLine(ref text, ref offSet);

        return (ident, param, objectComment, identLine, offSetStart);
    }

    /// <summary>
    /// Records one blank or comment line as trivia and advances offSet to the next line. A blank
    /// line gives a null comment through ReadCommentAt.
    /// </summary>
    private void CaptureTriviaLine(in string sin, ref int offSet,
        List<(ObjectFields Obj, int Indent)> pending, IPools Pools)
    {
        int lineStart = offSet;
        int triviaLine = Methods.GetLine(Pools.Lines, offSet);

        // SkipCountIdentation reuses the same tab-vs-space bookkeeping as a
        // normal object header read, so the Indent recorded here shares the
        // same scale as the header's and can be compared directly.
        int probe = offSet;
        bool? ignored = null;
        // Indentation is measured on a copy of offSet and its tab-or-space result is discarded, so
        // trivia lines never take part in the mixed-indentation check.
        int indent = SkipCountIdentation(in sin, ref probe, true, ref ignored);

        string comment = ReadCommentAt(sin, probe);

        // The trivia object keeps the comment text, the line number and the line's start offset;
        // the indent decides later which level's list receives it.
        pending.Add((ObjectFields.CreateTrivia(Pools, comment, triviaLine, lineStart), indent));

        string text = sin;
        processTextServices.GoStartLine(ref text, ref offSet);
        if (offSet <= lineStart)
        {
            // No progress on this line: stop at the end of the input.
            offSet = sin.Length;
        }
    }

    /// <summary>
    /// Reads a "//..." comment starting at <paramref name="offSet"/> through
    /// the end of the line, trimming trailing whitespace. Returns null when
    /// no comment is there. Assumes the caller already skipped any leading
    /// whitespace.
    /// </summary>
    private string ReadCommentAt(in string sin, int offSet)
    {
        if (offSet < 0 || offSet + 1 >= sin.Length)
        {
            return null;
        }
        if (sin[offSet] != '\u002f' || sin[offSet + 1] != '\u002f')
        {
            return null;
        }

        // Example: for "  // note  " followed by a line break, called at offset 2, the scan stops
        // at the break and the trailing spaces are trimmed, giving "// note".
        int i = offSet;
        while (i < sin.Length && sin[i] != '\n' && sin[i] != '\r')
        {
            i++;
        }

        while (i > offSet && processTextServices.IsWhiteSpace(sin[i - 1]))
        {
            i--;
        }

        return sin.Substring(offSet, i - offSet);
    }

    /// <summary>
    /// Counts leading whitespace from offSet and leaves offSet on the first other character; a
    /// space counts 1 and a tab 4, so "\t\t x" gives 9. isTab is set from the first character and
    /// turned false by any later space, so it ends true only for a run of tabs. When offSet is not
    /// on whitespace, 0 is returned and isTab is untouched. Other characters IsWhiteSpace accepts
    /// are passed without adding width.
    /// </summary>
    private int SkipCountIdentation(in string sin, ref int offSet, bool isForward, ref bool? isTab)
    {
        if (offSet < 0 || offSet >= sin.Length)
        {
            return 0;
        }

        if (!processTextServices.IsWhiteSpace(sin[offSet]))
        {
            return 0;
        }

        if (sin[offSet] == '\u0020')
        {
            isTab = false;
        }
        else if (sin[offSet] == '\u0009')
        {
            isTab = true;
        }

        int indent = 0;
        while (offSet < sin.Length && processTextServices.IsWhiteSpace(sin[offSet]))
        {
            if (sin[offSet] == '\u0020')
            {
                indent++;

                if (isTab.GetValueOrDefault())
                {
                    isTab = false;
                }
            }
            else if (sin[offSet] == '\u0009')
            {
                indent += 4;
            }

            offSet++;
        }

        return indent;
    }

    /// <summary>
    /// Classifies the token at offSet and moves offSet past it; whitespace or a line end there
    /// yields None without moving.
    /// </summary>
    private (NodeType Type, string Param) ProcessParameter(in string sin, ref int offSet)
    {
        string text = sin;
        if (processTextServices.IsWhiteSpace(sin[offSet]) || processTextServices.IsEndLine(ref text, offSet))
        {
            return (NodeType.None, null);
        }

        var (type, endOffSet, param) = IndexParameter(in sin, ref offSet);
        return (type, param);
    }

    /// <summary>
    /// Classifies the token at offSet by trying kinds in a fixed order and keeping the first match:
    /// GetNumberInfo for numbers (it may set type through the ref), then a '#'-prefixed fixed
    /// number, an identifier, an implicit variable, the original implicit form, parentheses, a
    /// float array, brackets and a string. When nothing matches, the rest of the line becomes one
    /// ObjReference. offSet ends just past the token, and Param is its text from the starting
    /// offset.
    /// </summary>
    private (NodeType Type, int EndOffSet, string Param) IndexParameter(in string sin, ref int offSet)
    {
        NodeType type = NodeType.ObjReference;
        int endOffSet = -1;

        int init = offSet;

        endOffSet = GetNumberInfo(in sin, ref offSet, ref type);

        if (endOffSet < 0)
        {
            if (offSet < sin.Length && sin[offSet] == '\u0023')
            {
                endOffSet = processTextServices.IndexFixedNumber(in sin, offSet);
                if (endOffSet >= 0)
                    type = NodeType.ParamFixedEcVariable;
            }

            if (endOffSet < 0)
            {
                endOffSet = processTextServices.IndexIdentifier(in sin, offSet, true, true);
                if (endOffSet >= 0)
                    type = NodeType.ParamIdentifier;
                else
                {
                    endOffSet = processTextServices.IndexVariableImplicit(sin, offSet);
                    if (endOffSet >= 0)
                        type = NodeType.ParamImplicitVariable;
                    else
                    {
                        endOffSet = GetVariableImplicitOriginalFormInfo(in sin, ref offSet, ref type);
                        if (endOffSet < 0)
                        {
                            endOffSet = processTextServices.IndexParentheses(in sin, offSet);
                            if (endOffSet >= 0)
                                type = NodeType.ParamParentheses;
                            else
                            {
                                endOffSet = processTextServices.IndexArrayFloat(in sin, offSet);
                                if (endOffSet >= 0)
                                    type = NodeType.ParamArrayFloat;
                                else
                                {
                                    endOffSet = processTextServices.IndexBrackets(in sin, offSet);
                                    if (endOffSet >= 0)
                                        type = NodeType.ParamBrackets;
                                    else
                                    {
                                        endOffSet = processTextServices.IndexString(sin, offSet);
                                        if (endOffSet >= 0)
                                        {
                                            type = NodeType.ParamString;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        string text = sin;
        // Once one kind matched, later kinds are not tried: if the matched token is directly
        // followed by anything but whitespace or a line end, the match is dropped and the
        // ObjReference fallback below takes the rest of the line.
        if (endOffSet < (sin.Length) - 1 && (!processTextServices.IsEndLine(ref text, endOffSet + 1)
            && !processTextServices.IsWhiteSpace(sin[endOffSet + 1])))
        {
            endOffSet = -1;
        }

        if (endOffSet < 0)
        {
            endOffSet = offSet;
            processTextServices.SkipWhiteSpace(ref text, ref endOffSet);
            // Run to the line end, then step back so endOffSet is the line's last character and
            // the span is inclusive.
            for (; !processTextServices.IsEndLine(ref text, endOffSet); endOffSet++){}

            if (processTextServices.IsEndLine(ref text, endOffSet))
            {
                endOffSet--;
            }
            type = NodeType.ObjReference;
        }

        offSet = endOffSet + 1;

        return (type, endOffSet, sin.Substring(init, endOffSet - init + 1));
    }

    /// <summary>
    /// Gets the parameter topology: line, argument order and token span.
    /// </summary>
    /// <remarks>
    /// Each line is read on its own: blank lines, whole-line comments and assignments
    /// (an '=' right after the first word) are skipped. For an object declaration the
    /// arguments that follow the first word are classified with the same cascade used
    /// when parsing, paging over <c>IndexParameter</c> until the end of the line.
    /// </remarks>
    public IReadOnlyList<ParameterSpan> EnumerateParameterSpans(in string sin)
    {
        List<ParameterSpan> result = [];

        if (string.IsNullOrEmpty(sin))
        {
            return result;
        }

        // Lines are split on '\n' only and numbered from 0; a '\r' before it counts as whitespace
        // in the line processor, and a trailing '\n' leaves a final empty line that yields no
        // spans.
        int len = sin.Length;
        int lineStart = 0;
        int line = 0;

        while (lineStart <= len)
        {
            int nl = sin.IndexOf('\n', lineStart);
            int lineEnd = nl < 0 ? len : nl;

            ProcessLineParameterSpans(in sin, lineStart, lineEnd, line, result);

            if (nl < 0)
            {
                break;
            }
            lineStart = nl + 1;
            line++;
        }

        return result;
    }

    /// <summary>
    /// Adds one ParameterSpan per argument on the line between lineStart and lineEnd, with order
    /// counting from 0, Offset as an index into the whole text and Length running through the
    /// token's last character. Example: for "Cell 1 2", when each number is read as its own token,
    /// the spans are order 0 at offset 5 and order 1 at offset 7, both of length 1.
    /// </summary>
    private void ProcessLineParameterSpans(in string sin, int lineStart, int lineEnd, int line,
        List<ParameterSpan> result)
    {
        static bool IsLineWs(char x) => x == '\u0020' || x == '\u0009' || x == '\r';

        int offSet = lineStart;
        for (; offSet < lineEnd && IsLineWs(sin[offSet]); offSet++){}

        if (offSet >= lineEnd)
        {
            return;
        }

        // whole-line comment: it isn't an object declaration at all
        if (offSet + 1 < lineEnd && sin[offSet] == '\u002f' && sin[offSet + 1] == '\u002f')
        {
            return;
        }

        // skip the first word of the line
        for (; offSet < lineEnd && !IsLineWs(sin[offSet]) && sin[offSet] != '\u003d'; offSet++){}

        // an assignment ('=' after the first word) is not an object declaration
        int scan = offSet;
        for (; scan < lineEnd && IsLineWs(sin[scan]); scan++){}
        if (scan < lineEnd && sin[scan] == '\u003d')
        {
            return;
        }

        for (; offSet < lineEnd && IsLineWs(sin[offSet]); offSet++){}

        int order = 0;
        string text = sin;
        while (offSet < lineEnd && !processTextServices.IsEndLine(ref text, offSet))
        {
            int argStart = offSet;
            var (type, end, _) = IndexParameter(in sin, ref offSet);

            // No progress, as when the fallback finds nothing left on the line, ends the line
            // rather than looping.
            if (end < argStart)
            {
                break;
            }

            result.Add(new ParameterSpan(line, order, argStart, end - argStart + 1, type));
            order++;

            while (offSet < lineEnd && IsLineWs(sin[offSet]))
            {
                offSet++;
            }
        }
    }

    /// <summary>
    /// Reformats text line by line: indentation is rebuilt as tabs from a stack of nesting widths
    /// and, unless isOnlyIndetantion is set, spacing after the first identifier, around '=', after
    /// '@'/'!' markers and inside parameters is normalized. Empty or whitespace-only input is
    /// returned as is.
    /// </summary>
    public string AdjustFormatting(string sin, bool isOnlyIndetantion)
    {
        if (string.IsNullOrWhiteSpace(sin))
        {
            return sin;
        }

        int offSet = 0;
        List<int> indentation = [];
        while (offSet >= 0 && offSet < sin.Length)
        {
            if (indentation.Count > 0)
            {
                indentation.Clear();
            }

            // AdjustLineFormatting returns only once offSet has left the text, so one call covers
            // every line.
            AdjustLineFormatting(ref sin, ref offSet, isOnlyIndetantion, indentation);
        }

        return sin;
    }

    /// <summary>
    /// Formats the line at offSet, then jumps back to nextLine for the following one. Blank and
    /// comment lines are reindented first; the code line then gets its indentation from
    /// AdjustIndentationLine and, when allowed, its spacing normalized from the first identifier
    /// onward. indentation carries the open nesting widths from one line to the next.
    /// </summary>
    private void AdjustLineFormatting(ref string sin, ref int offSet, bool isOnlyIndetantion, List<int> indentation)
    {
    nextLine:
        if (offSet < 0 || offSet >= sin.Length)
        {
            return;
        }

        bool? isTab = null;

        // A blank line takes the width of the next non-blank line, while a comment line keeps its
        // own; either width becomes a tab count rounded up to whole tabs of 4.
        while (offSet < sin.Length && processTextServices.IsLineBlanck(ref sin, offSet))
        {
            int count = 0;
            if (!processTextServices.IsLineComment(ref sin, offSet))
            {
                int off = offSet;
                processTextServices.GoToNextNoBlankLine(ref sin, ref off);
                count = SkipCountIdentation(in sin, ref off, true, ref isTab);
            }
            else
            {
                int off = offSet;
                processTextServices.GoStartLine(ref sin, ref off, false);
                count = SkipCountIdentation(in sin, ref off, true, ref isTab);
            }

            // Example: 6 columns give 6/4+1 = 2 tabs, 8 give exactly 2, and 0 gives 0.
            if (count % 4 == 0)
            {
                count /= 4;
            }
            else
            {
                count = count / 4 + 1;
            }

            AdjustIndentation(ref sin, ref offSet, count);

            if (offSet >= sin.Length)
            {
                return;
            }

            processTextServices.GoStartLine(ref sin, ref offSet);
            if (offSet >= sin.Length)
            {
                return;
            }
        }

        if (offSet >= sin.Length)
        {
            return;
        }

        // The code line's indentation is set before any spacing change, and offSet afterwards lies
        // past the new indentation.
        AdjustIndentationLine(ref sin, ref offSet, indentation);
        if (offSet >= sin.Length)
        {
            return;
        }

        processTextServices.SkipWhiteSpace(ref sin, ref offSet);
        if (offSet >= sin.Length)
        {
            return;
        }

        if (!isOnlyIndetantion)
        {
            // Spacing work starts after the first identifier; a line with no identifier there
            // keeps its spacing.
            var endIdent = processTextServices.IndexIdentifier(in sin, offSet, true, false);
            if (endIdent >= 0)
            {
                offSet = endIdent + 1;

                if (offSet >= sin.Length)
                {
                    return;
                }

                // When IndexBraces finds a braced group from here, every whitespace character
                // through its closing brace is removed; otherwise a whitespace run is collapsed to
                // one character.
                int endBrace = processTextServices.IndexBraces(in sin, offSet);
                if (endBrace >= 0)
                {
                    RemoveWhiteSpaceRange(ref sin, ref offSet, endBrace);
                }
                else
                {
                    RemoveExtraWhiteSpace(ref sin, ref offSet);
                }

                if (offSet >= sin.Length)
                {
                    return;
                }

                // A '+' or '-' right after a digit is stepped over, staying attached to the text
                // before it.
                if (sin[offSet] == '\u002d' || sin[offSet] == '\u002b')
                {
                    if (offSet > 0 && char.IsDigit(sin[offSet - 1]))
                    {
                        offSet++;
                    }
                }

                processTextServices.SkipWhiteSpace(ref sin, ref offSet);

                bool isEqual = false;
                if (offSet >= sin.Length)
                {
                    return;
                }

                // Exactly one space is kept on each side of '=': a missing one is inserted here
                // and extra ones are collapsed just after, so "x=1" becomes "x = 1".
                if (sin[offSet] == '\u003d')
                {
                    isEqual = true;

                    if (offSet > 0 && !processTextServices.IsWhiteSpace(sin[offSet - 1]))
                    {
                        sin = sin.Insert(offSet, "\u0020");
                        offSet++;
                    }
                    if (offSet < sin.Length - 1 && !processTextServices.IsWhiteSpace(sin[offSet + 1]))
                    {
                        sin = sin.Insert(offSet + 1, "\u0020");
                    }
                    offSet++;
                }

                if (offSet >= sin.Length)
                {
                    return;
                }

                RemoveExtraWhiteSpace(ref sin, ref offSet);

                if (offSet >= sin.Length)
                {
                    return;
                }

                if (!processTextServices.IsEndLine(ref sin, offSet))
                {
                    do
                    {
                        processTextServices.SkipWhiteSpace(ref sin, ref offSet);
                        if (offSet < sin.Length)
                        {
                            NodeType type;
                            int endParam;
                            // Whitespace between '@' or '!' and a number is removed when a digit
                            // follows, optionally after a sign and a dot, so "@ 2" becomes "@2"
                            // and "! -.5" becomes "!-.5".
                            if (sin[offSet] == '@' || sin[offSet] == '!')
                            {
                                if (offSet < sin.Length - 1)
                                {
                                    if (sin[offSet + 1] == '\u0020' || sin[offSet + 1] == '\u0009')
                                    {
                                        int off = offSet + 1;
                                        for (; off < sin.Length && (sin[off] == '\u0020' || sin[off] == '\u0009'); off++){}
                                        int off2 = off;
                                        if (off2 < sin.Length)
                                        {
                                            if (sin[off2] == '\u002b' || sin[off2] == '\u002d')
                                            {
                                                off2++;
                                            }
                                        }
                                        if (off2 < sin.Length && sin[off2] == '\u002e')
                                        {
                                            off2++;
                                        }
                                        if (off2 < sin.Length && char.IsDigit(sin[off2]))
                                        {
                                            sin = sin.Remove(offSet + 1, off - (offSet + 1));
                                        }
                                    }
                                }
                            }

                            int off3 = offSet;

                            // After '=' each value is measured with IndexAttribution instead of
                            // the parameter cascade; when that gives int.MinValue, a leading min
                            // or max keyword is passed and the value after it is measured. A value
                            // found is labeled ParamIdentifier, which sends it through
                            // AdjustParameter below; none found counts as ObjReference.
                            if (isEqual)
                            {
                                endParam = processTextServices.IndexAttribution(in sin, ref off3, true, '\0');
                                if (endParam == int.MinValue)
                                {
                                    endParam = processTextServices.IndexMinOrMax(in sin, off3);
                                    if (endParam > 0)
                                    {
                                        off3 = endParam + 1;
                                        endParam = processTextServices.IndexAttribution(in sin, ref off3, true, '\0');
                                    }
                                }

                                if (endParam < 0)
                                {
                                    type = NodeType.ObjReference;
                                }
                                else
                                {
                                    type = NodeType.ParamIdentifier;
                                }
                            }
                            else
                            {
                                (type, endParam, _) = IndexParameter(in sin, ref off3);
                            }

                            // Classified tokens are respaced by AdjustParameter, which leaves
                            // offSet past the token; an ObjReference is passed over unchanged to
                            // its end, or by one character when it has none.
                            if (type != NodeType.ObjReference)
                            {
                                AdjustParameter(ref sin, ref offSet, endParam);
                            }
                            else if (endParam >= 0)
                            {
                                offSet = endParam + 1;
                            }
                            else
                            {
                                offSet++;
                            }

                            RemoveExtraWhiteSpace(ref sin, ref offSet);
                        }
                    }
                    while (offSet < sin.Length && !processTextServices.IsEndLine(ref sin, offSet));

                    // Whitespace left before the line end is removed unless that end lies inside a
                    // comment; at the very end of the text, trailing spaces and tabs are cut
                    // instead.
                    if (offSet < sin.Length && processTextServices.IsEndLine(ref sin, offSet)
                        && offSet > 0 && processTextServices.IsWhiteSpace(sin[offSet - 1])
                        && !processTextServices.IsInComment(ref sin, offSet))
                    {
                        RemoveWhiteSpace(ref sin, ref offSet, false);
                    }
                    else if (offSet >= sin.Length && sin.Length > 0)
                    {
                        if (sin[sin.Length - 1] == '\u0020' || sin[sin.Length - 1] == '\u0009')
                        {
                            if (!processTextServices.IsInComment(ref sin, sin.Length - 1))
                            {
                                int off = sin.Length - 1;
                                for (; off >= 0 && (sin[off] == '\u0020' || sin[off] == '\u0009'); off--){}
                                sin = sin.Remove(off + 1);
                                offSet = sin.Length;
                            }
                        }
                    }
                }
            }
        }

        // Move to the next line and repeat; the only exits are the returns taken once offSet
        // leaves the text.
        processTextServices.GoStartLine(ref sin, ref offSet);

        goto nextLine;
    }

    /// <summary>
    /// Sets the indentation of a code line from a stack of widths, one per open nesting level.
    /// Width 0 empties the stack, a width equal to the top keeps it, a smaller one pops until an
    /// equal entry, and one falling between two entries is pushed as a new level; comment lines
    /// leave the stack alone. The line becomes indentation.Count tabs when its indentation contains
    /// a space, a level was pushed between entries, it is blank, or the top width differs from
    /// Count*4. Example: widths 2, 4, 2 give stacks [2], [2,4], [2] and 1, 2, 1 tabs.
    /// </summary>
    private void AdjustIndentationLine(ref string sin, ref int offSet, List<int> indentation)
    {
        //Go to start of the line.
        processTextServices.GoStartLine(ref sin, ref offSet, false);

        var isComment = sin[offSet] == '\u002f' && offSet < sin.Length - 1 && sin[offSet + 1] == '\u002f';

        bool? isTab = null;
        bool isAddPrivateList = false;
        bool isBlank = processTextServices.IsLineBlanck(ref sin, offSet, false);

        //Count and move the cursor to the next character.
        int count = SkipCountIdentation(in sin, ref offSet, true, ref isTab);

        isComment = sin[offSet] == '\u002f' && offSet < sin.Length - 1 && sin[offSet + 1] == '\u002f';

        if (indentation.Count > 0 && !isComment)
        {
            if (count == 0)
            {
                indentation.Clear();
            }
            else if (count != indentation.Last())
            {
                int i;
                // Example: stack [4, 12] and width 8 removes 12, then 8 > 4 pushes 8, giving [4,
                // 8] and two tabs.
                for (i = indentation.Count - 1; i >= 0; i--)
                {
                    if (count == indentation[i])
                    {
                        break;
                    }
                    else if (count < indentation[i])
                    {
                        indentation.RemoveAt(i);
                    }
                    else
                    {
                        indentation.Add(count);
                        isAddPrivateList = true;
                        break;
                    }
                }
            }
        }
        else if (count != 0 && !isComment)
        {
            indentation.Add(count);
        }

        if (isTab == false || isAddPrivateList || isBlank
            || (indentation.Count > 0 && indentation.Last() != indentation.Count * 4))
        {
            AdjustIndentation(ref sin, ref offSet, indentation.Count);
        }
    }

    /// <summary>
    /// Replaces the leading whitespace of the line containing offSet with indentLevel tabs and
    /// leaves offSet just after them. Width counts 1 per space and 4 per tab; a line whose
    /// indentation has no space and whose width/4 already equals indentLevel is kept. Example: "
    /// x" at level 1 contains spaces, so it becomes "\tx"; "\t\tx" at level 2 is unchanged; "x" at
    /// level 1 gets one tab inserted.
    /// </summary>
    private void AdjustIndentation(ref string sin, ref int offSet, int indentLevel)
    {
        if (offSet < 0 || offSet >= sin.Length)
        {
            return;
        }

        processTextServices.GoStartLine(ref sin, ref offSet, false);
        if (offSet < 0 || offSet >= sin.Length)
        {
            return;
        }

        int offSetStart = offSet;
        bool isTab = false;
        int indentationt = 0;
        if (offSet == 0 || processTextServices.IsEndLineChar(sin[offSet - 1])
            || processTextServices.IsWhiteSpace(sin[offSet])
            || (sin[offSet] == '\u002f' && offSet < sin.Length - 1 && sin[offSet + 1] == '\u002f'))
        {

            if (processTextServices.IsWhiteSpace(sin[offSet]))
            {
                while (offSet < sin.Length && processTextServices.IsWhiteSpace(sin[offSet]))
                {
                    if (sin[offSet] == '\u0020')
                    {
                        if (!isTab)
                        {
                            isTab = true;
                        }
                        indentationt++;
                    }
                    else
                    {
                        indentationt += 4;
                    }

                    offSet++;
                }
                // Step back onto the last whitespace character so the Remove below covers the
                // whole run inclusively.
                offSet--;
            }

            if (isTab || (indentationt / 4 != indentLevel))
            {
                if (processTextServices.IsWhiteSpace(sin[offSet]))
                {
                    sin = sin.Remove(offSetStart, offSet - offSetStart + 1);
                }
                sin = sin.Insert(offSetStart, new string('\u0009', indentLevel));
                offSet = offSetStart + indentLevel;
            }
        }
    }

    /// <summary>
    /// Collapses the whitespace run starting at offSet to its first character and leaves offSet
    /// just after it; nothing happens when offSet is not on whitespace. Example: "a   b" with
    /// offSet 1 becomes "a b" with offSet 2.
    /// </summary>
    private void RemoveExtraWhiteSpace(ref string sin, ref int offSet, bool isForward = true)
    {
        if (offSet < 0 || offSet >= sin.Length)
        {
            return;
        }

        if (!processTextServices.IsWhiteSpace(sin[offSet]))
        {
            return;
        }

        int offSetTemp = offSet;
        if (isForward)
        {
            processTextServices.SkipWhiteSpace(ref sin, ref offSet, isForward);
            offSet--;
            if (offSet - offSetTemp > 0)
            {
                sin = sin.Remove(offSetTemp + 1, offSet - offSetTemp);
                offSet = offSetTemp + 1;
            }
        }
        else
        {
            processTextServices.SkipWhiteSpace(ref sin, ref offSet, isForward);
            if (offSetTemp - offSet > 0)
            {
                sin = sin.Remove(offSet + 1, offSetTemp - offSet - 1);
                offSet++;
            }
        }
    }

    /// <summary>
    /// Deletes every whitespace character from offSet through end, lowering end by each removed
    /// length so it keeps naming the same character. Example: "a {± 0.1}" from offset 1 with end 8
    /// becomes "a{±0.1}".
    /// </summary>
    private void RemoveWhiteSpaceRange(ref string sin, ref int offSet, int end)
    {
        if (end >= sin.Length)
        {
            end = sin.Length - 1;
        }

        if (offSet < 0 || offSet >= sin.Length)
        {
            return;
        }

        if (end < offSet)
        {
            return;
        }

        while (offSet <= end)
        {
            var offSetTemp = offSet;
            if (processTextServices.IsWhiteSpace(sin[offSet]))
            {
                processTextServices.SkipWhiteSpace(ref sin, ref offSet);
                if (offSet > end)
                {
                    offSet = end;
                }

                if (offSet > offSetTemp || (offSet == offSetTemp && processTextServices.IsWhiteSpace(sin[offSet])))
                {
                    offSet--;
                    var length = offSet - offSetTemp + 1;
                    sin = sin.Remove(offSetTemp, length);
                    end -= length;

                    offSet = offSetTemp + 1;
                }
            }
            else
            {
                offSet++;
            }
        }
    }

    /// <summary>
    /// Deletes the whitespace run right after offSet (forward) or right before it (backward); when
    /// offSet is on a non-blank character, its neighbor in that direction is checked. Backward
    /// removal moves offSet left by the removed count so it still names the same character.
    /// Example: "( a" at 0 forward becomes "(a"; "a )" at 2 backward becomes "a)" with offSet 1.
    /// </summary>
    private void RemoveWhiteSpace(ref string sin, ref int offSet, bool isForward = true)
    {
        if (offSet < 0 || offSet >= sin.Length)
        {
            return;
        }

        int offSetTemp = offSet;
        if (isForward)
        {
            if (!processTextServices.IsWhiteSpace(sin[offSetTemp]) && offSetTemp < sin.Length - 1)
            {
                offSetTemp++;
            }

            if (offSetTemp >= sin.Length)
            {
                return;
            }

            if (!processTextServices.IsWhiteSpace(sin[offSetTemp]))
            {
                return;
            }

            int offSetStart = offSetTemp;
            processTextServices.SkipWhiteSpace(ref sin, ref offSetStart, true);
            if (offSetStart > offSetTemp)
            {
                offSetStart--;
                sin = sin.Remove(offSetTemp, offSetStart - offSetTemp + 1);
            }

        }
        else
        {
            if (!processTextServices.IsWhiteSpace(sin[offSetTemp]) && offSetTemp > 0)
            {
                offSetTemp--;
            }

            if (offSetTemp < 0)
            {
                return;
            }
            if (!processTextServices.IsWhiteSpace(sin[offSetTemp]))
            {
                return;
            }

            int offSetStart = offSetTemp;
            processTextServices.SkipWhiteSpace(ref sin, ref offSetTemp, false);
            if (offSetTemp < offSetStart)
            {
                offSetTemp++;
                sin = sin.Remove(offSetTemp, offSetStart - offSetTemp + 1);
                offSet -= (offSetStart - offSetTemp + 1);
            }
        }
    }

    /// <summary>
    /// Clamps end into the text, lets ParameterSpacingNormalizer respace sin[offSet..end], then
    /// takes back the edited string and the offset where it stopped.
    /// </summary>
    private void AdjustParameter(ref string sin, ref int offSet, int end)
    {
        if (end >= sin.Length)
        {
            end = sin.Length - 1;
        }

        if (offSet < 0 || offSet >= sin.Length)
        {
            return;
        }

        if (end < offSet)
        {
            return;
        }

        var n = new ParameterSpacingNormalizer(this, sin, offSet, end);
        n.Process();
        sin = n.Sin;
        offSet = n.OffSet;
    }

    /// <summary>
    /// Shifts the indentation of every line by level tab stops, keeping each line's own terminator,
    /// and returns null when any line cannot be shifted. isTab is passed by ref from line to line,
    /// so a line without indentation keeps the kind seen on an earlier line.
    /// </summary>
    public string ChangeIndentation(string sin, int level, bool? isTab = null)
    {
        if (sin.Length == 0)
        {
            return sin;
        }

        var sb = new StringBuilder(sin.Length + sin.Length / 8);

        for (int i = 0; i < sin.Length;)
        {
            var end = i;
            while (end < sin.Length && !processTextServices.IsEndLineChar(sin[end]))
            {
                end++;
            }

            // Incluye el terminador de línea. "\r\n" no se corta en medio.
            if (end < sin.Length)
            {
                end += (sin[end] == '\u000d' && end + 1 < sin.Length && sin[end + 1] == '\u000a') ? 2 : 1;
            }

            // Si el texto es una sola línea se usa tal cual, sin copiarlo.
            var current = (i == 0 && end == sin.Length) ? sin : sin.Substring(i, end - i);

            // One failing line makes the whole result null, discarding lines already converted.
            if (!ChangeIndentationOfLine(ref current, level, ref isTab))
            {
                return null;
            }

            sb.Append(current);
            i = end;
        }

        return sb.ToString();
    }

    /// <summary>
    /// When the indentation kind is tab, the current width is converted to whole tabs, rounding up,
    /// and AdjustIndentation is asked for level plus that count. Example: "\t\tx" with level 1 has
    /// width 8, which is 2 tabs, so it becomes three tabs. With no kind known yet and a negative
    /// level, false is returned.
    /// </summary>
    private bool ChangeIndentationOfLine(ref string sin, int level, ref bool? isTab)
    {
        int offSet = 0;
        var identation = SkipCountIdentation(in sin, ref offSet, true, ref isTab);

        if (isTab.GetValueOrDefault())
        {
            if (identation % 4 != 0)
            {
                identation = (identation / 4) + 1;
            }
            else if (identation != 0)
            {
                identation /= 4;
            }
        }
        else if (isTab == null && level < 0)
        {
            return false;
        }

        AdjustIndentation(ref sin, ref offSet, level + identation);
        return true;
    }

    /// <summary>
    /// Indents or dedents the whole lines touched by offSetI..offSetF by level steps. The range is
    /// widened to whole lines and its smallest indentation and kind are measured; a dedent needs a
    /// known kind and is limited by that smallest indentation. Example: with tabs and a smallest
    /// width of 4, level 3 is lowered to 4/4 = 1. offSetI and offSetF come back widened to the line
    /// bounds.
    /// </summary>
    public string ChangeIndentation(in string sin, ref int offSetI, ref int offSetF, int level, bool isDecrease)
    {
        int minIndent = int.MaxValue;
        bool? isTab = null;

        ProcessInitialModification(in sin, ref offSetI, ref offSetF, ref isTab, ref minIndent);

        // Mixed or missing indentation leaves the kind unknown, and a dedent then returns null.
        if (isDecrease && isTab == null)
        {
            return null;
        }

        if (isDecrease)
        {
            if (minIndent < (level * (isTab.GetValueOrDefault() ? 4 : 1)))
            {
                level = minIndent / (isTab.GetValueOrDefault() ? 4 : 1);
            }
        }

        // The substring covers the widened lines, and a dedent is passed on as a negative level.
        return ChangeIndentation(sin.Substring(offSetI, offSetF - offSetI + 1),
            level * (isDecrease ? -1 : 1), isTab);
    }

    /// <summary>
    /// Comments or uncomments the whole lines touched by offSetI..offSetF and returns the rewritten
    /// text of that range. Commenting inserts "//" at the range's smallest indentation, written as
    /// tabs or spaces by its kind, so nested lines keep their relative indentation after the
    /// marker. Uncommenting keeps the leading whitespace and drops one "//" found right after it.
    /// </summary>
    public string Comment(in string sin, ref int offSetI, ref int offSetF, bool isUncomment)
    {

        if (sin == null)
        {
            throw new ArgumentNullException(nameof(sin));
        }

        StringBuilder sb = new StringBuilder();

        int minIndent = int.MaxValue;
        bool? isTab = null;

        ProcessInitialModification(in sin, ref offSetI, ref offSetF, ref isTab, ref minIndent);

        int i = offSetI;
        string text = sin;
        while (i < offSetF && i < sin.Length)
        {
            // Blank lines are copied unchanged, except that a position already at a line end adds
            // nothing before the separator below.
            if (processTextServices.IsLineBlanck(ref text, i, false))
            {
                if (!processTextServices.IsEndLine(ref text, i))
                {
                    var offTemp = i;
                    GoToEndOfTheLine(in sin, ref i);
                    sb.Append(sin.Substring(offTemp, i - offTemp + 1));
                }
            }
            else if (!isUncomment)
            {
                var offTemp = i;

                GoToEndOfTheLine(in sin, ref i);

                // Example: with tabs and a smallest width of 4, "\t\tx" becomes one tab, "//",
                // then "\tx"; the line is cut minIndent/4 characters in for tabs, or minIndent
                // characters for spaces.
                sb.Append((isTab.GetValueOrDefault() ? new string('\u0009', minIndent / 4)
                    : new string('\u0020', minIndent)) + "//");
                sb.Append(sin.Substring(offTemp + minIndent / (isTab.GetValueOrDefault() ? 4 : 1), i
                    - (offTemp + minIndent / (isTab.GetValueOrDefault() ? 4 : 1)) + 1));

            }
            else
            {

                var initOffSet = i;

                processTextServices.SkipWhiteSpace(ref text, ref i);
                if (i != initOffSet)
                {
                    sb.Append(sin.Substring(initOffSet, i - initOffSet));
                }

                // Only one "//" pair is removed; a line without one is copied from its first
                // non-blank character.
                if (sin[i] == '\u002f' && i < sin.Length - 1 && sin[i + 1] == '\u002f')
                {
                    i += 2;
                }

                initOffSet = i;
                processTextServices.GoStartLine(ref text, ref i);
                if (i >= sin.Length || (i > 0 && processTextServices.IsEndLine(ref text, i - 1, false)))
                {
                    i--;
                }

                processTextServices.SkipEndLine(ref text, ref i, false);

                sb.Append(sin.Substring(initOffSet, i - initOffSet + 1));
            }

            // Between lines the builder gets Environment.NewLine from AppendLine, and i moves to
            // the start of the next line.
            if (i < offSetF)
            {
                sb.AppendLine("");
                i++;
                processTextServices.GoStartLine(ref text, ref i);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Moves offset to the last character of its line: first to the next line's start, then back
    /// one, then back over line-end characters.
    /// </summary>
    private void GoToEndOfTheLine(in string sin, ref int offset)
    {
        if (offset < 0 || offset >= sin.Length)
        {
            return;
        }

        string text = sin;
        processTextServices.GoStartLine(ref text, ref offset);

        if (offset >= sin.Length || (offset > 0 && processTextServices.IsEndLine(ref text, offset - 1, false)))
        {
            offset--;
        }

        processTextServices.SkipEndLine(ref text, ref offset, false);
    }

    /// <summary>
    /// Clamps both offsets into the text, widens offSetI back to the start of its line and offSetF
    /// forward to the last character of its line. Unless minIndent arrives as int.MinValue, which
    /// asks only for the widening, it then measures the smallest indentation of the non-blank
    /// lines, 4 per tab and 1 per space, and the whitespace kind used. Example: lines "\t\ta" and
    /// "\tb" give isTab true and minIndent 4. A non-blank unindented line, or one starting with the
    /// other kind, gives minIndent 0, the latter also clearing isTab.
    /// </summary>
    private void ProcessInitialModification(in string sin, ref int offSetI, ref int offSetF, ref bool? isTab,
        ref int minIndent)
    {
        string text = sin;
        if (offSetI >= sin.Length)
        {
            offSetI = sin.Length - 1;
        }

        if (offSetF >= sin.Length)
        {
            offSetF = sin.Length - 1;
        }

        // An offSetI sitting on a line-end character is first passed to SkipEndLine backward, so
        // GoStartLine works from the line that character ends.
        if (processTextServices.IsEndLineChar(sin[offSetI]))
        {
            processTextServices.SkipEndLine(ref text, ref offSetI, false);
        }

        processTextServices.GoStartLine(ref text, ref offSetI, false);

        if (processTextServices.IsEndLineChar(sin[offSetI]))
        {
            processTextServices.SkipEndLine(ref text, ref offSetI);
        }

        processTextServices.GoStartLine(ref text, ref offSetF);
        if (offSetF >= sin.Length || (offSetF > 0 && processTextServices.IsEndLine(ref text, offSetF - 1, false)))
        {
            offSetF--;
        }

        processTextServices.SkipEndLine(ref text, ref offSetF, false);

        if (minIndent == int.MinValue)
        {
            return;
        }

        int i = offSetI;
        minIndent = int.MaxValue;
        isTab = null;
        // The scan stops early once minIndent is 0, since no line can lower it further.
        while (i < offSetF && minIndent != 0)
        {
            if (processTextServices.IsLineBlanck(ref text, i, false))
            {
                processTextServices.GoToNextNoBlankLine(ref text, ref i, false);
            }
            else if (processTextServices.IsWhiteSpace(sin[i]))
            {
                int offTemp = i;
                if (isTab == null)
                {
                    isTab = sin[i] == '\u0009';
                }
                else if ((isTab.GetValueOrDefault() && sin[i] != '\u0009')
                    || ((isTab == false && sin[i] != '\u0020')))
                {
                    isTab = null;
                    minIndent = 0;
                    break;
                }

                processTextServices.SkipWhiteSpace(ref text, ref i);
                int indent = (i - offTemp) * (isTab.GetValueOrDefault() ? 4 : 1);
                if (minIndent > indent)
                {
                    minIndent = indent;
                }

                processTextServices.GoToNextNoBlankLine(ref text, ref i, false);
            }
            else
            {
                minIndent = 0;
                break;
            };
        }

        // No non-blank line in the range leaves int.MaxValue, which is reported as 0.
        if (minIndent == int.MaxValue)
        {
            minIndent = 0;
        }
    }

    /// <summary>
    /// Returns the first word of the line at offSet, or of the next line when offSet is on line-end
    /// positions; the word ends at whitespace or '='. An offset past the end gives null, and an
    /// offset followed only by positions IsEndLine accepts gives an empty string.
    /// </summary>
    public string GetFirstWordInLine(in string sin, int offSet)
    {
        if (offSet >= sin.Length)
        {
            return null;
        }

        string text = sin;
        while (offSet < sin.Length && processTextServices.IsEndLine(ref text, offSet))
        {
            offSet++;
        }

        if (offSet >= sin.Length)
        {
            return string.Empty;
        }

        processTextServices.GoStartLine(ref text, ref offSet, false);
        processTextServices.SkipWhiteSpace(ref text, ref offSet);

        int firstChar = offSet;

        GoBeforeNextWhiteSpace(in sin, ref offSet, true, '=');

        if (offSet >= sin.Length)
        {
            return null;
        }

        return sin.Substring(firstChar, offSet - firstChar + 1);
    }

    public bool HasFitDecimal(in string sin, int offSetI = int.MinValue, int offSetF = int.MinValue)
    {
        if (string.IsNullOrEmpty(sin))
        {
            return false;
        }

        int initOffSetI = (offSetI == int.MinValue ||offSetI<0 || offSetI>=sin.Length)?0:offSetI;
        int end = (offSetF == int.MinValue || offSetF < 0 || offSetF >= sin.Length) ? sin.Length - 1 : offSetF;

        if (offSetF == offSetI)
        {
            // int.MinValue asks ProcessInitialModification to widen the range to whole lines
            // without measuring indentation.
            var minIndent = int.MinValue;
            bool? isTab = null;
            ProcessInitialModification(in sin, ref initOffSetI, ref end, ref isTab, ref minIndent);
        }

        bool isString = false;
        string text = sin;

        while (initOffSetI <= end)
        {
            if (processTextServices.IsLineBlanck(ref text, initOffSetI) || processTextServices.IsInComment(ref text, initOffSetI))
            {
                processTextServices.GoToNextNoBlankLine(ref text, ref initOffSetI);
                continue;
            }

            if (sin[initOffSetI] == '"')
            {
                isString = !isString;
            }
            else if (sin[initOffSetI] == '@' || sin[initOffSetI] == '!')
            {
                if (!isString)
                {
                    return true;
                }
            }

            initOffSetI++;
        }

        return false;
    }

    public string FixDecimal(string sin, ref int offSetI, ref int offSetF)
    {
        if (sin == null)
        {
            throw new ArgumentNullException(nameof(sin));
        }

        bool isOne = offSetI == offSetF && offSetI != int.MinValue;

        int minIndent = int.MinValue;
        bool? isTab = null;
        var oldOffSetI = offSetI;
        var oldOffSetF = offSetF;

        StringBuilder sb = new StringBuilder();

        if (isOne)
        {
            ProcessInitialModification(in sin, ref offSetI, ref offSetF, ref isTab, ref minIndent);
            oldOffSetI = offSetI;
            oldOffSetF = offSetF;
        }
        else
        {
            // Line-end characters at both edges of a wider selection are trimmed before the start
            // is moved back to the beginning of its number.
            while (processTextServices.IsEndLine(ref sin, offSetF))
            {
                offSetF--;
            }

            if (oldOffSetF != offSetF)
            {
                oldOffSetF = offSetF;
            }

            while (processTextServices.IsEndLine(ref sin, offSetI, false))
            {
                offSetI++;
            }

            if (oldOffSetI != offSetI)
            {
                oldOffSetI = offSetI;
            }

            int position = oldOffSetI;
            // GoToBeginNumber lets a selection that starts inside a number or its brace group
            // include the marker in front of that number.
            GoToBeginNumber(sin, position, ref offSetI);

            if (oldOffSetI != offSetI)
            {
                oldOffSetI = offSetI;
            }
        }

        // Each pass copies from offTemp up to, but not including, the next marker in range, then
        // steps over the marker; the last pass copies through oldOffSetF.
        while (oldOffSetI <= oldOffSetF && oldOffSetI < sin.Length)
        {
            int offTemp = oldOffSetI;
            if (processTextServices.IsLineBlanck(ref sin, oldOffSetI, true)
                || processTextServices.IsInComment(ref sin, oldOffSetI))
            {
                processTextServices.GoToNextNoBlankLine(ref sin, ref oldOffSetI, true);
            }

            while (oldOffSetI <= oldOffSetF && oldOffSetI < sin.Length
                && sin[oldOffSetI] != '@' && sin[oldOffSetI] != '!')
            {
                if (processTextServices.IsLineBlanck(ref sin, oldOffSetI, true)
                    || processTextServices.IsInComment(ref sin, oldOffSetI))
                {
                    processTextServices.GoToNextNoBlankLine(ref sin, ref oldOffSetI, true);
                }
                else
                {
                    oldOffSetI++;
                }
            }

            if (oldOffSetI > oldOffSetF)
            {
                oldOffSetI = oldOffSetF + 1;
            }

            sb.Append(sin.Substring(offTemp, oldOffSetI - offTemp));
            oldOffSetI++;
        }
        return sb.ToString();

    }

    /// <summary>
    /// Tells what kind of number token the caret is on: true for ParamFixedEcVariable, null for
    /// ParamImplicitVariableOriginal, false otherwise, including blank or comment lines and offsets
    /// out of range. An offset equal to the text length is read as the last character. The token
    /// start is found by stepping back to a surrounding brace group's start or off a trailing
    /// separator, then left over number characters.
    /// </summary>
    public bool? IsNumber(string sin, int offSet)
    {
        if (sin == null)
        {
            throw new ArgumentNullException(nameof(sin));
        }

        if (offSet < 0 || offSet > sin.Length)
        {
            return false;
        }

        if (offSet == sin.Length)
        {
            if (offSet > 0)
            {
                offSet--;
            }
            else
            {
                return false;
            }
        }

        if (processTextServices.IsLineBlanck(ref sin, offSet, true) || processTextServices.IsInComment(ref sin, offSet))
        {
            return false;
        }

        int offSetActual = offSet;
        MoveToEsdBraceStart(sin, ref offSet);

        // A caret on whitespace, a line end, ']' or ')' that directly follows a digit or '}' is
        // moved onto that previous character.
        if (offSet > 0 && (processTextServices.IsWhiteSpace(sin[offSet])
            || processTextServices.IsEndLine(ref sin, offSet, false)
            || sin[offSet] == ']' || sin[offSet] == ')') && (offSet > 0 && (char.IsDigit(sin[offSet - 1]) || sin[offSet - 1] == '}')))
        {
            offSet--;
        }

        for (; offSet >= 0 && offSet < sin.Length && !processTextServices.IsWhiteSpace(sin[offSet])
            && !processTextServices.IsEndLine(ref sin, offSet, false) && IsNumberChar(sin[offSet])
            ; offSet--) ;

        // Unless the position never moved, the walk has stopped on the character before the
        // number, so step forward onto its first character.
        if (offSet != offSetActual)
        {
            offSet++;
        }

        NodeType type = NodeType.None;
        string valueVariableImplicit = null;

        // Tokens are read left to right from the number's start with
        // IndexNumberOrVariableImplicity; reading continues only while the token just read is one
        // of the two marker kinds and ends before the caret, so the last token read decides the
        // result.
        do
        {
            IndexNumberOrVariableImplicity(in sin, ref offSet, ref type, ref valueVariableImplicit);
        }
        while (offSet < offSetActual && (type == NodeType.ParamFixedEcVariable || type == NodeType.ParamImplicitVariableOriginal));

        if (type == NodeType.ParamFixedEcVariable)
        {
            return true;
        }
        else if (type == NodeType.ParamImplicitVariableOriginal)
        {
            return null;
        }

        return false;
    }

    /// <summary>
    /// Finds the number token at offSetI the same way as IsNumber and returns replacement text for
    /// it: a ParamFixedEcVariable comes back as "@" followed by its value, a
    /// ParamImplicitVariableOriginal as its value with leading '@' and '!' trimmed. offSetI and
    /// offSetF are set to the token's bounds so the caller can replace exactly that span; any other
    /// token, or an empty value, gives null.
    /// </summary>
    public string FitFixNumber(string sin, ref int offSetI, ref int offSetF)
    {
        if (sin == null)
        {
            throw new ArgumentNullException(nameof(sin));
        }

        if (offSetI < 0 || offSetI > sin.Length || offSetF < 0 || offSetF > sin.Length)
        {
            return null;
        }

        if (offSetI == sin.Length)
        {
            if (offSetI > 0)
            {
                offSetI--;
            }
            else
            {
                return null;
            }
        }

        if (offSetF == sin.Length)
        {
            if (offSetF > 0)
            {
                offSetF--;
            }
            else
            {
                return null;
            }
        }

        if (processTextServices.IsLineBlanck(ref sin, offSetI, true) || processTextServices.IsInComment(ref sin, offSetI))
        {
            return null;
        }

        int offSetStart = offSetI;
        int offSetStartSearch = offSetI;

        GoToBeginNumber(sin, offSetStart, ref offSetStartSearch);
        NodeType type = NodeType.None;
        int endNumber = -1;
        string valueVariableImplicit = null;
        do
        {
            offSetI = offSetStartSearch;
            endNumber = IndexNumberOrVariableImplicity(in sin, ref offSetStartSearch, ref type, ref valueVariableImplicit);
        }
        while (offSetStartSearch < offSetStart && (type == NodeType.ParamFixedEcVariable
        || type == NodeType.ParamImplicitVariableOriginal));

        switch (type)
        {
            case NodeType.ParamFixedEcVariable:
            case NodeType.ParamImplicitVariableOriginal:
                {
                    if (string.IsNullOrWhiteSpace(valueVariableImplicit))
                    {
                        return null;
                    }

                    offSetF = endNumber;
                    if (type == NodeType.ParamFixedEcVariable)
                    {
                        return "@" + valueVariableImplicit;
                    }
                    else if (type == NodeType.ParamImplicitVariableOriginal)
                    {
                        return valueVariableImplicit.TrimStart(['@', '!']);
                    }
                    break;
                }
        }

        return null;
    }

    /// <summary>
    /// Moves offSet back to the '{' of a braced group it lies in, searching left on the same line;
    /// a '}' before it (other than at offSet itself) or the start of the line stops the search and
    /// leaves offSet unchanged. Example: in "2.5{±0.1}" an offset on '1' or on the closing brace
    /// moves to the '{' at 3.
    /// </summary>
    private void MoveToEsdBraceStart(string sin, ref int offSet)
    {
        for (int i = offSet; i >= 0; i--)
        {
            char c = sin[i];

            if (c == '{')
            {
                offSet = i;
                return;
            }

            if ((c == '}' && i != offSet) || processTextServices.IsEndLine(ref sin, i, false))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Moves offSet to the first character of the number around it with the same steps as IsNumber:
    /// to a braced group's start, off a trailing separator, then left over number characters;
    /// offSetStart is the position the final step forward is compared with.
    /// </summary>
    private void GoToBeginNumber(string sin, int offSetStart, ref int offSet)
    {
        if (offSet < 0 || offSet >= sin.Length)
        {
            return;
        }

        MoveToEsdBraceStart(sin, ref offSet);

        if (offSet > 0 && (processTextServices.IsWhiteSpace(sin[offSet])
            || processTextServices.IsEndLine(ref sin, offSet, false)
            || sin[offSet] == ']' || sin[offSet] == ')') && (offSet > 0 && (char.IsDigit(sin[offSet - 1]) || sin[offSet - 1] == '}')))
        {
            offSet--;
        }

        for (; offSet >= 0 && offSet < sin.Length && !processTextServices.IsWhiteSpace(sin[offSet])
            && !processTextServices.IsEndLine(ref sin, offSet, false) && IsNumberChar(sin[offSet])
            ; offSet--) ;

        if (offSet != offSetStart)
        {
            offSet++;
        }
    }
    /// <summary>
    /// Characters that may occur in a number token as this class reads it: digits, exponent
    /// letters, signs, the decimal point, the '@' and '!' markers, braces and '±'.
    /// </summary>
    private bool IsNumberChar(char c)
    {
        return char.IsDigit(c) || c == '\u0065' || c == '\u0045' || c == '\u002d' || c == '\u002b' || c == '\u002e'
            || c == '\u0040' || c == '\u0021' || c == '\u007b' || c == '\u007d' || c == '\u00b1';
    }

    /// <summary>
    /// Prefix of a first line that lists identifier names in clipboard text; the names follow it
    /// separated by spaces.
    /// </summary>
    private static readonly string identifierComment = "//##identifiers ";
    /// <summary>
    /// Matches the marker at the start of any line, because of Multiline, and captures in idents
    /// each name of letters, digits and underscores that is followed by a space or line break.
    /// </summary>
    private static readonly Regex reIdentifierComm = new Regex("^//##identifiers[ ]+((?<idents>[a-zA-Z0-9_]+)( |\\r\\n|\\r|\\n)+)+",
        RegexOptions.ExplicitCapture | RegexOptions.Multiline);
    /// <summary>
    /// Prepends the marker line with the names, for example "//##identifiers a b" and a newline;
    /// with no names the text is returned unchanged.
    /// </summary>
    public string AddFirstLineIdentifiersToClipBoard(string text, IEnumerable<string> identifiers)
    {
        if (identifiers.IsNotNullOrEmpty())
        {
            return identifierComment + identifiers.Join(" ") + Environment.NewLine + text;
        }
        return text;
    }

    /// <summary>
    /// Returns the names captured from the first marker line the regex finds, or an empty array
    /// when the marker text is absent.
    /// </summary>
    public string[] GetIdentifierFromFirstLineComment(string text)
    {
        List<string> identNames = new List<string>();
        if (text.Contains(identifierComment))
        {
            Match m = reIdentifierComm.Match(text);
            for (int i = 0; i < m.Groups["idents"].Captures.Count; i++)
            {
                identNames.Add(m.Groups["idents"].Captures[i].Value);
            }
        }
        return identNames.ToArray();
    }

    /// <summary>
    /// Marker line that flags clipboard text whose identifiers still have to be checked.
    /// </summary>
    private static readonly string needVerifyIdentifierCommnet = "//##@GOSverifyidentifier";
    /// <summary>
    /// The marker is added only when the text does not already start with it, so repeated calls add
    /// it once.
    /// </summary>
    public string AddFirstLineNeedVerifyIdentifiersToClipBoard(string text)
    {
        if (text.StartsWith(needVerifyIdentifierCommnet))
        {
            return text;
        }
        return needVerifyIdentifierCommnet + Environment.NewLine + text;
    }

    public bool NeedVerifyIdentifiersFromClipBoard(string text)
    {
        return text.StartsWith(needVerifyIdentifierCommnet);
    }

    /// <summary>
    /// Drops the marker line and the Environment.NewLine after it; when no such line break follows,
    /// the whole text is the marker line and an empty string is returned.
    /// </summary>
    public string ClearFirstLineNeedVerifyIdentifiers(string text)
    {
        if (text.StartsWith(needVerifyIdentifierCommnet))
        {
            int temp = text.IndexOf(Environment.NewLine);
            if (temp >= 0)
            {
                text = text.Substring(temp + Environment.NewLine.Length);
                return text;
            }
            else
            {
                text = string.Empty;
                return text;
            }
        }
        return text;
    }

    /// <summary>
    /// Replaces each whole-word, case-insensitive occurrence of oldIdent with newIdent, skipping
    /// comments and string literals. After a replacement the scan resumes past the inserted text,
    /// so a newIdent containing oldIdent is not replaced again. Example: renaming "a" to "b" in "a
    /// = A1 + A // a" gives "b = A1 + b // a".
    /// </summary>
    public string ReplaceIdentifierInText(string text, string oldIdent, string newIdent)
    {
        int i = 0;
        while (i < text.Length - oldIdent.Length + 1)
        {
            // A comment position jumps to the next non-blank line; a position in a string jumps
            // past the string's end, and a string with no end stops the search.
            if (processTextServices.IsInComment(ref text, i))
            {
                processTextServices.GoToNextNoBlankLine(ref text, ref i);
                continue;
            }
            else if (IsInString(text, i))
            {
                int iNext = processTextServices.IndexString(text, i);
                if (iNext < 0)
                {
                    break;
                }
                i = iNext + 1;
                continue;
            }

            bool isFound = false;
            for (int j = 0; j < oldIdent.Length; j++)
            {
                if (char.ToUpperInvariant(text[i + j]) != char.ToUpperInvariant(oldIdent[j]))
                {
                    break;
                }

                if (j == oldIdent.Length - 1)
                {
                    if (i == 0 || !processTextServices.IsIdentifierChar(text[i - 1]))
                    {
                        if (i + j == text.Length - 1 || !processTextServices.IsIdentifierChar(text[i + j + 1]))
                        {
                            isFound = true;
                            break;
                        }
                    }
                }
            }

            if (isFound)
            {
                text = text.Remove(i, oldIdent.Length);
                text = text.Insert(i, newIdent);
                i += newIdent.Length;
            }
            else
            {
                i++;
            }
        }
        return text;
    }

    /// <summary>
    /// Returns identifier unchanged when no name in identifiersList matches it case-insensitively
    /// and no other entry of hasTheIdentifierList does; otherwise tries base_0, base_1 and so on,
    /// where base is the name without a trailing "_digits" suffix. Example: "T_2" against ["T_2",
    /// "T_0"] tries "T_0", then "T_1", and returns "T_1".
    /// </summary>
    public string UpdateIdentifier(string identifier, List<string> identifiersList, List<string> hasTheIdentifierList = null)
    {
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return identifier;
        }

        string baseIndentifier = GetIdentifierBase(identifier);

        string identTemp = identifier.Substring(0);

        int idx = 0;

        while (identifiersList.Any(x => x.ToUpperInvariant() == identTemp.ToUpperInvariant())
            || (hasTheIdentifierList != null && hasTheIdentifierList.Any(x => x != identifier && x.ToUpperInvariant() == identTemp.ToUpperInvariant())))
        {
            identTemp = baseIndentifier + "_" + ((idx)).ToString();
            idx++;
        }

        return identTemp;
    }

    /// <summary>
    /// Raises a trailing "_n" index by one, or appends "_0" when there is none: "T_2" becomes "T_3"
    /// and "T" becomes "T_0".
    /// </summary>
    public string AddIndexToIdentifier(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return identifier;
        }

        return GetIdentifierBase(identifier) + "_" + (GetIndexFromIdentifier(identifier) + 1).ToString();
    }

    /// <summary>
    /// Strips a trailing "_digits" suffix, or a single trailing underscore, scanning from the end.
    /// Examples: "x_1_2" gives "x_1", "a_" gives "a", while "a1" and "abc" come back whole because
    /// no underscore precedes their last characters.
    /// </summary>
    private string GetIdentifierBase(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return identifier;
        }

        string ret = identifier.Substring(0);

        int i = ret.Length - 1;
        bool isDigit = false;
        bool isField = false;
        do
        {
            if (char.IsDigit(ret[i]))
            {
                if (isField)
                {
                    break;
                }
                isDigit = true;
            }
            else if (ret[i] == '_')
            {
                if (isDigit)
                {
                    isField = true;
                }
                else
                {
                    if (i == ret.Length - 1)
                    {
                        isField = true;
                        break;
                    }
                    else
                    {
                        break;
                    }
                }
            }
            else
            {
                break;
            }


            // Once the underscore is found, i stays on it so the Substring below cuts just before
            // it.
            if (!isField)
            {
                i--;
            }
        }
        while (i >= 0 && isDigit && !isField);

        if (isField)
        {
            ret = ret.Substring(0, i);
        }
        return ret;
    }

    /// <summary>
    /// Parses the digits after the last underscore when the name ends in "_digits", else returns
    /// -1. Example: "T_12" gives 12, while "T" and "T_" give -1.
    /// </summary>
    private int GetIndexFromIdentifier(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return -1;
        }

        int i = identifier.Length - 1;
        bool isDigit = false;
        bool isField = false;
        do
        {
            if (char.IsDigit(identifier[i]))
            {
                if (isField)
                {
                    break;
                }
                isDigit = true;
            }
            else if (identifier[i] == '_')
            {
                if (!isDigit)
                {
                    break;
                }
                else
                {
                    isField = true;
                }
            }
            else
            {
                break;
            }

            if (!isField)
            {
                i--;
            }
        }
        while (i >= 0 && isDigit && !isField);

        if (isDigit & isField)
        {
            if (int.TryParse(identifier.Substring(i + 1), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int idx))
            {
                return idx;
            }
        }
        return -1;
    }

    /// <summary>
    /// Renames explicit variables of newPart whose names clash with mainText's names, or with
    /// another new name that matches only when case is ignored, and returns newPart with each
    /// renamed identifier replaced as a whole word. Names are handled in order and the list is
    /// updated as it goes, so later checks see the names already chosen. Without pools, one is
    /// resolved from the locator, or a Pools built from nulls is used when the locator gives none.
    /// </summary>
    public string VerifyUniqueIdentifiersAndUpdate(string mainText, string newPart, IPools pools = null)
    {
        pools ??= Locator.ConstantContainer.Resolve<IPools>()
            ?? new Pools(null, null, null, null, null, null);
        var oldVariables = ReadVariableExplicit(mainText, pools);

        var newVariables = ReadVariableExplicit(newPart, pools);

        var oldIdentifiers = oldVariables.Select(x => x.Identifier).ToList();

        var newIdentifiers = newVariables.Select(x => x.Identifier).ToList();

        string result = newPart.Substring(0);

        for (int i = 0; i < newIdentifiers.Count; i++)
        {
            string identNew = UpdateIdentifier(newIdentifiers[i], oldIdentifiers, newIdentifiers);
            if (identNew != newIdentifiers[i])
            {
                result = ReplaceIdentifierInText(result, newIdentifiers[i], identNew);
                newIdentifiers[i] = identNew;
            }
        }

        return result;
    }

    /// <summary>
    /// Rewrites directive lines by 1-based line number. Lines in linesToDelete are dropped; a line
    /// with a Uanis edit loses its last entry parameter and is followed by a new "Uanis value" line
    /// indented one tab deeper; a line with a Uiso edit gets the value appended before any comment.
    /// Uanis wins when a line has both, and a later edit for the same line replaces an earlier one.
    /// </summary>
    public string RewriteUisoUanisDirectives(string originalText, IReadOnlyList<(int Line, string Value)> toUanisEdits,
        IReadOnlyList<(int Line, string Value)> toUisoEdits, IReadOnlyList<int> linesToDelete)
    {
        if (string.IsNullOrEmpty(originalText))
        {
            return originalText;
        }

        // The first break style found wins in the order "\r\n", "\n", "\r"; text with no break
        // falls back to Environment.NewLine, which only appears if a Uanis line is added.
        string newLine = originalText.Contains("\r\n") ? "\r\n"
            : originalText.Contains('\n') ? "\n"
            : originalText.Contains('\r') ? "\r"
            : Environment.NewLine;
        // Splitting on the detected break keeps empty lines, including an empty last element after
        // a final break, so joining restores that final break without adding one.
        string[] lines = originalText.Split(newLine, StringSplitOptions.None);

        var uanisByLine = new Dictionary<int, string>();
        foreach (var (editLine, editValue) in toUanisEdits)
        {
            uanisByLine[editLine] = editValue;
        }

        var uisoByLine = new Dictionary<int, string>();
        foreach (var (editLine, editValue) in toUisoEdits)
        {
            uisoByLine[editLine] = editValue;
        }

        var deleted = new HashSet<int>(linesToDelete);
        var sb = new StringBuilder();
        bool first = true;

        for (int i = 0; i < lines.Length; i++)
        {
            int lineNumber = i + 1;
            if (deleted.Contains(lineNumber))
            {
                continue;
            }

            string current = lines[i];
            if (uanisByLine.TryGetValue(lineNumber, out var uanisValue))
            {
                AppendRewriteLine(sb, ref first, newLine, RemoveLastEntryParameter(current));
                // The new Uanis line takes the original line's leading spaces and tabs plus one
                // tab.
                string indent = LeadingWhitespace(current) + "\t";
                AppendRewriteLine(sb, ref first, newLine, indent + "Uanis " + uanisValue);
            }
            else if (uisoByLine.TryGetValue(lineNumber, out var uisoValue))
            {
                AppendRewriteLine(sb, ref first, newLine, AppendEntryParameter(current, uisoValue));
            }
            else
            {
                AppendRewriteLine(sb, ref first, newLine, current);
            }
        }

        return sb.ToString();
    }

    public string ReplaceParameterTokens(string text, IReadOnlyList<(int Line, int Order, string Value)> edits)
    {
        if (string.IsNullOrEmpty(text) || edits.Count == 0)
        {
            return text;
        }

        var byPosition = new Dictionary<(int Line, int Order), string>(edits.Count);
        foreach (var (editLine, editOrder, editValue) in edits)
        {
            byPosition.TryAdd((editLine, editOrder), editValue);
        }

        var targets = new List<(ParameterSpan Span, string Value)>(byPosition.Count);
        foreach (var span in EnumerateParameterSpans(in text))
        {
            if (byPosition.TryGetValue((span.Line, span.Order), out var newValue))
            {
                targets.Add((span, newValue));
            }
        }

        if (targets.Count == 0)
        {
            return text;
        }

        // Replace from the end so earlier offsets stay valid.
        targets.Sort((x, y) => y.Span.Offset.CompareTo(x.Span.Offset));

        var sb = new StringBuilder(text);
        foreach (var (span, value) in targets)
        {
            string replacement = value;
            // The marker is read from the original text rather than from the builder being edited.
            char marker = text[span.Offset];
            if (IsParameterMarker(marker))
            {
                if (value.Length == 0 || !IsParameterMarker(value[0]))
                {
                    replacement = marker + value;
                }
            }

            // Each replacement only changes text at or after its own offset, so the spans with
            // lower offsets, handled later, still point at their original text.
            sb.Remove(span.Offset, span.Length).Insert(span.Offset, replacement);
        }

        return sb.ToString();
    }

    private static bool IsParameterMarker(char c)
    {
        return c == '!' || c == '#' || c == '$' || c == '&' || c == '@';
    }

    /// <summary>
    /// Uanis-only form of RewriteUisoUanisDirectives: atom edits become Uanis lines and
    /// directiveLines are deleted.
    /// </summary>
    public string RewriteUisoToUanis(string originalText, IReadOnlyList<(int Line, string Value)> atomEdits,
        IReadOnlyList<int> directiveLines)
    {
        return RewriteUisoUanisDirectives(originalText, atomEdits, Array.Empty<(int, string)>(), directiveLines);
    }

    /// <summary>
    /// Uiso-only form of RewriteUisoUanisDirectives: atom edits are appended to their lines and
    /// linesToDelete are dropped.
    /// </summary>
    public string RewriteUanisToUiso(string originalText, IReadOnlyList<(int Line, string Value)> atomEdits,
        IReadOnlyList<int> linesToDelete)
    {
        return RewriteUisoUanisDirectives(originalText, Array.Empty<(int, string)>(), atomEdits, linesToDelete);
    }

    /// <summary>
    /// Appends value as the new last entry parameter: trailing whitespace of the code part is cut,
    /// one space separates the value, and any comment follows after one more space. Example: "Cell
    /// a b  // c" with "x" gives "Cell a b x // c".
    /// </summary>
    private static string AppendEntryParameter(string line, string value)
    {
        int commentStart = FindCommentStart(line);
        string code = commentStart >= 0 ? line.Substring(0, commentStart) : line;
        string comment = commentStart >= 0 ? line.Substring(commentStart) : string.Empty;

        string result = code.TrimEnd() + " " + value;
        if (comment.Length <= 0)
        {
            return result;
        }

        return result + " " + comment;
    }

    /// <summary>
    /// The separator is written before every line except the first, so it appears only between
    /// lines.
    /// </summary>
    private static void AppendRewriteLine(StringBuilder sb, ref bool first, string newLine, string content)
    {
        if (!first)
        {
            sb.Append(newLine);
        }

        sb.Append(content);
        first = false;
    }

    private static string LeadingWhitespace(string line)
    {
        int i = 0;
        for (; i < line.Length && (line[i] == '\u0020' || line[i] == '\u0009'); i++){}

        return line.Substring(0, i);
    }

    /// <summary>
    /// Removes the last entry parameter together with the spaces and tabs before it, then
    /// reattaches any comment after one space; a line without parameters is returned unchanged.
    /// Example: "Cell a b // c" becomes "Cell a // c" when a and b are read as two parameters.
    /// </summary>
    private string RemoveLastEntryParameter(string line)
    {
        int commentStart = FindCommentStart(line);
        string code = commentStart >= 0 ? line.Substring(0, commentStart) : line;
        string comment = commentStart >= 0 ? line.Substring(commentStart) : string.Empty;

        var spans = GetEntryParameterSpans(code);
        if (spans.Count == 0)
        {
            return line;
        }

        // The cut starts at the last span and extends left over the spaces and tabs before it, so
        // no gap is left where the parameter was.
        var (spanStart, spanEnd) = spans[spans.Count - 1];

        int cut = spanStart;
        for (; cut > 0 && (code[cut - 1] == '\u0020' || code[cut - 1] == '\u0009'); cut--){}

        string result = code.Remove(cut, spanEnd - cut + 1).TrimEnd();
        if (comment.Length <= 0)
        {
            return result;
        }

        return result + " " + comment;
    }

    /// <summary>
    /// Index of the first "//" outside double quotes, or -1; a quote right after a backslash does
    /// not toggle the quoted state. Example: on the line Name "a//b" // c the result is the offset
    /// of the second "//".
    /// </summary>
    private static int FindCommentStart(string line)
    {
        bool isString = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                if (i == 0 || line[i - 1] != '\\')
                {
                    isString = !isString;
                    continue;
                }
            }

            if (!isString && c == '/' && i + 1 < line.Length && line[i + 1] == '/')
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Lists the inclusive (start, end) spans of the parameters that follow the first word of a
    /// code line. Each span comes from IndexParameter; an ObjReference covers the rest of the line
    /// and so is the last span, and a token that yields no progress ends the list.
    /// </summary>
    private List<(int Start, int End)> GetEntryParameterSpans(string code)
    {
        List<(int Start, int End)> result = [];

        if (string.IsNullOrEmpty(code))
        {
            return result;
        }

        int offSet = 0;
        for (; offSet < code.Length && processTextServices.IsWhiteSpace(code[offSet]); offSet++){}

        if (offSet >= code.Length || processTextServices.IsEndLine(ref code, offSet))
        {
            return result;
        }

        // The first word, up to whitespace or '=', is the directive name and is passed over.
        GoBeforeNextWhiteSpace(in code, ref offSet, true, '=');
        offSet++;
        processTextServices.SkipWhiteSpace(ref code, ref offSet);

        while (!processTextServices.IsEndLine(ref code, offSet))
        {
            if (processTextServices.IsWhiteSpace(code[offSet]))
            {
                processTextServices.SkipWhiteSpace(ref code, ref offSet);
                continue;
            }

            int argStart = offSet;
            var (type, end, _) = IndexParameter(in code, ref offSet);
            // A token that yields no progress ends the list rather than looping.
            if (end < argStart)
            {
                break;
            }

            result.Add((argStart, end));

            // an unclassified token runs to the end of the line
            if (type == NodeType.ObjReference)
            {
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Respaces one parameter, sin[start..end], in a single left-to-right pass. It keeps the kind
    /// of the last unit read and a stack of open '(', '[' and '{', and from them decides where
    /// spaces go: none just inside delimiters, single spaces around binary operators and '=', signs
    /// kept on their numbers, tabs turned into spaces and space runs collapsed. Every edit replaces
    /// sin, and Process moves end by the change in length so the range still covers the same text.
    /// </summary>
    private sealed class ParameterSpacingNormalizer
    {
        /// <summary>
        /// Kinds of the last unit read; HandleOperator and HandleDefault use them to tell a binary
        /// operator from a sign and to decide whether a word needs a space before it.
        /// </summary>
        private const sbyte UnitNone = -1;
        private const sbyte UnitNumber = 0;
        private const sbyte UnitOperator = 1;
        private const sbyte UnitOpen = 2;
        private const sbyte UnitClose = 3;
        private const sbyte UnitWord = 4;
        private const sbyte UnitAttribution = 5;
        private const sbyte UnitMarker = 6;

        private readonly PelreniaTextServices owner;
        private readonly IProcessTextServices txt;
        private string sin;
        private int offSet;
        private readonly int start;
        private int end;
        private int parentheses;
        private int brackets;
        private int braces;
        private sbyte lastUnit;
        /// <summary>
        /// Set once an '=' has been read; a min or max keyword not at the range start is treated as
        /// a limit only after that.
        /// </summary>
        private bool hasAttribution;
        /// <summary>
        /// Open delimiters in nesting order; a closer is acted on only when it matches the top, and
        /// being inside '[' keeps some spaces that would otherwise be removed.
        /// </summary>
        private readonly Stack<char> sequence;
        /// <summary>
        /// Length of sin after the last adjustment, compared after each character to detect
        /// insertions and removals.
        /// </summary>
        private int lengthLast;

        public ParameterSpacingNormalizer(PelreniaTextServices owner, string sin, int offSet, int end)
        {
            this.owner = owner;
            txt = owner.processTextServices;
            this.sin = sin;
            this.offSet = offSet;
            start = offSet;
            this.end = end;
            lastUnit = UnitNone;
            sequence = new Stack<char>();
            lengthLast = sin.Length;
        }

        public string Sin => sin;

        public int OffSet => offSet;

        /// <summary>
        /// Dispatches on each character in turn; handlers may move offSet to the last character of
        /// a unit they consumed, such as a number or a string, and the shared increment below steps
        /// past it.
        /// </summary>
        public void Process()
        {
            while (offSet <= end)
            {
                switch (sin[offSet])
                {
                    case '(':
                        HandleOpenParenthesis();
                        break;
                    case ')':
                        HandleCloseParenthesisOrBracket(')');
                        break;
                    case '[':
                        HandleOpenBracketOrBrace('[');
                        break;
                    case ']':
                        HandleCloseParenthesisOrBracket(']');
                        break;
                    case '{':
                        HandleOpenBracketOrBrace('{');
                        break;
                    case '}':
                        HandleCloseBrace();
                        break;
                    case '*':
                    case '+':
                    case '-':
                    case '/':
                    case '^':
                        HandleOperator();
                        break;
                    case '"':
                        HandleString();
                        break;
                    case '\u0009':
                        HandleTab();
                        break;
                    case '\u0020':
                        HandleSpace();
                        break;
                    case '=':
                        HandleEquals();
                        break;
                    case '!':
                    case '@':
                        HandleMarker();
                        break;
                    default:
                        HandleDefault();
                        break;
                }

                // keep the end of the range in step with insertions and removals
                if (sin.Length != lengthLast)
                {
                    // Example: inserting one space raises sin.Length by 1, so end grows by 1 and
                    // still names the same last character.
                    end += sin.Length - lengthLast;
                    lengthLast = sin.Length;
                }

                offSet++;
            }
        }

        /// <summary>
        /// Removes whitespace after '(' unless it is the last character of the range, and the
        /// whitespace before it when it directly follows another opener, so "( ( a" becomes "((a".
        /// </summary>
        private void HandleOpenParenthesis()
        {
            if (offSet != end)
            {
                owner.RemoveWhiteSpace(ref sin, ref offSet, true);
            }

            if (offSet > start && lastUnit == UnitOpen)
            {
                owner.RemoveWhiteSpace(ref sin, ref offSet, false);
            }

            if (offSet > start && lastUnit == UnitOperator && !txt.IsWhiteSpace(sin[offSet - 1]))
            {
                sin = sin.Insert(offSet - 1, "\u0020");
            }

            parentheses++;
            lastUnit = UnitOpen;
            sequence.Push('(');
        }

        /// <summary>
        /// For '[' and '{' whitespace after the opener is removed, and whitespace before it too
        /// unless the innermost open delimiter is '['. Example: "a {±" becomes "a{±".
        /// </summary>
        private void HandleOpenBracketOrBrace(char kind)
        {
            if (offSet != end)
            {
                owner.RemoveWhiteSpace(ref sin, ref offSet, true);
            }

            if (offSet > start)
            {
                if (sequence.Count == 0 || sequence.Peek() != '[')
                {
                    owner.RemoveWhiteSpace(ref sin, ref offSet, false);
                }
            }

            if (kind == '[')
            {
                brackets++;
            }
            else
            {
                braces++;
            }

            lastUnit = UnitOpen;
            sequence.Push(kind);
        }

        /// <summary>
        /// A closer that does not match the innermost opener is ignored. Otherwise whitespace
        /// before it is removed, and whitespace after it unless still inside '[', so "( 1 + 2 )"
        /// ends as "(1 + 2)".
        /// </summary>
        private void HandleCloseParenthesisOrBracket(char kind)
        {
            char opening = kind == ')' ? '(' : '[';
            if (sequence.Count > 0 && sequence.Peek() == opening)
            {
                sequence.Pop();
            }
            else
            {
                return;
            }

            if (offSet != end)
            {
                if (sequence.Count == 0 || sequence.Peek() != '[')
                {
                    owner.RemoveWhiteSpace(ref sin, ref offSet, true);
                }
            }

            if (offSet > start)
            {
                owner.RemoveWhiteSpace(ref sin, ref offSet, false);
            }

            if (kind == ')')
            {
                parentheses--;
            }
            else
            {
                brackets--;
            }

            lastUnit = UnitClose;
        }

        /// <summary>
        /// Only whitespace before '}' is removed, so a space after the brace stays.
        /// </summary>
        private void HandleCloseBrace()
        {
            if (sequence.Count > 0 && sequence.Peek() == '{')
            {
                sequence.Pop();
            }
            else
            {
                return;
            }

            if (offSet > start)
            {
                owner.RemoveWhiteSpace(ref sin, ref offSet, false);
            }

            braces--;
            lastUnit = UnitClose;
        }

        /// <summary>
        /// Handles *, +, -, / and ^, and ends the pass when the position lies inside a comment. A
        /// '+' or '-' directly followed by a number is a sign: it is joined to a value after min or
        /// max, spaced like a binary operator only when a number, word or closing delimiter
        /// precedes it, and otherwise left on its number. Every other case gets one space on each
        /// side.
        /// </summary>
        private void HandleOperator()
        {
            if (txt.IsInComment(ref sin, offSet))
            {
                offSet = end + 1;
                return;
            }

            if (sin[offSet] == '-' || sin[offSet] == '+')
            {
                if (FollowsLimitKeyword() && TryGlueSignToLimitValue())
                {
                    return;
                }

                // Example: in "2-3" a number precedes, so spaces are added on both sides, giving
                // "2 - 3"; inside '[' only the space before is added, giving "2 -3"; after '(' the
                // sign stays as "(-3".
                int endNumber = txt.IndexNumber(in sin, offSet + 1);
                if (endNumber >= 0)
                {
                    if (lastUnit == UnitNumber || lastUnit == UnitWord || lastUnit == UnitClose)
                    {
                        if (offSet > 0 && !txt.IsWhiteSpace(sin[offSet - 1]))
                        {
                            sin = sin.Insert(offSet, "\u0020");
                            offSet++;
                            endNumber++;
                        }

                        if (sequence.Count == 0 || sequence.Peek() != '[')
                        {
                            if (offSet < sin.Length - 1 && !txt.IsWhiteSpace(sin[offSet + 1]))
                            {
                                sin = sin.Insert(offSet + 1, "\u0020");
                            }
                        }
                    }

                    offSet = endNumber;
                    lastUnit = UnitNumber;
                    return;
                }
            }

            // A missing space before the operator is inserted; otherwise a run of several
            // whitespace characters before it is cut to one, so "a   * b" becomes "a * b".
            if (offSet > 0 && !txt.IsWhiteSpace(sin[offSet - 1]))
            {
                sin = sin.Insert(offSet, "\u0020");
                offSet++;
            }
            else
            {
                int before = offSet - 1;
                int countBefore = 0;
                while (before > 0 && txt.IsWhiteSpace(sin[before]))
                {
                    before--;
                    countBefore++;
                }

                before++;
                if (countBefore > 1 && before > 0)
                {
                    sin = sin.Remove(before, countBefore - 1);
                    offSet -= countBefore - 1;
                }
            }

            // A missing space after the operator is inserted, so "a*b" ends as "a * b".
            if (offSet < sin.Length - 1 && !txt.IsWhiteSpace(sin[offSet + 1]))
            {
                sin = sin.Insert(offSet + 1, "\u0020");
            }
            else
            {
                int after = offSet - 1;
                int countAfter = 0;
                while (after > 0 && txt.IsWhiteSpace(sin[after]))
                {
                    after++;
                    countAfter++;
                }

                if (countAfter > 1 && after > 0)
                {
                    sin = sin.Remove(offSet + 1, countAfter - 1);
                }
            }

            lastUnit = UnitOperator;
        }

        /// <summary>
        /// True when the previous non-blank character in the range ends a three-character keyword
        /// that IndexMinOrMax accepts and that is not the tail of a longer identifier, and either
        /// the keyword starts the range or an '=' was already read. Example: in "= 1 max - 3" the
        /// '-' follows max after an '=', so true.
        /// </summary>
        private bool FollowsLimitKeyword()
        {
            int previous = offSet - 1;
            for (; previous >= start && txt.IsWhiteSpace(sin[previous]); previous--){}

            int keywordStart = previous - 2;
            if (keywordStart < start || txt.IndexMinOrMax(in sin, keywordStart) < 0)
            {
                return false;
            }

            if (keywordStart > 0 && txt.IsIdentifierChar(sin[keywordStart - 1]))
            {
                return false;
            }

            return keywordStart == start || hasAttribution;
        }

        /// <summary>
        /// Removes the spaces and tabs between the sign and a following number, makes sure a space
        /// precedes the sign, and moves offSet to the number's end; without a number nothing
        /// changes and false is returned. Example: "max - 3" becomes "max -3".
        /// </summary>
        private bool TryGlueSignToLimitValue()
        {
            int valueStart = offSet + 1;
            for (; valueStart < sin.Length && (sin[valueStart] == '\u0020' || sin[valueStart] == '\u0009'); valueStart++){}

            if (txt.IndexNumber(in sin, valueStart) < 0)
            {
                return false;
            }

            sin = sin.Remove(offSet + 1, valueStart - (offSet + 1));
            if (!txt.IsWhiteSpace(sin[offSet - 1]))
            {
                sin = sin.Insert(offSet, "\u0020");
                offSet++;
            }

            offSet = txt.IndexNumber(in sin, offSet + 1);
            lastUnit = UnitNumber;
            return true;
        }

        /// <summary>
        /// Jumps to the string's end so its contents are not respaced; without a positive end index
        /// the rest of the range is skipped.
        /// </summary>
        private void HandleString()
        {
            int endString = txt.IndexString(sin, offSet);
            if (endString > 0)
            {
                offSet = endString;
                return;
            }

            offSet = end;
        }

        /// <summary>
        /// A tab becomes a single space in place.
        /// </summary>
        private void HandleTab()
        {
            sin = sin.Remove(offSet, 1).Insert(offSet, "\u0020");
        }

        /// <summary>
        /// Collapses the whitespace run that starts at this space to the space itself, so "a   b"
        /// becomes "a b".
        /// </summary>
        private void HandleSpace()
        {
            if (offSet < sin.Length - 1 && txt.IsWhiteSpace(sin[offSet + 1]))
            {
                int last = offSet;
                for (; last < sin.Length && txt.IsWhiteSpace(sin[last]); last++){}
                last--;

                sin = sin.Remove(offSet + 1, last - (offSet + 1) + 1);
            }
        }

        /// <summary>
        /// Ensures one space on each side of '=' and records that an attribution was read, which
        /// FollowsLimitKeyword checks.
        /// </summary>
        private void HandleEquals()
        {
            if (offSet > 0 && !txt.IsWhiteSpace(sin[offSet - 1]))
            {
                sin = sin.Insert(offSet, "\u0020");
                offSet++;
            }

            if (offSet < sin.Length - 1 && !txt.IsWhiteSpace(sin[offSet + 1]))
            {
                sin = sin.Insert(offSet + 1, "\u0020");
            }

            lastUnit = UnitAttribution;
            hasAttribution = true;
        }

        private void HandleMarker()
        {
            if (offSet != end)
            {
                owner.RemoveWhiteSpace(ref sin, ref offSet, true);
            }

            lastUnit = UnitMarker;
        }

        /// <summary>
        /// Digits start a number consumed up to IndexNumber's end. A letter or underscore right
        /// after a non-blank character gets a space inserted before it unless the previous unit was
        /// a word, an opener or a number, so "(b)a" becomes "(b) a" while "a1b" and "(a" are
        /// untouched. Other characters count as word content.
        /// </summary>
        private void HandleDefault()
        {
            if (char.IsDigit(sin[offSet]))
            {
                int endNumber = txt.IndexNumber(in sin, offSet);
                if (endNumber >= offSet)
                {
                    offSet = endNumber;
                }

                lastUnit = UnitNumber;
                return;
            }

            if (char.IsLetter(sin[offSet]) || sin[offSet] == '_')
            {
                if (lastUnit != UnitWord && lastUnit != UnitOpen && lastUnit != UnitNumber
                    && offSet > 0 && !txt.IsWhiteSpace(sin[offSet - 1]))
                {
                    sin = sin.Insert(offSet, "\u0020");
                    offSet++;
                }
            }

            lastUnit = UnitWord;
        }
    }
}
