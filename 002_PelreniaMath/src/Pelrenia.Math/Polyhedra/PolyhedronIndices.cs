/*
 * Computes distortion indices for a coordination polyhedron from a center point, its ligand
 * positions and their 3D convex hull. Classify matches the hull to a regular reference using
 * vertex and face counts, face sizes and vertex degrees. QuadraticElongation and BondAngleVariance
 * then use that reference to look up an ideal volume or bond angle. RegularVolume and
 * RegularCenterToVertex convert between a regular polyhedron's volume and its center-to-vertex
 * distance. The remaining indices work from distances alone or from the hull's vertex average, and
 * need no reference.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pelrenia.Math.Polyhedra
{
    public static class PolyhedronIndices
    {
        public static RegularReference Classify(ConvexHull3DResult? hull)
        {
            if (hull == null || !hull.IsPolyhedron)
            {
                return RegularReference.None;
            }

            int vertexCount = hull.Vertices.Length;
            int faceCount = hull.Faces.Count;

            // No vertex degree is checked here, because four triangular faces on four vertices
            // already fix a tetrahedron.
            if (vertexCount == 4 && faceCount == 4 && AllFacesHaveSides(3))
            {
                return RegularReference.Tetrahedron;
            }

            if (vertexCount == 6 && faceCount == 8 && AllFacesHaveSides(3) && AllVerticesHaveDegree(4))
            {
                return RegularReference.Octahedron;
            }

            if (vertexCount == 8 && faceCount == 6 && AllFacesHaveSides(4) && AllVerticesHaveDegree(3))
            {
                return RegularReference.Cube;
            }

            if (vertexCount == 12 && faceCount == 20 && AllFacesHaveSides(3) && AllVerticesHaveDegree(5))
            {
                return RegularReference.Icosahedron;
            }

            return RegularReference.None;

            bool AllFacesHaveSides(int sides)
            {
                return hull.Faces.All(face => face.Length == sides);
            }

            bool AllVerticesHaveDegree(int degree)
            {
                // A vertex's degree is the number of hull edges that touch it, so each check scans
                // the whole edge list once per vertex.
                return hull.Vertices.All(vertex => hull.Edges.Count(e => e.Item1 == vertex || e.Item2 == vertex) == degree);
            }
        }

        /// <summary>
        /// Each formula gives the volume of a regular polyhedron whose vertices lie at the given
        /// distance from its center. For example, 1.0 for an octahedron gives 4/3, and √3 for a
        /// cube (edge 2) gives 8. A reference of None gives NaN.
        /// </summary>
        public static double RegularVolume(RegularReference reference, double edgeLength)
        {
            return reference switch
            {
                RegularReference.Tetrahedron => 8 * edgeLength * edgeLength * edgeLength / (9.0 * System.Math.Sqrt(3)),
                RegularReference.Octahedron => 4 * edgeLength * edgeLength * edgeLength / 3.0,
                RegularReference.Cube => 8 * edgeLength * edgeLength * edgeLength / (3.0 * System.Math.Sqrt(3)),
                RegularReference.Icosahedron => 5.0 / 12.0 * (3 + System.Math.Sqrt(5)) * Cube(4 * edgeLength / System.Math.Sqrt(10 + 2 * System.Math.Sqrt(5))),
                _ => double.NaN,
            };
        }

        public static double RegularCenterToVertex(RegularReference reference, double volume)
        {
            // Volume grows with the cube of the distance, so the cube root of the volume over the
            // volume at distance 1 gives that distance; an octahedron of volume 4/3 yields 1. A
            // NaN volume also ends as NaN.
            return reference == RegularReference.None || volume <= 0.0
                ? double.NaN
                : System.Math.Cbrt(volume / RegularVolume(reference, 1.0));
        }

        public static double QuadraticElongation(double[] center, IReadOnlyList<double[]> points, ConvexHull3DResult hull, RegularReference reference)
        {
            // The reference distance belongs to a regular polyhedron with the hull's volume. A
            // null hull gives NaN here and returns before the hull is dereferenced.
            double reciprocal = RegularCenterToVertex(reference, hull?.Volume ?? double.NaN);
            if (!double.IsFinite(reciprocal))
            {
                return double.NaN;
            }

            double total = 0.0;
            foreach (int vertex in hull.Vertices)
            {
                double distance = ConvexHull3D.Norm(ConvexHull3D.Sub(points[vertex], center));
                // Squared ratios are averaged over hull vertices only, so a regular shape gives 1
                // and larger values mean elongation.
                total += (distance / reciprocal) * (distance / reciprocal);
            }

            return total / hull.Vertices.Length;
        }

        public static double BondAngleVariance(double[] center, IReadOnlyList<double[]> points, ConvexHull3DResult hull, RegularReference reference)
        {
            // Only tetrahedra (about 109.47°) and octahedra (90°) have an ideal angle here.
            double ideal = reference switch
            {
                RegularReference.Tetrahedron => System.Math.Acos(-1.0 / 3.0) * 180.0 / System.Math.PI,
                RegularReference.Octahedron => 90.0,
                _ => double.NaN,
            };
            if (double.IsNaN(ideal) || hull == null || hull.Edges.Length < 2)
            {
                return double.NaN;
            }

            double total = 0.0;
            // Each hull edge defines one ligand-center-ligand angle, so an octahedron contributes
            // its 12 cis angles and a tetrahedron its 6.
            foreach ((int a, int b) in hull.Edges)
            {
                double[] toA = ConvexHull3D.Sub(points[a], center);
                double[] toB = ConvexHull3D.Sub(points[b], center);
                // Clamping keeps a cosine rounded just past ±1 from turning Acos into NaN.
                double angle = System.Math.Acos(System.Math.Clamp(
                    BaseLibrary.Math.GeometryMethods.Dot(toA, toB) / (ConvexHull3D.Norm(toA) * ConvexHull3D.Norm(toB)),
                    -1.0,
                    1.0)) * 180.0 / System.Math.PI;
                double delta = angle - ideal;
                total += delta * delta;
            }

            // The sum is divided by the edge count minus one, which is 11 for an octahedron and 5
            // for a tetrahedron. The length check above keeps the divisor at least 1.
            return total / (hull.Edges.Length - 1);
        }

        public static double EffectiveCoordinationNumber(IReadOnlyList<double> distances)
        {
            if (distances == null || distances.Count == 0)
            {
                return double.NaN;
            }

            double minimum = double.PositiveInfinity;
            foreach (double distance in distances)
            {
                minimum = System.Math.Min(minimum, distance);
            }

            // The shortest distance becomes a divisor, so a nonpositive, infinite or NaN minimum
            // returns NaN.
            if (minimum <= 0.0 || !double.IsFinite(minimum))
            {
                return double.NaN;
            }

            double weighted = 0.0;
            double weights = 0.0;
            foreach (double distance in distances)
            {
                // Weights fall off with the sixth power of the ratio. A distance equal to the
                // minimum weighs e, while 1.2 times the minimum weighs about 0.14.
                double weight = System.Math.Exp(1.0 - BaseLibrary.Math.MathMethods.IntPow(distance / minimum, 6));
                weighted += distance * weight;
                weights += weight;
            }

            double rav = weighted / weights;
            double total = 0.0;
            foreach (double distance in distances)
            {
                // The same weighting is repeated against the weighted mean rav. Six equal
                // distances give an rav equal to that distance, and a total of 6.
                total += System.Math.Exp(1.0 - BaseLibrary.Math.MathMethods.IntPow(distance / rav, 6));
            }

            return total;
        }

        public static double CentralShift(double[] center, IReadOnlyList<double[]> points, ConvexHull3DResult hull)
        {
            if (hull == null || !hull.IsPolyhedron)
            {
                return double.NaN;
            }

            // Only hull vertices are averaged, so points inside the hull do not move the reference
            // position.
            var vertexAverage = new double[3];
            foreach (int vertex in hull.Vertices)
            {
                for (int axis = 0; axis < 3; axis++)
                {
                    vertexAverage[axis] += points[vertex][axis];
                }
            }

            for (int axis = 0; axis < 3; axis++)
            {
                vertexAverage[axis] /= hull.Vertices.Length;
            }

            return ConvexHull3D.Norm(ConvexHull3D.Sub(vertexAverage, center));
        }

        public static double BrownShannonDelta(double[] center, IReadOnlyList<double[]> points)
        {
            if (points == null || points.Count == 0)
            {
                return double.NaN;
            }

            // Every point is used, not only hull vertices.
            var distances = new double[points.Count];
            double mean = 0.0;
            for (int i = 0; i < distances.Length; i++)
            {
                distances[i] = ConvexHull3D.Norm(ConvexHull3D.Sub(points[i], center));
                mean += distances[i];
            }

            mean /= distances.Length;
            if (mean <= 0.0)
            {
                return double.NaN;
            }

            double variance = 0.0;
            foreach (double distance in distances)
            {
                // Deviations are taken relative to the mean. Distances 1 and 3 give a mean of 2,
                // deviations of ±0.5 and a result of 0.25.
                double normalized = (distance - mean) / mean;
                variance += normalized * normalized;
            }

            return variance / distances.Length;
        }

        private static double Cube(double x) => x * x * x;
    }
}
