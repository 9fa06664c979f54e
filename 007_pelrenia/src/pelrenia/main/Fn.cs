namespace Pelrenia.Basic;

/// <summary>Anomalous scattering factors f' (F1) and f'' (F2) of an atom at the energy E.</summary>
public record Fn(double E, double F1, double F2);
