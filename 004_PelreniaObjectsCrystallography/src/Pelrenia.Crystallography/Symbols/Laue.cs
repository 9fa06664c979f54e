namespace Pelrenia.Crystallography.Symbols;

/// <summary>
/// The 11 Laue classes, in the order of the Laue byte codes (0 = -1 ... 10 = m-3m).
/// n = bar (-), p = over (/).
/// </summary>
public enum Laue : byte
{
    n1,     // -1
    p2m,    // 2/m
    mmm,    // mmm
    p4m,    // 4/m
    p4mmm,  // 4/mmm
    n3,     // -3
    n3m,    // -3m
    p6m,    // 6/m
    p6mmm,  // 6/mmm
    m3,     // m-3
    m3m,    // m-3m
}
