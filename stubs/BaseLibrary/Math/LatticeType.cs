// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary.Math;

/// <summary>Lattice codes (the byte codes the program uses; monoclinic by the metric angle: 10 beta, 11 gamma, 12 alpha).</summary>
public enum LatticeType : byte
{
    Triclinic = 0,
    Monoclinic = 1,
    Orthorhombic = 2,
    Tetragonal = 3,
    Rhombohedral = 4,
    Hexagonal = 5,
    Cubic = 6,
    Base_centered_monoclinic = 10,
    C_base_centered_monoclinic = 11,
    A_base_centered_monoclinic = 12
}
