using System.Reflection;

namespace TorvaLin.Shared;

/// <summary>Datos de esta compilación.</summary>
public static class BuildInfo
{
    /// <summary>
    /// The assembly's informational version (the product version the exe carries), without a
    /// "+commit" suffix, so it compares with a downloaded file's version as SelfUpdate does.
    /// </summary>
    public static string Version { get; } = Read();

    private static string Read()
    {
        var v = typeof(BuildInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? typeof(BuildInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        var plus = v.IndexOf('+');
        return plus >= 0 ? v[..plus] : v;
    }
}
