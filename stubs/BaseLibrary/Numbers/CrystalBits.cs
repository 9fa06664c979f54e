// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary.Numbers;

/// <summary>
/// Lattice codes (byte), the same as the program's: 0 triclinic, 1 monoclinic, 2 orthorhombic, 3 tetragonal,
/// 4 trigonal (rhombohedral), 5 hexagonal, 6 cubic; monoclinic by the angle of the metric it uses:
/// 10 beta (a-c), 11 gamma (a-b), 12 alpha (b-c).
/// </summary>
public static class CrystalBits
{
    public const byte Tricla = 0;
    public const byte Monoc = 1;
    public const byte Ortho = 2;
    public const byte Tetra = 3;
    public const byte Trigo = 4;
    public const byte Hexa = 5;
    public const byte Cubic = 6;
    public const byte MonoA = 10;
    public const byte MonoB = 11;
    public const byte MonoC = 12;
}
