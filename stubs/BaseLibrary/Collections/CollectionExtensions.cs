// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary.Collections;

/// <summary>Small array and sequence helpers.</summary>
public static class CollectionExtensions
{
    public static bool IsNullOrEmpty<T>(this T[] array) => array == null || array.Length == 0;

    /// <summary>Same length and the same elements in the same order.</summary>
    public static bool IsEqual<T>(this T[] a, T[] b) => a == b || (a != null && b != null && a.SequenceEqual(b));

    /// <summary>Both sequences hold the same elements in the same order.</summary>
    public static bool IsAllEqual<T>(this IEnumerable<T> a, IEnumerable<T> b) => a.SequenceEqual(b);

    public static void Foreach<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (T item in items)
            action(item);
    }

    /// <summary>Index of the first row equal (element by element) to <paramref name="row"/>; -1 if none.</summary>
    public static int GetIndexOf<T>(this T[][] rows, T[] row)
    {
        for (int i = 0; i < rows.Length; i++)
            if (rows[i].IsEqual(row))
                return i;
        return -1;
    }
}
