// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary;

/// <summary>Receives crash reports.</summary>
public interface IExceptionServices
{
    void SendException(Exception exception, bool isFatal, string extraContent, string osVersion);
}
