// Stand-in for the maker's BaseLibrary (not available from any registry): the original is the HTTP client of the
// Azure report; this stand-in reaches no server.
namespace BaseLibrary;

public class HTTPServices
{
}
