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

public enum KrogerVinkKind
{
    OnSite,
    Vacancy,
    Interstitial,
    Electron,
    Hole,
}
