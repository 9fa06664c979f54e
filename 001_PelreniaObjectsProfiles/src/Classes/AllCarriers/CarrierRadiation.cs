using System.Collections.Generic;
using Pelrenia.Objects.Profiles;

namespace Pelrenia.Objects.AllCarriers;

public class CarrierRadiation
{
    /// <summary>
    /// Index 0 is the wavelength that ReorderRadiation copies into Lambda. Index 1 is the weight it
    /// sorts by. Both start at 0.
    /// </summary>
    private double[] radiation = new double[2];
    public double[] Radiation { get => radiation; private set => radiation = value; }

    public double FilterTransmission { get; private set; } = 1;
    public List<ProfileBase> Profiles { get; private set; }

    /// <summary>Updates the cached filter transmission for this source line.</summary>
    public void SetFilterTransmission(double value)
    {
        FilterTransmission = value;
    }

    /// <summary>Points the per-radiation Profiles to a shared profile list.</summary>
    public void SetProfilesRef(List<ProfileBase> value) => Profiles = value;
    public bool IsWhite { get; set; }
}
