namespace TorvaLin.Agent.Customer.Workspace;

/// <summary>
/// The pure decision the agent's low-level capture hook makes for every mouse event
/// and the keyboard exit. Platform-free on purpose: the hook is Windows-only and
/// cannot run headless, so the answers live here where the suite can assert them.
/// The disposition decides whether the event reaches the captured body (the arcade)
/// and whether a control zone answers locally instead.
/// </summary>
public static class LocalInputPolicy
{
    /// <summary>VK_ESCAPE: the keyboard exit from the workspace page.</summary>
    public const int VkEscape = 0x1B;

    /// <summary>VK_F8: consumed without effect.</summary>
    public const int VkF8 = 0x77;

    /// <summary>
    /// Injected events always pass so the session's own input is never blocked; local button-downs
    /// on a control zone act locally.
    /// </summary>
    public static LocalInputDisposition ForMouse(
        bool injected, LocalInputZone zone, bool buttonDown)
    {
        if (injected) return LocalInputDisposition.PassThrough;
        if (buttonDown && zone == LocalInputZone.Exit) return LocalInputDisposition.ConsumeExit;
        if (buttonDown && zone == LocalInputZone.StopShare) return LocalInputDisposition.ConsumeStopShare;
        // Arcade-zone events are consumed for the arcade whether the button is down or not, so
        // moves and releases reach it too.
        if (zone == LocalInputZone.Arcade) return LocalInputDisposition.ConsumeArcade;
        return LocalInputDisposition.ConsumeIgnore;
    }

    /// <summary>
    /// Escape acts only on key-down, so its key-up falls through to the arcade like other keys.
    /// </summary>
    public static LocalInputDisposition ForKey(bool injected, int virtualKey, bool down)
    {
        if (injected) return LocalInputDisposition.PassThrough;
        if (virtualKey == VkEscape && down) return LocalInputDisposition.ConsumeExit;
        // F8 is swallowed on both down and up.
        if (virtualKey == VkF8) return LocalInputDisposition.ConsumeIgnore;
        return LocalInputDisposition.ConsumeArcade;
    }

    /// <summary>
    /// Hit-test in the filter's coordinates: left/top inclusive, right/bottom
    /// exclusive, checked exit first so an overlap answers with the exit. An empty
    /// rectangle never hits, so an inactive zone cannot swallow a click.
    /// </summary>
    public static LocalInputZone HitTest(
        int x, int y, in ScreenRect exit, in ScreenRect stopShare, in ScreenRect arcade)
    {
        if (exit.Contains(x, y)) return LocalInputZone.Exit;
        if (stopShare.Contains(x, y)) return LocalInputZone.StopShare;
        if (arcade.Contains(x, y)) return LocalInputZone.Arcade;
        return LocalInputZone.None;
    }
}

/// <summary>An overlay rectangle in virtual-screen device pixels. Half-open.</summary>
public readonly struct ScreenRect
{
    public ScreenRect(int left, int top, int right, int bottom)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }

    public int Left { get; }
    public int Top { get; }
    public int Right { get; }
    public int Bottom { get; }
    /// <summary>
    /// Zero or inverted width or height counts as empty, e.g. (10,10,10,20).
    /// </summary>
    public bool IsEmpty => Right <= Left || Bottom <= Top;

    /// <summary>
    /// Example: (0,0,100,50) contains (99,49) but not (100,0).
    /// </summary>
    public bool Contains(int x, int y) =>
        !IsEmpty && x >= Left && x < Right && y >= Top && y < Bottom;
}
