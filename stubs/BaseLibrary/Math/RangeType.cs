// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary.Math;

/// <summary>Which part of a range a setting applies to.</summary>
public enum RangeType
{
    INTERNAL
}
