/*
 * Describes a crystal defect model: atoms with reference and current positions, bonds, stacking
 * layers, a Burgers circuit and annotations, gathered in a DefectBlock. The block also holds
 * member entries, each with its own origin and frame. ToMember and FromMember map positions
 * between the block's coordinate frame and a member's frame through lattice coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrenia.Math;

namespace Pelrenia.Objects.Crystallography.Defects;

public sealed record DefectAtom(string Element, DefectVector Position, DefectVector Reference, DefectAtomClass Class)
{
    public double Dilatation { get; init; } = double.NaN;
    public int Layer { get; init; } = -1;
    public int EffectiveCharge { get; init; }
    public string? Notation { get; init; }
    /// <summary>
    /// Computed on every access from Position minus Reference, so a `with` copy that changes either
    /// one also changes this value.
    /// </summary>
    public DefectVector Displacement => Position - Reference;
    public DefectVector PlasticDisplacement { get; init; } = DefectVector.Zero;
    /// <summary>
    /// The elastic part is what remains after the plastic part. With the default zero
    /// PlasticDisplacement, it equals the whole Displacement.
    /// </summary>
    public DefectVector ElasticDisplacement => Displacement - PlasticDisplacement;
}

public sealed record DefectAnnotation(
    DefectAnnotationKind Kind,
    string Role,
    IReadOnlyList<DefectVector> Points,
    string? Text = null);

public sealed record StackingLayer(int Index, double Height, char Letter, bool HcpStacking);

public sealed record BurgersStep(int Atom, DefectVector Deformed, DefectVector Perfect, DefectVector LatticeStep);

public sealed record BurgersCircuit(
    IReadOnlyList<BurgersStep> Steps,
    DefectVector ClosureFailure,
    DefectVector LineDirection,
    string Convention = "FS/RH");

public sealed class DefectBlock
{
    public DefectCrystalCell? Cell { get; set; }
    public byte LatticeCode { get; set; }
    public DefectCellDomain? Domain { get; set; }
    public DefectVector? Burgers { get; set; }
    public string? BurgersText { get; set; }
    public string? FaultVectorText { get; set; }
    public BurgersCircuit? Circuit { get; set; }
    public DefectVector Origin { get; set; }
    public DefectVector Core { get; set; }
    public IReadOnlyList<DefectAtom> Atoms { get; set; } = Array.Empty<DefectAtom>();
    public IReadOnlyList<(int A, int B)> Bonds { get; set; } = Array.Empty<(int, int)>();
    public IReadOnlyList<(int A, int B)> ReferenceBonds { get; set; } = Array.Empty<(int, int)>();
    public IReadOnlyList<(int A, int B)> WrongBonds { get; set; } = Array.Empty<(int, int)>();
    /// <summary>
    /// Defaults to the three unit axes, so block positions start out in plain Cartesian axes.
    /// </summary>
    public IReadOnlyList<DefectVector> Frame { get; set; } = [new DefectVector(1, 0, 0), new DefectVector(0, 1, 0), new DefectVector(0, 0, 1)];
    public IReadOnlyList<DefectAnnotation> Annotations { get; set; } = Array.Empty<DefectAnnotation>();
    public IReadOnlyList<StackingLayer> Layers { get; set; } = Array.Empty<StackingLayer>();
    public IonicDefectSummary? Ionic { get; set; }
    public bool? DisplacementField { get; init; }
    public double NearestNeighborDistance { get; set; } = double.NaN;
    public double RelaxationVolume { get; set; } = double.NaN;
    public IReadOnlyList<DefectVoidSite> VoidSites { get; set; } = Array.Empty<DefectVoidSite>();
    /// <summary>
    /// The property has only a getter, so the list instance stays fixed and callers add messages to
    /// it.
    /// </summary>
    public List<string> Diagnostics { get; } = new();
    public string Illustrative { get; set; } = string.Empty;
    public IReadOnlyList<DefectMember> Members { get; set; } = Array.Empty<DefectMember>();

    /// <summary>
    /// Expresses a block-frame position in member terms: it converts the position to lattice
    /// coordinates with the block's Origin and Frame, then back to Cartesian with the member's
    /// origin and frame.
    /// </summary>
    public DefectVector ToMember(int member, DefectVector position)
    {
        var source = Members[member];
        // Exact equality: frames that differ only by rounding still go through the full
        // conversion.
        if (source.Origin == Origin && source.Frame.SequenceEqual(Frame))
            return position;
        var lattice = DefectLattice.FromFrame(position, Origin, Frame);
        return DefectLattice.ToFrame(lattice, source.Origin, source.Frame);
    }

    /// <summary>
    /// Reverse of ToMember: member-frame lattice coordinates are mapped into the block's Origin and
    /// Frame.
    /// </summary>
    public DefectVector FromMember(int member, DefectVector position)
    {
        var source = Members[member];
        if (source.Origin == Origin && source.Frame.SequenceEqual(Frame))
            return position;
        var lattice = DefectLattice.FromFrame(position, source.Origin, source.Frame);
        return DefectLattice.ToFrame(lattice, Origin, Frame);
    }
}
