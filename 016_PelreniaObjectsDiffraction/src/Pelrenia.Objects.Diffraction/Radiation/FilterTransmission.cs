using System;
using System.Linq;
using Pelrenia.Objects.Atoms;

namespace Pelrenia.Objects.Diffraction;

/// <summary>
/// Transmission of a filter foil from the element's mass attenuation (absorption tables): T = exp(-μ/ρ · ρ · t).
/// </summary>
public class FilterTransmission : IFilterTransmission
{
    /// <summary>hc in eV·Å: E = hc / λ.</summary>
    private const double HC = 12398.42;

    private readonly IAtomServices atomServices;

    public FilterTransmission(IAtomServices atomServices)
    {
        this.atomServices = atomServices;
    }

    /// <summary>
    /// The transmission of a foil of the element with the density (g/cm³) and thickness (mm) at the wavelength (Å).
    /// </summary>
    public double Transmission(string symbol, double density, double thicknessMm, double lambda)
        => System.Math.Exp(-MassAttenuation(symbol, lambda) * density * thicknessMm / 10);

    /// <summary>
    /// The mass attenuation (cm²/g) of the element at the wavelength (Å), NaN without absorption data.
    /// </summary>
    public double MassAttenuation(string symbol, double lambda)
    {
        AtomicWeightInfo element = AtomicWeight.AtomicInfos.FirstOrDefault(a => string.Equals(a.Symbol, symbol, StringComparison.OrdinalIgnoreCase));
        if (element == null)
            return double.NaN;
        var atomInfo = new AtomInfo(element.AtomicNumber, element.Symbol);
        if (!atomServices.SetAbsorption(atomInfo, HC / lambda).Success)
            return double.NaN;
        return atomInfo.Abs;
    }

    /// <summary>
    /// The K edge of the element and the transmission of the foil on each side of it, null when the element has no
    /// tabulated K edge.
    /// </summary>
    public FilterKEdge? KEdge(string symbol, double density, double thicknessMm)
    {
        if (atomServices.GetKEdge(symbol) is not AbsorptionEdge edge)
            return null;
        double areaDensity = density * thicknessMm / 10;
        return new FilterKEdge(edge.EnergyEv, HC / edge.EnergyEv,
            System.Math.Exp(-edge.MassAttenuationBelow * areaDensity),
            System.Math.Exp(-edge.MassAttenuationAbove * areaDensity));
    }
}
