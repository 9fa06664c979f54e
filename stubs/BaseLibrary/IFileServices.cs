// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary;

/// <summary>File services resolved from the locator.</summary>
public interface IFileServices
{
    ITextFileServices Text { get; }
}

/// <summary>Text-file part of <see cref="IFileServices"/>.</summary>
public interface ITextFileServices
{
    string ReadTXT(string path);
}
