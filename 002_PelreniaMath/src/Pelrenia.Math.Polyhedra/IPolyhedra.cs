/*
 * Declares the regular polyhedron kinds used for classification, a measure scoring a center and
 * its ligands against an ideal shape, and ideal shapes listed by vertex count.
 */
using System.Collections.Generic;
using BaseLibrary;

namespace Pelrenia.Math.Polyhedra
{
    public enum RegularReference
    {
        None,
        Tetrahedron,
        Octahedron,
        Cube,
        Icosahedron
    }

    public interface IContinuousShapeMeasure
    {
        double Measure(double[] center, IReadOnlyList<double[]> ligands, IdealShape shape);
    }

    public interface IIdealShapeCatalog
    {
        IReadOnlyList<IdealShape> ForVertexCount(int vertexCount);
        IReadOnlyList<IdealShape> All { get; }
    }
}
