namespace TorvaLin.Shared.Screen;

/// <summary>
/// What came out of one transfer — everything that was in the offer, or not.
/// </summary>
public sealed record TransferResult(TransferInfo Info, TransferError Error, int FilesOk, long Bytes,
                                    string Folder, IReadOnlyList<string> Stored,
                                    IReadOnlyList<string> TopLevel)
{
    /// <summary>
    /// False when the transfer was declined, timed out or the user stopped it.
    /// </summary>
    public bool Ok => Error == TransferError.None;

    /// <summary>
    /// Every single file arrived intact — the sender's own count, not ours.
    /// </summary>
    public bool Complete => Ok && FilesOk == Info.FileCount;

    /// <summary>
    /// The staged files were placed on the target's clipboard rather than kept
    /// in a folder. <c>Folder</c> is then only a staging location.
    /// </summary>
    public bool OnClipboard { get; init; }
}

/// <summary>
/// A file transfer that was refused, and why.
/// </summary>
public readonly record struct TransferRefusal(TransferInfo Info, TransferError Reason);

/// <summary>
/// A prompt-less file offer, as a counting one sees it: enough to decide whether
/// to auto-pull it, nothing of the things themselves.
/// </summary>
public sealed record TransferOffer(uint Id, int FileCount, long TotalBytes,
                                   string Title, int TopLevelCount, bool AutoPull);

/// <summary>
/// One finished clipboard exchange, as the log sees it.
/// </summary>
public readonly record struct ClipboardActivity(ClipboardKind Kind, long Bytes, bool Outgoing,
                                                bool Applied);

/// <summary>
/// The paste confirmation's two paths: file transfers give the paste the file
/// list itself; text and images send the shortcut and let the target paste.
/// </summary>
public readonly record struct PasteDecision(IReadOnlyList<string>? Files)
{
    /// <summary>
    /// Only a null list means the target pastes by shortcut. An empty list still counts as a file
    /// paste with nothing to paste, so callers that mean "send the key" must pass null, not an
    /// empty list. For example, PasteDecision(null) gives SendKey true, but
    /// PasteDecision(Array.Empty&lt;string&gt;()) gives false.
    /// </summary>
    public bool SendKey => Files is null;
}

/// <summary>
/// Which translation key says what about an error, a clipboard exchange. Shared so
/// the two apps never drift apart on wording.
/// </summary>
public static class TransferTexts
{
    /// <summary>
    /// Any value without its own arm falls through to the generic "failed" key. That includes
    /// TransferError.None, so calling this on a successful result still yields a failure wording.
    /// Callers should check Ok first. A member added to TransferError later also reads as "failed"
    /// until it gets its own arm here, and the compiler will not warn because the discard arm
    /// covers it. Each key returned must exist in both apps' translation tables.
    /// </summary>
    public static string ErrorKey(TransferError error) => error switch
    {
        TransferError.Cancelled  => "t.screen.xfer.err.cancelled",
        TransferError.NoSpace    => "t.screen.xfer.err.nospace",
        TransferError.TooBig     => "t.screen.xfer.err.toobig",
        TransferError.TooMany    => "t.screen.xfer.err.toomany",
        TransferError.BadName    => "t.screen.xfer.err.badname",
        TransferError.Busy       => "t.screen.xfer.err.busy",
        TransferError.Disk       => "t.screen.xfer.err.disk",
        TransferError.Expired    => "t.screen.xfer.err.expired",
        TransferError.NotAllowed => "t.screen.xfer.err.notallowed",
        TransferError.Stopped    => "t.screen.xfer.err.stopped",
        TransferError.Timeout    => "t.screen.xfer.err.timeout",
        TransferError.Empty      => "t.screen.xfer.err.empty",
        _                        => "t.screen.xfer.err.failed",
    };

    /// <summary>Which activity-log line says what — incoming and outgoing differ
    /// only in their suffix, so the two apps can never drift apart on wording.</summary>
    public static string? ClipboardKey(ClipboardKind kind, bool incoming) => kind switch
    {
        ClipboardKind.Text  => incoming ? "a.clip.text.in"  : "a.clip.text.out",
        ClipboardKind.Image => incoming ? "a.clip.image.in" : "a.clip.image.out",
        _                   => null,
    };
}
