/*
 * Enumerations shared by the defect code: defect kinds, annotation shapes, atom classes, ionic
 * defect kinds and charge-compensation choices.
 */
namespace Pelrenia.Objects.Crystallography.Defects;

public enum DefectKind
{
    Vacancy,
    SubstitutionalLarger,
    SubstitutionalSmaller,
    Interstitial,
    DumbbellInterstitial,
    EdgeDislocation,
    ScrewDislocation,
    Twin,
    IntrinsicStackingFault,
    ExtrinsicStackingFault,
    I1StackingFault,
    AntiphaseBoundary,
}

public enum DefectAnnotationKind
{
    Line,
    Polygon,
    Arrow,
    Label,
    VacantSite,
    /// <summary>
    /// Aliases share their target's value, so a switch cannot list Polyline and Line as separate
    /// cases.
    /// </summary>
    Polyline = Line,
    Vector = Arrow,
}

public enum DefectAtomClass
{
    Host,
    Defect,
    Neighbor,
    Core,
    ExtraHalfPlane,
    Grain1,
    Grain2,
    LayerA,
    LayerB,
    LayerC,
    HcpStacking,
    AntiphaseDomain,
    FccStacking,
    Compensator,
    ValenceChanged,
    /// <summary>
    /// These aliases reuse earlier values, e.g. Perfect and Ordinary are both Host and compare
    /// equal to it.
    /// </summary>
    Perfect = Host,
    Ordinary = Host,
    NearDislocation = Core,
    Interstitial = Defect,
    Substitution = Defect,
    StackingFault = HcpStacking,
    Parent = Grain1,
    Twinned = Grain2,
}

public enum IonicDefectKind
{
    Schottky,
    Frenkel,
    AntiFrenkel,
    AliovalentSubstitution,
    AliovalentInterstitial,
}

public enum ChargeCompensation
{
    AnionVacancy,
    CationVacancy,
    AnionInterstitial,
    CationInterstitial,
    Electronic,
}
