namespace TorvaLin.Agent;

/// <summary>
/// Modo demo: desactivado en este build; los textos se usan tal cual.
/// </summary>
public static class Demo
{
    /// <summary>Siempre false en este build.</summary>
    public static bool Enabled => false;

    /// <summary>
    /// Returns the text unchanged, since demo mode is always off in this build.
    /// </summary>
    public static string Or(string normal) => normal;
}
