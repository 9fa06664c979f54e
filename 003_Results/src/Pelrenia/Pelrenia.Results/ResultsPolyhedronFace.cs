using System.Linq;

namespace Pelrenia.Results
{
    /// <summary>
    /// One face of a polyhedron: the indices of its vertices (in the defining-point order) and its
    /// outward normal, from the convex hull.
    /// </summary>
    public sealed record ResultsPolyhedronFace(int[] Vertices, double[] OutwardNormal);
}
