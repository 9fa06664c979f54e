/*
 * Defines the enums that describe defect animations, annihilation cases and dissociation stages,
 * plus DefectRoles, a set of string constants that the defect generators import with using static.
 */
namespace Pelrenia.Objects.Crystallography.Defects;

public enum DefectAnimationKind
{
    EdgeGlide,
    ScrewGlide,
    Annihilation,
    Dissociation,
    RigidSlip,
    VacancyMigration,
    InterstitialMigration,
    ShearTwinning,
    LowAngleBoundary,
}

public enum AnnihilationCase
{
    EdgeSamePlane,
    ScrewSamePlane,
}

public enum DissociationStage
{
    FaultRibbon,
    ExtrinsicFault,
    Twin,
}

/// <summary>
/// Role tags are lowercase hyphenated strings. As const fields their values are copied into the
/// assemblies that use them, so a changed value reaches those assemblies only after they are
/// rebuilt.
/// </summary>
public static class DefectRoles
{
    public const string VacantSite = "vacant-site";
    public const string DumbbellAxis = "dumbbell-axis";
    public const string Line = "dislocation-line";
    public const string LineLabel = "dislocation-label";
    public const string GlidePlane = "glide-plane";
    public const string Burgers = "burgers";
    public const string BurgersLabel = "burgers-label";
    public const string Layer = "layer";
    public const string FaultPlane = "fault-plane";
    public const string TwinPlane = "twin-plane";
    public const string AntiphasePlane = "antiphase-plane";
    public const string AppliedStress = "applied-stress";
    public const string SlipStep = "slip-step";
    public const string Attraction = "attraction";
    public const string PartialDislocation = "partial-dislocation";
    public const string PartialBurgers = "partial-burgers";
    public const string FaultRibbon = "fault-ribbon";
    public const string MigrationPath = "migration-path";
    public const string JumpingAtom = "jumping-atom";
    public const string SlipFraction = "slip-fraction";
    public const string BoundaryPlane = "boundary-plane";
    public const string BoundaryAngle = "boundary-angle";
}
