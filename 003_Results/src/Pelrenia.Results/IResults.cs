namespace Pelrenia.Results
{
    /// <summary>
    /// Marks the classes of the results tree
    /// </summary>
    public interface IResults
    {
    }
}
