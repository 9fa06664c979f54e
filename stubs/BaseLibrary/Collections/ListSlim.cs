// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary.Collections;

/// <summary>A plain list (Add, Count, indexer, Contains, Remove, RemoveRange, enumeration).</summary>
public class ListSlim<T> : List<T>
{
}
