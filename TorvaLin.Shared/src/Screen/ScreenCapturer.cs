namespace TorvaLin.Shared.Screen;

/// <summary>
/// Screen capture for the client. Platform-specific impl lives outside the shared library.
/// </summary>
public interface IScreenCapturer : IDisposable
{
    /// <summary>
    /// Capture takes a monitor index into this list.
    /// </summary>
    IReadOnlyList<ScreenMonitor> Monitors();

    /// <summary>
    /// Capture one monitor, downscaled to fit maxW×maxH, into <paramref name="into"/>.
    /// </summary>
    CaptureStatus Capture(int monitor, int maxW, int maxH, RawFrame into);
}

/// <summary>
/// SecureDesktop is reported apart from Failed because capture is refused there, not broken.
/// </summary>
public enum CaptureStatus { Ok, SecureDesktop, Failed }
