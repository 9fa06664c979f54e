using System;

namespace Pelrenia.Agent.Plotting;

/// <summary>
/// A raster of 24-bit pixels, rows from the top, with the drawing the plots use. Pixels outside the canvas or
/// the clip rectangle are not drawn.
/// </summary>
public sealed class Rgb24Canvas
{
    private PixelRect clip;

    public Rgb24Canvas(int width, int height, Rgb background)
    {
        Width = width;
        Height = height;
        Pixels = new byte[width * height * 3];
        for (int i = 0; i < Pixels.Length; i += 3)
        {
            Pixels[i] = background.R;
            Pixels[i + 1] = background.G;
            Pixels[i + 2] = background.B;
        }
        ResetClip();
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>R, G, B of each pixel, row after row.</summary>
    public byte[] Pixels { get; }

    public void SetClip(PixelRect rect) => clip = rect;

    public void ResetClip() => clip = new PixelRect(0, 0, Width, Height);

    public void SetPixel(int x, int y, Rgb color)
    {
        if (x < clip.Left || x > clip.Right || y < clip.Top || y > clip.Bottom || x < 0 || y < 0 || x >= Width || y >= Height)
            return;
        int i = (y * Width + x) * 3;
        Pixels[i] = color.R;
        Pixels[i + 1] = color.G;
        Pixels[i + 2] = color.B;
    }

    /// <summary>A line between two fractional pixel positions, one pixel per step along the longer axis.</summary>
    public void DrawLine(double x0, double y0, double x1, double y1, Rgb color)
    {
        if (!double.IsFinite(x0) || !double.IsFinite(y0) || !double.IsFinite(x1) || !double.IsFinite(y1))
            return;
        double steps = System.Math.Ceiling(System.Math.Max(System.Math.Abs(x1 - x0), System.Math.Abs(y1 - y0)));
        if (steps > 100000)
            return;
        for (int i = 0; i <= steps; i++)
        {
            double t = steps == 0 ? 0 : i / steps;
            SetPixel((int)System.Math.Round(x0 + t * (x1 - x0)), (int)System.Math.Round(y0 + t * (y1 - y0)), color);
        }
    }

    public void DrawHorizontalLine(int x0, int x1, int y, Rgb color)
    {
        for (int x = System.Math.Min(x0, x1); x <= System.Math.Max(x0, x1); x++)
            SetPixel(x, y, color);
    }

    public void DrawVerticalLine(int x, int y0, int y1, Rgb color)
    {
        for (int y = System.Math.Min(y0, y1); y <= System.Math.Max(y0, y1); y++)
            SetPixel(x, y, color);
    }

    /// <summary>The outline of the rectangle.</summary>
    public void DrawRectangle(PixelRect rect, Rgb color)
    {
        DrawHorizontalLine(rect.Left, rect.Right, rect.Top, color);
        DrawHorizontalLine(rect.Left, rect.Right, rect.Bottom, color);
        DrawVerticalLine(rect.Left, rect.Top, rect.Bottom, color);
        DrawVerticalLine(rect.Right, rect.Top, rect.Bottom, color);
    }

    /// <summary>Text in the 5x7 bitmap font, each font pixel a square of <paramref name="scale"/> pixels; (x, y) is the top left.</summary>
    public void DrawText(int x, int y, string text, Rgb color, int scale = 1)
    {
        foreach (char c in text ?? string.Empty)
        {
            ReadOnlySpan<byte> glyph = BitmapFont5x7.GetGlyph(c);
            for (int column = 0; column < BitmapFont5x7.GlyphWidth; column++)
                for (int row = 0; row < BitmapFont5x7.GlyphHeight; row++)
                    if ((glyph[column] >> row & 1) != 0)
                        for (int dx = 0; dx < scale; dx++)
                            for (int dy = 0; dy < scale; dy++)
                                SetPixel(x + column * scale + dx, y + row * scale + dy, color);
            x += BitmapFont5x7.Advance * scale;
        }
    }
}
