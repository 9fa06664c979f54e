// Stand-in for the maker's BaseLibrary (not available from any registry): the original sends trace messages to
// Azure; this stand-in reaches no server and sends nothing.
namespace BaseLibrary;

public class MenssageAzureTrackTrace
{
    public MenssageAzureTrackTrace(string key, object options)
    {
    }
}
