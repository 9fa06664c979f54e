using System.Collections.Concurrent;
using System.Collections.Generic;
using Pelrenia.Objects.Atoms;

namespace Pelrenia.Crystallography;

public static class CrystallographyExtensions
{
    /// <summary>
    /// Fixed, distinct values for the position's free parameters, so every call yields the same
    /// representative point; caching by letter relies on that, and changing them changes every
    /// cached result.
    /// </summary>
    private const double FreeX = 0.12300, FreeY = 0.23400, FreeZ = 0.34500;
    private readonly static WyckoffServices WyckoffServices = new ();

    // Caches shared by every consumer of these extensions.
    private readonly static ConcurrentDictionary<(int Index, char Letter), AdpConstraints> AdpCache = new ();
    /// <summary>
    /// Kept apart from AdpCache, which only ever holds constraints derived from site symmetry, so
    /// GetAdpConstraints and GetAdpConstraintsByDerivation can share AdpCache without mixing in
    /// code-based results.
    /// </summary>
    private readonly static ConcurrentDictionary<AdpSiteSymmetryCode, AdpConstraints> AdpCodeCache = new ();
    /// <summary>
    /// Keys assume a non-negative Index names one space group; groups with a negative index skip
    /// these caches. GetOrAdd may run a factory more than once under contention, so the factories
    /// must give equal results for equal keys.
    /// </summary>
    private readonly static ConcurrentDictionary<(int Index, char Letter), IReadOnlyList<ReflectionCondition>> SiteConditionCache = new ();

    /// <summary>Group-element operator set of the space group.</summary>
    public static SpaceGroupOperations GetOperations(this SpaceGroupInfo sg) =>
        SpaceGroupOperations.FromSpaceGroup(sg);

    /// <summary>The space group's symmetry-implied reflection (condition) set.</summary>
    public static IReadOnlyList<ReflectionCondition> GetReflectionConditions(this SpaceGroupInfo sg) =>
        SpaceGroupOperations.FromSpaceGroup(sg).GetReflectionConditions();

    /// <summary>True when reflection (h,k,l) is forbidden by the space group's all-position conditions.</summary>
    public static bool IsSystematicallyAbsent(this SpaceGroupInfo sg, int h, int k, int l) =>
        SpaceGroupOperations.FromSpaceGroup(sg).IsSystematicallyAbsent(h, k, l);

    /// <summary>
    /// Fractional coordinates of a generic free-parameter point of the Wyckoff
    /// position (representative point of the position).
    /// </summary>
    public static (double X, double Y, double Z) RepresentativePoint(this WyckoffInfo wyckoff) =>
        WyckoffServices.CalculePosition(wyckoff, FreeX, FreeY, FreeZ);

    /// <summary>Crystallographic site symmetry at the position's representative point.</summary>
    public static SiteSymmetry GetSiteSymmetry(this WyckoffInfo wyckoff, SpaceGroupInfo sg)
    {
        var (x, y, z) = wyckoff.RepresentativePoint();
        return SpaceGroupOperations.FromSpaceGroup(sg).GetSiteSymmetry(x, y, z);
    }

    /// <summary>
    /// ADP/anisotropy constraints of the crystallographic site. If the
    /// position carries an ADP site-symmetry code, the answer comes from that
    /// code; otherwise it is taken from the site symmetry. Results are cached
    /// per space group and Wyckoff letter (space groups with a negative index
    /// are not cached).
    /// </summary>
    public static AdpConstraints GetAdpConstraints(this WyckoffInfo wyckoff, SpaceGroupInfo sg) =>
        wyckoff.AdpSymmetry != AdpSiteSymmetryCode.None
            ? AdpCodeCache.GetOrAdd(wyckoff.AdpSymmetry, AdpConstraints.FromSymmetryCode)
            : sg.Index < 0 ? GetSiteSymmetry(wyckoff, sg).AdpConstraints
            : AdpCache.GetOrAdd((sg.Index, wyckoff.Letter),
                _ => GetSiteSymmetry(wyckoff, sg).AdpConstraints);

    /// <summary>
    /// ADP/anisotropy constraints taken from the site symmetry — always,
    /// ignoring any ADP site-symmetry code of the position.
    /// </summary>
    public static AdpConstraints GetAdpConstraintsByDerivation(this WyckoffInfo wyckoff, SpaceGroupInfo sg) =>
        sg.Index < 0 ? GetSiteSymmetry(wyckoff, sg).AdpConstraints
        : AdpCache.GetOrAdd((sg.Index, wyckoff.Letter),
            _ => GetSiteSymmetry(wyckoff, sg).AdpConstraints);

    /// <summary>
    /// Reflection conditions of the site at the position's representative
    /// point. Cached per space group and Wyckoff letter (space groups with a
    /// negative index are not cached).
    /// </summary>
    public static IReadOnlyList<ReflectionCondition> GetReflectionConditions(
        this WyckoffInfo wyckoff, SpaceGroupInfo sg) =>
        sg.Index < 0 ? ComputeSiteConditions(wyckoff, sg)
        : SiteConditionCache.GetOrAdd((sg.Index, wyckoff.Letter),
            _ => ComputeSiteConditions(wyckoff, sg));

    private static IReadOnlyList<ReflectionCondition> ComputeSiteConditions(WyckoffInfo wyckoff, SpaceGroupInfo sg)
    {
        var (x, y, z) = wyckoff.RepresentativePoint();
        // The cache key leaves out this argument, so changing it has the same effect on all cached
        // entries.
        return SpaceGroupOperations.FromSpaceGroup(sg).GetSiteReflectionConditions(x, y, z, 6);
    }

}
