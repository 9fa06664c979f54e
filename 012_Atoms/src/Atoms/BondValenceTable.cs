/*
 * Supplies bond-valence parameters R0 and B for a cation–anion pair with given oxidation states. A
 * table holds pairs parsed from IUCr-style CIF text and is cached per file path and write time. A
 * missing or unreadable file yields the shared Embedded table, which holds no pairs of its own.
 * Lookups try the table's pairs first. They then fall back to BreseOKeeffe entries, which give R0
 * for O, F and Cl anions with B fixed at 0.37.
 */
using System.Collections.Concurrent;
using System.Globalization;
namespace Pelrenia.Objects.Atoms;
public sealed class BondValenceTable : IBondValenceTable
{
    /// <summary>
    /// Built with an empty pair dictionary, so its lookups only ever reach the BreseOKeeffe
    /// fallback.
    /// </summary>
    public static BondValenceTable Embedded { get; } = new(new());
    public int UserPairCount => userPairs.Count;
    /// <summary>
    /// Keys hold symbols already passed through BondValenceParameters.Normalize, so lookups must
    /// normalize the same way.
    /// </summary>
    private readonly Dictionary<(string Cation, int CationNox, string Anion, int AnionNox), (double R0, double B)> userPairs;
    BondValenceTable(Dictionary<(string, int, string, int), (double, double)> userPairs) => this.userPairs = userPairs;
    public static string DefaultUserPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Nimloth", "bvparm.cif");
    public static BondValenceTable ForUser() => FromFile(DefaultUserPath);

    /// <summary>
    /// Keyed by full path and last-write time, so editing a file makes the next call parse it again
    /// under a new key.
    /// </summary>
    static readonly ConcurrentDictionary<(string Path, DateTime Time), BondValenceTable> fileCache = new();
    public static BondValenceTable FromFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return Embedded;
        try
        {
            if (!File.Exists(path))
                return Embedded;
            var full = Path.GetFullPath(path);
            var time = File.GetLastWriteTimeUtc(full);
            // GetOrAdd may run the factory more than once under contention, but keeps one table
            // per key.
            return fileCache.GetOrAdd((full, time), key => FromIucrCif(File.ReadAllText(key.Path)));
        }
        catch (IOException) { return Embedded; }
        catch (UnauthorizedAccessException) { return Embedded; }
    }
    public static BondValenceTable FromIucrCif(string text)
    {
        var pairs = new Dictionary<(string, int, string, int), (double R0, double B)>();
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var tags = new List<string>();
        var inLoop = false;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // Each loop_ starts a new tag list, and tags outside a loop are ignored. Later rows
            // are read against that list until the next loop_.
            if (line.StartsWith("loop_", StringComparison.Ordinal))
            {
                tags.Clear();
                inLoop = true;
                continue;
            }
            if (line.StartsWith('_'))
            {
                if (inLoop) tags.Add(line.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)[0]);
                continue;
            }

            var a1 = tags.IndexOf("_valence_param_atom_1");
            var v1 = tags.IndexOf("_valence_param_atom_1_valence");
            var a2 = tags.IndexOf("_valence_param_atom_2");
            var v2 = tags.IndexOf("_valence_param_atom_2_valence");
            var ro = tags.IndexOf("_valence_param_Ro");
            var b = tags.IndexOf("_valence_param_B");
            // A row counts only inside a loop whose tags include all six valence_param columns;
            // rows of other loops are skipped.
            if (!inLoop || a1 < 0 || v1 < 0 || a2 < 0 || v2 < 0 || ro < 0 || b < 0) continue;
            // Fields are split on whitespace, so each row must sit on one line with at least one
            // field per tag.
            var fields = line.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < tags.Count) continue;
            if (!int.TryParse(fields[v1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var cationNox) ||
                !int.TryParse(fields[v2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var anionNox) ||
                !double.TryParse(StripEsd(fields[ro]), NumberStyles.Float, CultureInfo.InvariantCulture, out var r0) ||
                !double.TryParse(StripEsd(fields[b]), NumberStyles.Float, CultureInfo.InvariantCulture, out var bondB))
                continue;
            // TryAdd keeps the first row for a key and drops later duplicates.
            pairs.TryAdd((BondValenceParameters.Normalize(fields[a1]), cationNox, BondValenceParameters.Normalize(fields[a2]), anionNox), (r0, bondB));
        }
        return new BondValenceTable(pairs);
    }

    public bool TryGet(string cation, int cationNox, string anion, int anionNox, out double r0, out double b)
    {
        var c = BondValenceParameters.Normalize(cation);
        var a = BondValenceParameters.Normalize(anion);
        if (userPairs.TryGetValue((c, cationNox, a, anionNox), out var user))
        {
            r0 = user.R0; b = user.B; return true;
        }
        // Fallback results always carry B = 0.37, and zero or negative cation states have no
        // fallback.
        b = 0.37;
        r0 = double.NaN;
        if (cationNox <= 0) return false;
        foreach (var e in BondValenceParameters.BreseOKeeffe)
        {
            // Stops at the first entry with matching element and state. If that entry has no value
            // for the anion, the result is false and later entries are not checked.
            if (e.Nox != cationNox || !string.Equals(e.Element, c, StringComparison.Ordinal)) continue;
            r0 = a switch
            {
                "O" when anionNox == -2 => e.RO,
                "F" when anionNox == -1 => e.RF,
                "Cl" when anionNox == -1 => e.RCl,
                _ => double.NaN,
            };
            return double.IsFinite(r0);
        }
        return false;
    }

    public bool TryGetMostPermissive(string cation, string anion, out double r0, out double b)
    {
        var c = BondValenceParameters.Normalize(cation);
        var a = BondValenceParameters.Normalize(anion);
        // ln(0.04) ≈ -3.219, so required = R0 - B·ln(0.04) is the distance at which exp((R0 -
        // R)/B) falls to 0.04. For R0 = 1.6 and B = 0.37 that is about 2.791.
        var threshold = System.Math.Log(0.04);
        var worst = double.NegativeInfinity;
        r0 = double.NaN;
        b = 0.37;
        foreach (var ((cation2, nox, anion2, anionNox), (userR0, userB)) in userPairs)
        {
            // A user pair needs a positive cation state and a negative anion state, but otherwise
            // any states qualify; the largest required distance wins.
            if (nox <= 0 || anionNox >= 0 || !string.Equals(cation2, c, StringComparison.Ordinal) || !string.Equals(anion2, a, StringComparison.Ordinal)) continue;
            var required = userR0 - userB * threshold;
            // The strict comparison keeps the earlier candidate on ties, so a user pair beats an
            // equal fallback entry.
            if (required <= worst) continue;
            worst = required;
            r0 = userR0;
            b = userB;
        }
        foreach (var e in BondValenceParameters.BreseOKeeffe)
        {
            if (!string.Equals(e.Element, c, StringComparison.Ordinal)) continue;
            var brse = a switch { "O" => e.RO, "F" => e.RF, "Cl" => e.RCl, _ => double.NaN };
            if (!double.IsFinite(brse)) continue;
            var required = brse - 0.37 * threshold;
            if (required <= worst) continue;
            worst = required;
            r0 = brse;
            b = 0.37;
        }
        return double.IsFinite(r0);
    }
    /// <summary>
    /// Drops an uncertainty suffix, so "1.624(5)" becomes "1.624".
    /// </summary>
    static string StripEsd(string value) => value.IndexOf('(') is var index and >= 0 ? value[..index] : value;
}
