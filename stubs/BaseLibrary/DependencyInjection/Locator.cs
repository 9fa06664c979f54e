// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
namespace BaseLibrary.DependencyInjection;

/// <summary>The process-wide service container.</summary>
public static class Locator
{
    public static ServiceContainer ConstantContainer { get; } = new ServiceContainer();
}
