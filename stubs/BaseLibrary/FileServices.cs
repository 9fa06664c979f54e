// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary;

/// <summary>Default file services; the sub-services given as null take their defaults.</summary>
public class FileServices : IFileServices, ITextFileServices
{
    public FileServices(object text, object binary, object json, object xml, object directory)
    {
        this.Text = text as ITextFileServices ?? this;
    }

    public ITextFileServices Text { get; }

    public string ReadTXT(string path) => FileMethods.ReadTXT(path);
}
