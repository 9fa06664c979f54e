using System;
using Pelrenia.Math.Matrix;
using BaseLibrary.Math;
using MathGeometry = BaseLibrary.Math.GeometryMethods;

namespace Pelrenia.Results
{
	/// <summary>Projects spherical mesh data onto a plane.</summary>
	public interface IResultsPlaneProjector
	{
		/// <summary>
		/// Mesh rows may differ in length and hold NaN points, as the sampler passes them.
		/// </summary>
		Projection2DLine[] Project(Point3D[][] data, ResultsPlaneGeometry geometry, int resolutionLevel, bool? positiveSide);
	}
}
