/*
 * Text formatter for profile results. Its constructor takes a number formatter as an argument or
 * resolves one from the shared constant container.
 */
using BaseLibrary.Numbers;
using BaseLibrary.DependencyInjection;

namespace Pelrenia.Results.Text;

public class ResultsProfileText : IResultsText<ResultsProfile>
{
    /// <summary>
    /// Format numbers
    /// </summary>
    private readonly INumberServices numberServices;

    /// <summary>
    /// Results profile text constructor
    /// </summary>
    /// <param name="numberServices"></param>
    public ResultsProfileText(INumberServices? numberServices = null)
    {
        // The argument is used first, then the container registration. If both are missing,
        // construction throws ArgumentNullException instead of failing later.
        this.numberServices = numberServices ??
                              Locator.ConstantContainer.Resolve<INumberServices>() ??
                              throw new ArgumentNullException(nameof(numberServices));
    }

        
    public string GetResultText(ResultsProfile iresults)
    {
        return null!;
    }


}
