using System.Text.Json;
using Pelrenia.Objects.Profiles;

namespace Pelrenia.Results;

/// <summary>One analytic curve that is dragged onto the size-distribution plot.</summary>
/// <param name="Label">Written under the curve; when null the request writes Manual 1, Manual 2, ...</param>
/// <param name="Type">Lognormal or Gamma (case-insensitive).</param>
/// <param name="Mean">Mean; in nanometres when Unit is nm, otherwise in Angstrom.</param>
/// <param name="Sd">Standard deviation, same unit as the mean.</param>
/// <param name="Unit">A for Angstrom (the default) or nm.</param>
/// <param name="Weighting">Number, Surface or Volume; null means Number.</param>
/// <param name="GivenAs">Diameter or Radius; null means Diameter.</param>
/// <param name="Direction">Direction of the curve; null for none.</param>
public sealed record SizeOverlayManualCurve(
    string? Label = null,
    string? Type = null,
    double Mean = double.NaN,
    double Sd = double.NaN,
    string? Unit = null,
    string? Weighting = null,
    string? GivenAs = null,
    int[]? Direction = null);

/// <summary>
/// The JSON body of a size-overlay request: which weighting and quantity to draw, the
/// direction, the selected items and files, and the manual curves.
/// </summary>
public sealed record SizeOverlayRequest(
    string? Weighting = null,
    string? Quantity = null,
    int[]? Direction = null,
    string[]? Items = null,
    string[]? Files = null,
    SizeOverlayManualCurve[]? Manual = null)
{
    /// <summary>Parses the request body of the overlay endpoint.</summary>
    /// <exception cref="ArgumentException">The body is not a JSON object of this shape.</exception>
    public static SizeOverlayRequest Parse(string json)
    {
        try {
            // The body "null" deserializes to null rather than throwing, so it is turned into the
            // same ArgumentException as any other wrong shape.
            return JsonSerializer.Deserialize<SizeOverlayRequest>(json, SizeOverlayRequestJson.Default.SizeOverlayRequest)
                ?? throw new ArgumentException("The size overlay must be a JSON object.");
        }
        catch (JsonException exception) {
            // Callers then need to catch only ArgumentException, whether the JSON is malformed or
            // of the wrong shape.
            throw new ArgumentException("The size overlay is not valid JSON: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// The weighting, quantity and direction, resolved against their vocabularies
    /// (<see cref="SizeWeighting"/>, <see cref="SizeQuantity"/>): names match whatever their
    /// capitalization, and anything that is not a defined value fails here, before any data
    /// is read. Omitted fields default to Volume weighting and the cube-root volume.
    /// </summary>
    /// <exception cref="ArgumentException">A field is not one of the values that endpoint accepts.</exception>
    public SizeOverlayOptions ToOptions()
    {
        // These defaults (Volume, cube-root volume) differ from a manual curve's defaults (Number,
        // Diameter).
        SizeWeighting weighting = Weighting is null ? SizeWeighting.Volume : ParseEnum<SizeWeighting>(Weighting, "weighting");
        SizeQuantity quantity = Quantity is null ? SizeQuantity.CubeRootVolume : ParseEnum<SizeQuantity>(Quantity, "quantity");
        return new SizeOverlayOptions(
            weighting,
            quantity,
            Direction?.ToArray(),
            300);
    }

    /// <summary>
    /// The manual curves of the request as distribution sources, with the defaults Number
    /// weighting and Diameter.
    /// </summary>
    /// <exception cref="ArgumentException">A curve does not validate, or a name is unknown.</exception>
    public IReadOnlyList<SizeDistributionSource> ManualSources()
    {
        List<SizeDistributionSource> sources = new();
        // A null Manual array runs the loop zero times, which gives an empty list; that is also
        // why the null-forgiving access below holds.
        for (int index = 0; index < (Manual?.Length ?? 0); index++) {
            SizeOverlayManualCurve curve = Manual![index];
            // Numbering follows the position in the array, so named curves still use up a number:
            // an unnamed third curve is "Manual 3", even if the first two have labels.
            string label = string.IsNullOrWhiteSpace(curve.Label) ? "Manual " + (index + 1) : curve.Label!.Trim();
            Enumerators.EnumeratorProperty type = (curve.Type ?? "Lognormal").Trim().ToLowerInvariant() switch {
                "lognormal" => Enumerators.EnumeratorProperty.DistributionLognormal,
                "gamma" => Enumerators.EnumeratorProperty.DistributionGamma,
                _ => throw new ArgumentException("Manual curve \"" + label + "\": the type is Lognormal or Gamma.")
            };
            // ToLowerInvariant also maps "Å" to "å", so both forms of the symbol are accepted.
            SizeLengthUnit unit = (curve.Unit ?? "A").Trim().ToLowerInvariant() switch {
                "a" or "angstrom" or "å" => SizeLengthUnit.Angstrom,
                "nm" or "nanometer" => SizeLengthUnit.Nanometer,
                _ => throw new ArgumentException("Manual curve \"" + label + "\": the unit is A or nm.")
            };
            SizeWeighting weighting = curve.Weighting is null ? SizeWeighting.Number : ParseEnum<SizeWeighting>(curve.Weighting, "weighting");
            SizeQuantity givenAs = curve.GivenAs is null ? SizeQuantity.Diameter : ParseEnum<SizeQuantity>(curve.GivenAs, "givenAs");
            sources.Add(SizeDistributionSource.FromManual(label, type, curve.Mean, curve.Sd, unit, weighting, givenAs, curve.Direction));
        }
        return sources;
    }

    /// <summary>
    /// The named member of the enum, whatever the capitalization, or an exception naming the
    /// field and every value it accepts.
    /// </summary>
    private static T ParseEnum<T>(string text, string field) where T : struct, Enum
    {
        // TryParse also accepts numeric text such as "7" and comma-joined names, which can give
        // values outside the enum; IsDefined rejects those, so only a declared member gets
        // through.
        if (!Enum.TryParse(text.Trim(), true, out T value) || !Enum.IsDefined(value)) {
            throw new ArgumentException($"The {field} \"{text}\" is not one of: {string.Join(", ", Enum.GetNames<T>())}.");
        }
        return value;
    }
}

/// <summary>
/// Reads the record the size-distribution line carries.
/// </summary>
public static class SizeDistributionText
{
    /// <summary>Every line of a results text that starts with this prefix is one record; the JSON in it is one record object.</summary>
    public const string LinePrefix = "# size-distribution: ";

    /// <summary>The full line for a result text.</summary>
    public static string Line(SizeDistributionRecord record) => LinePrefix + record.ToJsonLine();

    /// <summary>
    /// Every record in a results text, in file order, as sources. A line that does not parse as
    /// a record is still its source (<see cref="SizeDistributionSource.Missing"/> with the
    /// unreadable text as its reason), so the numbering of the sources never shifts when one
    /// line is damaged.
    /// </summary>
    /// <param name="text">The text of a results file.</param>
    /// <param name="fileLabel">
    /// The file's own name: it prefixes every source label, so a request can echo back which
    /// file a source came from.
    /// </param>
    public static IReadOnlyList<SizeDistributionSource> Sources(string text, string fileLabel)
    {
        ArgumentNullException.ThrowIfNull(text);
        List<SizeDistributionSource> sources = new();
        int lineNumber = 0;
        // Splitting on '\n' and trimming '\r' reads both LF and CRLF files.
        foreach (string raw in text.Split('\n')) {
            // Every physical line is counted, not only record lines, so the number in a label is
            // the 1-based line in the file.
            lineNumber++;
            string line = raw.TrimEnd('\r');
            if (!line.StartsWith(LinePrefix, StringComparison.Ordinal)) {
                continue;
            }
            SizeDistributionRecord? record = SizeDistributionRecord.FromJsonLine(line[LinePrefix.Length..]);
            if (record is null) {
                // An unreadable line has no label of its own, so its line number identifies it.
                sources.Add(SizeDistributionSource.Missing(fileLabel + ", line " + lineNumber, "This line is not a readable size distribution.", false));
            }
            else {
                sources.Add(SizeDistributionSource.FromRecord(record, false, fileLabel + ": " + record.Label));
            }
        }
        // A file with no record lines still yields exactly one source, so a selected file never
        // disappears from the result without an explanation.
        if (sources.Count == 0) {
            sources.Add(SizeDistributionSource.Missing(fileLabel, "This file has no size distribution line (# size-distribution:); export it again with this version.", false));
        }
        return sources;
    }
}
