using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrenia.Results;

/// <summary>
/// A coordinated site: the bond-valence sum, the distances and the coordination polyhedron.
/// </summary>
public sealed class ResultsSiteValence
{
    /// <summary>The ion on the site.</summary>
    public string Ion { get; set; } = string.Empty;

    /// <summary>The oxidation state of the ion.</summary>
    public double Nox { get; set; } = double.NaN;

    /// <summary>Sum of the bond valences of the coordination polyhedron.</summary>
    public double BondValenceSum { get; set; } = double.NaN;

    /// <summary>
    /// The bond-valence sum minus the absolute oxidation state.
    /// </summary>
    public double Deviation => BondValenceSum - System.Math.Abs(Nox);

    /// <summary>Mean bond length in Å.</summary>
    public double MeanDistance { get; set; } = double.NaN;

    /// <summary>Shortest bond length in Å.</summary>
    public double MinDistance { get; set; } = double.NaN;

    /// <summary>
    /// The coordination partners with their bond length and bond valence.
    /// </summary>
    public List<ResultsSiteValenceNeighbor> Neighbors { get; } = new List<ResultsSiteValenceNeighbor>();

    /// <summary>
    /// The coordination partners without a known oxidation state.
    /// </summary>
    public List<string> NeighborsWithoutNox { get; } = new List<string>();

    /// <summary>Bond-length distortion: the deviation of the single distances from <see cref="MeanDistance"/>.</summary>
    public double BaurDistortion { get; set; } = double.NaN;

    /// <summary>
    /// The expected distance in Å.
    /// </summary>
    public double ShannonExpectedDistance { get; set; } = double.NaN;

    /// <summary>
    /// Hoppe's effective coordination number.
    /// </summary>
    public double EffectiveCoordinationNumber { get; set; } = double.NaN;

    /// <summary>
    /// The coordination number — the number of partners with a bond
    /// length below <see cref="Cutoff"/>.
    /// </summary>
    public int CoordinationNumber { get; set; }

    /// <summary>
    /// The cutoff in Å — all bond lengths below are coordination partners.
    /// </summary>
    public double Cutoff { get; set; }

    /// <summary>
    /// Several cations share the site.
    /// </summary>
    public bool IsMixedSite { get; set; }

    /// <summary>The coordination polyhedron.</summary>
    public ResultsCoordinationPolyhedron? Polyhedron { get; set; }

    /// <summary>The shape measures, smallest value first.</summary>
    public List<ResultsShapeMeasure> ShapeMeasures { get; } = new List<ResultsShapeMeasure>();

    /// <summary>The shape the measures name — the smallest one.</summary>
    public ResultsShapeMeasure? ClosestShape => this.ShapeMeasures.FirstOrDefault();

    /// <summary>
    /// Remark on the shape evaluation, <c>null</c> when there is none.
    /// </summary>
    public string? PolyhedronNote { get; set; }

    /// <summary>The labels of the sites of the coordination partners.</summary>
    public List<string> Labels { get; } = new List<string>();

    /// <summary>
    /// Footnote for the coordination sphere.
    /// </summary>
    public string? Note { get; set; }
}
