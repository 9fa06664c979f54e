/*
 * Immutable records holding citation data: text details for each program, a versioned and dated
 * record pairing two programs, and a file's name, content and content type.
 */
namespace Pelrenia.Citation;

public sealed record CitationProgram (
        string Title,
        string AuthorLong,
        string AuthorShort,
        string Url,
        string Abstract
    );


public sealed record CitationRecord (
        string Version,
        DateOnly Date,
        CitationProgram Nimloth,
        CitationProgram Pelrenia
    );


public sealed record CitationFile (
        string Name,
        string Content,
        string ContentType
    );
