using System;
using System.Collections.Generic;

namespace Pelrenia.Citation
{
    /// <summary>
    /// Reads <c>citation.json</c> and produces the citation files from it.
    /// </summary>
    public interface ISoftwareCitation
    {
        /// <summary>Reads <c>citation.json</c>. Throws if it is missing or unreadable.</summary>
        CitationRecord Read(string folder);

        /// <summary>Reads <c>citation.json</c>, or <c>null</c> if it is missing or unreadable.</summary>
        CitationRecord TryRead(string folder);

        /// <summary>The APA string for one program, as plain text or HTML.</summary>
        string Apa(CitationRecord record, CitationProgram program, bool html = false);

        /// <summary>The four citation files.</summary>
        IReadOnlyList<CitationFile> Generate(CitationRecord record);

        /// <summary>The record for the release identified by its version and date.</summary>
        CitationRecord WithRelease(CitationRecord record, string version, DateOnly date);

        /// <summary>Writes <c>citation.json</c> and the four citation files into <c>folder</c>.</summary>
        IReadOnlyList<string> Write(string folder, CitationRecord record);
    }
}
