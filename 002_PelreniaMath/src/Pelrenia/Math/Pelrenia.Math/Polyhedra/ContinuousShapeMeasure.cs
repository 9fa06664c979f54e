using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Pelrenia.Math.Polyhedra
{
	/// <summary>
	/// The continuous shape measure, by exhaustive search over the vertex permutations.
	/// </summary>
	public sealed class ContinuousShapeMeasure : IContinuousShapeMeasure
	{
		/// <summary>
		/// k! permutations are evaluated, one eigenvalue solve each. At 8 ligands that is 40320
		/// solves.
		/// </summary>
		public const int MaxExhaustiveLigands = 8;

		/// <inheritdoc/>
		public double Measure(double[] center, IReadOnlyList<double[]> ligands, IdealShape shape)
		{
			ArgumentNullException.ThrowIfNull(center);
			ArgumentNullException.ThrowIfNull(ligands);
			ArgumentNullException.ThrowIfNull(shape);

			int k = ligands.Count;
			if (k != shape.VertexCount)
			{
				throw new ArgumentException(
					$"{k} ligands against the {shape.VertexCount} vertices of {shape.Label}.",
					nameof(ligands));
			}
			// Checked after the count match, so a mismatch is reported before this limit is
			// applied.
			if (k > MaxExhaustiveLigands)
			{
				throw new NotSupportedException(
					$"Continuous shape measure for {k} ligands is not available.");
			}

			// Ligands and shape are centred separately, each together with its own centre, so a
			// pure translation of the ligands does not change the measure.
			double[][] p = Centered(ligands, center);
			double[][] q = Centered(shape.Vertices, shape.Center);

			double gp = SumSquares(p);
			double gq = SumSquares(q);
			// Negated tests so that NaN sums also return NaN. A zero sum means every point
			// coincides with its centroid.
			if (!(gp > 0) || !(gq > 0))
			{
				return double.NaN;
			}

			// h[v][i] = q_i (x) p_v, the overlaps at the zero rotation.
			var h = new double[k][][];
			for (int v = 0; v < k; v++)
			{
				h[v] = new double[k][];
				for (int i = 0; i < k; i++)
				{
					h[v][i] = Outer(q[i], p[v]);
				}
			}
			// p and q hold the k vertices, then the centre at index k. The centre's overlap is
			// added unchanged to every permutation.
			double[] m0 = Outer(q[k], p[k]); // the centre, which is never permuted

			int[] perm = new int[k];
			for (int v = 0; v < k; v++)
			{
				perm[v] = v;
			}

			// By Cauchy-Schwarz the largest eigenvalue of Horn's matrix cannot exceed sqrt(gp*gq).
			// The Newton pass starts from this bound.
			double bound = System.Math.Sqrt(gp * gq);
			double best = Evaluate(perm, h, m0, new double[9], gp, gq, bound, double.PositiveInfinity);

			// Heap's algorithm, iterative. `c[n]` is the loop counter of its classic recursive
			// form.
			int[] c = new int[k];
			int n = 1;
			while (n < k)
			{
				if (c[n] < n)
				{
					// Heap's rule: for even n swap with position 0, for odd n with position c[n].
					// Each step is a single swap, and all k! orders are visited once.
					int at = (n & 1) == 0 ? 0 : c[n];
					(perm[at], perm[n]) = (perm[n], perm[at]);
					best = Evaluate(perm, h, m0, new double[9], gp, gq, bound, best);
					c[n]++;
					n = 1;
				}
				else
				{
					c[n] = 0;
					n++;
				}
			}
			return best;
		}

		/// <summary>
		/// Assembles the matrix of one permutation and reduces it to a measure, keeping the
		/// smaller of it and <paramref name="best"/>.
		/// </summary>
		private static double Evaluate(int[] perm, double[][][] h, double[] m0, double[] m, double gq, double gp, double bound, double best)
		{
			Array.Copy(m0, m, 9);
			for (int i = 0; i < perm.Length; i++)
			{
				// Pairs ligand perm[i] with shape vertex i.
				double[] b = h[perm[i]][i];
				for (int a = 0; a < 9; a++)
				{
					m[a] += b[a];
				}
			}
			double shape = Measure(HornRotation.MaxEigenvalue(m, bound), gq, gp);
			return shape < best ? shape : best;
		}

		internal static double Measure(double lambda, double gq, double gp)
		{
			// Clamped because rounding can push lambda^2 slightly above gq*gp. Example: lambda^2 =
			// 0.9*gq*gp gives 10.
			return System.Math.Clamp(100.0 * (1.0 - lambda * lambda / (gq * gp)), 0.0, 100.0);
		}

		/// <summary>
		/// The vertices followed by the centre, all relative to the centroid of the vertices
		/// and the centre together.
		/// </summary>
		private static double[][] Centered(IReadOnlyList<double[]> vertices, double[] center)
		{
			int n = vertices.Count;
			double cx = center[0], cy = center[1], cz = center[2];
			for (int i = 0; i < n; i++)
			{
				cx += vertices[i][0];
				cy += vertices[i][1];
				cz += vertices[i][2];
			}
			// Divided by n+1 because the centre counts as one of the points.
			cx /= n + 1;
			cy /= n + 1;
			cz /= n + 1;

			var points = new double[n + 1][];
			for (int i = 0; i < n; i++)
			{
				points[i] = [vertices[i][0] - cx, vertices[i][1] - cy, vertices[i][2] - cz];
			}
			points[n] = [center[0] - cx, center[1] - cy, center[2] - cz];
			return points;
		}

		private static double SumSquares(double[][] points)
		{
			double s = 0.0;
			foreach (double[] p in points)
			{
				s += p[0] * p[0] + p[1] * p[1] + p[2] * p[2];
			}
			return s;
		}

		private static double[] Outer(double[] a, double[] b)
		{
			return [a[0] * b[0], a[0] * b[1], a[0] * b[2], a[1] * b[0], a[1] * b[1], a[1] * b[2], a[2] * b[0], a[2] * b[1], a[2] * b[2]];
		}
	}
}
