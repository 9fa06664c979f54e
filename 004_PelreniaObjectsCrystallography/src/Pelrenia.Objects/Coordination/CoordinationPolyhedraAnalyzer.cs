/*
 * Contract that fills a site-valence result entry from a fractional center, a neighbor list,
 * iMatrix g and a lattice byte defaulting to 0.
 */
using System.Collections.Generic;
using Pelrenia.Math.Matrix;
using Pelrenia.Math.Nodes;
using Pelrenia.Objects.Atoms;
using Pelrenia.Results;

namespace Pelrenia.Objects.Crystallography;

public interface ICoordinationPolyhedraAnalyzer
{
    void Fill(ResultsSiteValence entry, double[] centerFractional,
        IReadOnlyList<PolyhedronNeighbor> neighbors, iMatrix g, byte lattice = 0);
}
