namespace Pelrenia.Computer
{
    /// <summary>
    /// The model of a <see cref="DataModel"/>: what is calculated against the data file.
    /// </summary>
    internal interface IModel
    {
    }
}
