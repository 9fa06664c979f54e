/*
 * Defines the result and input shapes of a crystal defect animation. DefectAnimation carries the
 * generated frames alongside per-step texts, core positions, stage ends and a diagnostics list.
 * DefectAnimationRequest pairs a model kind and block request with tunables grouped by model, each
 * with a default and several with declared Min and Max constants.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BaseLibrary.Math;

namespace Pelrenia.Objects.Crystallography.Defects;

/// <summary>A playable crystal defect animation.</summary>
public sealed class DefectAnimation
{
    public IReadOnlyList<DefectBlock> Frames { get; set; } = Array.Empty<DefectBlock>();
    /// <summary>
    /// With no setter, the list instance is fixed from construction and never null, while its
    /// contents can still change.
    /// </summary>
    public List<string> Diagnostics { get; } = new();
    public IReadOnlyList<string> StepTexts { get; set; } = Array.Empty<string>();
    public IReadOnlyList<double> CorePositions { get; set; } = Array.Empty<double>();
    public IReadOnlyList<int> StageEnds { get; set; } = Array.Empty<int>();
    public string Illustrative { get; set; } = string.Empty;
}

/// <summary>Complete crystal animation request.</summary>
public sealed record DefectAnimationRequest(DefectAnimationKind Model, DefectRequest Block)
{
    /// <summary>
    /// Defaults to 48, inside MinFrames and MaxFrames; the init accessor stores any value as given
    /// without clamping.
    /// </summary>
    public int Frames { get; init; } = 48;
    public const int MinFrames = 2; public const int MaxFrames = 240;
    public long? MaxAtomFrames { get; init; }
    // --- Annihilation inputs ---
    public AnnihilationCase Case { get; init; }
    public double StackingFaultEnergy { get; init; } = 45.0;
    public double ShearModulus { get; init; } = 48.0;
    /// <summary>
    /// Nullable, so an unset lattice value stays distinguishable from zero.
    /// </summary>
    public double? MaterialLattice { get; init; }
    // --- Peierls valley ---
    public int Jumps { get; init; } = 6;
    public const int MinJumps = 1; public const int MaxJumps = 20;
    public int Seed { get; init; } = 1;
    public DefectVector? JumpDirection { get; init; }
    public bool FreeSurfaces { get; init; }
    public bool PeierlsValleys { get; init; }
    // --- Frank boundary ---
    public double BoundaryAngleDegrees { get; init; } = DefaultBoundaryAngle;
    public const double MinBoundaryAngle = 6.0; public const double MaxBoundaryAngle = 20.0;
    public const double DefaultBoundaryAngle = 10.0;
    public int Dislocations { get; init; } = DefaultDislocations;
    public const int MinDislocations = 2; public const int MaxDislocations = 9;
    public const int DefaultDislocations = 5;
    // --- Dissociation ---
    public DissociationStage Stage { get; init; }
    /// <summary>
    /// The default of 3 sits exactly at MinTwinLayers and matches DefaultTwinLayers.
    /// </summary>
    public int TwinLayers { get; init; } = 3;
    public const int MinTwinLayers = 3; public const int MaxTwinLayers = 8;
    public const int DefaultTwinLayers = 3;
}
