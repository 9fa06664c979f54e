namespace Pelrenia.Results
{
	/// <summary>Propagates ESDs into a thermal analysis by re-evaluating it.</summary>
	public interface IThermalEsdPropagator
	{
		/// <summary>
		/// Returns void, so results reach the caller only through its arguments.
		/// </summary>
		void Propagate(ResultsThermalInput input, double[] vector, ResultsThermalAnalysis analysis, System.Func<double[], ResultsThermalAnalysis> evaluate);
	}
}
