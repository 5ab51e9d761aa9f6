using TorvaLin.Shared;
using TorvaLin.Shared.Screen;
using TextStrings = TorvaLin.Shared.Text;

namespace TorvaLin.Agent.Customer.Screen;

/// <summary>Lo que hace falta para llevar el portapapeles y los archivos del lado del cliente — lo que no se tenga queda en nada.</summary>
/// <param name="Clipboard">lo del portapapeles, o nada si no lo hay;</param>
/// <param name="Files">lo de archivos, o nada igual;</param>
/// <param name="Folders">dónde bajan — Downloads\TorvaLin y la carpeta efímera de lo pegado.</param>
public sealed record ScreenTransferOptions(
    IClipboardPort? Clipboard,
    ITransferFiles? Files,
    CustomerTransferFolders Folders)
{
    /// <summary>Lo que muestra la carpeta al cliente, o nada donde no hay cómo.</summary>
    public ITransferShell? Shell { get; init; }

    /// <summary>Para los avisos que lee el cliente.</summary>
    public Action<LogKind, string>? Say { get; init; }
}

/// <summary>
/// Lo que el cliente oye de lo que se copia — del portapapeles igual que de los archivos. Avisa de lo que sale y
/// de lo que llega, y una vez terminado un envío lo deja pegado o muestra la carpeta donde cayó.
/// </summary>
internal sealed class CustomerTransfers : IDisposable
{
    // Un mismo aviso del portapapeles no se repite antes de esto, y de fallos por envío se avisan a lo sumo tres.
    private const int ClipLineEveryMs = 8_000;
    private const int MaxFailureLines = 3;

    /// <summary>
    /// These values match the enabled mask that arrives in OnEnabled; the Notice values are notice
    /// codes sent back to the technician.
    /// </summary>
    private const byte MaskClipboard = 1;
    private const byte MaskFiles = 2;
    private const byte NoticePasted = 3;
    private const byte NoticeRevealed = 4;

    private readonly ScreenTransferOptions _o;
    private readonly TransferLink _link;
    private readonly Func<bool> _pasteKeys;
    /// <summary>
    /// The stamp is fixed once per instance, so every paste folder in a session shares it; the
    /// random suffix keeps two agents started in the same second apart.
    /// </summary>
    private readonly string _stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Random.Shared.Next(0x10000).ToString("x4");
    private readonly object _gate = new();
    private readonly Dictionary<string, long> _clipSaid = new();
    private readonly Dictionary<uint, int> _failures = new();

    private bool _announced, _paused, _pausedSaid;

    public CustomerTransfers(ScreenTransferOptions options, Func<bool> controlGranted, Action wake, Func<bool> pasteKeys)
    {
        _o = options;
        _pasteKeys = pasteKeys;
        _link = new TransferLink(TransferSide.Customer, options.Files ?? new DiskTransferFiles(),
            options.Clipboard, Destination, controlGranted);
        _link.Ready += wake;
        _link.EnabledChanged += m => Safe(() => OnEnabled(m));
        _link.Clipboard += a => Safe(() => OnClipboard(a));
        _link.Started += info => Safe(() => OnStarted(info));
        _link.FileDone += d => Safe(() => OnFileDone(d));
        _link.Finished += r => Safe(() => OnFinished(r));
        _link.Refused += r => Safe(() => OnRefused(r));
    }

    /// <summary>Si se puede compartir el portapapeles.</summary>
    public bool CanClipboard => _o.Clipboard is not null;

    public bool CanFiles => _o.Files is not null;

    public bool OnFrame(byte type, ReadOnlyMemory<byte> payload) => _link.OnFrame(type, payload);

    public bool TryTakeControl(out TransferFrame frame) => _link.TryTakeControl(out frame);

    public bool TryTakeBulk(out TransferFrame frame) => _link.TryTakeBulk(out frame);

    public bool Paused
    {
        set
        {
            // The flag is swapped under the lock and returns early on no change, so the link and
            // the notices are only touched once per real change.
            lock (_gate) { if (_paused == value) return; _paused = value; }
            _link.Paused = value;
            if (value) { SayPausedIfBusy(); return; }
            bool said;
            // "Resumed" is said only if "paused" was actually said, and the flag is cleared in the
            // same lock so it is said once.
            lock (_gate) { said = _pausedSaid; _pausedSaid = false; }
            if (said) Say(LogKind.Info, TextStrings.T("a.file.resumed"));
        }
    }

    public void Stop() => _link.CancelAll(TransferError.Cancelled);

    public void Dispose() => _link.Dispose();

    /// <summary>
    /// A dónde va lo que el técnico suelta o pega — y nada si aquí no se puede: el envío se rechaza antes de empezar y el técnico se entera.
    /// </summary>
    private string? Destination(TransferInfo info) => info.Purpose switch
    {
        TransferPurpose.Drop when _o.Files is not null => _o.Folders.DropFolder,
        TransferPurpose.Paste when _o.Files is not null && _o.Clipboard is not null
            => _o.Folders.PasteFolder(_stamp, info.Id),
        _ => null,
    };

    private void OnEnabled(byte mask)
    {
        Diag.Note("Copiado compartido: " + (mask == 0 ? "apagado"
            : (mask & MaskClipboard) != 0 && (mask & MaskFiles) != 0 ? "portapapeles y archivos"
            : (mask & MaskFiles) != 0 ? "archivos" : "portapapeles"));
        if (mask == 0) return;
        lock (_gate)
        {
            // The announcement and the startup sweep run at most once per instance, even if the
            // mask turns off and back on.
            if (_announced) return;
            _announced = true;
        }
        Say(LogKind.Info, TextStrings.T("a.clip.on"));
        // Lo pegado de antes se barre; lo soltado en Downloads no se toca.
        _ = Task.Run(() => _o.Folders.CleanPasteRoot(_o.Clipboard));
    }

    private void OnClipboard(ClipboardActivity a)
    {
        Diag.Note($"Portapapeles: {(a.Outgoing ? "sale" : "entra")} {(a.Kind == ClipboardKind.Text ? "texto" : "imagen")} de {a.Bytes} bytes{(a.Outgoing || a.Applied ? "" : " (no se pudo poner)")}");
        // Lo que llegó y no se pudo poner queda sólo en el diagnóstico.
        if (!a.Outgoing && !a.Applied) return;
        // Kinds that have no text key only produce the diagnostic line.
        if (TransferTexts.ClipboardKey(a.Kind, incoming: !a.Outgoing) is not { } key) return;
        var now = Environment.TickCount64;
        lock (_gate)
        {
            // TickCount64 is monotonic: with the 8000 ms limit, a second copy 5 s after the first
            // stays silent, and one 9 s after is announced.
            if (_clipSaid.TryGetValue(key, out var said) && now - said < ClipLineEveryMs) return;
            _clipSaid[key] = now;
        }
        Say(LogKind.Info, TextStrings.T(key));
    }

    private void OnStarted(TransferInfo info)
    {
        Diag.Note($"Archivos: {(info.Outgoing ? "sale" : "entra")} ({Purpose(info.Purpose)}) · {info.FileCount} archivos · {info.TotalBytes} bytes");
        bool paused; lock (_gate) paused = _paused;
        if (paused) SayPausedIfBusy();
    }

    private void OnFileDone(TransferFileDone d)
    {
        if (d.Ok) return;
        lock (_gate)
        {
            // The count keeps growing past the limit, so the files are still counted but the
            // fourth and later failures are not said.
            var seen = _failures.GetValueOrDefault(d.Id);
            _failures[d.Id] = seen + 1;
            if (seen >= MaxFailureLines) return;
        }
        Say(LogKind.Warning, TextStrings.T(d.Outgoing ? "a.file.out.failed" : "a.file.in.failed",
            "name", TransferNames.Leaf(d.Name)));
    }

    private void OnFinished(TransferResult r)
    {
        var info = r.Info;
        Diag.Note($"Archivos: fin {(info.Outgoing ? "de salida" : "de entrada")} ({Purpose(info.Purpose)}) · {r.FilesOk} de {info.FileCount} archivos · {r.Bytes} bytes · {(r.Ok ? "bien" : r.Error.ToString())}");
        // Removing the entry frees the per-transfer count; if any file failure was already said,
        // the general failure line below is skipped.
        bool counted; lock (_gate) counted = _failures.Remove(info.Id);
        var size = TransferNames.Size(r.Bytes, TextStrings.Current);
        if (r.Ok && r.FilesOk > 0)
        {
            var key = info.Outgoing ? "a.file.out" : "a.file.in";
            Say(LogKind.Success, r.FilesOk == 1 && info.FileCount == 1
                ? TextStrings.T(key, "name", info.Title, "size", size)
                : TextStrings.T(key + ".many", "count", r.FilesOk, "size", size));
        }
        else if (r.Error is TransferError.Cancelled or TransferError.Stopped or TransferError.Timeout)
        {
            Say(LogKind.Info, TextStrings.T("a.file.cancelled"));
        }
        else if (r.Error == TransferError.NoSpace)
        {
            Say(LogKind.Warning, TextStrings.T("a.file.nospace"));
        }
        else if (!counted)
        {
            Say(LogKind.Warning, TextStrings.T(info.Outgoing ? "a.file.out.failed" : "a.file.in.failed", "name", info.Title));
        }

        // Sólo lo que llegó bien: lo pegado se pega y se avisa al técnico; lo soltado se muestra en su carpeta.
        if (info.Outgoing || !r.Ok || r.TopLevel.Count == 0) return;
        if (info.Purpose == TransferPurpose.Paste)
        {
            // The technician is told "pasted" only if the files reached the clipboard and the
            // paste keys were actually sent.
            if (r.OnClipboard && _pasteKeys())
            {
                _link.Notify(NoticePasted, info.Id);
                Say(LogKind.Info, TextStrings.T("a.file.pasted", "name", info.Title));
            }
        }
        else if (info.Purpose == TransferPurpose.Drop && r.Folder is { } folder)
        {
            Say(LogKind.Info, TextStrings.T("a.file.folder"));
            if (_o.Shell is { } shell)
            {
                // Abrir la carpeta va aparte: si falla, no cambia lo que se avisó del envío.
                var items = r.TopLevel;
                // items is copied into a local first so the background task holds this result's
                // list; the technician is notified only if Explorer actually started.
                _ = Task.Run(() => Safe(() => { if (shell.ShowInFolder(folder, items)) _link.Notify(NoticeRevealed, info.Id); }));
            }
        }
    }

    private void OnRefused(TransferRefusal r)
    {
        Diag.Note($"Archivos: envío rechazado ({Purpose(r.Info.Purpose)}) · {r.Info.TotalBytes} bytes · {r.Reason}");
        if (r.Reason == TransferError.NoSpace) Say(LogKind.Warning, TextStrings.T("a.file.nospace"));
    }

    private void SayPausedIfBusy()
    {
        // With nothing in transit, pausing says nothing and _pausedSaid stays false, so resuming
        // also says nothing.
        if (_link.Incoming is null && _link.Outgoing is null && _link.QueuedOutgoing == 0) return;
        lock (_gate) { if (_pausedSaid) return; _pausedSaid = true; }
        Say(LogKind.Info, TextStrings.T("a.file.paused"));
    }

    private static string Purpose(TransferPurpose p) => p switch
    {
        TransferPurpose.Drop => "soltar",
        TransferPurpose.Paste => "pegar",
        _ => "copiado por el cliente",
    };

    private void Say(LogKind kind, string text) => _o.Say?.Invoke(kind, text);

    private static void Safe(Action a)
    {
        try { a(); }
        // Un aviso que falla no debe tumbar el envío.
        catch (Exception e) when (e is not OutOfMemoryException) { Diag.Note("Archivos: un aviso falló (" + e.GetType().Name + ")"); }
    }
}
