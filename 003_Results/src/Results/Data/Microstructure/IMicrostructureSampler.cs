namespace Pelrenia.Results.Microstructure
{
	/// <summary>Samples an advertised microstructure item of a results document into plot data: a chart
	/// or a 3D surface. An unknown item id or an out-of-range option is rejected.</summary>
	public interface IMicrostructureSampler
	{
		/// <summary>
		/// options may be null; itemId must be an id listed by the catalog.
		/// </summary>
		MicrostructurePlotData Sample(ResultsMain results, string itemId, MicrostructurePlotOptions options = null);
	}
}
