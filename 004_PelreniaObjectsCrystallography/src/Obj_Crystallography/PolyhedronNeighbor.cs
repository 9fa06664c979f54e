namespace Pelrenia.Objects.Crystallography;

// One neighbour of the central atom, as supplied by the coordination loop.
// CoordinationPolyhedraAnalyzer stays object-agnostic: it receives the label, the
// fractional position and the tabulated distance in this shape.
public readonly record struct PolyhedronNeighbor(string Label, double[] Fractional, double Distance, int NeighborIndex);
