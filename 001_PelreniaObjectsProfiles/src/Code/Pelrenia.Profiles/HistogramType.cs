namespace Pelrenia.Objects.Profiles;

/// <summary>Histograms (results) a profile class can give.</summary>
[Flags]
public enum HistogramType
{
    None = 0,
    CrystalliteSize = 1,
    MicroStrainPerPeak = 2,
    MicroStrain3D = 4,
}
