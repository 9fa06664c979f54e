// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
using System.Reflection;

namespace BaseLibrary;

/// <summary>Copies an object's instance fields into another object of the same type (arrays are copied, not shared).</summary>
public static class ObjectProcess
{
    public static void CopyTo<T>(T source, ref T destination)
    {
        for (Type type = source.GetType(); type != null; type = type.BaseType)
        {
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                field.SetValue(destination, field.GetValue(source) is Array array ? array.Clone() : field.GetValue(source));
        }
    }
}
