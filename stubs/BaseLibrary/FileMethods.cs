// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary;

/// <summary>Reads and writes whole text files.</summary>
public static class FileMethods
{
    public static string ReadTXT(string path) => System.IO.File.ReadAllText(path);

    public static Task<string> ReadTXTAsync(string path) => System.IO.File.ReadAllTextAsync(path);

    public static void WriteTXT(string path, ref string text) => System.IO.File.WriteAllText(path, text);
}
