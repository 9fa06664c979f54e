/*
 * Computes vector lengths and angle cosines under a metric matrix G through the quadratic form
 * vᵀGv, and wraps negative angles by one turn. Integer index overloads convert to double and reuse
 * the double versions.
 */
namespace Pelrenia.Math;
using MathNet.Numerics.LinearAlgebra;
using BaseLibrary.Math;

public static class GeometryMethods
{
	// Vector products of BaseLibrary's GeometryMethods, which this class hides inside Pelrenia.Math.
	public static double Dot(double[] a, double[] b) => BaseLibrary.Math.GeometryMethods.Dot(a, b);
	public static double Dot(Point3D a, Point3D b) => BaseLibrary.Math.GeometryMethods.Dot(a, b);
	public static double[] Cross(double[] a, double[] b) => BaseLibrary.Math.GeometryMethods.Cross(a, b);
	public static Point3D Cross(Point3D a, Point3D b) => BaseLibrary.Math.GeometryMethods.Cross(a, b);

	public static double PositiveAngle(double angle)
	{

		if (angle < 0)
		{
			// Adds one full turn only, so -π/2 becomes 3π/2, but angles below -2π stay negative.
			return 2 * System.Math.PI + angle;
		}

		return angle;
	}

	public static double Length(this int[] hkl1, Matrix<double> G) => Length(hkl1.ToDouble(), G);

	public static double Length(this double[] vector, Matrix<double> G)
	{
		// The vector becomes an n×1 column, so vᵀGv is a 1×1 matrix read at [0,0].
		var vMatrix = Matrix<double>.Build.DenseOfColumnArrays([vector]);
		var S1 = vMatrix.TransposeThisAndMultiply(G).Multiply(vMatrix);
		return System.Math.Sqrt(S1[0, 0]);
	}

	public static double CosPhi(int[] hkl1, int[] hkl2, Matrix<double> GS) =>
		CosPhi(hkl1.ToDouble(), hkl2.ToDouble(), GS);

	public static double CosPhi(double[] vetor1, double[] vetor2, Matrix<double> G)
	{
		var v1Matrix = Matrix<double>.Build.DenseOfColumnArrays([vetor1]);
		var v2Matrix = Matrix<double>.Build.DenseOfColumnArrays([vetor2]);
		var numerator = v1Matrix.TransposeThisAndMultiply(G).Multiply(v2Matrix)[0, 0];
		var length1 = System.Math.Sqrt(v1Matrix.TransposeThisAndMultiply(G).Multiply(v1Matrix)[0, 0]);
		var length2 = System.Math.Sqrt(v2Matrix.TransposeThisAndMultiply(G).Multiply(v2Matrix)[0, 0]);
		// Dividing by both lengths gives the cosine; a zero-length vector makes the denominator
		// zero.
		return numerator / (length1 * length2);
	}

}
