using System.Collections.Generic;

namespace Pelrenia.Results.Microstructure
{
	/// <summary>Lists the microstructure items available for a results document.</summary>
	public interface IMicrostructureCatalog
	{
		/// <summary>Returns the microstructure items applicable to the results.</summary>
		IReadOnlyList<MicrostructureDescriptor> List(ResultsMain results);
	}
}
