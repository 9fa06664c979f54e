using Pelrenia.Objects.Crystallography;

namespace Pelrenia.Objects.Diffraction;

/// <summary>
/// Per-element filter capability: transmission through a filter of given density and
/// thickness, mass attenuation and K edge of an element.
/// </summary>
public interface IFilterTransmission
{
    double Transmission(string symbol, double density, double thicknessMm, double lambda);
    double MassAttenuation(string symbol, double lambda);
    /// <summary>
    /// The result is nullable, so callers must handle the case where no edge value is returned.
    /// </summary>
    FilterKEdge? KEdge(string symbol, double density, double thicknessMm);
}
