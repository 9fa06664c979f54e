/*
 * Turns a Hermann–Mauguin space-group symbol into its full list of SymmetryOperation values. Parse
 * splits off the lattice letter and any ':' setting suffix. It then reads the rest either as
 * space-separated tokens or, for abbreviated symbols, as several competing segmentations, and maps
 * each token to a rotation, screw, mirror or glide element on an axis chosen by the detected
 * crystal system. BuildOperations turns those elements into integer-matrix and
 * fractional-translation generators and closes their rotation parts into a point group, which
 * gives the expected group size (point group order times the number of centering vectors). It
 * closes the full group either from CocycleSolver's generators or from a grid search over origin
 * shifts. A failed reading surfaces as FormatException, which Parse uses to move on to the next
 * segmentation; with lattice R and suffix R the result is finally re-expressed on rhombohedral
 * axes.
 */
namespace Pelrenia.Crystallography;

public static class HermannMauguinParser
{
    /// <summary>
    /// One decoded symbol position. RotationOrder and ScrewSubscript come from the first and second
    /// digit, so "42" gives order 4 and subscript 2, and subscript 0 means no screw. Improper comes
    /// from a leading minus, and Plane from a trailing or lone plane letter. Axis defaults to z,
    /// but BuildFromTokens always overwrites it with the direction of the token's position.
    /// </summary>
    private sealed class DirectionElement {
        public int RotationOrder = 1;   // 1 = mirror/glide-only element
        public bool Improper;
        public char Plane;              // '\0' = none; 'm','a','b','c','n','d','e'
        public int[] Axis = { 0, 0, 1 };
        public int ScrewSubscript;
    }

    /// <summary>
    /// Intermediate result built by BuildFromTokens and consumed by BuildOperations. Lattice is the
    /// uppercased letter from SplitSymbol, Elements omits identity tokens "1", and RhombohedralAxes
    /// asks for the final hexagonal-axes operations to be converted.
    /// </summary>
    private sealed class ParsedSymbol {
        public char Lattice;
        public HermannMauguinParser.System CrystalSystem;
        public bool HasInversion;
        public List<DirectionElement> Elements = new();
        public bool RhombohedralAxes;
    }

    /// <summary>
    /// This nested enum named System hides the System namespace inside the class, which is why Math
    /// is reached through global::System.Math below.
    /// </summary>
    private enum System { Triclinic, Monoclinic, Orthorhombic, Tetragonal, Trigonal, Hexagonal, Cubic }

    /// <summary>
    /// Returns the symmetry operations of a Hermann–Mauguin symbol, generated from the rotation,
    /// screw and glide generators the symbol names together with the lattice centering vectors.
    /// </summary>
    public static SymmetryOperation[] Parse(string hermannMauguin) {
        ArgumentException.ThrowIfNullOrWhiteSpace(hermannMauguin);
        // For "P 1 21/c 1:b" this yields lattice 'P', body "1 21/c 1" and suffix "b"; a space
        // inside the body marks a full symbol whose tokens are taken literally.
        var (lattice, rest, suffix) = SplitSymbol(hermannMauguin);

        // A full symbol gets a single reading and the full origin search right away, so any
        // FormatException goes straight to the caller.
        if (rest.Contains(' ')) {
            var parsedOriginal = BuildFromTokens(lattice, Tokenize(rest), suffix);
            return BuildOperations(parsedOriginal);
        }

        // abbreviated symbol: try each way of reading digit runs as rotations or screw axes
        var candidates = GenerateCandidates(SegmentNoScrew(rest), lattice).ToList();

        // Keeps the most recent failure so the caller sees why the last reading tried was
        // rejected.
        FormatException last = null;
        // The first pass gives every reading the cheap cocycle-only route before any reading
        // reaches the costlier origin search in the second pass.
        foreach (var cand in candidates) {
            try {
                var parsed = BuildFromTokens(lattice, cand, suffix);
                return BuildOperations(parsed, allowSearch: false);
            } catch (FormatException ex) {
                last = ex;
            }
        }
        // retry with the full search allowed if the structural guess was wrong
        foreach (var cand in candidates) {
            try {
                var parsed = BuildFromTokens(lattice, cand, suffix);
                return BuildOperations(parsed, allowSearch: true);
            } catch (FormatException ex) {
                last = ex;
            }
        }
        throw last ?? new FormatException($"Não foi possível interpretar o símbolo HM abreviado '{hermannMauguin}'.");
    }

    // ------------------------------------------------------------------ tokenizing

    private static (char lattice, string rest, string suffix) SplitSymbol(string symbol) {
        string s = symbol.Trim();
        string suffix = "";
        // Everything after the first colon becomes the suffix. "R -3 c:R" gives "R", which
        // BuildFromTokens reads as a request for rhombohedral axes, and "P 21/c:c" gives "c",
        // which MonoclinicAxis turns into the z unique axis.
        int colon = s.IndexOf(':');
        if (colon >= 0) { suffix = s[(colon + 1)..].Trim(); s = s[..colon].Trim(); }
        char lat = char.ToUpperInvariant(s[0]);
        if (lat is not ('P' or 'I' or 'F' or 'A' or 'B' or 'C' or 'R')) throw new FormatException($"Lattice letter inválida em '{symbol}'.");
        // Trimming here means a space right after the lattice letter does not make a symbol full
        // by itself: "P 21/c" reaches Parse as the abbreviated body "21/c".
        return (lat, s[1..].Trim(), suffix);
    }

    private static ParsedSymbol BuildFromTokens(char lattice, List<string> tokens, string suffix) {
        // Only lattice R with suffix R (in any case) requests rhombohedral axes; any other suffix
        // on an R lattice keeps hexagonal axes.
        var p = new ParsedSymbol { Lattice = lattice, RhombohedralAxes = lattice == 'R' && suffix.ToUpperInvariant() == "R" };
        // The triclinic symbols short-circuit. "-1" becomes a bare inversion flag and "1" yields
        // no elements at all, so BuildOperations works with the identity-only point group.
        if (tokens.Count == 1 && tokens[0] == "-1") { p.CrystalSystem = System.Triclinic; p.HasInversion = true; return p; }
        if (tokens.Count == 1 && tokens[0] == "1") { p.CrystalSystem = System.Triclinic; return p; }
        p.CrystalSystem = DetectSystem(tokens, suffix);
        // Directions are assigned by token position, so the element of the i-th token acts along
        // dirs[i]; the array always has at least three entries.
        var dirs = DirectionsFor(p.CrystalSystem, tokens, suffix);
        for (int i = 0; i < tokens.Count; i++) {
            // Identity placeholders such as the 1s in "P 1 21/c 1" only hold a position and add no
            // generator.
            if (tokens[i] == "1") continue;
            var el = ParseElement(tokens[i]);
            el.Axis = dirs[i];
            p.Elements.Add(el);
        }
        // Inversion in a longer symbol, such as -3 or -1, enters as an improper element rather
        // than through this flag.
        p.HasInversion = false;
        return p;
    }

    /// <summary>
    /// Runs of spaces separate tokens because empty entries are removed; the lattice letter is
    /// already gone, so "P 21 21 21" gives three tokens.
    /// </summary>
    private static List<string> Tokenize(string rest) => rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>
    /// Splits an abbreviated symbol into tokens: an optional minus, a digit and an optional
    /// "/plane", or a bare plane letter. Screw subscripts stay separate digit tokens here and
    /// are merged later when the candidates are generated.
    /// </summary>
    private static List<string> SegmentNoScrew(string rest) {
        var toks = new List<string>();
        int i = 0;
        while (i < rest.Length) {
            int start = i;
            // A minus is kept only as part of a following digit or plane token; if neither
            // follows, the minus and the next character are both skipped.
            if (rest[i] == '-') i++;
            // For "21/c", the '2' has no slash after it and becomes "2", while the '1' is followed
            // by "/c" and becomes "1/c". The screw 2_1 is rebuilt only when GenerateCandidates
            // merges the pair.
            if (i < rest.Length && char.IsDigit(rest[i])) {
                i++;
                if (i < rest.Length && rest[i] == '/') { i++; if (i < rest.Length && IsPlane(rest[i])) i++; }
                toks.Add(rest[start..i]);
            } else if (i < rest.Length && IsPlane(rest[i])) {
                i++;
                toks.Add(rest[start..i]);
            } else i++;
        }
        return toks;
    }

    /// <summary>
    /// For each choice of adjacent digit pairs to merge into screw axes (no two overlapping
    /// pairs), builds the candidate token list. Candidates with a plausible structure for their
    /// crystal system come first; if none is plausible, all are kept.
    /// </summary>
    private static IEnumerable<List<string>> GenerateCandidates(List<string> raw, char lattice) {
        var digitPairs = new List<int>();
        // A position qualifies as a possible screw start when a bare single digit d1 is followed
        // by a token that starts with a digit d2 where 0 < d2 < d1, because a screw subscript is
        // smaller than the rotation order. "2","1/c" qualifies at 0, but "1","2" does not.
        for (int i = 0; i + 1 < raw.Count; i++) {
            if (raw[i].Length == 1 && char.IsDigit(raw[i][0])) {
                int d1 = raw[i][0] - '0';
                char c2 = raw[i + 1][0];
                if (char.IsDigit(c2)) { int d2 = c2 - '0'; if (d2 > 0 && d2 < d1) digitPairs.Add(i); }
            }
        }

        var all = new List<List<string>>();
        int n = digitPairs.Count;
        // Each bit of mask decides whether one qualifying pair is merged, so n pairs give 2^n
        // readings. For "212121" the pairs sit at 0, 2 and 4, and the all-ones mask yields 21, 21,
        // 21.
        for (int mask = 0; mask < (1 << n); mask++) {
            bool consecutive = false;
            // Two selected pairs at adjacent indices would both claim the token between them, as
            // 4,3 and 3,2 would in "432", so such masks are skipped.
            for (int a = 0; a < n && !consecutive; a++) if ((mask & (1 << a)) != 0)
                    for (int b = a + 1; b < n; b++) if ((mask & (1 << b)) != 0 && digitPairs[b] == digitPairs[a] + 1) { consecutive = true; break; }
            if (consecutive) continue;

            var set = new HashSet<int>();
            for (int k = 0; k < n; k++) if ((mask & (1 << k)) != 0) set.Add(digitPairs[k]);
            var tokens = new List<string>();
            for (int i = 0; i < raw.Count; i++) {
                // A merged pair consumes the following raw token, hence the extra i++; the
                // consecutive-pair check guarantees that this next index was not also chosen to
                // start a merge.
                if (set.Contains(i)) { tokens.Add(raw[i] + raw[i + 1]); i++; } else tokens.Add(raw[i]);
            }
            all.Add(tokens);
        }
        // If no reading fits the structural rules, every reading is kept, so BuildOperations still
        // gets a chance to accept one of them.
        var valid = all.Where(t => IsValidStructure(t, lattice)).ToList();
        if (valid.Count == 0) valid = all;
        // For "21/c" the readings are [2, 1/c] and [21/c]. The two-token reading is detected as
        // orthorhombic and needs three tokens, so only 21/c survives. DistinctBy keeps the first
        // copy in this sort order.
        return valid
            .OrderBy(t => t.Count(x => x == "1"))   // fewest identity elements first
            .ThenByDescending(t => t.Count)         // then longer distinct tokenizations
            .DistinctBy(t => string.Join('|', t));
    }

    /// <summary>Rejects token lists whose length or screw tokens do not fit the detected crystal system.</summary>
    private static bool IsValidStructure(List<string> tokens, char lattice) {
        // A single token is always accepted, covering "-1", "21/c" or "4" whatever system they
        // detect as.
        if (tokens.Count == 1) return true;
        var system = DetectSystem(tokens, "");
        // In trigonal and hexagonal readings, a screw token from this list in a later position is
        // rejected, so readings that glue a later digit pair into a screw lose.
        if (system is System.Trigonal or System.Hexagonal) {
            foreach (var t in tokens.Skip(1))
                if (t is "21" or "31" or "41" or "61" or "32" or "42" or "62" or "43" or "63" or "64" or "65") return false;
        }
        // Cubic readings led by an order-4 token need three positions, as in "4 3 2". Other cubic
        // readings accept two, as in "2 3" or "m -3", or three.
        bool firstIs4 = OrderOf(tokens[0]) == 4;
        bool rLattice = char.ToUpperInvariant(lattice) == 'R';
        // Lattice R allows a two-token trigonal reading such as "-3 m" from "R-3m", while other
        // lattices need one or three positions, as in "P -3 m 1".
        return system switch {
            System.Triclinic or System.Monoclinic => tokens.Count == 1,
            System.Orthorhombic => tokens.Count == 3,
            System.Tetragonal or System.Hexagonal => tokens.Count is 1 or 3,
            System.Trigonal => rLattice ? tokens.Count is 1 or 2 : tokens.Count is 1 or 3,
            System.Cubic => firstIs4 ? tokens.Count == 3 : tokens.Count is 2 or 3,
            _ => tokens.Count(t => t != "1") >= 1,
        };
    }

    private static bool IsPlane(char c) => c is 'a' or 'b' or 'c' or 'd' or 'e' or 'm' or 'n';

    private static DirectionElement ParseElement(string token) {
        var el = new DirectionElement();
        int i = 0;
        // A leading minus marks a rotoinversion, including "-1" (order 1, which becomes the
        // inversion) and "-3".
        if (token[i] == '-') { el.Improper = true; i++; }
        if (i < token.Length && char.IsDigit(token[i])) {
            el.RotationOrder = token[i] - '0'; i++;
            // A second digit is the screw subscript, so "63" gives order 6 with subscript 3. The
            // pair must already be one token, either merged by GenerateCandidates or typed that
            // way in a full symbol.
            if (i < token.Length && char.IsDigit(token[i])) { el.ScrewSubscript = token[i] - '0'; i++; }
        }
        // After a slash only a recognized plane letter is stored. "4/m" keeps order 4 and plane
        // 'm', which gives BuildOperations two generators from one token.
        if (i < token.Length && token[i] == '/') {
            i++;
            if (i < token.Length && IsPlane(token[i])) el.Plane = token[i];
        } else if (i < token.Length && IsPlane(token[i])) {
            // plane without a rotation digit: order 1
            el.RotationOrder = 1;
            el.Plane = token[i];
        }
        return el;
    }

    // ------------------------------------------------------------------ crystal system detection

    private static System DetectSystem(List<string> tokens, string suffix) {
        int MaxOrder() => tokens.Select(OrderOf).DefaultIfEmpty(1).Max();

        // cubic precedence: 3 at position 1, first element order not in {3,6}
        bool ThreeAt(int idx) => tokens.Count > idx && OrderOf(tokens[idx]) == 3;
        // The second-position check reads the digit after any minus, so "m -3 m", "4 3 2" and "2
        // 3" all detect as cubic. A first token of order 3 or 6 blocks the cubic reading.
        if (ThreeAt(1) && tokens.Count > 0 && OrderOf(tokens[0]) is not (3 or 6)) return System.Cubic;

        // Otherwise the highest rotation order decides, checked as 6, then 4, then 3. Orders 1 and
        // 2 fall through to counting non-identity tokens, so "m m 2" is orthorhombic and "21/c" is
        // monoclinic.
        int m = MaxOrder();
        if (m == 6) return System.Hexagonal;
        if (m == 4) return System.Tetragonal;
        if (m == 3) return System.Trigonal;

        int cnt = tokens.Count(t => t != "1" && t != "-1");
        if (cnt == 0) return System.Triclinic;
        if (cnt >= 2) return System.Orthorhombic;
        return System.Monoclinic;
    }

    /// <summary>
    /// Reads the rotation order from the first digit after an optional minus. Plane-only tokens
    /// such as "m", "c" or "n" count as order 1, and "21/c" gives 2 because the screw subscript is
    /// ignored.
    /// </summary>
    private static int OrderOf(string token) {
        int i = 0;
        if (i < token.Length && token[i] == '-') i++;
        if (i < token.Length && char.IsDigit(token[i])) return token[i] - '0';
        return 1;
    }

    // ------------------------------------------------------------------ direction vectors

    // axis direction of each symbol position
    private static int[][] DirectionsFor(System system, List<string> tokens, string suffix) {
        int n = tokens.Count;
        // At least three slots are allocated so the fixed assignments below can write positions 0
        // to 2 even for shorter token lists; unassigned slots stay along z.
        var dirs = new int[global::System.Math.Max(n, 3)][];
        for (int i = 0; i < dirs.Length; i++) dirs[i] = new[] { 0, 0, 1 };

        switch (system) {
            case System.Monoclinic: {
                // A monoclinic symbol written with three positions, such as "1 21/c 1", uses
                // positional axes x, y and z, so the middle token acts along b. A one-position
                // symbol takes its unique axis from the suffix instead.
                bool explicitBasis = tokens.Count(t => t != "1" && t != "-1") >= 2 || n >= 3;
                if (explicitBasis) {
                    dirs[0] = new[] { 1, 0, 0 };
                    if (n > 1) dirs[1] = new[] { 0, 1, 0 };
                    if (n > 2) dirs[2] = new[] { 0, 0, 1 };
                } else {
                    dirs[0] = MonoclinicAxis(suffix);
                }
                break;
            }
            // Orthorhombic positions are the three cell axes in order, so "21 21 21" puts one
            // screw along each axis.
            case System.Orthorhombic:
                dirs[0] = new[] { 1, 0, 0 };
                dirs[1] = new[] { 0, 1, 0 };
                dirs[2] = new[] { 0, 0, 1 };
                break;
            // Tetragonal positions are [001], [100] and [110]. For "4/m m m" the second mirror is
            // normal to x and the third is normal to [110].
            case System.Tetragonal:
                dirs[0] = new[] { 0, 0, 1 };
                if (n > 1) dirs[1] = new[] { 1, 0, 0 };
                if (n > 2) dirs[2] = new[] { 1, 1, 0 };
                break;
            // Trigonal and hexagonal use [001], [100] and [1-10] in hexagonal cell coordinates;
            // this is why the hex flag selects dedicated twofold matrices in ProperRotation.
            case System.Trigonal:
            case System.Hexagonal:
                dirs[0] = new[] { 0, 0, 1 };
                if (n > 1) dirs[1] = new[] { 1, 0, 0 };
                if (n > 2) dirs[2] = new[] { 1, -1, 0 };
                break;
            // Cubic positions are [001], [111] and [110], which puts the 3 of the second position
            // along the body diagonal.
            case System.Cubic:
                dirs[0] = new[] { 0, 0, 1 };
                if (n > 1) dirs[1] = new[] { 1, 1, 1 };
                if (n > 2) dirs[2] = new[] { 1, 1, 0 };
                break;
        }
        return dirs;
    }

    // unique axis of a monoclinic symbol, chosen by the setting suffix (b by default)
    private static int[] MonoclinicAxis(string suffix) {
        // Only the first suffix character matters. A selects x and C selects z; anything else,
        // including an empty suffix, selects y.
        char s = suffix.Length > 0 ? char.ToUpperInvariant(suffix[0]) : 'B';
        return s switch { 'A' => new[] { 1, 0, 0 }, 'C' => new[] { 0, 0, 1 }, _ => new[] { 0, 1, 0 } };
    }

    // ------------------------------------------------------------------ operation building

    // Collects the symbol's generators, closes the point group, and tries the cocycle solver
    // first; if that does not close the group and searching is allowed, origin shifts of the
    // generators are searched.
    private static SymmetryOperation[] BuildOperations(ParsedSymbol p, bool allowSearch = true) {
        // Trigonal and hexagonal symbols use hexagonal-basis matrices for both rotations and
        // mirrors.
        bool hex = p.CrystalSystem is System.Trigonal or System.Hexagonal;
        var generators = new List<(int[,], double[])>();
        foreach (var e in p.Elements) {
            // A token can add two generators: a rotation part when its order exceeds 1 or it is
            // improper, and a mirror or glide when it names a plane. So "21/c" on b gives a
            // twofold screw with (0, 1/2, 0) and a c-glide normal to b with (0, 0, 1/2).
            if (e.RotationOrder > 1 || e.Improper) {
                int[,] R = RotationMatrix(e.Axis, e.RotationOrder, e.Improper, hex);
                double[] t = ScrewTranslation(e.Axis, e.RotationOrder, e.ScrewSubscript);
                generators.Add((R, t));
            }
            if (e.Plane != '\0') {
                int[,] R = MirrorMatrix(e.Axis, hex);
                double[] t = GlideTranslation(e.Axis, e.Plane);
                generators.Add((R, t));
            }
        }
        // This is set only for the lone triclinic "-1" token.
        if (p.HasInversion) generators.Add((Inversion, new double[3]));

        var centering = CenteringVectors(p.Lattice);
        // Only the rotation parts form the point group. A closure above 48 elements cannot be a
        // crystallographic point group, so the reading is rejected with a FormatException.
        var pg = PointGroup(generators.Select(g => g.Item1).ToList());
        if (pg.Count > 48) throw new FormatException("Geradores não formam um grupo pontual cristalográfico (segmentação inválida).");

        // expected counts operations modulo the lattice. For P21/c the point group {1, 2, -1, m}
        // has 4 elements and P has one centering vector, giving 4; the same point group with C
        // centering gives 8.
        int expected = pg.Count * centering.Length;
        // CocycleSolver gets the first try. Generators it returns must still close to exactly
        // expected operations before they are accepted.
        var rescued = CocycleSolver.Solve(generators, pg);
        if (rescued != null) {
            var group0 = GenerateGroup(rescued, centering, expected);
            if (group0 != null) return p.RhombohedralAxes ? ToRhombohedralAxes(group0) : group0;
        }
        // During the first pass over abbreviated readings the search is disabled, so a cocycle
        // failure rejects the reading instead of launching the search.
        if (!allowSearch) throw new FormatException("Cociclo não fechou o grupo (busca desabilitada).");

        var ops = SearchLocations(generators, centering, expected, hex, pg);
        if (ops == null) throw new FormatException("Não foi possível fechar o grupo a partir do símbolo HM (localizações).");
        return p.RhombohedralAxes ? ToRhombohedralAxes(ops) : ops;
    }

    // Re-expresses hexagonal-axes (obverse) operations on rhombohedral axes, merging those equal modulo the lattice.
    private static SymmetryOperation[] ToRhombohedralAxes(SymmetryOperation[] ops) {
        // pInv times p3 equals three times the identity, so p3 divided by 3 is the inverse of
        // pInv, and each rotation becomes pInv·W·pInv⁻¹; the division by 3 is integer division.
        int[,] pInv = { { 1, 0, 1 }, { -1, 1, 1 }, { 0, -1, 1 } };
        int[,] p3 = { { 2, -1, -1 }, { 1, 1, -2 }, { 1, 1, 1 } };
        var result = new List<SymmetryOperation>();
        var seen = new List<(string, double[])>();
        foreach (var op in ops) {
            var w = MatMul(MatMul(pInv, op.GetRotation()), p3);
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) w[i, j] /= 3;
            // Translations become pInv·t reduced modulo 1. The centering vector (2/3, 1/3, 1/3)
            // maps to (1, 0, 0) and (1/3, 2/3, 2/3) maps to (1, 1, 0), both lattice vectors. The
            // three centered copies of each operation therefore coincide, and the duplicate check
            // keeps only one.
            var t = ApplyToVec(pInv, op.GetTranslation());
            t = new[] { Frac(t[0]), Frac(t[1]), Frac(t[2]) };
            var key = RotKey(w);
            // Operations match when they have the same rotation key and their translations agree
            // modulo 1 within 1e-6.
            if (seen.Any(s => s.Item1 == key && FracEqual(s.Item2, t))) continue;
            seen.Add((key, t));
            result.Add(new SymmetryOperation(w, t));
        }
        return result.ToArray();
    }

    // Fallback search over origin shifts of the generators on successively finer grids.
    private static SymmetryOperation[] SearchLocations(List<(int[,], double[])> generators, double[][] centering, int expected, bool hex, List<int[,]> pgRotations) {
        // grids tried in order: halves, quarters, then sixths and twelfths (hexagonal) or eighths
        var steps = hex
            ? new[] { new[] { 0.0, 0.5 }, new[] { 0.0, 0.25, 0.50, 0.75 },
                      new[] { 0.0, 1.0 / 6.0, 2.0 / 6.0, 0.50, 4.0 / 6.0, 5.0 / 6.0 },
                      new[] { 0.0, 1.0 / 12.0, 2.0 / 12.0, 0.25, 4.0 / 12.0, 5.0 / 12.0, 0.50, 7.0 / 12.0, 8.0 / 12.0, 0.75, 10.0 / 12.0, 11.0 / 12.0 } }
            : new[] { new[] { 0.0, 0.5 }, new[] { 0.0, 0.25, 0.50, 0.75 },
                      new[] { 0.0, 0.125, 0.25, 0.375, 0.50, 0.625, 0.75, 0.875 } };
        // bestClosing is shared by reference across all grids. It holds the first group that
        // closed at the expected size on any grid, even if it did not match the symbol's
        // translations. It stays null when nothing closed, and BuildOperations then throws.
        SymmetryOperation[] bestClosing = null;
        // Coarser grids come first, so a working shift of 1/2 wins over a finer shift that also
        // works.
        foreach (var sq in steps) {
            var found = SearchLocations(generators, centering, expected, sq, pgRotations, ref bestClosing);
            if (found != null) return found;
        }
        // no closing group matched the symbol's translations: fall back to the first one that closed
        return bestClosing;
    }

    /// <summary>
    /// Tries every combination of origin shifts (at most 40,000) for the generators on one grid.
    /// Returns the first closing group consistent with the symbol; the first closing group of
    /// any kind is kept in <paramref name="anyClosing"/>.
    /// </summary>
    private static SymmetryOperation[] SearchLocations(List<(int[,], double[])> generators, double[][] centering, int expected, double[] steps, List<int[,]> pgRotations, ref SymmetryOperation[] anyClosing) {
        var candidates = new List<double[]>[generators.Count];
        // Each generator gets its own list of extra translations from its rotation part and the
        // grid, and idx counts through the combinations of those lists.
        for (int k = 0; k < generators.Count; k++) candidates[k] = LocationCandidates(generators[k].Item1, steps);
        var idx = new int[generators.Count];
        var bounds = 1L;
        foreach (var c in candidates) bounds *= c.Count;
        // Because the counter advances generator 0 fastest, a capped search covers every shift of
        // the early generators but only the first few shifts of the later ones.
        if (bounds > 40000L) bounds = 40000L;
        for (long iter = 0; iter < bounds; iter++) {
            var gens = new List<(int[,], double[])>(generators.Count);
            for (int k = 0; k < generators.Count; k++) {
                var loc = candidates[k][idx[k]];
                var t0 = generators[k].Item2;
                // The candidate shift is added to the generator's translation from the symbol;
                // IsConsistentWithSymbol still compares against the unshifted generators.
                gens.Add((generators[k].Item1, new[] { t0[0] + loc[0], t0[1] + loc[1], t0[2] + loc[2] }));
            }
            var group = GenerateGroup(gens, centering, expected);
            if (group != null) {
                // several origins can close the group at the expected size; prefer the one
                // consistent with the symbol's own generator translations
                if (IsConsistentWithSymbol(group, generators, pgRotations, centering)) return group;
                // Only the first closing group is remembered; later closing groups that also fail
                // the consistency test are ignored.
                anyClosing ??= group;
            }
            // Odometer step: increment the first index and carry into the next whenever an index
            // wraps. With list sizes 2 and 3 the order is (0,0), (1,0), (0,1), (1,1), (0,2),
            // (1,2).
            for (int k = 0; k < generators.Count; k++) {
                idx[k]++;
                if (idx[k] < candidates[k].Count) break;
                idx[k] = 0;
            }
        }
        return null;
    }

    /// <summary>
    /// True if, for every generator (g, t) and every point-group rotation R, the operations of
    /// the group with rotation R g R^-1 (where present) include one whose intrinsic translation
    /// equals R·t modulo the lattice.
    /// </summary>
    private static bool IsConsistentWithSymbol(SymmetryOperation[] group, List<(int[,], double[])> generators, List<int[,]> pgRotations, double[][] centering) {
        // operations maps each rotation key in the group to the distinct intrinsic translations
        // occurring with that rotation, for example those of centered copies.
        var operations = new Dictionary<string, List<double[]>>();
        foreach (var op in group) {
            var key = RotKey(op.GetRotation());
            var intr = IntrinsicOf(op.GetRotation(), op.GetTranslation());
            if (!operations.TryGetValue(key, out var list)) operations[key] = list = new List<double[]>();
            if (!list.Any(e => FracEqual(e, intr))) list.Add(intr);
        }
        foreach (var (g, t) in generators) {
            // Conjugating by every point-group rotation R checks each symmetry-equivalent copy of
            // a generator: a screw along one axis must reappear along each equivalent axis with
            // translation R·t.
            foreach (var R in pgRotations) {
                var Rinv = IntInverse(R);
                var r = MatMul(MatMul(R, g), Rinv);
                var carried = ApplyToVec(R, t);
                // A conjugate rotation that is absent from the group is not held against it; only
                // a present rotation that lacks the matching intrinsic translation fails.
                if (operations.TryGetValue(RotKey(r), out var list) && !list.Any(e => FracEqual(carried, e))) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Concatenates the nine entries without separators; this string serves as the dictionary and
    /// duplicate key for a rotation.
    /// </summary>
    private static string RotKey(int[,] r) {
        return $"{r[0,0]}{r[0,1]}{r[0,2]}{r[1,0]}{r[1,1]}{r[1,2]}{r[2,0]}{r[2,1]}{r[2,2]}";
    }

    /// <summary>
    /// Averages t, R·t, …, R^(m-1)·t over the order m of R, keeping the screw or glide component
    /// and cancelling the part due to location. For a twofold about z with t = (1/2, 0, 1/2), R·t =
    /// (-1/2, 0, 1/2), the sum is (0, 0, 1) and the result is (0, 0, 1/2).
    /// </summary>
    private static double[] IntrinsicOf(int[,] r, double[] t) {
        int m = OrderOfMatrix(r);
        var sum = new double[3];
        var rr = (int[,])IdentityMat.Clone();
        for (int i = 0; i < m; i++) {
            sum[0] += rr[0,0] * t[0] + rr[0,1] * t[1] + rr[0,2] * t[2];
            sum[1] += rr[1,0] * t[0] + rr[1,1] * t[1] + rr[1,2] * t[2];
            sum[2] += rr[2,0] * t[0] + rr[2,1] * t[1] + rr[2,2] * t[2];
            rr = MatMul(rr, r);
        }
        return new[] { sum[0] / m, sum[1] / m, sum[2] / m };
    }

    private static double[] ApplyToVec(int[,] r, double[] v) {
        return new[] {
            r[0,0] * v[0] + r[0,1] * v[1] + r[0,2] * v[2],
            r[1,0] * v[0] + r[1,1] * v[1] + r[1,2] * v[2],
            r[2,0] * v[0] + r[2,1] * v[1] + r[2,2] * v[2],
        };
    }

    /// <summary>
    /// Compares component by component modulo 1 with tolerance 1e-6, so 0.25 and -0.75 count as
    /// equal.
    /// </summary>
    private static bool FracEqual(double[] a, double[] b) {
        for (int i = 0; i < 3; i++) {
            double d = a[i] - b[i];
            if (global::System.Math.Abs(d - global::System.Math.Round(d)) > 1e-6) return false;
        }
        return true;
    }

    private static int[,] IntInverse(int[,] m) {
        // Divides the adjugate by the determinant in integer arithmetic, which is exact for
        // determinant ±1; every matrix built in this class is a product of such rotations and
        // their negations.
        int det = m[0,0] * (m[1,1] * m[2,2] - m[1,2] * m[2,1])
                - m[0,1] * (m[1,0] * m[2,2] - m[1,2] * m[2,0])
                + m[0,2] * (m[1,0] * m[2,1] - m[1,1] * m[2,0]);
        var adj = new[,]{
            { m[1,1]*m[2,2] - m[1,2]*m[2,1], -(m[0,1]*m[2,2] - m[0,2]*m[2,1]),  m[0,1]*m[1,2] - m[0,2]*m[1,1] },
            { -(m[1,0]*m[2,2] - m[1,2]*m[2,0]),  m[0,0]*m[2,2] - m[0,2]*m[2,0], -(m[0,0]*m[1,2] - m[0,2]*m[1,0]) },
            {  m[1,0]*m[2,1] - m[1,1]*m[2,0], -(m[0,0]*m[2,1] - m[0,1]*m[2,0]),  m[0,0]*m[1,1] - m[0,1]*m[1,0] }
        };
        var inv = new int[3, 3];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++) inv[i, j] = adj[i, j] / det;
        return inv;
    }

    private static List<int[,]> PointGroup(List<int[,]> rotations) {
        var group = new List<int[,]> { (int[,])IdentityMat.Clone() };
        // close the generator set by multiplication
        var all = new List<int[,]>(rotations) { (int[,])IdentityMat.Clone() };
        bool added = true; int guard = 0;
        while (added) {
            added = false;
            int count = group.Count;
            for (int a = 0; a < count; a++)
                foreach (var r in all) {
                    var prod = MatMul(group[a], r);
                    if (!ContainsMat(group, prod)) { group.Add(prod); added = true; }
                }
            // Growth past 48 stops the closure early, and the caller treats that as an invalid
            // reading; the 50-pass limit is a second stop.
            if (group.Count > 48) break;
            if (++guard > 50) break;
        }
        return group;
    }

    /// <summary>
    /// Returns the smallest o from 1 to 6 with r^o equal to the identity and reports 6 if there is
    /// none. The hexagonal threefold [[0,-1,0],[1,-1,0],[0,0,1]] gives 3, and the inversion gives
    /// 2.
    /// </summary>
    private static int OrderOfMatrix(int[,] r) {
        var m = (int[,])r.Clone();
        for (int o = 1; o <= 6; o++) {
            if (m[0, 0] == 1 && m[1, 1] == 1 && m[2, 2] == 1 && m[0, 1] == 0 && m[0, 2] == 0 && m[1, 0] == 0 && m[1, 2] == 0 && m[2, 0] == 0 && m[2, 1] == 0) return o;
            m = MatMul(m, r);
        }
        return 6;
    }

    /// <summary>candidate fractional origin shifts for a glide/screw generator with matrix r</summary>
    private static List<double[]> LocationCandidates(int[,] r, double[] steps) {
        var cands = new List<double[]>();
        var seen = new HashSet<int>();
        foreach (var a in steps)
            foreach (var b in steps)
                foreach (var c in steps) {
                    // Each candidate is (R - I)·s reduced modulo 1 for a grid point s = (a, b, c),
                    // which is the translation change from making the operation pass through -s.
                    // For a twofold about z, s = (1/4, 0, 0) gives (1/2, 0, 0), while s = (1/2, 0,
                    // 0) gives Frac(-1) = 0 and repeats the unshifted case.
                    double e0 = Frac((r[0,0] - 1) * a + r[0,1] * b + r[0,2] * c);
                    double e1 = Frac(r[1,0] * a + (r[1,1] - 1) * b + r[1,2] * c);
                    double e2 = Frac(r[2,0] * a + r[2,1] * b + (r[2,2] - 1) * c);
                    // The key packs the components as multiples of 1/24 in base 25, each rounded
                    // value lying in 0 to 24. Steps of 1/8 and 1/12 both land on whole multiples,
                    // so they stay distinct while true repeats collapse.
                    int key = (int)global::System.Math.Round(e0 * 24) * 625 + (int)global::System.Math.Round(e1 * 24) * 25 + (int)global::System.Math.Round(e2 * 24);
                    if (seen.Add(key)) cands.Add(new double[] { e0, e1, e2 });
                }
        return cands;
    }

    /// <summary>
    /// Reduces to [0, 1) and maps values within 1e-9 below 1 to 0, so Frac(-1e-12) reads as 0
    /// rather than 0.999999999999.
    /// </summary>
    private static double Frac(double v) { v -= global::System.Math.Floor(v); return v >= 0.999999999 ? 0 : v; }

    private static SymmetryOperation[] GenerateGroup(List<(int[,], double[])> gens, double[][] centering, int expected) {
        var ops = new List<SymmetryOperation>();
        foreach (var g in gens) ops.Add(new SymmetryOperation(g.Item1, g.Item2));
        // The multipliers are the generators plus one pure translation per nonzero centering
        // vector, so the centering is closed in like any other generator.
        foreach (var c in centering) {
            if (c[0] != 0 || c[1] != 0 || c[2] != 0) ops.Add(new SymmetryOperation(IdentityMat, c));
        }

        // Breadth-first closure from the identity; the cardinality is checked at insertion so a
        // candidate that grows past the expected size is rejected immediately.
        var set = new HashSet<SymmetryOperation>();
        var group = new List<SymmetryOperation>();
        var queue = new Queue<SymmetryOperation>();

        var identity = new SymmetryOperation(IdentityMat, new double[3]);
        set.Add(identity);
        group.Add(identity);
        queue.Enqueue(identity);
        foreach (var op in ops) {
            if (set.Add(op)) {
                group.Add(op);
                queue.Enqueue(op);
            }
        }
        while (queue.Count > 0) {
            var next = queue.Dequeue();
            // Each dequeued operation is composed with every multiplier; duplicates are decided by
            // SymmetryOperation's own equality and hashing.
            for (int i = 0; i < ops.Count; i++) {
                var product = next.Compose(ops[i]);
                if (set.Add(product)) {
                    group.Add(product);
                    queue.Enqueue(product);
                    if (group.Count > expected) return null;
                }
            }
        }
        // A closure smaller than expected is rejected too, so the group must have exactly point
        // group order times centering count operations.
        if (group.Count != expected) return null;
        return group.ToArray();
    }

    // ------------------------------------------------------------------ rotation / translation building

    private static readonly int[,] IdentityMat = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
    private static readonly int[,] Inversion = { { -1, 0, 0 }, { 0, -1, 0 }, { 0, 0, -1 } };

    // Improper rotations are the negation of the corresponding proper rotation.
    private static int[,] RotationMatrix(int[] axis, int order, bool improper, bool hex) {
        var proper = ProperRotation(axis, order, hex);
        if (!improper) return proper;
        // Thus -3 becomes the negated threefold, and -1 of order 1 becomes the inversion matrix.
        var neg = new int[3, 3];
        for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) neg[i, j] = -proper[i, j];
        return neg;
    }

    private static int[,] ProperRotation(int[] axis, int order, bool hex) {
        // A compares the axis entries exactly, so only these literal direction vectors are
        // recognized.
        bool A(int x, int y, int z) => axis[0] == x && axis[1] == y && axis[2] == z;
        switch (order) {
            case 1: return (int[,])IdentityMat.Clone();
            case 2:
                // The twofold about z is the same in both bases. About [100], [010], [110] and
                // [1-10] the hexagonal basis needs its own matrices because a and b are 120
                // degrees apart.
                if (A(0, 0, 1)) return new[,] { { -1, 0, 0 }, { 0, -1, 0 }, { 0, 0, 1 } };
                if (hex) {
                    if (A(1, 0, 0)) return new[,] { { 1, -1, 0 }, { 0, -1, 0 }, { 0, 0, -1 } };
                    if (A(0, 1, 0)) return new[,] { { -1, 0, 0 }, { -1, 1, 0 }, { 0, 0, -1 } };
                    if (A(1, 1, 0)) return new[,] { { 0, 1, 0 }, { 1, 0, 0 }, { 0, 0, -1 } };
                    if (A(1, -1, 0)) return new[,] { { 0, -1, 0 }, { -1, 0, 0 }, { 0, 0, -1 } };
                } else {
                    if (A(1, 0, 0)) return new[,] { { 1, 0, 0 }, { 0, -1, 0 }, { 0, 0, -1 } };
                    if (A(0, 1, 0)) return new[,] { { -1, 0, 0 }, { 0, 1, 0 }, { 0, 0, -1 } };
                    if (A(1, 1, 0)) return new[,] { { 0, 1, 0 }, { 1, 0, 0 }, { 0, 0, -1 } };
                    if (A(1, -1, 0)) return new[,] { { 0, -1, 0 }, { -1, 0, 0 }, { 0, 0, -1 } };
                }
                break;
            case 3:
                // The threefold about z in hexagonal coordinates maps a to b and b to -a-b; the
                // threefold about [111] sends (x, y, z) to (z, x, y).
                if (A(0, 0, 1)) return new[,] { { 0, -1, 0 }, { 1, -1, 0 }, { 0, 0, 1 } };
                if (A(1, 1, 1)) return new[,] { { 0, 0, 1 }, { 1, 0, 0 }, { 0, 1, 0 } };
                break;
            case 4:
                if (A(0, 0, 1)) return new[,] { { 0, -1, 0 }, { 1, 0, 0 }, { 0, 0, 1 } };
                if (A(1, 0, 0)) return new[,] { { 1, 0, 0 }, { 0, 0, -1 }, { 0, 1, 0 } };
                if (A(0, 1, 0)) return new[,] { { 0, 0, 1 }, { 0, 1, 0 }, { -1, 0, 0 } };
                break;
            case 6:
                if (A(0, 0, 1)) return new[,] { { 1, -1, 0 }, { 1, 0, 0 }, { 0, 0, 1 } };
                break;
        }
        // Any order and axis pair not listed, such as order 3 about [100] or order 6 off z, raises
        // FormatException, which Parse treats as a rejected reading for abbreviated symbols.
        throw new FormatException($"Rotação não suportada: ordem {order} eixo [{axis[0]} {axis[1]} {axis[2]}] hex={hex}.");
    }

    private static int[,] MirrorMatrix(int[] axis, bool hex) {
        // A mirror is the negated twofold about its normal: for normal y, negating diag(-1, 1, -1)
        // gives diag(1, -1, 1), which reflects y only.
        var m = ProperRotation(axis, 2, hex);
        var neg = new int[3, 3];
        for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) neg[i, j] = -m[i, j];
        return neg;
    }

    private static double[] ScrewTranslation(int[] axis, int order, int screw) {
        if (screw == 0) return new double[3];
        // The translation is screw/order along the axis: 4_1 about z gives (0, 0, 1/4), 6_5 gives
        // (0, 0, 5/6), and 3_1 about [111] gives (1/3, 1/3, 1/3).
        double f = (double)screw / order;
        return new[] { axis[0] * f, axis[1] * f, axis[2] * f };
    }

    private static double[] GlideTranslation(int[] axis, char plane) {
        bool A(int x, int y, int z) => axis[0] == x && axis[1] == y && axis[2] == z;
        // axis is the plane normal. a, b and c glide by half a cell edge whatever the normal,
        // while n and d depend on it: normal z gives (1/2, 1/2, 0) for n and (1/4, 1/4, 0) for d.
        // A letter with no case gives no translation.
        switch (plane) {
            case 'm': return new double[3];
            case 'a': return new[] { 0.5, 0, 0 };
            case 'b': return new[] { 0, 0.5, 0 };
            case 'c': return new[] { 0, 0, 0.5 };
            case 'n':
                if (A(1, 0, 0)) return new[] { 0, 0.5, 0.5 };
                if (A(0, 1, 0)) return new[] { 0.5, 0, 0.5 };
                if (A(0, 0, 1)) return new[] { 0.5, 0.5, 0 };
                if (A(1, 1, 0)) return new[] { 0.5, -0.5, 0.5 };
                if (A(1, -1, 0)) return new[] { 0.5, 0.5, 0.5 };
                return new[] { 0.5, 0.5, 0.5 };   // cubic [111]
            case 'd':
                if (A(1, 0, 0)) return new[] { 0, 0.25, 0.25 };
                if (A(0, 1, 0)) return new[] { 0.25, 0, 0.25 };
                if (A(0, 0, 1)) return new[] { 0.25, 0.25, 0 };
                if (A(1, 1, 0)) return new[] { 0.25, -0.25, 0.25 };
                if (A(1, -1, 0)) return new[] { 0.25, 0.25, 0.25 };
                return new[] { 0.25, 0.25, 0.25 };
            case 'e':
                if (A(1, 0, 0)) return new[] { 0, 0.5, 0 };
                if (A(0, 1, 0)) return new[] { 0.5, 0, 0 };
                if (A(0, 0, 1)) return new[] { 0.5, 0, 0 };
                return new[] { 0.5, 0, 0 };
        }
        return new double[3];
    }

    private static double[][] CenteringVectors(char lattice) {
        // Each list starts with the zero vector, so its length is the multiplicity used in
        // expected: 1 for P, 2 for A, B, C and I, 3 for R and 4 for F. R uses obverse
        // hexagonal-axes vectors even when rhombohedral axes are requested, because conversion
        // happens after closure.
        return lattice switch {
            'P' => new[] { new double[] { 0, 0, 0 } },
            'A' => new[] { new double[] { 0, 0, 0 }, new double[] { 0, 0.5, 0.5 } },
            'B' => new[] { new double[] { 0, 0, 0 }, new double[] { 0.5, 0, 0.5 } },
            'C' => new[] { new double[] { 0, 0, 0 }, new double[] { 0.5, 0.5, 0 } },
            'I' => new[] { new double[] { 0, 0, 0 }, new double[] { 0.5, 0.5, 0.5 } },
            'F' => new[] { new double[] { 0, 0, 0 }, new double[] { 0, 0.5, 0.5 }, new double[] { 0.5, 0, 0.5 }, new double[] { 0.5, 0.5, 0 } },
            'R' => new[] { new double[] { 0, 0, 0 }, new double[] { 1 / 3.0, 2 / 3.0, 2 / 3.0 }, new double[] { 2 / 3.0, 1 / 3.0, 1 / 3.0 } },
            _ => new[] { new double[] { 0, 0, 0 } },
        };
    }

    /// <summary>
    /// Integer 3x3 product a·b; applying the result to a vector applies b first.
    /// </summary>
    private static int[,] MatMul(int[,] a, int[,] b) {
        var c = new int[3, 3];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++) {
                int s = 0;
                for (int k = 0; k < 3; k++) s += a[i, k] * b[k, j];
                c[i, j] = s;
            }
        return c;
    }

    /// <summary>
    /// Exact entrywise comparison of integer matrices by linear search, with cost growing with the
    /// list size, which PointGroup keeps near 48.
    /// </summary>
    private static bool ContainsMat(List<int[,]> list, int[,] m) {
        foreach (var x in list) {
            bool eq = true;
            for (int i = 0; i < 3 && eq; i++)
                for (int j = 0; j < 3; j++) if (x[i, j] != m[i, j]) { eq = false; break; }
            if (eq) return true;
        }
        return false;
    }
}
