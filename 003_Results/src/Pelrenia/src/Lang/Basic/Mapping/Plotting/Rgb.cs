namespace Pelrenia.Agent.Plotting;

/// <summary>A 24-bit colour, one byte per channel.</summary>
public readonly record struct Rgb(byte R, byte G, byte B)
{
    public static Rgb Black => new(0, 0, 0);

    public static Rgb White => new(255, 255, 255);
}
