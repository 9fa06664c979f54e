// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
using BaseLibrary;
using BaseLibrary.DependencyInjection;

/// <summary>Registers the library's file services in the locator (global namespace, as the callers name it).</summary>
public class FileBootstrappers
{
    public FileBootstrappers()
    {
        Locator.ConstantContainer.TryRegisterSingleton<IFileServices>(() => new FileServices(null, null, null, null, null));
    }
}
