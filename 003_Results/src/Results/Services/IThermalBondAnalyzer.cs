namespace Pelrenia.Results
{
	/// <summary>Runs the thermal bond analysis of a thermal input.</summary>
	public interface IThermalBondAnalyzer
	{
		/// <summary>
		/// Choose returns the same ThermalModelChoices type that Analyze accepts as frozen.
		/// </summary>
		ResultsThermalAnalysis Analyze(ResultsThermalInput input, ThermalAnalysisOptions options, ThermalModelChoices frozen = null);

		ThermalModelChoices Choose(ResultsThermalInput input, ThermalAnalysisOptions options);

		ThermalContactDeltas DifferentialContactDeltas(ResultsThermalInput input, ThermalAnalysisOptions options);
	}
}
