/*
 * Draws microstructure plot data onto a fixed 960x720 RGB canvas and returns it encoded as PNG.
 * RenderPng writes a title and a wrapped description. For kind "chart" it then draws one
 * auto-scaled 2D panel. Otherwise it draws an oblique wireframe box of the surface plus one square
 * panel per plane projection, each placed in the next of three fixed areas. Project and BoxPanel
 * share the same oblique projection constants, so projected surface curves line up with the drawn
 * box.
 */
using Pelrenia.Agent.Plotting;
using System.Globalization;

namespace Pelrenia.Results.Microstructure;

public sealed class MicrostructurePlotRenderer : IMicrostructurePlotRenderer
{
    /// <summary>
    /// Panel picks colors by curve index modulo four; BoxPanel draws every surface curve in the
    /// first color.
    /// </summary>
    private static readonly Rgb[] Colors = { new(28, 98, 180), new(207, 64, 42), new(24, 139, 88), new(138, 71, 170) };
    private readonly IPngEncoder encoder;
    public MicrostructurePlotRenderer(IPngEncoder? encoder = null) => this.encoder = encoder ?? new PngEncoder();
    public int Width => 960; public int Height => 720;
    public byte[] RenderPng(MicrostructurePlotData data)
    {
        var c = new Rgb24Canvas(Width, Height, Rgb.White);
        Text(c, 20, 16, data.Item.Phase + ": " + data.Item.Label, 2, 76);
        Wrapped(c, 20, 43, data.Description, 150);
        // Panel height loses 12 px per curve and per note (notes capped at 3), leaving room for
        // legend lines below; e.g. 4 curves and 5 notes give min(470, 540 - 7*12) = 456.
        if (data.Item.Kind == "chart") Panel(c, new PixelRect(95, 120, 820, System.Math.Min(470, 540 - (data.Curves.Length + System.Math.Min(data.Notes.Length, 3)) * 12)),
            data.Curves, data.XAxisLabel, data.YAxisLabel, data.Markers, highlightFirst: data.HighlightFirstCurve, notes: data.Notes);
        else
        {
            // The wireframe is made of each surface row projected as one curve, followed by one
            // curve per column index.
            var all = new List<MicrostructureCurve>();
            foreach (var points in data.Surface) all.Add(Project(points));
            var n = data.Surface.Select(r => r.Length).DefaultIfEmpty(0).Max();
            // Column j takes the j-th point of every row long enough to have one, so ragged rows
            // give shorter columns; n is 0 for an empty surface.
            for (var j = 0; j < n; j++) all.Add(Project(data.Surface.Where(r => r.Length > j).Select(r => r[j])));
            BoxPanel(c, new(90, 140, 345, 190), all.ToArray(), data);
            var areas = new[] { new PixelRect(565, 140, 345, 190), new PixelRect(90, 430, 345, 190), new PixelRect(565, 430, 345, 190) };
            for (var i = 0; i < data.PlaneProjections.Length; i++)
            {
                var p = data.PlaneProjections[i];
                var sign = p.PositiveSide is true ? "+" : p.PositiveSide is false ? "-" : "+/-";
                // The panels are drawn symmetric with data.AxisLimit as the bound, so when
                // AxisLimit is positive all plane panels share the same square scale.
                Panel(c, areas[i], p.Levels.SelectMany(l => l.Segments).ToArray(),
                    Results3DScale.AxisTitle("x " + Axis(p.AxisXLattice), data.Unit),
                    Results3DScale.AxisTitle("y " + Axis(p.AxisYLattice), data.Unit),
                    Array.Empty<ResultsChartMarker>(), "HKL " + Axis(p.HKL) + " " + sign + "; " + p.Levels.Length + " levels", true, data.AxisLimit);
            }
        }
        if (data.SurfaceArgument is { } argument) Text(c, 20, 665, data.Item.SurfaceArgumentLabel + " = " + argument.ToString("G6", CultureInfo.InvariantCulture), 1, 150);
        if (data.NonFinitePoints > 0) Text(c, 20, 685, $"Omitted non-finite points: {data.NonFinitePoints}", 1, 150);
        return encoder.Encode(c);
    }
    /// <summary>
    /// Formats a vector such as {1, 0, -1} as "[1 0 -1]" using invariant G4.
    /// </summary>
    private static string Axis(double[] values) => "[" + string.Join(" ", values.Select(v => v.ToString("G4", CultureInfo.InvariantCulture))) + "]";
    /// <summary>
    /// Oblique projection in data units, matching P in BoxPanel; e.g. point (1, 1, 0) maps to (1 -
    /// 0.6, 0 + 0.35) = (0.4, 0.35). BoxPanel applies the pixel scale later.
    /// </summary>
    private static MicrostructureCurve Project(IEnumerable<MicrostructureSurfacePoint> points)
    {
        var rows = points.ToArray();
        const double OX = 0.6, OZ = 0.35;
        return new("", rows.Select(v => v.X - OX * v.Y).ToArray(), rows.Select(v => v.Z + OZ * v.Y).ToArray());
    }
    private static void BoxPanel(Rgb24Canvas c, PixelRect area, MicrostructureCurve[] curves, MicrostructurePlotData data)
    {
        const double OX = 0.6, OZ = 0.35;
        // A non-positive limit becomes 1, and a non-positive step becomes the bound, which gives a
        // single tick on each side of zero.
        var bound = data.AxisLimit > 0 ? data.AxisLimit : 1; var step = data.AxisStep > 0 ? data.AxisStep : bound;
        // Half-extents of the projected cube: x spans bound plus 0.6*bound, and z spans bound plus
        // 0.35*bound.
        var a = 1.6 * bound; var h = 1.35 * bound;
        // Fits both extents into the area; for bound 1 this is min(345/3.2, 190/2.7) ≈ 70.4 px per
        // unit.
        var scale = System.Math.Min(area.Width / (2 * a), area.Height / (2 * h));
        var cx = area.Left + area.Width / 2.0; var cy = area.Top + area.Height / 2.0;
        (double X, double Y) P(double x, double y, double z) => (cx + (x - OX * y) * scale, cy - (z + OZ * y) * scale);
        void PL(double x0, double y0, double z0, double x1, double y1, double z1, Rgb color) { var p = P(x0, y0, z0); var q = P(x1, y1, z1); c.DrawLine(p.X, p.Y, q.X, q.Y, color); }
        // For each of the four sign pairs, one edge parallel to each axis is drawn, giving the
        // cube's 12 edges; the loop variables serve as the two fixed coordinates in all three
        // calls.
        foreach (var y in new[] { -bound, bound }) foreach (var z in new[] { -bound, bound })
        {
            PL(-bound, y, z, bound, y, z, new Rgb(150, 150, 150));
            PL(y, -bound, z, y, bound, z, new Rgb(150, 150, 150));
            PL(y, z, -bound, y, z, bound, new Rgb(150, 150, 150));
        }
        c.SetClip(area.Inner);
        foreach (var v in curves)
            for (var i = 1; i < v.X.Length; i++) c.DrawLine(cx + v.X[i - 1] * scale, cy - v.Y[i - 1] * scale, cx + v.X[i] * scale, cy - v.Y[i] * scale, Colors[0]);
        c.ResetClip();
        // For example, bound 1 with step 0.25 gives ticks at i = -4..4; only even i get labels.
        var ticks = (int)System.Math.Round(bound / step);
        for (var i = -ticks; i <= ticks; i++) { var t = i * step; var label = Tick(t, step);
            // Ticks sit on three outer edges: x along y = z = -bound, y along x = bound, and z
            // along x = y = -bound.
            var q = P(t, -bound, -bound); c.DrawVerticalLine((int)q.X, (int)q.Y, (int)q.Y + 4, Rgb.Black); if (i % 2 == 0) Text(c, (int)q.X - 10, (int)q.Y + 7, label, 1, 9);
            var r = P(bound, t, -bound); c.DrawHorizontalLine((int)r.X, (int)r.X + 4, (int)r.Y, Rgb.Black); if (i % 2 == 0) Text(c, (int)r.X + 7, (int)r.Y - 3, label, 1, 9);
            // z labels are right-aligned to the tick using about 6 px per character, with the
            // length capped at 9.
            var s = P(-bound, -bound, t); c.DrawHorizontalLine((int)s.X - 4, (int)s.X, (int)s.Y, Rgb.Black); if (i % 2 == 0) Text(c, (int)s.X - 6 - 6 * System.Math.Min(label.Length, 9), (int)s.Y - 3, label, 1, 9); }
        var xAxis = P(0, -bound, -bound); Text(c, (int)xAxis.X - 20, (int)xAxis.Y + 18, Results3DScale.AxisTitle("x", data.Unit), 1, 20);
        var yAxis = P(bound, 0, -bound); Text(c, (int)yAxis.X + 40, (int)yAxis.Y, Results3DScale.AxisTitle("y", data.Unit), 1, 20);
        var zAxis = P(-bound, -bound, bound); Text(c, (int)zAxis.X - 30, (int)zAxis.Y - 12, Results3DScale.AxisTitle("z", data.Unit), 1, 20);
        // When Quantity is empty, the title shows only the box extent.
        var title = data.Quantity.Length == 0 ? "" : Results3DScale.AxisTitle(data.Quantity, data.Unit) + "; ";
        Text(c, area.Left, area.Top - 30, title + "box +/-" + Tick(bound, step), 1, 150);
    }
    private static void Panel(Rgb24Canvas c, PixelRect area, MicrostructureCurve[] curves, string xLabel, string yLabel,
        ResultsChartMarker[] markers, string title = "", bool symmetric = false, double bound = 0, bool highlightFirst = false, string[]? notes = null)
    {
        // The square side is the smaller dimension, centered horizontally and kept top-aligned.
        if (symmetric) { var sq = System.Math.Min(area.Width, area.Height); area = new(area.Left + (area.Width - sq) / 2, area.Top, sq, sq); }
        // Non-finite values are ignored when computing ranges; with no finite x or y the panel
        // draws nothing, not even its frame.
        var xs = curves.SelectMany(v => v.X).Where(double.IsFinite).ToArray(); var ys = curves.SelectMany(v => v.Y).Where(double.IsFinite).ToArray();
        if (xs.Length == 0 || ys.Length == 0) return;
        var minX = xs.Min(); var maxX = xs.Max(); var minY = ys.Min(); var maxY = ys.Max();
        // When no bound is given, it is taken from the largest absolute coordinate, and 0 becomes
        // 1 so the range is never empty.
        if (symmetric) { if (bound <= 0) bound = System.Math.Max(System.Math.Max(System.Math.Abs(minX), System.Math.Abs(maxX)), System.Math.Max(System.Math.Abs(minY), System.Math.Abs(maxY))); if (bound == 0) bound = 1; minX = minY = -bound; maxX = maxY = bound; }
        // Degenerate ranges are widened. y grows by 10% of |minY| with a 1e-9 floor, so a constant
        // 5 becomes 4.5..5.5.
        if (maxX <= minX) { minX -= 1; maxX += 1; }
        if (maxY <= minY) { var p = System.Math.Max(System.Math.Abs(minY) * .1, 1e-9); minY -= p; maxY += p; }
        var tx = NiceTicks.Compute(minX, maxX, 5); var ty = NiceTicks.Compute(minY, maxY, 5);
        var ax = new AxisMap(tx.Start, tx.End, area.Left, area.Width, false); var ay = new AxisMap(ty.Start, ty.End, area.Top, area.Height, true);
        var grid = new Rgb(226, 230, 234);
        for (var i = 0; i < tx.Count; i++) { var p = (int)ax.ToPixel(tx[i]); c.DrawVerticalLine(p, area.Top, area.Bottom, grid); Text(c, p - 12, area.Bottom + 9, Tick(tx[i], tx.Step), 1, 13); }
        for (var i = 0; i < ty.Count; i++) { var p = (int)ay.ToPixel(ty[i]); c.DrawHorizontalLine(area.Left, area.Right, p, grid); Text(c, area.Left - 76, p - 3, Tick(ty[i], ty.Step), 1, 12); }
        c.DrawRectangle(area, Rgb.Black); Text(c, area.Left, area.Top - 30, title, 1, 150); Text(c, area.Left, area.Top - 15, yLabel, 1, area.Width / 6); Text(c, area.Left, area.Bottom + 26, xLabel, 1, area.Width / 6);
        // Markers outside the tick range are skipped rather than clipped.
        foreach (var mark in markers) if (mark.X >= tx.Start && mark.X <= tx.End) { var p = (int)ax.ToPixel(mark.X); c.DrawVerticalLine(p, area.Top, area.Bottom, new Rgb(140, 140, 140)); Text(c, p + 3, area.Top + 4, mark.Label, 1, 25); }
        c.SetClip(area.Inner);
        for (var i = 0; i < curves.Length; i++)
        {
            var v = curves[i]; var color = Colors[i % Colors.Length];
            for (var j = 1; j < v.X.Length; j++) c.DrawLine(ax.ToPixel(v.X[j - 1]), ay.ToPixel(v.Y[j - 1]), ax.ToPixel(v.X[j]), ay.ToPixel(v.Y[j]), color);
            // The first curve is drawn a second time one pixel lower so it appears thicker.
            if (highlightFirst && i == 0) for (var j = 1; j < v.X.Length; j++) c.DrawLine(ax.ToPixel(v.X[j - 1]), ay.ToPixel(v.Y[j - 1]) + 1, ax.ToPixel(v.X[j]), ay.ToPixel(v.Y[j]) + 1, color);
        }
        c.ResetClip();
        var legendY = area.Bottom + 44;
        // Legend entries appear only when the panel has no title, and only for named curves; the
        // original index keeps each swatch color matching its curve.
        foreach (var (v, i) in curves.Select((v, i) => (v, i)).Where(v => title.Length == 0 && v.v.Name.Length > 0))
        { c.DrawHorizontalLine(area.Left, area.Left + 14, legendY + 3, Colors[i % Colors.Length]); Text(c, area.Left + 20, legendY, v.Name, 1, 100); legendY += 12; }
        // At most three notes are drawn, continuing below the legend.
        foreach (var note in (notes ?? Array.Empty<string>()).Take(3)) { Text(c, area.Left, legendY, note, 1, 130); legendY += 12; }
    }
    /// <summary>
    /// Uses scientific notation for very small steps or |v| ≥ 1e6; e.g. 2500000 becomes "2.5E+6".
    /// </summary>
    private static string Tick(double v, double step) => step < 1e-5 || System.Math.Abs(v) >= 1e6 ? v.ToString("0.##E+0", CultureInfo.InvariantCulture) : NiceTicks.Format(v, step);
    /// <summary>
    /// Null text draws as an empty string. Other text is cut to limit characters, and Å and ² are
    /// replaced with A and 2 before drawing.
    /// </summary>
    private static void Text(Rgb24Canvas c, int x, int y, string text, int s = 1, int limit = 150) => c.DrawText(x, y, text == null ? "" : text[..System.Math.Min(text.Length, limit)].Replace('Å', 'A').Replace('²', '2'), Rgb.Black, s);
    /// <summary>
    /// Splits text into fixed-width chunks, possibly mid-word, and keeps at most four lines; any
    /// remaining text is dropped.
    /// </summary>
    private static void Wrapped(Rgb24Canvas c, int x, int y, string text, int width) { for (int j = 0, i = 0; j < text.Length && i < 4; j += width, i++) Text(c, x, y + i * 12, text.Substring(j, System.Math.Min(width, text.Length - j)), 1, 150); }
}
