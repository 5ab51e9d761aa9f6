using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Threading.Tasks;
using TorvaLin.Shared;
using TorvaLin.Shared.Screen;

namespace TorvaLin.Agent.Technician.Screen;

/// <summary>
/// Intercambio de archivos y teclado de control sobre un <see cref="ScreenViewer"/>:
///     - Archivos: envía lo que se le suelta o lo que el portapapeles trae al pegar, y
///         recibe lo que el cliente ofrece.
///     - El teclado (<see cref="KeyDown"/>, <see cref="KeyUp"/>) se reenvía a la sesión de control.
///
/// No pinta nada: el panel sigue el evento <see cref="Changed"/>. Una instancia por sesión;
/// las acciones que esperan a la red salen en orden por una cola propia.
/// </summary>
public sealed class ScreenShare : IDisposable
{
    /// <summary>Los dos canales del enlace a la vez.</summary>
    public const byte Both = 3;
    private readonly object _gate = new();
    private readonly ScreenViewer _viewer;
    private readonly ScreenControlSession _control;
    private readonly TransferLink? _link;
    /// <summary>Las acciones se ejecutan en el hilo que las pide, sin cola.</summary>
    private readonly bool _inline;
    /// <summary>Cola de acciones de teclado y portapapeles, en orden.</summary>
    private readonly Channel<Action>? _work;
    private bool _controlling;
    private bool _disposed;

    /// <summary>
    /// Nombre del envío en preparación.
    /// <see cref="_preparingCount"/> cuenta los envíos en preparación: con lotes aparte pueden
    /// andar dos sin acabar, y al caer uno el otro sigue en el aviso.
    /// </summary>
    private string? _preparing;
    private int _preparingCount;
    private uint? _asking;
    private TransferInfo? _out;
    // El archivo que llega.
    private TransferInfo? _in;
    /// <summary>El último porcentaje avisado de cada lote.</summary>
    private int _outPercent;
    private int _inPercent;
    private bool _paused;
    /// <summary>La oferta a la espera de que el técnico la pida o la deje.</summary>
    private TransferOffer? _offer;
    /// <summary>Lo último que pasó, y la carpeta a la que mira su botón si la hay.</summary>
    private Func<string>? _notice;
    private string? _noticeFolder;
    private int _noticeSerial;
    /// <summary>Nombres de los pegados enviados, a la espera de que el cliente los confirme.</summary>
    private readonly Dictionary<uint, string> _pasteNames = new();
    /// <summary>Pegados que el cliente confirmó antes de que su envío acabara.</summary>
    private readonly HashSet<uint> _pasted = new();

    public event Action? Changed;

    /// <summary>Crea la presentación sobre un visor ya abierto; el dueño responde del visor.</summary>
    public ScreenShare(ScreenViewer viewer, ScreenControlSession control, bool inline = false)
    {
        _viewer = viewer;
        _control = control;
        _link = viewer.Transfer;
        _inline = inline;
        if (!inline)
        {
            _work = Channel.CreateUnbounded<Action>(new UnboundedChannelOptions { SingleReader = true });
            Task.Run(WorkLoopAsync);
        }
        if (_link is null) return;
        _link.Started += OnStarted;
        _link.Progress += OnProgress;
        _link.Finished += OnFinished;
        _link.Refused += OnRefused;
        _link.OfferReceived += OnOffer;
        _link.OfferEnded += OnOfferEnded;
        _link.Notice += OnNotice;
        _link.EnabledChanged += OnEnabled;
    }

    /// <summary>Ejecuta la cola de una en una y en orden.</summary>
    private async Task WorkLoopAsync()
    {
        // A single reader runs every job in order, so key down, key up and paste never overtake
        // each other.
        await foreach (var job in _work!.Reader.ReadAllAsync().ConfigureAwait(false)) Run(job);
    }

    private static void Run(Action job)
    {
        try { job(); }
        catch (Exception ex)
        {
            // Bitácora, una vez: un teclado o un portapapeles que falla no pinta nada y
            // sin esto no deja rastro.
            Diag.Note($"Visor: una acción de teclado o portapapeles falló ({ex.GetType().Name})");
        }
    }

    /// <summary>A la cola de fondo; en modo inline, en el hilo que lo pide.</summary>
    private void Post(Action job)
    {
        // After Dispose nothing more is queued, and the writer is already completed so a write
        // would fail anyway.
        if (_disposed) return;
        if (_inline) Run(job);
        else _work!.Writer.TryWrite(job);
    }

    /// <summary>
    /// An exception in a subscriber is swallowed so it cannot break the link's event thread or the
    /// send that raised it.
    /// </summary>
    private void Raise() { try { Changed?.Invoke(); } catch { } }

    /// <summary>Hay enlace de transferencia.</summary>
    public bool Available => _link is not null;

    /// <summary>El enlace tiene algún canal activo.</summary>
    public bool Sharing => _link is { Mask: not 0 };

    /// <summary>
    /// Fija si el técnico controla: con control se piden los dos canales y sin él ninguno;
    /// el visor cuenta como activo solo con control y ventana activa.
    /// </summary>
    public void SetMode(bool controlling, bool active)
    {
        lock (_gate) _controlling = controlling;
        var link = _link;
        if (link is null) return;
        Post(() =>
        {
            // Without control no channel is asked for, and the viewer is never active then,
            // whatever the window state.
            link.SetWanted(controlling ? Both : (byte)0);
            link.ViewerActive = controlling && active;
        });
    }

    /// <summary>
    /// Lo que la ventana debe ofrecer con lo que se suelte encima: <see cref="ShareDropState.Ready"/>
    /// solo con el control activo.
    /// </summary>
    public ShareDropState DropState
    {
        get
        {
            var peer = _viewer.PeerFlags;
            // El cliente debe haber anunciado archivos y control.
            if (_link is null || (peer & 1) == 0 || (peer & 8) == 0) return ShareDropState.Unavailable;
            lock (_gate) return _controlling ? ShareDropState.Ready : ShareDropState.WatchingOnly;
        }
    }

    /// <summary>
    /// La franja para el panel, por orden: lo que sale, lo que entra, lo que se prepara, lo pedido,
    /// la oferta a la espera del técnico y el último aviso; sin nada de eso, oculta.
    /// </summary>
    public ShareView View
    {
        get
        {
            // Read outside our lock: the link takes its own.
            var queued = _link?.QueuedOutgoing ?? 0;
            lock (_gate)
            {
                if (_out is { } o)
                {
                    var text = TorvaLin.Shared.Text.T("t.screen.xfer.sending", "name", Display(o), "percent", _outPercent);
                    if (queued > 0) text += " · " + TorvaLin.Shared.Text.T("t.screen.xfer.queued", "count", queued);
                    if (_paused) text += " · " + TorvaLin.Shared.Text.T("t.screen.xfer.paused");
                    return new ShareView(ShareViewKind.Sending, text, true);
                }
                if (_in is { } i)
                {
                    var text = TorvaLin.Shared.Text.T("t.screen.xfer.receiving", "name", Display(i), "percent", _inPercent);
                    if (_paused) text += " · " + TorvaLin.Shared.Text.T("t.screen.xfer.paused");
                    return new ShareView(ShareViewKind.Receiving, text, true);
                }
                if (_preparing is { } p)
                    return new ShareView(ShareViewKind.Preparing, TorvaLin.Shared.Text.T("t.screen.xfer.preparing", "name", p));
                if (_asking is not null)
                    return new ShareView(ShareViewKind.Asking, TorvaLin.Shared.Text.T("t.screen.offer.asking"), true);
                if (_offer is { } f)
                {
                    var size = TransferNames.Size(f.TotalBytes, TorvaLin.Shared.Text.Current);
                    return new ShareView(ShareViewKind.WaitingApproval, f.TopLevelCount > 1
                        ? TorvaLin.Shared.Text.T("t.screen.offer.many", "count", f.TopLevelCount, "size", size)
                        : TorvaLin.Shared.Text.T("t.screen.offer.one", "name", f.Title, "size", size));
                }
                if (_notice is { } n) return new ShareView(ShareViewKind.Received, n(), false, _noticeFolder, _noticeSerial);
                return ShareView.None;
            }
        }
    }

    /* Teclado y texto: se encolan y salen en orden por la sesión de control. */

    public void KeyDown(ushort vk, ushort scan, bool extended, RemoteMods mods, bool printable)
    {
        // The paste check is made on the calling thread, while the clipboard is read later on the
        // queue, in order with the keys before it.
        var paste = ScreenControlSession.IsPaste(vk, mods);
        Post(() =>
        {
            // Con el control activo, un pegado con archivos en el portapapeles los envía
            // en lugar de la tecla.
            if (paste && _link is { Mask: not 0 } link && _control.Active && PasteFiles(link)) return;
            _control.KeyDown(vk, scan, extended, mods, printable);
        });
    }

    public void KeyUp(ushort vk, ushort scan, bool extended, RemoteMods mods)
        => Post(() => _control.KeyUp(vk, scan, extended, mods));

    public void Text(string text) => Post(() => _control.Text(text));

    /// <summary>Una combinación de teclas, en orden.</summary>
    public void Combo(params (ushort Vk, ushort Scan, bool Extended)[] keys) => Post(() => _control.SendCombo(keys));

    /// <summary>
    /// Envía al cliente los archivos del portapapeles como pegado. Devuelve <c>true</c> cuando
    /// el pegado es de archivos y ya va en camino: la tecla no se manda.
    /// </summary>
    private bool PasteFiles(TransferLink link)
    {
        var decision = link.SyncClipboard();
        if (decision.Skip == ClipSkip.TooBig) ShowNotice(() => TorvaLin.Shared.Text.T("t.screen.clip.toobig"));
        if (decision.Skip != ClipSkip.None && decision.Kind != ClipboardKind.Files) return false;
        // An empty or missing file list sends nothing and lets the key go through.
        var files = link.PreparePaste().Files;
        if (files is not { Count: > 0 }) return false;
        StartSend(link, files, TransferPurpose.Paste);
        return true;
    }

    /// <summary>
    /// Envía al cliente los archivos soltados sobre la ventana.
    /// </summary>
    /// <returns>
    /// <c>true</c> si el envío arranca; <c>false</c> sin enlace, sin rutas, sin control o
    /// con los archivos desactivados.
    /// </returns>
    public bool Drop(IReadOnlyList<string> paths)
    {
        var link = _link;
        // A drop needs a link, at least one path, control with the client's flags, and files
        // turned on; any one missing refuses it.
        if (link is null || paths.Count == 0 || DropState != ShareDropState.Ready || !link.FilesOn) return false;
        // The paths are copied, so later changes to the caller's list do not reach the send.
        StartSend(link, [.. paths], TransferPurpose.Drop);
        return true;
    }

    /// <summary>
    /// Envía las rutas en un hilo aparte (en modo inline, aquí mismo) y lleva la cuenta de
    /// los envíos en preparación; un envío que no arranca avisa de su fallo.
    /// </summary>
    private void StartSend(TransferLink link, IReadOnlyList<string> paths, TransferPurpose purpose)
    {
        // The name shown while preparing is the leaf of the first path, plus a count of the rest;
        // for three paths the count is 2.
        var name = LeafOf(paths[0]);
        if (paths.Count > 1) name = TorvaLin.Shared.Text.T("t.screen.xfer.more", "name", name, "count", paths.Count - 1);
        lock (_gate) { _preparing = name; _preparingCount++; }
        Raise();
        if (_inline) { DoSend(); return; }
        // The send runs off the calling thread because SendFiles can block; failures are caught by
        // Run and only logged.
        Task.Run(() => Run(DoSend));

        void DoSend()
        {
            var left = link.SendFiles(paths, purpose, out var error, out var firstName);
            lock (_gate)
            {
                // Solo el último envío cierra el recibo: con dos a la vez, el primero en acabar
                // no se lo lleva por delante.
                if (--_preparingCount <= 0) { _preparing = null; _preparingCount = 0; }
            }
            // A result of zero files left means nothing started, so the error is shown under the
            // first name the link reports, or the prepared one.
            if (left == 0) ShowError(error, firstName ?? name); else Raise();
        }
    }

    private static string LeafOf(string path)
    {
        // Trailing separators are trimmed first so a folder path like "C:\a\b\" yields "b" rather
        // than an empty name.
        var trimmed = path.TrimEnd('\\', '/');
        var split = trimmed.LastIndexOfAny(['\\', '/']);
        // With no separator, or one only at the end, the whole trimmed string is the leaf.
        return split >= 0 && split < trimmed.Length - 1 ? trimmed[(split + 1)..] : trimmed;
    }

    /// <summary>Descarga la oferta pendiente a su carpeta en esta máquina.</summary>
    public bool Receive()
    {
        TransferOffer? offer;
        // The offer is taken and cleared under the lock, so two racing calls cannot both pull it:
        // the second sees null and returns false.
        lock (_gate) { offer = _offer; _offer = null; }
        if (offer is null || _link is null) return false;
        if (_link.Pull(offer.Id))
        {
            // Queda a la espera de que el cliente empiece el envío.
            lock (_gate) _asking = offer.Id;
            Raise();
            return true;
        }
        ShowError(TransferError.NotAllowed, offer.Title);
        return false;
    }

    /// <summary>Descarta la oferta sin recibirla: el cliente se queda con lo que ofreció.</summary>
    public void Dismiss()
    {
        lock (_gate) _offer = null;
        Raise();
    }

    /// <summary>Cancela el lote en curso: el que sale, el que entra o el que se pidió.</summary>
    public bool Cancel()
    {
        uint? id;
        // Priority is outgoing, then incoming, then the requested batch; only one id is cancelled
        // per call.
        lock (_gate) id = _out?.Id ?? _in?.Id ?? _asking;
        return id is uint value && _link is not null && _link.Cancel(value);
    }

    /// <summary>Retira el aviso y su carpeta si sigue siendo el de esa serie.</summary>
    public void DismissNotice(int serial)
    {
        lock (_gate)
        {
            // A dismiss that arrives after a newer notice replaced the old one carries a stale
            // serial and changes nothing.
            if (_notice is null || _noticeSerial != serial) return;
            _notice = null;
            _noticeFolder = null;
        }
        Raise();
    }

    private static string Display(TransferInfo info)
        => info.TopLevelCount <= 1 ? info.Title
            : TorvaLin.Shared.Text.T("t.screen.xfer.more", "name", info.Title, "count", info.TopLevelCount - 1);

    // Los eventos salen del hilo del viaje; lo nuestro se actualiza y se avisa al panel.
    private void OnStarted(TransferInfo info)
    {
        lock (_gate)
        {
            // The percentage resets for each new batch, so its first progress report always
            // raises.
            if (info.Outgoing) { _out = info; _outPercent = 0; }
            else { _in = info; _inPercent = 0; if (_asking == info.Id) _asking = null; }
        }
        Raise();
    }

    private void OnProgress(TransferProgress p)
    {
        lock (_gate)
        {
            // Cuando el avance no aporta nada nuevo, no se avisa.
            if (_out?.Id == p.Id) { if (_outPercent == p.Percent) return; _outPercent = p.Percent; }
            else if (_in?.Id == p.Id) { if (_inPercent == p.Percent) return; _inPercent = p.Percent; }
            else return;
        }
        Raise();
    }

    private void OnFinished(TransferResult r)
    {
        // Un lote acabado avisa de su éxito, de su fallo o de su entrega parcial, con la
        // carpeta de lo recibido si la hay.
        var name = Display(r.Info);
        Func<string> text;
        string? folder = null;
        lock (_gate)
        {
            // El lote acabado deja de estar en curso.
            if (_out?.Id == r.Info.Id) _out = null;
            if (_in?.Id == r.Info.Id) _in = null;
            if (_asking == r.Info.Id) _asking = null;

            // The text is a deferred function, so the panel formats it in whatever language is
            // current when it draws.
            if (!r.Ok) text = () => ErrorText(r.Error, name);
            else if (!r.Complete)
            {
                var ok = r.FilesOk;
                var total = r.Info.FileCount;
                text = () => TorvaLin.Shared.Text.T("t.screen.xfer.partial", "ok", ok, "total", total);
                if (!r.Info.Outgoing && ok > 0) folder = r.Folder;
            }
            else if (r.Info.Outgoing)
            {
                // Un pegado que el cliente ya confirmó avisa como pegado; si no, se guarda
                // su nombre para cuando llegue la confirmación.
                var pasted = r.Info.Purpose == TransferPurpose.Paste && _pasted.Remove(r.Info.Id);
                // The name is kept only for a paste still awaiting its confirmation; a later
                // notice with code 3 finds it here and announces it.
                if (r.Info.Purpose == TransferPurpose.Paste && !pasted) _pasteNames[r.Info.Id] = name;
                var key = pasted ? "t.screen.xfer.pasted" : "t.screen.xfer.sent";
                text = () => TorvaLin.Shared.Text.T(key, "name", name);
            }
            else
            {
                // Lo recibido queda en su carpeta o en el portapapeles.
                var key = r.OnClipboard ? "t.screen.xfer.ready" : "t.screen.xfer.received";
                text = () => TorvaLin.Shared.Text.T(key, "name", name);
                folder = r.Folder;
            }
            SetNotice(text, folder);
        }
        Raise();
    }

    private void OnRefused(TransferRefusal refusal)
    {
        lock (_gate)
        {
            if (_out?.Id == refusal.Info.Id) _out = null;
            if (_in?.Id == refusal.Info.Id) _in = null;
            if (_asking == refusal.Info.Id) _asking = null;
        }
        ShowError(refusal.Reason, Display(refusal.Info));
    }

    private void OnOffer(TransferOffer offer)
    {
        var ask = offer.AutoPull;
        lock (_gate)
        {
            // An offer that pulls itself goes straight to waiting and is never shown for the
            // technician to accept or dismiss.
            if (ask) { _asking = offer.Id; _offer = null; }
            else _offer = offer;
        }
        Raise();
    }

    private void OnOfferEnded(uint id, TransferError reason)
    {
        bool asked;
        string? title;
        lock (_gate)
        {
            // The title is read before the offer is cleared; when the ended id is not the shown
            // offer, the error text gets an empty name.
            title = _offer?.Id == id ? _offer.Title : null;
            if (_offer?.Id == id) _offer = null;
            asked = _asking == id;
            if (asked) _asking = null;
        }
        // Solo avisa si el técnico ya la había pedido.
        if (asked && reason != TransferError.None) ShowError(reason, title ?? ""); else Raise();
    }

    /// <summary>Pausa, reanudación y confirmación de pegado que llegan del cliente; el resto lo trae <see cref="OnFinished"/>.</summary>
    private void OnNotice(TransferNotice notice)
    {
        string? name = null;
        switch (notice.Code)
        {
            case TransferNotice.Paused: // pausa
            case TransferNotice.Resumed: // reanudación
                // Code 1 pauses and code 2 resumes; any other code in these two cases is not
                // reached.
                lock (_gate) _paused = notice.Code == TransferNotice.Paused;
                Raise();
                break;
            case TransferNotice.Pasted: // pegado confirmado
                lock (_gate)
                {
                    // The stored name is taken out with the removal, so a second confirmation for
                    // the same id finds nothing and shows no further notice.
                    _pasteNames.Remove(notice.Arg, out name);
                    // Sin nombre guardado, el envío aún no ha acabado: el aviso se da al acabar.
                    if (name is null && _out?.Id == notice.Arg) _pasted.Add(notice.Arg);
                }
                if (name is not null) ShowNotice(() => TorvaLin.Shared.Text.T("t.screen.xfer.pasted", "name", name));
                break;
        }
    }

    private void OnEnabled(byte mask)
    {
        // Con las dos cuentas a cero ya no hay pausa posible: que no quede marcada.
        if (mask == 0) lock (_gate) _paused = false;
        Raise();
    }

    /// <summary>Texto legible del motivo.</summary>
    private static string ErrorText(TransferError error, string name) => TorvaLin.Shared.Text.T(TransferTexts.ErrorKey(error), "name", name);

    /// <summary>Avisa del fallo al panel; sin fallo no avisa.</summary>
    private void ShowError(TransferError error, string name)
    {
        if (error == TransferError.None) return;
        ShowNotice(() => ErrorText(error, name));
    }

    /// <summary>Un aviso para el panel, con la carpeta a la que llega su botón si la hay.</summary>
    private void ShowNotice(Func<string> text, string? folder = null)
    {
        lock (_gate) SetNotice(text, folder);
        Raise();
    }

    /// <summary>Pone el aviso con una serie nueva; el llamador sostiene el candado.</summary>
    private void SetNotice(Func<string> text, string? folder)
    {
        _notice = text;
        _noticeFolder = folder;
        // Each new notice gets a fresh serial, so DismissNotice with an older serial leaves the
        // newer notice in place.
        _noticeSerial++;
        // Los pegados que nunca se confirmaron se descartan de vez en cuando.
        if (_pasteNames.Count > 64) _pasteNames.Clear();
        if (_pasted.Count > 64) _pasted.Clear();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Completing the writer ends the work loop once the jobs already queued have run.
        _work?.Writer.TryComplete();
        // Subscribers are dropped so events arriving during unsubscription no longer reach the
        // panel.
        Changed = null;
        if (_link is null) return;
        _link.Started -= OnStarted;
        _link.Progress -= OnProgress;
        _link.Finished -= OnFinished;
        _link.Refused -= OnRefused;
        _link.OfferReceived -= OnOffer;
        _link.OfferEnded -= OnOfferEnded;
        _link.Notice -= OnNotice;
        _link.EnabledChanged -= OnEnabled;
    }

    /// <summary>
    /// La carpeta donde se guarda lo recibido de un cliente: bajo Descargas, «TorvaLin» y el
    /// nombre del cliente; sin nombre, su ID, y sin ninguno, «cliente».
    /// </summary>
    public static string ReceiveFolder(string? customerName, string? customerId, string? downloads = null)
    {
        var name = TorvaLin.Shared.Screen.TransferNames.SanitizeComponent(customerName);
        // The id is used only when the name sanitizes to nothing, and «cliente» only when both do.
        if (name.Length == 0) name = TorvaLin.Shared.Screen.TransferNames.SanitizeComponent(customerId);
        if (name.Length == 0) name = "cliente";
        // With no downloads folder given, the user's one is looked up on each call.
        return Path.Combine(downloads ?? DownloadsFolder(), "TorvaLin", name);
    }

    /// <summary>La carpeta de Descargas de este usuario; en Windows, la que conoce el shell.</summary>
    public static string DownloadsFolder()
    {
        var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // Outside Windows the folder is always the profile's Downloads, without checking that it
        // exists.
        if (!OperatingSystem.IsWindows()) return profile;
        try
        {
            var id = new Guid("374DE290-123F-4565-9164-39C4925E467B"); // FOLDERID_Downloads
            // Zero is success; the buffer is owned by the caller and freed below even when the
            // path proves blank.
            if (SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out var raw) == 0 && raw != IntPtr.Zero)
            {
                try
                {
                    var path = Marshal.PtrToStringUni(raw);
                    if (!string.IsNullOrWhiteSpace(path)) return path;
                }
                finally { Marshal.FreeCoTaskMem(raw); }
            }
        }
        catch { }
        return profile;
    }

    /// <summary>Rutas conocidas del shell de SHGetKnownFolderPath (shell32).</summary>
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(ref Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);
}
