using Pelrenia.Crystallography.Symbols;
using Pelrenia.Math.Matrix;
using Pelrenia.Objects.Atoms;
using Pelrenia.Objects.Crystallography;
using static Pelrenia.Objects.Atoms.WyckoffInfo;

namespace Pelrenia.Crystallography;

/// <summary>
/// The space-group table (the 530 Hall settings with their Wyckoff positions, read from
/// SpaceGroups.txt beside the program) and the methods that work on it.
/// </summary>
public static class SGMethods
{
    public const string TableFile = "SpaceGroups.txt";

    /// <summary>The settings; element 0 is the empty entry "no space group", element i has Index i.</summary>
    public static readonly SpaceGroupInfo[] SpaceGroups = Load(Path.Combine(AppContext.BaseDirectory, TableFile));

    /// <summary>Touching this value loads the table.</summary>
    public static int ToInitialize => SpaceGroups.Length;

    private static readonly string[] LatticeNames =
        ["Triclinic", "Monoclinic", "Orthorhombic", "Tetragonal", "Rhombohedral", "Hexagonal", "Cubic"];

    // line: number|Hermann-Mauguin|short symbol|Hall|letter multiplicity site-symmetry x,y,z;...
    private static SpaceGroupInfo[] Load(string path)
    {
        var list = new List<SpaceGroupInfo> { default };
        foreach (string line in File.ReadLines(path))
        {
            if (line.Length == 0 || line[0] == '#') continue;
            string[] f = line.Split('|');
            int number = int.Parse(f[0], System.Globalization.CultureInfo.InvariantCulture);
            var wyckoffs = f[4].Split(';').Select(ParseWyckoff).ToArray();
            string hm = f[1];
            string lattice = number switch
            {
                <= 2 => "Triclinic",
                <= 15 => "Monoclinic",
                <= 74 => "Orthorhombic",
                <= 142 => "Tetragonal",
                <= 194 => hm.EndsWith(":R") ? "Rhombohedral" : "Hexagonal",
                _ => "Cubic",
            };
            // an inversion at the origin: in this table exactly the Hall symbols that begin with '-' (no origin shift follows them)
            bool centric = f[3].StartsWith('-');
            list.Add(new SpaceGroupInfo(list.Count, number, hm, f[2], f[3], lattice, centric, wyckoffs));
        }
        return list.ToArray();
    }

    private static WyckoffInfo ParseWyckoff(string text)
    {
        string[] p = text.Split(' ');
        string[] xyz = p[3].Split(',');
        return new WyckoffInfo(p[0][0], byte.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture), p[2],
            Expression(xyz[0]), Expression(xyz[1]), Expression(xyz[2]));
    }

    // "x", "-x", "2x", "x+1/2", "-y+3/4", "1/3" -> operator lists read by WyckoffServices
    private static WyckPosOper[] Expression(string e)
    {
        var ops = new List<WyckPosOper>();
        int i = 0;
        while (i < e.Length)
        {
            char c = e[i];
            if (c == '-') { ops.Add(WyckPosOper.minus); i++; continue; }
            if (c == '+') { ops.Add(WyckPosOper.plus); i++; continue; }
            if (c is 'x' or 'y' or 'z') { ops.Add(c == 'x' ? WyckPosOper.x : c == 'y' ? WyckPosOper.y : WyckPosOper.z); i++; continue; }
            int j = i;
            while (j < e.Length && (char.IsDigit(e[j]) || e[j] == '/')) j++;
            string n = e[i..j];
            if (j < e.Length && e[j] is 'x' or 'y' or 'z')
            {
                ops.Add(WyckPosOper.f2);
                ops.Add(WyckPosOper.mult);
            }
            else ops.Add(n switch
            {
                "0" => WyckPosOper.f0,
                "1/2" => WyckPosOper.f1b2,
                "1/3" => WyckPosOper.f1b3,
                "2/3" => WyckPosOper.f2b3,
                "1/4" => WyckPosOper.f1b4,
                "3/4" => WyckPosOper.f3b4,
                "1/6" => WyckPosOper.f1b6,
                "5/6" => WyckPosOper.f5b6,
                "1/8" => WyckPosOper.f1b8,
                "3/8" => WyckPosOper.f3b8,
                "5/8" => WyckPosOper.f5b8,
                "7/8" => WyckPosOper.f7b8,
                _ => throw new FormatException($"{TableFile}: '{e}' is not a Wyckoff coordinate."),
            });
            i = j;
        }
        return ops.ToArray();
    }

    private static string Compact(string s) => s.Replace(" ", string.Empty);

    /// <summary>
    /// The setting a Cell names: its Hermann-Mauguin symbol (with or without spaces, ":1", ":2", ":H", ":R"
    /// for the origin or axes), its short symbol, its ITA number, or "Hall: symbol". Default (Index 0) when none.
    /// </summary>
    public static SpaceGroupInfo GetSpaceGroup(string symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol)) return default;
        string s = symbol.Trim();
        if (s.StartsWith("Hall:", StringComparison.OrdinalIgnoreCase))
        {
            string hall = s[5..].Trim();
            return SpaceGroups.FirstOrDefault(g => g.Hall == hall);
        }
        if (int.TryParse(s, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int number))
            return SpaceGroups.FirstOrDefault(g => g.Index > 0 && g.ITCNumber == number);
        string c = Compact(s);
        foreach (var g in SpaceGroups)
            if (g.Index > 0 && Compact(g.HermannMauguin) == c) return g;
        foreach (var g in SpaceGroups)
            if (g.Index > 0 && g.ShortHM == c) return g;
        return default;
    }

    /// <summary>Laue class of an ITA number (1-230).</summary>
    public static Laue? GetLaue(int itcNumber) => itcNumber switch
    {
        < 1 or > 230 => null,
        <= 2 => Laue.n1,
        <= 15 => Laue.p2m,
        <= 74 => Laue.mmm,
        <= 88 => Laue.p4m,
        <= 142 => Laue.p4mmm,
        <= 148 => Laue.n3,
        <= 167 => Laue.n3m,
        <= 176 => Laue.p6m,
        <= 194 => Laue.p6mmm,
        <= 206 => Laue.m3,
        _ => Laue.m3m,
    };

    /// <summary>The Laue class of a lattice system written without a space group: the class of the full lattice symmetry.</summary>
    public static Laue? GetLaue(string lattice) => lattice?.Trim().ToUpperInvariant() switch
    {
        "TRICLINIC" => Laue.n1,
        "MONOCLINIC" => Laue.p2m,
        "ORTHORHOMBIC" => Laue.mmm,
        "TETRAGONAL" => Laue.p4mmm,
        "RHOMBOHEDRAL" => Laue.n3m,
        "HEXAGONAL" => Laue.p6mmm,
        "CUBIC" => Laue.m3m,
        _ => null,
    };

    public static string GetLaueString(this Laue laue) => Math.DiffractionMethods.GetLaueString((byte)laue);

    public static byte GetLaueIndex(Laue laue) => (byte)laue;

    /// <summary>
    /// Axis choice of a setting: for monoclinic groups 0 = unique axis b, 1 = c, 2 = a (from the
    /// position of the 2-fold symbol in the full Hermann-Mauguin symbol); 0 otherwise.
    /// </summary>
    public static byte AxisChoice(SpaceGroupInfo sg)
    {
        if (sg.Lattice != "Monoclinic") return 0;
        string[] t = sg.HermannMauguin.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (t.Length < 4) return 0;
        return t[3] != "1" ? (byte)1 : t[1] != "1" ? (byte)2 : (byte)0;
    }

    /// <summary>Lattice code: 0 Triclinic, 1 Monoclinic, 2 Orthorhombic, 3 Tetragonal, 4 Rhombohedral, 5 Hexagonal, 6 Cubic.</summary>
    public static byte GetLatticeEnum(LatticeBase lattice)
        => (byte)System.Math.Max(0, Array.IndexOf(LatticeNames, lattice.GetType().Name));

    public static string GetLatticeString(byte lattice) => lattice < LatticeNames.Length ? LatticeNames[lattice] : string.Empty;

    /// <summary>Fills <paramref name="generators"/> with the 4×4 affine matrices of the Hall operations.</summary>
    public static void AllPositionsGeneration(in iMatrix[] generators, in HallOperation hallOperations)
    {
        for (int n = 0; n < generators.Length && n < hallOperations.Operations.Count; n++)
        {
            var op = hallOperations.Operations[n];
            var m = new MatrixArrays(4, 4);
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++) m[i, j] = op.R(i, j);
                m[i, 3] = op.T(i);
            }
            m[3, 3] = 1;
            generators[n] = m;
        }
    }

    /// <summary>Every position of the atom in the cell: the distinct images of (x,y,z) by the generators.</summary>
    public static void CalculeAtomsPositions(in iMatrix[] generators, in AtomBase atom)
    {
        atom.AllPositions.Clear();
        iMatrix xh = new MatrixArrays(new double[,] { { atom.X }, { atom.Y }, { atom.Z }, { 1.0 } });
        if (generators is null)
        {
            RoundPosition(in xh);
            atom.AllPositions.Add(xh);
            return;
        }
        foreach (var g in generators)
        {
            var p = MatrixMethods.Multiply(g, xh);
            RoundPosition(in p);
            bool seen = false;
            foreach (var q in atom.AllPositions)
                if (System.Math.Abs(q[0, 0] - p[0, 0]) < 1e-8 && System.Math.Abs(q[1, 0] - p[1, 0]) < 1e-8 && System.Math.Abs(q[2, 0] - p[2, 0]) < 1e-8)
                { seen = true; break; }
            if (!seen) atom.AllPositions.Add(p);
        }
    }

    /// <summary>Brings a position (column vector) into [0,1), snapping values within 1e-10 of a cell edge to 0.</summary>
    public static void RoundPosition(in iMatrix position)
    {
        for (int i = 0; i < 3; i++)
        {
            double v = position[i, 0] - System.Math.Floor(position[i, 0]);
            if (v > 1 - 1e-10 || v < 1e-10) v = 0;
            position[i, 0] = v;
        }
    }
}
