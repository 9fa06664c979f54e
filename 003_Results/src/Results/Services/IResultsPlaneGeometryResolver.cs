using Pelrenia.Math.Matrix;
using BaseLibrary.Math;

namespace Pelrenia.Results
{
	/// <summary>Resolves the geometry of a crystallographic plane.</summary>
	public interface IResultsPlaneGeometryResolver
	{
		/// <summary>Resolves the plane with the given indices for a metric and lattice.</summary>
		ResultsPlaneGeometry Resolve(double[] hkl, iMatrix metric, byte lattice);

		/// <summary>Resolves an in-plane basis from the lattice.</summary>
		(Point3D axisX, Point3D axisY)? BasisFromLattice(iMatrix metric, byte lattice, Point3D x, Point3D y);

		/// <summary>Resolves the integer direction normal to a plane, with indices up to <paramref name="largestIndex"/>.</summary>
		int[] NormalDirection(double[] hkl, iMatrix metric, int largestIndex = 12);
	}
}
