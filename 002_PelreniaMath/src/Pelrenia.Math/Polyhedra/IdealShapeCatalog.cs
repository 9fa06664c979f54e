using System.Globalization;
using System.Reflection;

namespace Pelrenia.Math.Polyhedra;

/// <summary>
/// An ideal reference shape for the shape measure.
/// </summary>
/// <param name="Label">The shape's label.</param>
/// <param name="Name">The shape's name.</param>
/// <param name="Symmetry">The shape's symmetry group.</param>
/// <param name="Vertices">The shape's points, in the catalog's stated orientation.</param>
/// <param name="Center">The shape's central point.</param>
/// <param name="Source">Where the shape was taken from — the pin the catalog records.</param>
public sealed record IdealShape(
    string Label,
    string Name,
    string Symmetry,
    double[][] Vertices,
    double[] Center,
    string Source)
{
    /// <summary>The shape's point count.</summary>
    public int VertexCount => Vertices.Length;
}

/// <summary>
/// cosymlib's ideal reference shapes (<c>cosymlib/shape/data/ideal_structures_center.yaml</c>,
/// SHAPE's precomputed shapes), read from an embedded text manifest.
/// </summary>
public sealed class IdealShapeCatalog : IIdealShapeCatalog
{
    /// <summary>The embedded manifest's resource name.</summary>
    public const string ResourceName = "Pelrenia.Math.Polyhedra.IdealShapes.txt";

    /// <summary>The catalog's stated pin.</summary>
    public const string DefaultSource =
        "cosymlib ideal_structures_center.yaml, commit 90533c883e42923645e36f6ba594c7632b0ae7a4 (SHAPE reference shapes)";

    private readonly IdealShape[] shapes;

    /// <summary>
    /// Loads the embedded manifest.
    /// </summary>
    /// <exception cref="FormatException">
    /// The manifest is not a format this reader can load: an unknown line, a malformed shape or
    /// point line, or a shape that is incomplete at its <c>end</c> line.
    /// </exception>
    public IdealShapeCatalog() : this(ReadResource())
    {
    }

    /// <summary>Builds a catalog from manifest text read in some other way.</summary>
    public IdealShapeCatalog(string text)
    {
        // Parse is lazy; materializing here raises any FormatException in the constructor rather
        // than on first use.
        this.shapes = [.. Parse(text)];
    }

    /// <inheritdoc />
    public IReadOnlyList<IdealShape> All => this.shapes;

    /// <inheritdoc />
    public IReadOnlyList<IdealShape> ForVertexCount(int vertexCount)
        => [.. this.shapes.Where(s => s.VertexCount == vertexCount)];

    /// <summary>
    /// A missing resource throws InvalidOperationException, not the FormatException documented for
    /// the constructor.
    /// </summary>
    private static string ReadResource()
    {
        using Stream stream = typeof(IdealShapeCatalog).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded resource {ResourceName} not found.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Parses the manifest text. The outer loop is the format dispatch: an unknown line stops
    /// here rather than being half-read.
    /// </summary>
    internal static IEnumerable<IdealShape> Parse(string text)
    {
        string? label = null;
        string? name = null;
        string? symmetry = null;
        var vertices = new List<double[]>();
        double[]? center = null;

        // Splits on '\n' only; Trim then removes a trailing '\r', so Windows line endings parse
        // the same.
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            // Blank lines and '#' lines may appear anywhere, including inside a shape block.
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }

            if (line.StartsWith("shape ", StringComparison.Ordinal))
            {
                // The text after "shape " must split into exactly three '|' fields (label, name,
                // symmetry), so a field containing '|' is rejected.
                string[] fields = line[6..].Split('|');
                if (fields.Length != 3)
                {
                    throw new FormatException($"Bad shape line: {line}");
                }

                string shapeLabel = fields[0].Trim();
                string shapeName = fields[1].Trim();
                string shapeSymmetry = fields[2].Trim();
                symmetry = shapeSymmetry;
                name = shapeName;
                label = shapeLabel;
                // A new shape line discards points and centre read since the last end, so an
                // unfinished block is replaced, not merged.
                vertices.Clear();
                center = null;
            }
            else if (line.StartsWith("v ", StringComparison.Ordinal))
            {
                // Points are kept in file order, which becomes the shape's vertex order.
                vertices.Add(Point(line));
            }
            else if (line.StartsWith("c ", StringComparison.Ordinal))
            {
                center = Point(line);
            }
            else if (line == "end")
            {
                // Name and symmetry are assigned together with the label, so the null-forgiving
                // uses below hold once the label is set.
                if (label is null || center is null || vertices.Count == 0)
                {
                    throw new FormatException($"Incomplete shape before 'end': {label}");
                }

                yield return new IdealShape(label, name!, symmetry!, [.. vertices], center, DefaultSource);
                label = null;
            }
            else
            {
                throw new FormatException($"Unknown line: {line}");
            }
        }
    }

    private static double[] Point(string line)
    {
        // Runs of spaces are allowed between coordinates. Invariant culture makes '.' the decimal
        // separator regardless of machine settings.
        string[] fields = line[2..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length != 3)
        {
            throw new FormatException($"Bad point line: {line}");
        }

        return
        [
            double.Parse(fields[0], CultureInfo.InvariantCulture),
            double.Parse(fields[1], CultureInfo.InvariantCulture),
            double.Parse(fields[2], CultureInfo.InvariantCulture),
        ];
    }
}
