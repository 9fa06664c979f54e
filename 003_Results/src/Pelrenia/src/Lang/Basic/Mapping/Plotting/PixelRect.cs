namespace Pelrenia.Agent.Plotting;

/// <summary>
/// A rectangle of pixels; <see cref="Right"/> and <see cref="Bottom"/> are the last pixels inside it.
/// </summary>
public readonly record struct PixelRect(int Left, int Top, int Width, int Height)
{
    public int Right => Left + Width - 1;

    public int Bottom => Top + Height - 1;

    /// <summary>The rectangle inside the one-pixel border.</summary>
    public PixelRect Inner => new(Left + 1, Top + 1, Width - 2, Height - 2);
}
