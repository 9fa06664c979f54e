/*
 * Turns a Hall symbol string into the full list of symmetry operations it describes. Process trims
 * the symbol and caches the result; Build reads an optional parenthesised origin shift, the
 * lattice letter and the rotation tokens into generator operations, shifts those generators, then
 * adds one pure-translation generator per centring vector. Close multiplies the generators against
 * a growing list until nothing new appears. Unknown rotations, lattices or translation letters end
 * in FormatException.
 */
using System.Collections.Concurrent;

namespace Pelrenia.Crystallography;

/// <summary>
/// Reads Hall symbols (S. R. Hall, Acta Cryst. A37, 517 (1981)) and builds the group's operations.
/// </summary>
public static class HallConstructor
{
    /// <summary>
    /// Keyed by the trimmed symbol; values come from Build and are returned as they are on later
    /// calls with the same key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, HallOperation> Cache = new();

    /// <summary>Touching this value builds the static tables.</summary>
    public static int ToInitialize => Cache.Count;

    private static readonly int[,] Identity = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };

    // rotation matrices by order and axis: x, y, z, ' (a-b type), " (a+b type), * (a+b+c)
    private static int[,] Rotation(int order, char axis, char reference)
    {
        // The reference axis matters only for the two-fold ' and " axes; Build passes the last x,
        // y or z axis seen, so a ' after a z axis gives (x, y, z) → (-y, -x, -z).
        switch (order, axis)
        {
            // Order 1 returns the shared Identity array itself, not a new one.
            case (1, _): return Identity;
            case (2, 'x'): return new[,] { { 1, 0, 0 }, { 0, -1, 0 }, { 0, 0, -1 } };
            case (2, 'y'): return new[,] { { -1, 0, 0 }, { 0, 1, 0 }, { 0, 0, -1 } };
            case (2, 'z'): return new[,] { { -1, 0, 0 }, { 0, -1, 0 }, { 0, 0, 1 } };
            case (2, '\''):
                return reference switch
                {
                    'x' => new[,] { { -1, 0, 0 }, { 0, 0, -1 }, { 0, -1, 0 } },
                    'y' => new[,] { { 0, 0, -1 }, { 0, -1, 0 }, { -1, 0, 0 } },
                    _ => new[,] { { 0, -1, 0 }, { -1, 0, 0 }, { 0, 0, -1 } },
                };
            case (2, '"'):
                return reference switch
                {
                    'x' => new[,] { { -1, 0, 0 }, { 0, 0, 1 }, { 0, 1, 0 } },
                    'y' => new[,] { { 0, 0, 1 }, { 0, -1, 0 }, { 1, 0, 0 } },
                    _ => new[,] { { 0, 1, 0 }, { 1, 0, 0 }, { 0, 0, -1 } },
                };
            case (3, 'x'): return new[,] { { 1, 0, 0 }, { 0, 0, -1 }, { 0, 1, -1 } };
            case (3, 'y'): return new[,] { { -1, 0, 1 }, { 0, 1, 0 }, { -1, 0, 0 } };
            case (3, 'z'): return new[,] { { 0, -1, 0 }, { 1, -1, 0 }, { 0, 0, 1 } };
            // The body-diagonal three-fold cycles coordinates: (x, y, z) maps to (z, x, y).
            case (3, '*'): return new[,] { { 0, 0, 1 }, { 1, 0, 0 }, { 0, 1, 0 } };
            case (4, 'x'): return new[,] { { 1, 0, 0 }, { 0, 0, -1 }, { 0, 1, 0 } };
            case (4, 'y'): return new[,] { { 0, 0, 1 }, { 0, 1, 0 }, { -1, 0, 0 } };
            case (4, 'z'): return new[,] { { 0, -1, 0 }, { 1, 0, 0 }, { 0, 0, 1 } };
            case (6, 'x'): return new[,] { { 1, 0, 0 }, { 0, 1, -1 }, { 0, 1, 0 } };
            case (6, 'y'): return new[,] { { 0, 0, 1 }, { 0, 1, 0 }, { -1, 0, 1 } };
            case (6, 'z'): return new[,] { { 1, -1, 0 }, { 1, 0, 0 }, { 0, 0, 1 } };
        }
        // Reached for an order other than 1, 2, 3, 4 or 6, for ' or " with an order other than 2,
        // or for '*' with an order other than 3.
        throw new FormatException($"Hall symbol: rotation {order} along '{axis}' does not exist.");
    }

    private static double[][] LatticeTranslations(char lattice) => lattice switch
    {
        'P' => [],
        'A' => [[0, .5, .5]],
        'B' => [[.5, 0, .5]],
        'C' => [[.5, .5, 0]],
        'I' => [[.5, .5, .5]],
        'R' => [[2 / 3.0, 1 / 3.0, 1 / 3.0], [1 / 3.0, 2 / 3.0, 2 / 3.0]],
        'S' => [[1 / 3.0, 1 / 3.0, 2 / 3.0], [2 / 3.0, 2 / 3.0, 1 / 3.0]],
        'T' => [[1 / 3.0, 2 / 3.0, 1 / 3.0], [2 / 3.0, 1 / 3.0, 2 / 3.0]],
        'F' => [[0, .5, .5], [.5, 0, .5], [.5, .5, 0]],
        _ => throw new FormatException($"Hall symbol: lattice '{lattice}' does not exist."),
    };

    /// <summary>
    /// Null for any other character, which Build turns into a FormatException.
    /// </summary>
    private static double[] TranslationSymbol(char c) => c switch
    {
        'a' => [.5, 0, 0],
        'b' => [0, .5, 0],
        'c' => [0, 0, .5],
        'n' => [.5, .5, .5],
        'u' => [.25, 0, 0],
        'v' => [0, .25, 0],
        'w' => [0, 0, .25],
        'd' => [.25, .25, .25],
        _ => null,
    };

    /// <summary>Reads a Hall symbol, e.g. "-F 4 2 3" or "P 61 2 (0 0 -1)", and builds its group.</summary>
    public static HallOperation Process(string hall)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hall);
        return Cache.GetOrAdd(hall.Trim(), Build);
    }

    private static HallOperation Build(string hall)
    {
        string text = hall;
        var shift = new double[3];
        // The origin shift is given in twelfths: "P 61 2 (0 0 -1)" gives (0, 0, -1/12). Fewer than
        // three integers, a non-integer or a missing ')' makes the parsing throw.
        int open = text.IndexOf('(');
        if (open >= 0)
        {
            string[] v = text[(open + 1)..text.IndexOf(')')].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < 3; i++) shift[i] = int.Parse(v[i], System.Globalization.CultureInfo.InvariantCulture) / 12.0;
            text = text[..open];
        }

        string[] tokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A leading '-' in the first token marks a centrosymmetric group; the next character is
        // the lattice letter, read case-insensitively.
        bool centric = tokens[0][0] == '-';
        char lattice = char.ToUpperInvariant(tokens[0][centric ? 1 : 0]);
        var centering = LatticeTranslations(lattice);

        var generators = new List<SymmetryOperation>();
        // The inversion is the negated identity with zero translation.
        if (centric) generators.Add(new SymmetryOperation(Negate(Identity), new double[3]));

        int previousOrder = 0;
        char previousAxis = 'z';
        for (int n = 1; n < tokens.Length; n++)
        {
            string token = tokens[n];
            int i = 0;
            bool improper = token[i] == '-';
            if (improper) i++;
            // Only one digit is read as the order, so in "61" the 6 is the order and the 1 is a
            // screw component read below.
            int order = token[i++] - '0';

            char axis = '\0';
            if (i < token.Length && token[i] is 'x' or 'y' or 'z' or '\'' or '"' or '*') axis = token[i++];
            if (axis == '\0')
            {
                // n counts rotation tokens from 1. The first defaults to z; a second two-fold
                // defaults to x after a 2 or 4 and to ' otherwise; a third three-fold defaults to
                // *; order 1 falls back to z. For "-F 4 2 3" this gives 4 along z, 2 along x and 3
                // along *.
                axis = (n, order) switch
                {
                    (1, _) => 'z',
                    (2, 2) => previousOrder is 2 or 4 ? 'x' : '\'',
                    (3, 3) => '*',
                    _ => order == 1 ? 'z' : throw new FormatException($"Hall symbol '{hall}': axis of '{token}' cannot be inferred."),
                };
            }

            int[,] rotation = Rotation(order, axis, previousAxis);
            if (improper) rotation = Negate(rotation);

            var t = new double[3];
            for (; i < token.Length; i++)
            {
                char c = token[i];
                if (char.IsDigit(c))
                {
                    // A digit adds digit/order of a cell edge along the axis, so "61" adds 1/6 to
                    // z. Diagonal axes fall into index 2.
                    int k = axis is 'x' ? 0 : axis is 'y' ? 1 : 2;
                    t[k] += (double)(c - '0') / order;
                }
                else if (TranslationSymbol(c) is { } s)
                {
                    for (int j = 0; j < 3; j++) t[j] += s[j];
                }
                else throw new FormatException($"Hall symbol '{hall}': '{c}' in '{token}' is not a translation.");
            }

            generators.Add(new SymmetryOperation(rotation, t));
            previousOrder = order;
            // Diagonal axes leave the reference unchanged, so a later ' or " still uses the last
            // x, y or z axis.
            if (axis is 'x' or 'y' or 'z') previousAxis = axis;
        }

        // origin shift: (W, w + V - W·V)
        if (shift[0] != 0 || shift[1] != 0 || shift[2] != 0)
        {
            // With V = (0, 0, -1/12), the six-fold about z has W·V = V, so its translation is
            // unchanged, while a two-fold about x gets W·V = (0, 0, 1/12) and shifts by -1/6 along
            // z.
            for (int g = 0; g < generators.Count; g++)
            {
                var w = generators[g].GetTranslation();
                for (int r = 0; r < 3; r++)
                    w[r] += shift[r] - (generators[g].R(r, 0) * shift[0] + generators[g].R(r, 1) * shift[1] + generators[g].R(r, 2) * shift[2]);
                generators[g] = new SymmetryOperation(generators[g].GetRotation(), w);
            }
        }

        // The centring vectors are also generators with identity rotation, so the closure combines
        // every operation with every centring translation.
        var all = new List<double[]> { new double[3] };
        all.AddRange(centering);
        var closing = new List<SymmetryOperation>(generators);
        foreach (var c in centering) closing.Add(new SymmetryOperation(Identity, c));
        return new HallOperation(hall, Close(closing), all);
    }

    /// <summary>Closes a set of operations into the group they generate, the identity first.</summary>
    internal static List<SymmetryOperation> Close(IReadOnlyList<SymmetryOperation> generators)
    {
        var identity = new SymmetryOperation(Identity, new double[3]);
        var set = new HashSet<SymmetryOperation> { identity };
        var group = new List<SymmetryOperation> { identity };
        // group is also the work queue: it grows while it is scanned, and the loop ends when every
        // element has been multiplied by every generator and nothing new has appeared.
        for (int a = 0; a < group.Count; a++)
        {
            foreach (var g in generators)
            {
                var product = group[a].Compose(g);
                if (set.Add(product)) group.Add(product);
            }
            // 192 is the largest space-group order, 48 point operations times four F-centring
            // translations; more distinct products stop the loop with an error.
            if (group.Count > 192) throw new FormatException("Hall symbol: the generators do not form a space group.");
        }
        return group;
    }

    private static int[,] Negate(int[,] m)
    {
        var n = new int[3, 3];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++) n[i, j] = -m[i, j];
        return n;
    }
}
