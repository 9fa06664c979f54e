using Pelrenia.Math.Matrix;

namespace Pelrenia.Results
{
	/// <summary>Computes the displacement tensors of a results cell.</summary>
	public interface IDisplacementTensorService
	{
		/// <summary>
		/// Returns the tensors computed for the given cell.
		/// </summary>
		DisplacementTensors Compute(ResultsCell cell);
	}
}
