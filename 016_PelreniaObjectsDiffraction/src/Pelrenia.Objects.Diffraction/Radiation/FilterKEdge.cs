namespace Pelrenia.Objects.Diffraction;

/// <summary>
/// The K absorption edge of a filter: the edge energy (eV) and wavelength (Å), and the transmission of the filter
/// just below and just above the edge energy.
/// </summary>
public readonly record struct FilterKEdge(double EnergyEv, double LambdaK, double TransmissionBelow, double TransmissionAbove);
