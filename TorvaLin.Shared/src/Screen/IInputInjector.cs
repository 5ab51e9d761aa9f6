namespace TorvaLin.Shared.Screen;

/// <summary>
/// Injects remote mouse/keyboard input on the client.
/// </summary>
public interface IInputInjector
{
    /// <summary>
    /// Mouse coordinates are interpreted relative to the given monitor.
    /// </summary>
    void Mouse(in MouseInput m, ScreenMonitor monitor);
    void Key(in KeyInput k);

    /// <summary>Type arbitrary Unicode text (paste / IME result).</summary>
    void Text(ReadOnlySpan<char> text);

    /// <summary>Release all held mouse buttons / keys / modifiers (session end safety).</summary>
    void ReleaseAll();
}
