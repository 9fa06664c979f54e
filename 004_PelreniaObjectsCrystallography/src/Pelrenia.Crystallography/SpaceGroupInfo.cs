using Pelrenia.Objects.Atoms;

namespace Pelrenia.Crystallography;

/// <summary>
/// One setting of the space-group table: ITA number, Hermann-Mauguin and Hall symbols,
/// lattice system and Wyckoff positions. The default value (Index 0) is "no space group".
/// </summary>
public readonly struct SpaceGroupInfo
{
    /// <summary>Position in <see cref="SGMethods.SpaceGroups"/> (1 to 530; 0 = none).</summary>
    public int Index { get; }
    public int ITCNumber { get; }
    public string HermannMauguin { get; }
    public string ShortHM { get; }
    public string Hall { get; }
    /// <summary>Lattice system name: Triclinic, Monoclinic, Orthorhombic, Tetragonal, Rhombohedral, Hexagonal or Cubic.</summary>
    public string Lattice { get; }
    public bool isCentroSymmetric { get; }
    public WyckoffInfo[] WyckoffInfos { get; }

    public SpaceGroupInfo(int index, int itcNumber, string hermannMauguin, string shortHM, string hall,
        string lattice, bool isCentroSymmetric, WyckoffInfo[] wyckoffInfos)
    {
        this.Index = index;
        this.ITCNumber = itcNumber;
        this.HermannMauguin = hermannMauguin;
        this.ShortHM = shortHM;
        this.Hall = hall;
        this.Lattice = lattice;
        this.isCentroSymmetric = isCentroSymmetric;
        this.WyckoffInfos = wyckoffInfos;
    }
}
