// Stand-in for the maker's BaseLibrary (not available from any registry): OS and version from the runtime.
using System.Runtime.InteropServices;

namespace BaseLibrary;

public static class SystemUtility
{
    /// <summary>(is Windows, OS description).</summary>
    public static (bool, string) OSCheck() => (OperatingSystem.IsWindows(), RuntimeInformation.OSDescription);

    /// <summary>The Windows version; null on other systems.</summary>
    public static string WindowsVersionCheck() => OperatingSystem.IsWindows() ? Environment.OSVersion.Version.ToString() : null;

    public static string SystemVersionToString(string os, string windowsVersion) =>
        string.IsNullOrEmpty(windowsVersion) ? os : os + " " + windowsVersion;
}
