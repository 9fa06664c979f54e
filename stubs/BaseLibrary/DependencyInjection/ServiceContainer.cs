// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary.DependencyInjection;

/// <summary>
/// Service container: each service type is registered once (a later "Try" registration of the same
/// type is ignored); <see cref="Resolve{T}"/> gives null when nothing is registered.
/// </summary>
public class ServiceContainer
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Type, Func<object>> factories = new();

    /// <summary>A new instance at each resolve.</summary>
    public void TryRegister<T>(Func<T> factory) where T : class => this.factories.TryAdd(typeof(T), factory);

    /// <summary>One instance, created now.</summary>
    public void TryRegisterSingleton<T>(Func<T> factory) where T : class
    {
        if (!this.factories.ContainsKey(typeof(T)))
        {
            T instance = factory();
            this.factories.TryAdd(typeof(T), () => instance);
        }
    }

    /// <summary>One instance, created at the first resolve.</summary>
    public void TryRegisterLazySingleton<T>(Func<T> factory) where T : class
    {
        var lazy = new Lazy<T>(factory, LazyThreadSafetyMode.ExecutionAndPublication);
        this.factories.TryAdd(typeof(T), () => lazy.Value);
    }

    public T Resolve<T>() where T : class => this.factories.TryGetValue(typeof(T), out var factory) ? (T)factory() : null;
}
