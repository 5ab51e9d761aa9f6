namespace TorvaLin.Shared.Screen;

/// <summary>Kinds of clipboard content.</summary>
public enum ClipboardKind : byte { Empty, Text, Image, Files }

/// <summary>Why a clipboard read produced nothing.</summary>
public enum ClipSkip : byte { None, Off, Empty, Echo, TooBig }

/// <summary>The one transition a sync step takes on this PC.</summary>
public enum ClipAction : byte { None, Send, OfferFiles, HoldFiles }

/// <summary>
/// System clipboard port — platform-specific. Pure bytes-and-text contract.
/// </summary>
public interface IClipboardPort : IDisposable
{
    /// <summary>Non-blocking snapshot of the current clipboard (Empty when unavailable/protected).</summary>
    ClipboardSnapshot Read();

    /// <summary>Set text; true when the platform actually applied it (false when busy/protected).</summary>
    bool SetText(string text);

    /// <summary>Set an image from PNG bytes.</summary>
    bool SetImage(ReadOnlyMemory<byte> png);

    /// <summary>Set a file list.</summary>
    bool SetFiles(IReadOnlyList<string> paths);

    /// <summary>Raised when the clipboard content changes (so the UI can re-read).</summary>
    event Action Changed;
}
