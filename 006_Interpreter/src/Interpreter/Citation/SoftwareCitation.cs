/*
 * Turns a JSON description of one release (a version, a date and two programs) into citation text
 * in several formats. Read parses and checks the JSON into a CitationRecord and throws
 * InvalidDataException for any missing, empty or badly formed field, while TryRead turns the
 * expected failures into null. Generate passes the record to one builder per format, and each
 * builder emits an entry for the first program and then the second. Write saves the record back as
 * JSON next to those files. WithRelease changes only the version and date, so a release can read
 * the record, replace the release and write it again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace Pelrenia.Citation
{
    /// <summary>
    /// Reads the release's <c>citation.json</c> and produces the plain-text
    /// citation files from it: BibLaTeX, BibTeX, RIS and EndNote XML, and
    /// the APA string.
    /// </summary>
    /// <remarks>
    /// The files hold the year of the release recorded in the JSON, e.g.
    /// "Nimloth (2026). ... (Version 26.10.3.0) ...". Write() overwrites
    /// <c>citation.json</c> and the files each time it is called.
    /// </remarks>
    public sealed class SoftwareCitation : ISoftwareCitation
    {
        public const string FolderName = "Citation";
        public const string JsonFileName = "citation.json";

        public const string BibLaTeXFileName = "nimloth_reference.bib";
        public const string BibTeXFileName = "nimloth_reference_bibtex.bib";
        public const string RisFileName = "nimloth_reference.ris";
        public const string EndNoteFileName = "nimloth_reference.xml";

        /// <summary>
        /// Generate gives both the BibLaTeX and the BibTeX file this content type.
        /// </summary>
        public const string BibTeXContentType = "application/x-bibtex";
        public const string RisContentType = "application/x-research-info-systems";
        public const string XmlContentType = "application/xml";

        // UTF-8 without a byte order mark.
        private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

        /// <summary>
        /// Lf ends the lines of the JSON, BibLaTeX, BibTeX and XML output, and CrLf is used only
        /// for RIS.
        /// </summary>
        private const string Lf = "\n";
        private const string CrLf = "\r\n";

        /// <inheritdoc />
        public CitationRecord Read(string folder)
        {
            // The file is read outside the try, so a missing file or denied access reaches the
            // caller as the IO exception itself, not as InvalidDataException; TryRead catches both
            // kinds.
            string path = Path.Combine(folder, JsonFileName);
            byte[] bytes = File.ReadAllBytes(path);
            try
            {
                // The document is disposed when the block ends, which is safe because every value
                // is copied into strings and a DateOnly before the return.
                using var document = JsonDocument.Parse(bytes);
                JsonElement root = document.RootElement;

                string version = RequiredString(root, "version");

                string dateText = RequiredString(root, "date");
                // An exact invariant format with no style flags rejects a single-digit month or
                // day and any surrounding spaces.
                if (!DateOnly.TryParseExact(dateText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly date))
                    throw new InvalidDataException("citation.json: \"date\" must be yyyy-MM-dd, found \"" + dateText + "\".");

                // "programs" must be an object keyed by program name; an array or any other kind
                // is rejected like a missing key.
                if (!root.TryGetProperty("programs", out JsonElement programs) || programs.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException("citation.json: \"programs\" is missing.");

                // Only the two fixed keys are read and other keys are ignored, but both must be
                // present.
                return new CitationRecord(
                    version,
                    date,
                    ReadProgram(programs, "nimloth"),
                    ReadProgram(programs, "pelrenia"));
            }
            catch (JsonException error)
            {
                // Only parse errors are wrapped here; the InvalidDataException thrown by the
                // checks above passes through this catch unchanged.
                throw new InvalidDataException("citation.json is not valid JSON.", error);
            }
        }

        /// <inheritdoc />
        public CitationRecord TryRead(string folder)
        {
            try
            {
                return Read(folder);
            }
            catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
            {
                return null;
            }
        }

        /// <inheritdoc />
        public string Apa(CitationRecord record, CitationProgram program, bool html = false)
        {
            // Only the year of the release date appears in the APA string.
            string year = record.Date.Year.ToString(CultureInfo.InvariantCulture);
            // The plain form inserts the fields without any escaping.
            if (!html)
                return $"{program.AuthorShort} ({year}). {program.Title} (Version {record.Version}) [Computer software]. {program.Url}";

            // Every field is escaped, including the version. The URL is placed inside a
            // double-quoted href, which is why Html also escapes the quote character.
            return $"{Html(program.AuthorShort)} ({year}). <em>{Html(program.Title)}</em> (Version {Html(record.Version)}) " +
                $"[Computer software]. <a href=\"{Html(program.Url)}\">{Html(program.Url)}</a>";
        }

        /// <inheritdoc />
        public IReadOnlyList<CitationFile> Generate(CitationRecord record) =>
            [
                new CitationFile(BibLaTeXFileName, BibLaTeX(record), BibTeXContentType),
                new CitationFile(BibTeXFileName, BibTeX(record), BibTeXContentType),
                new CitationFile(RisFileName, Ris(record), RisContentType),
                new CitationFile(EndNoteFileName, EndNote(record), XmlContentType),
            ];

        /// <inheritdoc />
        public CitationRecord WithRelease(CitationRecord record, string version, DateOnly date) => record with { Version = version, Date = date };

        /// <inheritdoc />
        public IReadOnlyList<string> Write(string folder, CitationRecord record)
        {
            // This has no effect if the folder already exists, so Write can run again over an
            // earlier release.
            Directory.CreateDirectory(folder);

            // Five paths: the JSON file followed by the four files from Generate, in that order.
            var paths = new List<string>(capacity: 5);

            string jsonPath = Path.Combine(folder, JsonFileName);
            // The JSON is written first, so the returned list starts with it; existing files are
            // overwritten.
            File.WriteAllBytes(jsonPath, Json(record));
            paths.Add(jsonPath);

            foreach (CitationFile file in Generate(record))
            {
                string path = Path.Combine(folder, file.Name);
                // Each file's text is encoded as UTF-8 without a byte order mark, matching the
                // JSON file.
                File.WriteAllBytes(path, Utf8NoBom.GetBytes(file.Content));
                paths.Add(path);
            }
            return paths;
        }

        /// <summary>
        /// Rejects a property that is absent, not a JSON string (a number or null, for example), or
        /// only whitespace, so callers always receive non-blank text.
        /// </summary>
        private static string RequiredString(JsonElement element, string name)
        {
            if (!element.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
                throw new InvalidDataException("citation.json: \"" + name + "\" is missing.");

            string text = value.GetString();
            if (string.IsNullOrWhiteSpace(text))
                throw new InvalidDataException("citation.json: \"" + name + "\" is empty.");

            return text;
        }

        /// <summary>
        /// All five fields are required, and the first failing one ends the read with its own
        /// message.
        /// </summary>
        private static CitationProgram ReadProgram(JsonElement programs, string key)
        {
            if (!programs.TryGetProperty(key, out JsonElement program) || program.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("citation.json: program \"" + key + "\" is missing.");

            return new CitationProgram(
                RequiredString(program, "title"),
                RequiredString(program, "authorLong"),
                RequiredString(program, "authorShort"),
                RequiredString(program, "url"),
                RequiredString(program, "abstract"));
        }

        /// <summary>
        /// Writes the same keys that Read expects, so a record written here reads back unchanged.
        /// </summary>
        private static byte[] Json(CitationRecord record)
        {
            // Two-space indentation and a newline at the end of the file. The
            // default encoder would escape the apostrophes in the abstracts
            // as \u0027.
            var options = new JsonWriterOptions
            {
                Indented = true,
                IndentSize = 2,
                NewLine = Lf,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };

            using var stream = new MemoryStream();
            // The inner using disposes the writer, which flushes its buffered JSON into the stream
            // before the final newline is appended; without this scope the newline could land
            // ahead of the JSON.
            using (var writer = new Utf8JsonWriter(stream, options))
            {
                writer.WriteStartObject();
                writer.WriteString("version", record.Version);
                writer.WriteString("date", record.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

                writer.WriteStartObject("programs");
                WriteProgram(writer, "nimloth", record.Nimloth);
                WriteProgram(writer, "pelrenia", record.Pelrenia);
                writer.WriteEndObject();

                writer.WriteEndObject();
            }

            stream.Write(Utf8NoBom.GetBytes(Lf));
            return stream.ToArray();
        }

        private static void WriteProgram(Utf8JsonWriter writer, string key, CitationProgram program)
        {
            writer.WriteStartObject(key);
            writer.WriteString("title", program.Title);
            writer.WriteString("authorLong", program.AuthorLong);
            writer.WriteString("authorShort", program.AuthorShort);
            writer.WriteString("url", program.Url);
            writer.WriteString("abstract", program.Abstract);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Each entry ends with Lf, so joining the two with another Lf leaves one blank line
        /// between them.
        /// </summary>
        private static string BibLaTeX(CitationRecord record) =>
            BibEntry(record, record.Nimloth, classic: false) + Lf +
            BibEntry(record, record.Pelrenia, classic: false);

        private static string BibTeX(CitationRecord record) =>
            BibEntry(record, record.Nimloth, classic: true) + Lf +
            BibEntry(record, record.Pelrenia, classic: true);

        /// <summary>
        /// The key is "selsarix_", then the title in lower case, then "_" and the year, so a
        /// program titled Pelrenia gets a key starting with selsarix_pelrenia_.
        /// </summary>
        private static string BibEntry(CitationRecord record, CitationProgram program, bool classic)
        {
            string year = record.Date.Year.ToString(CultureInfo.InvariantCulture);
            // The month is the bare number with no leading zero.
            string month = record.Date.Month.ToString(CultureInfo.InvariantCulture);
            string key = "selsarix_" + program.Title.ToLowerInvariant() + "_" + year;

            var sb = new StringBuilder();
            // The classic form uses @misc, because plain BibTeX has no software entry type.
            sb.Append(classic ? "@misc{" : "@software{").Append(key).Append(',').Append(Lf);
            // Bib escapes the backslash first, so the backslashes added later for braces are not
            // turned into \textbackslash. The braces of the inserted \textbackslash{} are then
            // escaped too, and the last Replace restores them: a\b becomes a\textbackslash{}b,
            // then a\textbackslash\{\}b, then a\textbackslash{}b again.
            sb.Append("  author  = {").Append(Bib(program.AuthorLong)).Append("},").Append(Lf);
            sb.Append("  title   = {").Append(Bib(program.Title)).Append("},").Append(Lf);
            // Plain BibTeX has no version field, so the version goes into howpublished as text.
            if (classic)
                sb.Append("  howpublished = {Version ").Append(Bib(record.Version)).Append("},").Append(Lf);
            else
                sb.Append("  version = {").Append(Bib(record.Version)).Append("},").Append(Lf);
            sb.Append("  year    = {").Append(year).Append("},").Append(Lf);
            sb.Append("  month   = {").Append(month).Append("},").Append(Lf);
            sb.Append("  url     = {").Append(Bib(program.Url)).Append("},").Append(Lf);
            sb.Append("  note    = {Computer software},").Append(Lf);
            // Abstract is the last field, so it has no trailing comma.
            sb.Append("  abstract = {").Append(Bib(program.Abstract)).Append('}').Append(Lf);
            sb.Append('}').Append(Lf);
            return sb.ToString();
        }

        // In a BibTeX field value "\" starts a command and "{" and "}"
        // group, so they are escaped, as is "&".
        private static string Bib(string value) =>
            OneLine(value)
                .Replace("\\", "\\textbackslash{}")
                .Replace("{", "\\{")
                .Replace("}", "\\}")
                .Replace("&", "\\&")
                .Replace("\\textbackslash\\{\\}", "\\textbackslash{}");

        /// <summary>
        /// Each RIS record ends with CrLf, so the extra CrLf puts a blank line between the two
        /// records.
        /// </summary>
        private static string Ris(CitationRecord record) =>
            RisEntry(record, record.Nimloth) + CrLf +
            RisEntry(record, record.Pelrenia);

        private static string RisEntry(CitationRecord record, CitationProgram program)
        {
            var sb = new StringBuilder();
            RisTag(sb, "TY", "COMP"); // Computer program.
            RisTag(sb, "AU", program.AuthorLong);
            RisTag(sb, "TI", program.Title);
            RisTag(sb, "ET", record.Version);
            RisTag(sb, "PY", record.Date.Year.ToString(CultureInfo.InvariantCulture));
            // The slashes are quoted so that they appear literally instead of as the culture's
            // date separator. The value ends with a trailing slash after the day.
            RisTag(sb, "DA", record.Date.ToString("yyyy'/'MM'/'dd'/'", CultureInfo.InvariantCulture));
            RisTag(sb, "UR", program.Url);
            RisTag(sb, "AB", program.Abstract);
            // ER closes the record and takes no value after the separator.
            sb.Append("ER  - ").Append(CrLf);
            return sb.ToString();
        }

        /// <summary>
        /// Every tag is followed by two spaces, a hyphen and a space, and multi-line values are
        /// flattened first so that each tag stays on its own line.
        /// </summary>
        private static void RisTag(StringBuilder sb, string tag, string value) =>
            sb.Append(tag).Append("  - ").Append(OneLine(value)).Append(CrLf);

        private static string EndNote(CitationRecord record)
        {
            var document = new XElement("xml", new XElement("records",
                EndNoteRecord(record, record.Nimloth),
                EndNoteRecord(record, record.Pelrenia)));

            // The declaration is omitted here and written by hand below, because an XmlWriter over
            // a StringWriter would declare utf-16 rather than UTF-8.
            var settings = new XmlWriterSettings
            {
                OmitXmlDeclaration = true,
                Indent = true,
                IndentChars = "  ",
                NewLineChars = Lf,
                NewLineHandling = NewLineHandling.Replace,
            };

            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>").Append(Lf);
            // NewLineHandling.Replace together with NewLineChars keeps every line ending in the
            // XML as Lf.
            using (XmlWriter writer = XmlWriter.Create(
                new StringWriter(sb, CultureInfo.InvariantCulture), settings))
                document.WriteTo(writer);

            // Adds the newline at the end of the file.
            sb.Append(Lf);
            return sb.ToString();
        }

        /// <summary>
        /// Only the abstract is flattened to one line. XElement escapes characters such as &amp;
        /// and &lt; in the other values when the XML is written.
        /// </summary>
        private static XElement EndNoteRecord(CitationRecord record, CitationProgram program) =>
            new("record",
                new XElement("ref-type", new XAttribute("name", "Computer Program"), "9"),
                new XElement("contributors",
                    new XElement("authors",
                        new XElement("author", program.AuthorLong))),
                new XElement("titles", new XElement("title", program.Title)),
                new XElement("edition", record.Version),
                new XElement("dates",
                    new XElement("year", record.Date.Year.ToString(CultureInfo.InvariantCulture)),
                    new XElement("pub-dates",
                        new XElement("date", record.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)))),
                new XElement("abstract", OneLine(program.Abstract)),
                new XElement("urls",
                    new XElement("related-urls",
                        new XElement("url", program.Url))));

        /// <summary>
        /// CrLf is replaced first so that it becomes a single space: a\r\nb gives "a b", not "a
        /// b".
        /// </summary>
        private static string OneLine(string value) => value.Replace(CrLf, " ").Replace('\r', ' ').Replace('\n', ' ');

        // Escapes text for the HTML form of the APA string.
        private static string Html(string value) => value
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;");
    }
}
