// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary.Numbers;

/// <summary>
/// The <see cref="NumbersMethods"/> tests callers write as extension methods (x.IsNaN()); NumbersMethods keeps plain
/// static ones for the callers that import it with <c>using static</c>.
/// </summary>
public static class NumbersExtensions
{
    public static bool IsNaN(this double x) => double.IsNaN(x);

    public static bool IsOdd(this int n) => NumbersMethods.IsOdd(n);
}
