using System;

namespace Pelrenia.Agent.Plotting;

/// <summary>
/// A compact 5x7 bitmap font (ASCII 32-126) for labelling plots without pulling
/// in a font/shaping dependency. Each glyph is five column bytes, leftmost column
/// first, with bit 0 of each byte being the top row.
/// </summary>
public static class BitmapFont5x7
{
    /// <summary>
    /// Each column is one byte with bit 0 at the top, so a glyph can be at most eight rows tall;
    /// this font uses seven.
    /// </summary>
    public const int GlyphWidth = 5;
    public const int GlyphHeight = 7;

    /// <summary>Horizontal advance per character, including one column of spacing.</summary>
    public const int Advance = GlyphWidth + 1;

    /// <summary>
    /// First and Last bound the glyph table, which holds Last - First + 1 = 95 glyphs. Changing
    /// either bound means changing the table to match.
    /// </summary>
    private const char First = ' ';
    private const char Last = '~';

    // 95 glyphs x 5 columns.
    private static ReadOnlySpan<byte> Glyphs => new byte[]
    {
        0, 0, 0, 0, 0, // (space)
        0, 0, 95, 0, 0, 0, 7, 0, 7, 0, // ! "
        20, 127, 20, 127, 20, 36, 42, 127, 42, 18, // # $
        35, 19, 8, 100, 98, 54, 73, 85, 34, 80, // % &
        0, 5, 3, 0, 0, 0, 28, 34, 65, 0, // ' (
        0, 65, 34, 28, 0, 8, 42, 28, 42, 8, // ) *
        8, 8, 62, 8, 8, 0, 80, 48, 0, 0, // + ,
        8, 8, 8, 8, 8, 0, 96, 96, 0, 0, // - .
        32, 16, 8, 4, 2, 62, 81, 73, 69, 62, // / 0
        0, 66, 127, 64, 0, 66, 97, 81, 73, 70, // 1 2
        33, 65, 69, 75, 49, 24, 20, 18, 127, 16, // 3 4
        39, 69, 69, 69, 57, 60, 74, 73, 73, 48, // 5 6
        1, 113, 9, 5, 3, 54, 73, 73, 73, 54, // 7 8
        6, 73, 73, 41, 30, 0, 54, 54, 0, 0, // 9 :
        0, 86, 54, 0, 0, 8, 20, 34, 65, 0, // ; <
        20, 20, 20, 20, 20, 0, 65, 34, 20, 8, // = >
        2, 1, 81, 9, 6, 50, 73, 121, 65, 62, // ? @
        126, 17, 17, 17, 126, 127, 73, 73, 73, 54, // A B
        62, 65, 65, 65, 34, 127, 65, 65, 34, 28, // C D
        127, 73, 73, 73, 65, 127, 9, 9, 9, 1, // E F
        62, 65, 73, 73, 122, 127, 8, 8, 8, 127, // G H
        0, 65, 127, 65, 0, 32, 64, 65, 63, 1, // I J
        127, 8, 20, 34, 65, 127, 64, 64, 64, 64, // K L
        127, 2, 12, 2, 127, 127, 4, 8, 16, 127, // M N
        62, 65, 65, 65, 62, 127, 9, 9, 9, 6, // O P
        62, 65, 81, 33, 94, 127, 9, 25, 41, 70, // Q R
        70, 73, 73, 73, 49, 1, 1, 127, 1, 1, // S T
        63, 64, 64, 64, 63, 31, 32, 64, 32, 31, // U V
        63, 64, 56, 64, 63, 99, 20, 8, 20, 99, // W X
        7, 8, 112, 8, 7, 97, 81, 73, 69, 67, // Y Z
        0, 127, 65, 65, 0, 2, 4, 8, 16, 32, // [ \
        0, 65, 65, 127, 0, 4, 2, 1, 2, 4, // ] ^
        64, 64, 64, 64, 64, 0, 1, 2, 4, 0, // _ `
        32, 84, 84, 84, 120, 127, 72, 68, 68, 56, // a b
        56, 68, 68, 68, 32, 56, 68, 68, 72, 127, // c d
        56, 84, 84, 84, 24, 8, 126, 9, 1, 2, // e f
        12, 82, 82, 82, 62, 127, 8, 4, 4, 120, // g h
        0, 68, 125, 64, 0, 32, 64, 68, 61, 0, // i j
        127, 16, 40, 68, 0, 0, 65, 127, 64, 0, // k l
        124, 4, 24, 4, 120, 124, 8, 4, 4, 120, // m n
        56, 68, 68, 68, 56, 124, 20, 20, 20, 8, // o p
        8, 20, 20, 24, 124, 124, 8, 4, 4, 8, // q r
        72, 84, 84, 84, 32, 4, 63, 68, 64, 32, // s t
        60, 64, 64, 32, 124, 28, 32, 64, 32, 28, // u v
        60, 64, 48, 64, 60, 68, 40, 16, 40, 68, // w x
        12, 80, 80, 80, 60, 68, 100, 84, 76, 68, // y z
        0, 8, 54, 65, 0, 0, 0, 127, 0, 0, // { |
        0, 65, 54, 8, 0, 16, 8, 8, 16, 8, // } ~
    };

    /// <summary>Returns the five column bytes for a character (unsupported chars map to '?').</summary>
    public static ReadOnlySpan<byte> GetGlyph(char c)
    {
        // Control characters and anything beyond ASCII fall back to '?'. '?' lies inside the
        // range, so the slice below always stays within the table.
        if (c < First || c > Last)
            c = '?';

        // The offset is the glyph index times five; e.g. 'A' (65) is index 33, so its bytes are
        // 165 to 169.
        return Glyphs.Slice((c - First) * GlyphWidth, GlyphWidth);
    }

    /// <summary>Pixel width of rendered text at the given integer scale (no trailing spacing).</summary>
    public static int MeasureWidth(string text, int scale = 1)
        => text.Length == 0 ? 0 : (text.Length * Advance - 1) * scale;
}
