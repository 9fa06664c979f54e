using System.Text.RegularExpressions;

namespace Pelrenia;

/// <summary>Task: Provides shared utility functions for string manipulation and line number tracking during text parsing.</summary>
///
/// <remarks>Solution Strategy: Builds a sorted list of all line break positions in the input text. All line-lookup functions perform linear searches on this pre-built list to map character indexes to 1-based line numbers. Specialized helpers handle sub-text regions within larger blocks. RemoveLastNewLine trims one trailing line break without affecting mid-text characters.</remarks>
public static class Methods
{
    /// <summary><para>Builds a sorted list of character indexes for every line break in the supplied text.</para><para>Each element is the zero-based offset of the line break character. The final element is always parObjectText.Length + 1, a one-past-the-end sentinel that simplifies line-range calculations in GetLine.</para></summary>
    ///
    /// <param name="parObjectText">The full text to scan for line breaks.</param>
    ///
    /// <returns>A list of line break positions plus the end-of-text sentinel.</returns>
    public static List<int> GetLineList(string parObjectText)
    {
        List<int> linesList = new();
        if (linesList.Count != 0)
        {
            linesList.Clear();
        }
        // '\n' is preferred, so CRLF text splits on '\n' and keeps each '\r' at the end of its
        // line.
        char sep = '\n';
        if (parObjectText.IndexOf(sep) == -1)
        {
            // Falls back to '\r' only when the text has no '\n', so CR-only text still splits.
            sep = '\r';
        }
        if (parObjectText.IndexOf(sep) != -1)
        {
            do
            {
                if (linesList.Count == 0)
                {
                    linesList.Add(parObjectText.IndexOf(sep, 0));
                }
                else
                {
                    // Each search starts one past the last break found; the loop ends after a -1
                    // has been appended.
                    linesList.Add(parObjectText.IndexOf(sep, linesList.Last() + 1));
                }
            }
            while (linesList.Last() != -1);
            // Overwrites the terminating -1 with the sentinel; "ab\ncd" (length 5) gives [2, 6].
            linesList[linesList.Count - 1] = parObjectText.Length + 1;
        }
        else
        {
            // With no break the list holds only the sentinel: "abc" gives [4].
            linesList.Add(parObjectText.Length + 1);
        }
        return linesList;
    }
    /// <summary><para>Returns the 1-based line number corresponding to the start of a regex match.</para><para>Delegates to the Int32 GetLine overload using the match's Index property.</para></summary>
    ///
    /// <param name="lines">Sorted line break positions plus end-of-text sentinel.</param>
    /// <param name="parMatch">Regex match whose Index identifies the text position.</param>
    ///
    /// <returns>The 1-based line number.</returns>
    public static int GetLine(List<int> lines, Match parMatch)
    {
        return GetLine(lines, parMatch.Index);
    }
    /// <summary><para>Returns the line number of a match found inside a nested block.</para><para>When lineParent is 0 the match index is looked up directly; otherwise the index is shifted past the first line break and the result is offset by lineParent - 1.</para></summary>
    ///
    /// <param name="linesParent">Sorted line break positions plus end-of-text sentinel from GetLineList.</param>
    /// <param name="parMatch">Regex match whose Index identifies the position in the block text.</param>
    /// <param name="lineParent">The line number of the block header line in the parent text.</param>
    ///
    /// <returns>The resolved line number.</returns>
    public static int GetLineBlock(List<int> linesParent, Match parMatch, int lineParent)
    {
        if (lineParent == 0)
        {
            return GetLine(linesParent, parMatch.Index);
        }
        else
        {
            // Skips the first line of the block text, then offsets by the header line. For [2, 6],
            // index 0 and lineParent 10: GetLine(3) is 2, plus 9 gives 11.
            return GetLine(linesParent, parMatch.Index + linesParent[0] + 1) + (lineParent - 1);
        }
    }
    /// <summary><para>Primary line-number resolution: returns the 1-based line number for a character index.</para><para>Iterates over the sorted line break positions. Returns i+1 for the first i where parIndex falls before lines[i]. Returns lines.Count+1 when the index is at or past the final sentinel.</para></summary>
    ///
    /// <param name="lines">Sorted line break positions plus end-of-text sentinel.</param>
    /// <param name="parIndex">The zero-based character index in the text.</param>
    ///
    /// <returns>The 1-based line number, or 0 when the lines list is null or empty.</returns>
    public static int GetLine(List<int> lines, int parIndex)
    {
        // Returns 0, which is never a valid 1-based line.
        if (lines == null || lines.Count == 0)
        {
            return 0;
        }
        for (int i = 0; i < lines.Count; i++)
        {
            if (parIndex < lines[i])
            {
                return i + 1;
            }
        }
        // Reached only when parIndex is at or past the sentinel.
        return lines.Count + 1;
    }
    /// <summary><para>Strips exactly one trailing line sequence (\n, \r\n, or \r) from the end of the text.</para><para>Handles the case where the text ends with \r but no \n, as in text using CR-only line endings.</para></summary>
    ///
    /// <param name="str">The text that may have a trailing line sequence.</param>
    ///
    /// <returns>The text with any trailing newline removed.</returns>
    public static string RemoveLastNewLine(string str)
    {
        // Last() throws on an empty string, so str must hold at least one character.
        if (str.Last() == '\n')
        {
            // The length check keeps a lone "\n" from reading index -1.
            if (str.Length > 1 && str[str.Length - 2] == '\r')
            {
                return str.Substring(0, str.Length - 2);
            }
            else
            {
                return str.Substring(0, str.Length - 1);
            }
        }
        else if (str[str.Length - 1] == '\r')
        {
            return str.Substring(0, str.Length - 1);
        }
        return str;
    }
}
