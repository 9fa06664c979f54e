// Stand-in for the maker's BaseLibrary (not available from any registry): collected exception details for the
// Azure report in the original; nothing to collect here.
namespace BaseLibrary;

public class ExceptionDetailsServices
{
}
