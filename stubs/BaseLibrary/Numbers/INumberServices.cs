// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary.Numbers;

/// <summary>Writes numbers with their esd, e.g. 1.234(5).</summary>
public interface INumberServices
{
    string DoubleResultText(double value, double esd, string format);

    string DoubleResultText(double value, double esd, double esdCorrected, string format);
}
