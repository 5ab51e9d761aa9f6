using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;

namespace TorvaLin.Shared.Screen;

/// <summary>
/// Portapapeles y archivos junto a una sesión de pantalla, en cada lado. El técnico habilita lo que se
/// comparte y cada lado comprueba sus propios permisos. Solo encola frames y avisa con <see cref="Ready"/>;
/// quien lleva la sesión los saca con <see cref="TryTakeControl"/> y <see cref="TryTakeBulk"/>.
///
/// En el cliente, sin el control concedido no se acepta nada que toque su disco ni su portapapeles,
/// diga lo que diga el otro lado.
/// </summary>
public sealed partial class TransferLink : IDisposable
{
    private const int MaxControl = 256;
    private const int MaxDeferred = 2048;

    /// <summary>Cuántas copias pedidas pueden estar a la vez sin terminar.</summary>
    private const int MaxPending = 16;

    private readonly TransferSide _side;
    private readonly ITransferFiles _files;
    private readonly IClipboardPort? _clipboard;
    private readonly Func<TransferInfo, string?> _destination;
    private readonly Func<bool> _control;
    private readonly ClipboardSync _clip;
    private readonly FileSender _sender;
    private readonly FileReceiver _receiver;

    private byte _mask;
    private byte _wanted;
    private byte _peerCan;
    private bool _enableSent;
    private bool _viewerActive;
    private bool _paused;
    private bool _peerPaused;
    private bool _pauseSent;
    private volatile bool _disposed;

    private uint _offerId;
    private TransferPlan? _offerPlan;
    private TransferOffer? _pendingOffer;
    private IReadOnlyList<string>? _held;
    private readonly object _gate = new();

    // El ajuste del portapapeles y su vigilancia se llaman desde más de un hilo: los dos se asoman
    // de uno en uno.
    private readonly object _clipGate = new();

    private readonly TransferEvents _events = new();
    private readonly Queue<TransferFrame> _out = new();
    private readonly Queue<TransferFrame> _deferred = new();
    // Las copias que se pidieron traer (un 140 por oferta) y aún no han terminado.
    private readonly HashSet<uint> _pulled = new();
    // Lo que se ofrece para pegarlo: vuelve adjunto a la copia del servidor para avisar de que llegó.
    private readonly Dictionary<uint, IReadOnlyList<string>> _pasting = new();

    public TransferLink(
        TransferSide side, ITransferFiles files, IClipboardPort? clipboard,
        Func<TransferInfo, string?> destination, Func<bool>? controlGranted = null, Func<long>? clockMs = null)
    {
        _side = side;
        _files = files;
        _clipboard = clipboard;
        _destination = destination;
        _control = controlGranted ?? (() => true);
        _clip = new ClipboardSync(side, clockMs);
        _sender = new FileSender(side, files, clockMs);
        _receiver = new FileReceiver(side, files, Gate);

        _sender.Started += i => Forward(() => Started?.Invoke(i));
        _sender.Progress += p => Forward(() => Progress?.Invoke(p));
        _sender.FileDone += d => Forward(() => FileDone?.Invoke(d));
        _sender.Finished += OnSent;

        _receiver.Started += i => Forward(() => Started?.Invoke(i));
        _receiver.Progress += p => Forward(() => Progress?.Invoke(p));
        _receiver.FileDone += d => Forward(() => FileDone?.Invoke(d));
        _receiver.Finished += OnReceived;
        _receiver.Refused += OnRefused;

        if (clipboard != null)
            clipboard.Changed += OnClipboardChanged;
    }

    /// <summary>Hay algo que llevarse: se avisa ya, sin esperar al sondeo.</summary>
    public event Action? Ready;

    /// <summary>Cambió lo concedido: se avisa para actualizar los botones.</summary>
    public event Action<byte>? EnabledChanged;

    /// <summary>Se copió algo por cualquiera de los dos lados.</summary>
    public event Action<ClipboardActivity>? Clipboard;

    /// <summary>Llegó una copia que se puede traer.</summary>
    public event Action<TransferOffer>? OfferReceived;

    /// <summary>Expiró, se retiró o se canceló una oferta.</summary>
    public event Action<uint, TransferError>? OfferEnded;

    public event Action<TransferInfo>? Started;
    public event Action<TransferProgress>? Progress;
    public event Action<TransferFileDone>? FileDone;
    public event Action<TransferResult>? Finished;

    public event Action<TransferRefusal>? Refused;

    public event Action<TransferNotice>? Notice;

    public byte Mask { get { lock (_gate) return _mask; } }

    public bool ClipboardOn => Has(1);

    public bool FilesOn => Has(2);

    public TransferInfo? Outgoing => _sender.Active;

    /// <summary>Cuántos archivos más hay esperando su turno tras el actual.</summary>
    public int QueuedOutgoing => _sender.QueuedCount;

    public TransferInfo? Incoming => _receiver.Active;

    public TransferOffer? PendingOffer { get { lock (_gate) return _pendingOffer; } }

    public bool PeerPaused { get { lock (_gate) return _peerPaused; } }

    private bool Has(byte bit)
    {
        lock (_gate) return (_mask & bit) != 0;
    }

    /// <summary>Lo que el otro lado dijo poder hacer en su saludo.</summary>
    public void SetPeerCapabilities(byte helloFlags)
    {
        // Bit 1 of the hello flags gates the other two. Without it the peer is taken to support
        // nothing, even if bits 4 or 8 are set.
        byte can = 0;
        if ((helloFlags & 1) != 0)
        {
            // Hello bit 4 maps to clipboard (mask bit 1) and hello bit 8 to files (mask bit 2).
            // For example, flags 0x0D give can = 3.
            if ((helloFlags & 4) != 0) can |= 1;
            if ((helloFlags & 8) != 0) can |= 2;
        }
        lock (_gate) _peerCan = can;
        UpdateEnable();
    }

    public void SetWanted(byte mask)
    {
        // Only the clipboard and files bits are kept, so a caller's 0xFF becomes 3.
        lock (_gate) _wanted = (byte)(mask & 3);
        UpdateEnable();
    }

    private void UpdateEnable()
    {
        if (_side != TransferSide.Technician || _disposed) return;

        TransferOffer? dropped = null;
        byte mask, before;
        lock (_gate)
        {
            // What is enabled is what the technician wants and the peer said it can do. For
            // example, wanted 3 and peer 1 give mask 1.
            mask = (byte)(_wanted & _peerCan);
            before = _mask;
            // Before the first enable has gone out, a zero mask sends nothing, so a session that
            // never enabled anything never announces it. After that, only a real change of mask
            // produces another frame 138.
            if (_enableSent ? mask == before : mask == 0) return;   // sin empezar, no se avisa de nada
            _mask = mask;
            _enableSent = true;
            Push(new TransferFrame(138, ScreenWire.EnableToBytes(mask)));
            // Turning files off drops the offer not yet pulled, and its end is reported as
            // NotAllowed.
            if ((mask & 2) == 0) { dropped = _pendingOffer; _pendingOffer = null; }
        }

        _clip.Enabled = mask != 0;
        if (dropped != null) _events.Add(() => OfferEnded?.Invoke(dropped.Id, TransferError.NotAllowed));
        _events.Add(() => EnabledChanged?.Invoke(mask));
        _events.Raise();
        RaiseReady();
        // The clipboard is read only when clipboard sharing goes from off to on, so content copied
        // earlier is shared at once.
        if ((mask & 1) != 0 && (before & 1) == 0)
            SyncClipboard();
    }

    /// <summary>La ventana del espectador está delante.</summary>
    public bool ViewerActive
    {
        get { lock (_gate) return _viewerActive; }
        set
        {
            lock (_gate) { if (_viewerActive == value) return; _viewerActive = value; }
            // Al volverse activa se relee enseguida: una copia nueva hecha mientras otra ventana tenía el
            // foco no se habría visto hasta el siguiente cambio de portapapeles.
            if (value) SyncClipboard();
        }
    }

    private void OnClipboardChanged() => SyncClipboard();

    /// <summary>
    /// Lee el portapapeles propio y decide qué mandar: en el cliente solo con el control concedido,
    /// en el técnico solo con la ventana del espectador delante.
    /// </summary>
    public ClipDecision SyncClipboard()
    {
        var none = new ClipDecision(ClipAction.None, ClipSkip.Off, ClipboardKind.Empty, 0, null);
        if (_clipboard == null || _disposed) return none;

        // On the customer the grant is checked before _clipGate is taken. On the technician the
        // viewer window must be in front.
        bool mine = _side == TransferSide.Customer ? _control() : ViewerActive;  // el cliente solo con el control concedido
        ClipDecision decision;
        lock (_clipGate)
        {
            if (!mine || Mask == 0) return none;
            decision = Local(_clipboard.Read());
        }
        _events.Raise();   // los avisos salen ya
        RaiseReady();
        return decision;
    }

    private ClipDecision Local(ClipboardSnapshot snapshot)
    {
        byte mask = Mask;
        bool on = snapshot.Kind switch
        {
            ClipboardKind.Text or ClipboardKind.Image => (mask & 1) != 0,
            ClipboardKind.Files => (mask & 2) != 0,
            _ => true,
        };
        // An empty clipboard is always passed to the sync, whatever the mask.
        var decision = on ? _clip.OnLocalChanged(snapshot) : new ClipDecision(ClipAction.None, ClipSkip.Off, snapshot.Kind, 0, null);

        if (_side == TransferSide.Customer)
        {
            // On the customer, copying text or an image replaces a file offer, so the old offer is
            // withdrawn.
            if (decision.Action == ClipAction.OfferFiles) MakeOffer(decision.Files!);
            else if (snapshot.Kind is ClipboardKind.Text or ClipboardKind.Image) WithdrawOffer();
        }
        else
        {
            if (decision.Action == ClipAction.HoldFiles) NoteHeld(decision.Files!);
            else if (snapshot.Kind != ClipboardKind.Empty) lock (_gate) _held = null;
        }

        if (decision.Action == ClipAction.Send)
        {
            var activity = new ClipboardActivity(decision.Kind, decision.Bytes, true, false);
            _events.Add(() => Clipboard?.Invoke(activity));
        }
        return decision;
    }

    /// <summary>Los archivos que quedaron en el portapapeles, para poder pegarlos si siguen ahí.</summary>
    private void NoteHeld(IReadOnlyList<string> files)
    {
        lock (_gate)
        {
            // Paths are compared without case, so the same files copied again do not send another
            // frame 147.
            if (_held != null && _held.SequenceEqual(files, StringComparer.OrdinalIgnoreCase)) return;
            _held = [.. files];
            Push(new TransferFrame(147, ScreenWire.ClipFilesToBytes(files.Count)));
        }
    }

    private void RemoteClip(byte type, ReadOnlyMemory<byte> payload)
    {
        var snapshot = _clip.OnRemoteChunk(type, payload);
        if (snapshot == null) return;

        // Text is counted in UTF-8 bytes, so "ñ" counts as 2. Images count their PNG length, and a
        // missing PNG counts as 0.
        long bytes = snapshot.Kind == ClipboardKind.Text ? System.Text.Encoding.UTF8.GetByteCount(snapshot.Text ?? "") : snapshot.Png?.Length ?? 0;
        bool wrote = _clipboard != null && ClipboardSync.Apply(_clipboard, snapshot);
        // Si no se pudo poner —el portapapeles de la máquina estaba ocupado— se olvida lo recibido.
        if (!wrote) _clip.Forget();
        var activity = new ClipboardActivity(snapshot.Kind, bytes, false, wrote);
        _events.Add(() => Clipboard?.Invoke(activity));
    }

    /// <summary>Pone archivos en el portapapeles y se anota la copia, para no devolvérselos al que los manda.</summary>
    public bool SetClipboardFiles(IReadOnlyList<string> paths)
    {
        if (_clipboard == null || paths.Count == 0) return false;
        // The copy is noted before it is written, so the Changed event fired by the write is
        // recognised as ours and not sent back. If the write fails, the note is forgotten again.
        _clip.NoteApplied(ClipboardSnapshot.OfFiles(paths));
        if (_clipboard.SetFiles(paths)) return true;
        _clip.Forget(ClipboardKind.Files);
        return false;
    }

    /// <summary>
    /// Lo que toca hacer antes de mandar una tecla de pegar: si el portapapeles del técnico trae archivos
    /// que el otro lado aún no tiene, se devuelven para enviarlos; si no, se relee por si hay algo nuevo.
    /// </summary>
    public PasteDecision PreparePaste()
    {
        var keep = new PasteDecision(null);
        if (_clipboard == null || _disposed || _side != TransferSide.Technician) return keep;

        PasteDecision decision = keep;
        lock (_clipGate)   // sin el cerrojo, otro reparto podría escribir mientras se recoge de aquí
        {
            byte mask = Mask;
            if (mask == 0) return keep;
            var snapshot = _clipboard.Read();
            if (snapshot.Kind == ClipboardKind.Files)
            {
                // Files already shared with the other side are not sent again on paste.
                if ((mask & 2) != 0 && snapshot.Files is { Count: > 0 } held && !_clip.IsShared(snapshot))
                    decision = new PasteDecision(held);
            }
            else
            {
                // The result is not used here. Any clipboard events it queued are raised just
                // below.
                Local(snapshot);   // de paso, por si copiaron algo nuevo
            }
        }
        _events.Raise();   // los avisos salen ya, sin esperar al siguiente giro de la sesión
        RaiseReady();
        return decision;
    }

    /// <summary>
    /// Encola un frame tras lo que aún está pendiente del portapapeles, para que no lo adelante;
    /// false si no hay nada delante o la cola está llena.
    /// </summary>
    public bool InOrder(TransferFrame frame)
    {
        // HasPending is read before taking _gate, so the clipboard's lock is never requested while
        // _gate is held. That keeps the lock order in one direction.
        bool pending = _clip.HasPending;   // el clipboard se mira fuera: su cerrojo va antes que el de aquí
        lock (_gate)
        {
            // A frame is still deferred when the clipboard has nothing pending but _deferred is
            // not empty, so it cannot overtake frames already waiting. Up to 2048 can wait.
            if (_disposed || (!pending && _deferred.Count == 0) || _deferred.Count >= MaxDeferred) return false;
            _deferred.Enqueue(frame);
        }
        RaiseReady();
        return true;
    }

    /// <summary>El técnico envía esos archivos al otro lado.</summary>
    public uint SendFiles(IReadOnlyList<string> paths, TransferPurpose purpose, out TransferError error, out string? offending)
    {
        offending = null;
        if (!CanStart(purpose)) { error = TransferError.NotAllowed; return 0; }

        var plan = TransferPlan.Build(_files, paths, out error, out offending);
        return plan == null ? 0 : Start(plan, purpose, paths, out error);
    }

    /// <summary>Lo mismo con un plan ya hecho.</summary>
    public uint Send(TransferPlan plan, TransferPurpose purpose, out TransferError error)
    {
        if (!CanStart(purpose)) { error = TransferError.NotAllowed; return 0; }
        return Start(plan, purpose, null, out error);
    }

    /// <summary>
    /// Pone el plan en la cola del emisor: el id del envío, o 0 con el motivo. Lo pegado se anota
    /// con sus rutas para darlas por compartidas cuando llegue entero.
    /// </summary>
    private uint Start(TransferPlan plan, TransferPurpose purpose, IReadOnlyList<string>? paths, out TransferError error)
    {
        // The id is taken first so the paths are noted before the sender can finish the job.
        uint id = _sender.NextId();
        bool pasting = purpose == TransferPurpose.Paste && paths != null;
        if (pasting) lock (_gate) _pasting[id] = paths!;
        if (_sender.Enqueue(plan, purpose, id) == null)
        {
            if (pasting) lock (_gate) _pasting.Remove(id);
            error = TransferError.Busy;
            return 0;
        }
        error = TransferError.None;
        RaiseReady();
        return id;
    }

    private bool CanStart(TransferPurpose purpose) => !_disposed && _side == TransferSide.Technician
        && FileSender.CanSend(_side, purpose) && FilesOn;

    public bool Pull(uint offerId)
    {
        lock (_gate)
        {
            // A pull is accepted only for the current offer, with files enabled, and with fewer
            // than 16 pulls unfinished.
            if (_disposed || _pendingOffer is not { } offer || offer.Id != offerId
                || (_mask & 2) == 0 || _pulled.Count >= MaxPending) return false;
            _pendingOffer = null;
            _pulled.Add(offerId);
            // The offer is cleared and recorded as pulled inside the same lock as the frame, so a
            // second Pull for the same id returns false.
            Push(new TransferFrame(140, new FilePull(offerId).ToBytes()));
        }
        RaiseReady();
        return true;
    }

    public bool Cancel(uint id)
    {
        bool ok = _sender.Cancel(id, TransferError.Cancelled) || _receiver.Cancel(id, TransferError.Cancelled);
        if (!ok)
        {
            // No estaba en marcha: si era una copia pedida, se cancela también al otro lado.
            lock (_gate)
            {
                // A pulled copy that has not started yet exists only in _pulled. Removing it is
                // what tells it apart from an unknown id.
                ok = _pulled.Remove(id);
                if (ok) Push(CancelFrame(id, TransferError.Cancelled));
            }
            if (ok) _events.Add(() => OfferEnded?.Invoke(id, TransferError.Cancelled));
        }
        _events.Raise();
        RaiseReady();
        return ok;
    }

    public void CancelAll(TransferError reason = TransferError.Cancelled)
    {
        _sender.CancelAll(reason);
        _receiver.CancelAll(reason);
        uint[] pulled;
        lock (_gate)
        {
            // The ids are copied before clearing, so OfferEnded can be raised for each one outside
            // the lock.
            pulled = _pulled.ToArray();
            _pulled.Clear();
            // Lo que se pidió traer se cancela también al otro lado, para que no se quede esperando.
            foreach (uint id in pulled) Push(CancelFrame(id, reason));
        }
        foreach (uint id in pulled) _events.Add(() => OfferEnded?.Invoke(id, reason));
        _events.Raise();
        RaiseReady();
    }

    /// <summary>Lo deja todo como al principio, sin avisar al otro lado.</summary>
    public void Reset()
    {
        // Nothing is sent to the other side here, and the queued frames are cleared further down.
        _sender.CancelAll(TransferError.Stopped, tellPeer: false);
        _receiver.CancelAll(TransferError.Stopped, tellPeer: false);
        _clip.Reset();

        bool wasEnabled, hadOffer;
        TransferOffer? pending;
        lock (_gate)
        {
            wasEnabled = _mask != 0;
            hadOffer = _offerPlan != null;
            pending = _pendingOffer;
            _out.Clear();
            _deferred.Clear();
            _pulled.Clear();
            _pasting.Clear();
            _offerPlan = null;
            _pendingOffer = null;
            _held = null;
            _mask = _peerCan = 0;
            _enableSent = _peerPaused = _pauseSent = false;
        }
        _clip.Enabled = false;
        if (hadOffer) _clip.Forget(ClipboardKind.Files);
        // After a reset only this side's own pause holds the sender, because _peerPaused was
        // cleared.
        _sender.Paused = Paused;   // la pausa del otro lado ya no cuenta, solo la propia
        if (pending != null) _events.Add(() => OfferEnded?.Invoke(pending.Id, TransferError.Stopped));
        if (wasEnabled) _events.Add(() => EnabledChanged?.Invoke(0));
        _events.Raise();
    }

    /// <summary>
    /// Pausa los envíos de archivos y sus confirmaciones. El cliente avisa al otro lado para que
    /// pause también.
    /// </summary>
    public bool Paused
    {
        get { lock (_gate) return _paused; }
        set
        {
            bool theirs;
            lock (_gate)
            {
                if (_paused == value) return;
                _paused = value;
                theirs = _peerPaused;
                // Only the customer announces its pause, and only while files are enabled; a resume
                // after an announced pause is always announced. Code 1 means paused and code 2 means resumed.
                if (_side == TransferSide.Customer && ((_mask & 2) != 0 || (!value && _pauseSent)))
                {
                    Push(NoticeFrame(value ? TransferNotice.Paused : TransferNotice.Resumed, 0));
                    _pauseSent = value;
                }
            }
            // The sender stays paused if either side paused it.
            _sender.Paused = value || theirs;
            _receiver.HoldAcks = value;
            RaiseReady();
        }
    }

    /// <summary>El cliente avisa por qué algo no llegó.</summary>
    public void Notify(byte code, uint transferId)
    {
        if (_side != TransferSide.Customer || _disposed) return;
        lock (_gate) Push(NoticeFrame(code, transferId));
        RaiseReady();
    }

    /// <summary>Atiende un frame del canal de archivos: <c>true</c> si ese era para este.</summary>
    public bool OnFrame(byte type, ReadOnlyMemory<byte> payload)
    {
        if (!ScreenWire.IsTransfer(type)) return false;
        // Transfer frames still count as handled after dispose, so the caller does not pass them
        // elsewhere.
        if (_disposed) return true;   // ya colgado: el último eco o el final de algo no se resuelven, y no son nuestros
        if (!TransferTypes.IsFrom(type, TransferTypes.Other(_side)))
        {
            // Del mismo lado no vendría nunca: se tira sin más.
            return true;
        }

        bool granted = _control();
        // Every incoming frame without the grant revokes the mask and cancels transfers, before
        // its type is looked at.
        if (!granted) LoseControl();

        switch (type)
        {
            case 138:
                // El técnico manda: este lado no decide nada de esto.
                if (granted && ScreenWire.TryParseEnable(payload.Span, out var mask)) SetMask(mask);
                break;

            case 8 or 16
                or 139 or 146:
                if (granted && ClipboardOn) RemoteClip(type, payload);
                break;

            case 147:
                if (granted && FilesOn && ScreenWire.TryParseClipFiles(payload.Span, out var held))
                {
                    bool offered;
                    lock (_gate) offered = _offerPlan != null;
                    if (!offered) _clip.ForgetOffered();
                }
                break;

            case 9:
                // An offer is accepted with files enabled even without the grant. Pulling it still
                // needs the grant on the other side.
                if (FilesOn && TransferManifest.TryParse(payload.Span, out var manifest)) RemoteOffer(manifest);
                break;

            case 140:
                // A pull is answered even when it is not allowed, so the peer gets a cancel with
                // NotAllowed instead of waiting.
                if (FilePull.TryParse(payload.Span, out var pull)) RemotePull(pull.Id, granted && FilesOn);
                break;

            case 11:
            case 142:
                if (granted && FileChunk.TryParse(payload, out var chunk)) _receiver.OnData(chunk);
                break;

            case 12 or 143:
                if (granted && FileEnd.TryParse(payload.Span, out var end)) _receiver.OnEnd(end);
                break;

            case 13 or 144:
                if (granted && FileAck.TryParse(payload.Span, out var ack)) _sender.OnAck(ack);
                break;

            case 14 or 145:
                // Cancels and notices are handled without the grant, so ends and pause states
                // still reach this side.
                if (FileCancel.TryParse(payload.Span, out var cancel)) RemoteCancel(cancel);
                break;

            case 15:
                if (TransferNotice.TryParse(payload.Span, out var notice)) RemoteNotice(notice);
                break;

            case 10 or 141:
                // Un comienzo que no se entiende se rechaza, si al menos trae el id.
                if (TransferManifest.TryParse(payload.Span, out var again)) _receiver.OnBegin(again);
                else if (payload.Length >= 4)
                    lock (_gate) Push(CancelFrame(BinaryPrimitives.ReadUInt32BigEndian(payload.Span), TransferError.Protocol));
                break;
        }

        _events.Raise();
        RaiseReady();
        return true;
    }

    private void SetMask(byte mask)
    {
        lock (_gate)
        {
            byte before = _mask;
            if (before == mask) return;
            _mask = mask;
            // When files are enabled again while this side is paused, the pause is announced
            // again.
            if ((mask & 2) != 0 && (before & 2) == 0 && _paused)
            {
                Push(NoticeFrame(TransferNotice.Paused, 0));
                _pauseSent = true;
            }
        }
        _clip.Enabled = mask != 0;
        if ((mask & 2) == 0) WithdrawOffer();
        _events.Add(() => EnabledChanged?.Invoke(mask));
    }

    /// <summary>Sin control concedido: lo habilitado caduca al instante.</summary>
    private void LoseControl()
    {
        bool wasEnabled, hadOffer;
        lock (_gate)
        {
            wasEnabled = _mask != 0;
            hadOffer = _offerPlan != null;
            _mask = 0;
            _offerPlan = null;
        }
        _clip.Enabled = false;
        if (hadOffer) _clip.Forget(ClipboardKind.Files);
        _sender.CancelAll(TransferError.NotAllowed);
        _receiver.CancelAll(TransferError.NotAllowed);
        if (wasEnabled) _events.Add(() => EnabledChanged?.Invoke(0));
    }

    /// <summary>El cliente copió archivos: se le ofrecen al técnico para que los traiga.</summary>
    private void MakeOffer(IReadOnlyList<string> paths)
    {
        var built = TransferPlan.Build(_files, paths, out var error, out _);

        byte[]? manifest = null;
        uint id = 0;
        if (built != null)
        {
            // The id is taken from the sender before the manifest is built, so a catalogue that is
            // too big still consumes an id.
            id = _sender.NextId();
            try { manifest = built.ToManifest(id, TransferPurpose.ClipboardCopy).ToBytes(); }
            catch (InvalidOperationException) { error = TransferError.TooBig; }   // el catálogo no cabe
        }

        if (built == null || manifest == null)
        {
            // No se puede ofrecer: también se consume la copia, para no reintentarla a cada giro.
            _clip.Forget(ClipboardKind.Files);
            WithdrawOffer();
            Diag.Note("Archivos copiados que no se ofrecen: " + error);
            return;
        }

        lock (_gate)
        {
            // The id and plan are set together under the lock, so RemotePull always matches the
            // plan that was announced.
            _offerId = id;
            _offerPlan = built;
            Push(new TransferFrame(9, manifest));
        }
    }

    private void WithdrawOffer()
    {
        lock (_gate)
        {
            if (_offerPlan == null) return;
            _offerPlan = null;
            // A withdrawn offer is cancelled at the peer as Expired.
            Push(CancelFrame(_offerId, TransferError.Expired));
        }
        _clip.Forget(ClipboardKind.Files);
    }

    private void RemoteOffer(TransferManifest m)
    {
        // Solo se atienden copias para pegar que vengan del cliente.
        if (m.Purpose != TransferPurpose.ClipboardCopy || !TransferIds.IsFrom(m.Id, TransferSide.Customer))
            return;

        // Un mensaje mal hecho puede traer una ruta mala: entonces no se ofrece nada.
        string? shown = null;
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in m.Files)
        {
            string? safe = TransferNames.Sanitize(file.Name);
            // One name that fails sanitising drops the whole offer, not just that file.
            if (safe == null) return;
            string root = TransferNames.Top(safe);
            roots.Add(root);
            // The first top-level name is the one shown, and the root count tells how many more
            // there are.
            shown ??= root;
        }

        // Offers up to 200 MiB (209,715,200 bytes) are pulled automatically. One byte more needs a
        // manual pull.
        var offer = new TransferOffer(m.Id, m.Files.Count, m.TotalBytes, shown ?? "", roots.Count, m.TotalBytes <= 200L * 1024 * 1024);
        _clip.Forget(ClipboardKind.Files);
        TransferOffer? previous;
        lock (_gate)
        {
            // Una oferta nueva sustituye a la que aún no se había traído.
            previous = _pendingOffer;
            _pendingOffer = offer;
        }
        if (previous != null) _events.Add(() => OfferEnded?.Invoke(previous.Id, TransferError.Expired));
        _events.Add(() => OfferReceived?.Invoke(offer));
        // Pull takes _gate itself, which is why it is called after the lock above is released.
        if (offer.AutoPull) Pull(offer.Id);   // las copias pequeñas se traen solas
    }

    private void RemotePull(uint id, bool allowed)
    {
        TransferPlan? plan = null;
        if (allowed)
        {
            lock (_gate)
                if (_offerPlan != null && _offerId == id) { plan = _offerPlan; _offerPlan = null; }
        }

        // The answer is NotAllowed without permission, Expired with no matching plan, and Busy
        // when the sender will not queue it. Only None sends no cancel.
        var error = !allowed
            ? TransferError.NotAllowed
            : plan == null
                ? TransferError.Expired
                : _sender.Enqueue(plan, TransferPurpose.ClipboardCopy, id) == null ? TransferError.Busy : TransferError.None;
        if (error == TransferError.None) return;

        if (plan != null) _clip.Forget(ClipboardKind.Files);
        lock (_gate) Push(CancelFrame(id, error));
    }

    private void RemoteCancel(FileCancel cancel)
    {
        if (_sender.Has(cancel.Id)) { _sender.OnCancel(cancel); return; }
        if (_receiver.Active?.Id == cancel.Id) { _receiver.OnCancel(cancel); return; }

        // Lo que solo se ofrecía o se había pedido: el otro lado lo retiró.
        bool show;
        lock (_gate)
        {
            show = _pulled.Remove(cancel.Id);
            if (_pendingOffer?.Id == cancel.Id)
            {
                _pendingOffer = null;
                show = true;
            }
        }
        if (show) _events.Add(() => OfferEnded?.Invoke(cancel.Id, cancel.Reason));
    }

    private void RemoteNotice(TransferNotice notice)
    {
        if (notice.Code is TransferNotice.Paused or TransferNotice.Resumed)
        {
            bool theirs = notice.Code == TransferNotice.Paused;
            bool mine;
            lock (_gate) { _peerPaused = theirs; mine = _paused; }
            _sender.Paused = theirs || mine;
        }
        _events.Add(() => Notice?.Invoke(notice));
    }

    /// <summary>Decide si se acepta lo que llega y dónde se guarda: null para rechazarlo.</summary>
    private string? Gate(TransferInfo info)
    {
        if (_disposed || !_control()) return null;
        lock (_gate)
        {
            // The customer accepts files only while files are enabled. The technician accepts only
            // ids it pulled.
            if (_side == TransferSide.Customer ? (_mask & 2) == 0 : !_pulled.Contains(info.Id)) return null;
        }
        return _destination(info);
    }

    private void OnSent(TransferResult result)
    {
        IReadOnlyList<string>? held = null;
        lock (_gate) _pasting.Remove(result.Info.Id, out held);
        // On the customer a failed send forgets the copy so it can be offered again. A completed
        // paste notes the files as already on the other side.
        if (_side == TransferSide.Customer && !result.Ok) _clip.Forget(ClipboardKind.Files);
        else if (held != null && result.Complete) _clip.NoteApplied(ClipboardSnapshot.OfFiles(held));

        Forward(() => Finished?.Invoke(result));
    }

    private void OnReceived(TransferResult result)
    {
        lock (_gate) _pulled.Remove(result.Info.Id);
        // Lo recibido para este lado vuelve al portapapeles enseguida.
        if (result.Ok && result.TopLevel.Count > 0
            && result.Info.Purpose == (_side == TransferSide.Technician ? TransferPurpose.ClipboardCopy : TransferPurpose.Paste))
            result = result with { OnClipboard = SetClipboardFiles(result.TopLevel) };

        Forward(() => Finished?.Invoke(result));
    }

    private void OnRefused(TransferRefusal refusal)
    {
        lock (_gate) _pulled.Remove(refusal.Info.Id);
        Forward(() => Refused?.Invoke(refusal));
    }

    /// <summary>El siguiente frame de control: primero lo propio, luego el del receptor y el del emisor.</summary>
    public bool TryTakeControl(out TransferFrame frame)
    {
        // This side's own frames, such as enables and cancels, go out before the receiver's and
        // the sender's.
        lock (_gate) { if (_out.TryDequeue(out frame)) return true; }
        if (_receiver.TryTakeControl(out frame)) return true;
        return _sender.TryTakeControl(out frame);
    }

    /// <summary>
    /// Los datos van detrás del control: con control pendiente no sale nada. Primero los trozos del
    /// portapapeles, luego lo encolado en orden y por último los datos de archivo.
    /// </summary>
    public bool TryTakeBulk(out TransferFrame frame)
    {
        lock (_gate)
        {
            // While any control frame is queued here, no bulk data is handed out. Control always
            // leaves ahead of clipboard chunks and file data.
            if (_out.Count > 0) { frame = default; return false; }
        }
        if (_clip.TryTakeChunk(out frame)) return true;
        lock (_gate)
        {
            if (_deferred.TryDequeue(out frame)) return true;
        }
        return _sender.TryTakeData(out frame);
    }

    /// <summary>
    /// With 256 control frames already queued, further frames are not queued.
    /// </summary>
    private void Push(TransferFrame frame) { if (_out.Count < MaxControl) _out.Enqueue(frame); }

    private TransferFrame CancelFrame(uint id, TransferError reason)
        => new(TransferTypes.FileCancel(_side), new FileCancel(id, reason).ToBytes());

    private static TransferFrame NoticeFrame(byte code, uint arg)
        => new(15, new TransferNotice(code, arg).ToBytes());

    private void Forward(Action raise) { _events.Add(raise); _events.Raise(); }

    /// <summary>Avisa de que hay algo que llevarse, sea de lo que sea.</summary>
    private void RaiseReady()
    {
        // A failing Ready handler is logged so that it does not abort the call that queued the
        // frame.
        try { Ready?.Invoke(); }
        catch (Exception ex) { Diag.Note("Archivos: el aviso al escritor falló (" + ex.GetType().Name + ")"); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        if (_clipboard != null) _clipboard.Changed -= OnClipboardChanged;
        // Reset runs before _disposed is set.
        Reset();           // suelta las recepciones antes de marcarse colgada
        _disposed = true;
    }
}
