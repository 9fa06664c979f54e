namespace Pelrenia.Agent.Plotting;

/// <summary>
/// Maps continuous data space onto discrete pixel coordinates along one axis.
/// Value <see cref="Min"/> lands exactly on <see cref="StartPixel"/> and value
/// <see cref="Max"/> lands exactly on the last pixel, so ticks placed at range
/// endpoints coincide with the axis lines.
/// </summary>
public readonly record struct AxisMap(
    double Min,
    double Max,
    int StartPixel,
    int LengthPixels,
    bool Inverted = false)
{
    /// <summary>Converts a data value to a (fractional) pixel coordinate.</summary>
    public double ToPixel(double value)
    {
        // Flipping the fraction before scaling makes Max land on StartPixel and Min on the last
        // pixel.
        double fraction = (value - Min) / (Max - Min);
        if (Inverted)
            fraction = 1.0 - fraction;
        // Scaling by LengthPixels - 1 puts fraction 1 on the last pixel; e.g. Min 0, Max 10,
        // StartPixel 20, LengthPixels 101 maps 5 to 70.
        return StartPixel + fraction * (LengthPixels - 1);
    }

    /// <summary>Data units covered by one pixel along this axis.</summary>
    public double UnitsPerPixel => (Max - Min) / (LengthPixels - 1);
}
