// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary.Numbers;

/// <summary>Default <see cref="INumberServices"/>.</summary>
public class NumberServices : INumberServices
{
    public string DoubleResultText(double value, double esd, string format) => NumbersMethods.DoubleResultText(value, esd, double.NaN, format);

    public string DoubleResultText(double value, double esd, double esdCorrected, string format) => NumbersMethods.DoubleResultText(value, esd, esdCorrected, format);
}
