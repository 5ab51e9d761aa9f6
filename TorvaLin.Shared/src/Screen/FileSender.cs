// Emisor de la transferencia, uno por lado (`TransferSide`). Lleva un envío
// activo y una cola de hasta 16 que esperan; cuando termina el activo pasa el
// siguiente de la cola.
//
// Activar uno manda el `FileBegin`: si el aviso no se puede construir, el envío
// entero se rechaza con `TooBig`.
//
// El cliente pueden tocarlo dos hilos: el de recepción, por las respuestas, y el
// de envío. `_gate` los parte. Los avisos a la app no salen de ahí dentro: se
// aparcan en `_events` y se cursan fuera del gate. La pausa es de este lado; el
// otro no se entera.
//
// El emisor no saca ningún hilo: los archivos los abre por `ITransferFiles`, y el
// cliente le da `Tick` de cuando en cuando para vencer la espera del otro lado.
namespace TorvaLin.Shared.Screen;

public sealed class FileSender {
    private readonly TransferSide _side;
    private readonly ITransferFiles _files;
    private readonly Func<long> _clock;

    private readonly object _gate = new();
    private readonly TransferEvents _events = new();
    private readonly Queue<TransferFrame> _control = new();
    private readonly List<Job> _queue = new();   // espera; el app la puede mostrar
    private Job? _active;
    private uint _ids;
    private bool _paused;

    public FileSender(TransferSide side, ITransferFiles files, Func<long>? clockMs = null) {
        _side = side;
        _files = files;
        _clock = clockMs ?? (() => Environment.TickCount64);
    }

    // Se disparan fuera del gate, desde `_events`.
    public event Action<TransferInfo>? Started;
    public event Action<TransferProgress>? Progress;
    public event Action<TransferFileDone>? FileDone;
    public event Action<TransferResult>? Finished;   // uno por envío

    // El envío que va dentro, o null.
    public TransferInfo? Active {
        get { lock (_gate) return _active?.Info; }
    }

    public int QueuedCount {
        get { lock (_gate) return _queue.Count; }
    }

    // Uno suyo: el que va dentro o el que espera.
    public bool Has(uint id) {
        lock (_gate) return HasLocked(id);
    }

    private bool HasLocked(uint id)
        => _active?.Id == id || _queue.Exists(j => j.Id == id);

    // La pausa es local: el otro lado no se entera. Pausa o sigue.
    public bool Paused {
        get { lock (_gate) return _paused; }
        set {
            lock (_gate) {
                if (_paused == value) return;   // el llamador la puede conmutar a ciegas
                _paused = value;
                if (!value) _active?.Window.Forget();
            }
        }
    }

    // Un número de envío nuevo de este lado.
    public uint NextId() {
        lock (_gate) return TransferIds.Make(_side, ++_ids);
    }

    // Quién puede mandar con qué propósito.
    public static bool CanSend(TransferSide side, TransferPurpose purpose)
        => side == TransferSide.Customer
            ? purpose == TransferPurpose.ClipboardCopy
            : purpose is TransferPurpose.Drop or TransferPurpose.Paste;

    // Si ya hay uno activo, el envío va a la cola y espera su turno; `null` si la
    // cola está llena. Un `id` distinto de 0 tiene que ser de este lado y no estar
    // en uso; con 0 el número lo pone esta clase.
    public uint? Enqueue(TransferPlan plan, TransferPurpose purpose, uint id = 0) {
        if (!CanSend(_side, purpose))
            throw new ArgumentException("este lado no envía con ese propósito", nameof(purpose));
        lock (_gate) {
            // Sixteen jobs may wait here; the active one is not counted, so a full sender holds
            // seventeen. A full queue returns null and takes no id.
            if (_queue.Count >= 16) return null;
            // An auto id bumps the counter only after the capacity check, so a refused plan does
            // not burn a number.
            if (id == 0) id = TransferIds.Make(_side, ++_ids);
            else if (!TransferIds.IsFrom(id, _side) || HasLocked(id))
                throw new ArgumentException("id de envío no válido o repetido", nameof(id));
            TransferInfo info = new(id, purpose, true, plan.Items.Count, plan.TotalBytes,
                plan.Title, plan.TopLevelCount);
            Job job = new(plan, info, new TransferWindow(_clock));
            // The first job is activated right away and never sits in the queue; if its manifest
            // fails it is reported TooBig and nothing becomes active.
            if (_active == null) Activate(job);
            else _queue.Add(job);
        }
        // Events queued under the gate (Started, or Finished for TooBig) are raised only after the
        // lock is released, so handlers may call back into this class.
        _events.Raise();
        return id;
    }

    private void Activate(Job job) {
        byte[] manifest;
        // Only InvalidOperationException from building the manifest counts as TooBig; any other
        // exception escapes to the caller of Enqueue.
        try { manifest = job.Plan.ToManifest(job.Id, job.Info.Purpose).ToBytes(); }
        catch (InvalidOperationException) {
            // El aviso no se pudo construir: se rechaza el envío entero.
            Report(job, TransferError.TooBig);
            return;
        }
        _active = job;
        // The peer has 30000 ms on the supplied clock to accept; CheckDeadline fails the job with
        // Timeout after that.
        job.AcceptDeadline = _clock() + 30000;
        // FileBegin goes out on the control queue, ahead of any data, because data only flows once
        // the job is Accepted.
        _control.Enqueue(new TransferFrame(TransferTypes.FileBegin(_side), manifest));
        var info = job.Info;
        _events.Add(() => Started?.Invoke(info));
    }

    // Mientras no haya activo, pasa al siguiente de la cola.
    private void ActivateNext() {
        // This is a loop because Activate can reject a job without setting _active; the next
        // queued job is then tried, until one starts or the queue is empty.
        while (_active == null && _queue.Count > 0) {
            var job = _queue[0];
            _queue.RemoveAt(0);
            Activate(job);
        }
    }

    // `false` si no estaba. Tanto del activo como de uno en cola se avisa al otro
    // lado con `reason`.
    public bool Cancel(uint id, TransferError reason = TransferError.Cancelled) {
        bool found = false;
        lock (_gate) {
            if (_active?.Id == id) { Fail(_active, reason); found = true; }
            else {
                int i = _queue.FindIndex(j => j.Id == id);
                if (i >= 0) {
                    var job = _queue[i];
                    _queue.RemoveAt(i);
                    // A queued job never sent FileBegin, yet the peer is still told of the cancel;
                    // its result carries zero files ok.
                    PushCancel(id, reason);
                    Report(job, reason);
                    found = true;
                }
            }
        }
        _events.Raise();
        return found;
    }

    // Para lo que va dentro y lo que espera, y avisa de cada uno.
    // Con `tellPeer:false` no se avisa al otro lado y se vacía lo pendiente de mandar.
    public void CancelAll(TransferError reason, bool tellPeer = true) {
        lock (_gate) {
            var queued = new List<Job>(_queue);
            _queue.Clear();
            if (_active is { } active) {
                if (tellPeer) PushCancel(active.Id, reason);
                // The active job is cleared directly rather than through Finish, so ActivateNext
                // never runs and nothing from the cleared queue restarts.
                Close(active);
                _active = null;
                Report(active, reason);
            }
            foreach (var job in queued) {
                if (tellPeer) PushCancel(job.Id, reason);
                Report(job, reason);
            }
            // Sin otro lado no hay nada que mandar.
            if (!tellPeer) _control.Clear();
        }
        _events.Raise();
    }

    // Respuesta del otro lado al envío activo.
    public void OnAck(in FileAck ack) {
        lock (_gate) {
            Job? job = _active;
            if (job is null || job.Id != ack.Id) return;
            // Acceptance is sticky: once any ack accepts, later acks that do not say Accepted
            // still count.
            if (ack.Accepted) job.Accepted = true;
            if (!job.Accepted) return;
            // The window decides whether the received count is consistent; a rejected count ends
            // the job as a protocol error and cancels it on the other side.
            if (!job.Window.OnAck(ack.Received)) Fail(job, TransferError.Protocol);
            else if (ack.Done) {
                // Hecho solo si se mandaron todos los `End` y acusó todo lo mandado.
                if (job.AllEnded && ack.Received == job.Window.Sent)
                    // No cuenta más archivos buenos de los que se mandaron bien.
                    Finish(job, TransferError.None, Math.Min(ack.FilesOk, job.FilesOk));
                else Fail(job, TransferError.Protocol);   // decía estar hecho sin haberlo mandado todo
            } else ReportProgress(job);
        }
        _events.Raise();
    }

    public void OnCancel(in FileCancel cancel) {
        // Sin motivo cuenta como cancelado.
        var reason = cancel.Reason == TransferError.None ? TransferError.Cancelled : cancel.Reason;
        uint id = cancel.Id;
        lock (_gate) {
            Job? job = _active;
            // Cancelled by the peer, so no FileCancel is echoed back; Fail would send one.
            if (job is not null && job.Id == id) Finish(job, reason, job.FilesOk);
            else {
                // Uno de la cola: no llegó a arrancar nada.
                int i = _queue.FindIndex(j => j.Id == id);
                if (i >= 0) { var qjob = _queue[i]; _queue.RemoveAt(i); Report(qjob, reason); }
            }
        }
        _events.Raise();
    }

    // Vence la espera de aceptación del otro lado; el cliente lo llama de cuando
    // en cuando.
    public void Tick() {
        lock (_gate) CheckDeadline();
        _events.Raise();
    }

    private void CheckDeadline() {
        Job? job = _active;
        // Only an unaccepted job can time out; after acceptance there is no deadline here.
        if (job != null && !job.Accepted && _clock() > job.AcceptDeadline)
            Fail(job, TransferError.Timeout);
    }

    public bool TryTakeControl(out TransferFrame frame) {
        bool got;
        lock (_gate) {
            // The deadline is also checked on every take, so a sender that polls frames needs no
            // separate Tick.
            CheckDeadline();
            got = _control.TryDequeue(out frame);
        }
        _events.Raise();
        return got;
    }

    // El siguiente trozo del envío activo, si está aceptado y no pausado.
    public bool TryTakeData(out TransferFrame frame) {
        bool got = false;
        frame = default;
        lock (_gate) {
            CheckDeadline();
            Job? job = _active;
            // AllEnded stops data once the last End has gone, while the job stays active waiting
            // for the final Done ack.
            if (job != null && job.Accepted && !job.AllEnded && !_paused)
                got = NextData(job, out frame);
        }
        _events.Raise();
        return got;
    }

    // El próximo trozo del que va: `false` si la ventana está llena.
    private bool NextData(Job job, out TransferFrame frame) {
        frame = default;
        TransferItem item = job.Plan.Items[job.Index];

        if (!job.Opened) {
            job.Opened = true;
            // The file is opened lazily on the first data request for it, and only once; Opened
            // stops retries after a failure.
            try { job.Stream = _files.OpenRead(item.SourcePath); }
            catch (Exception ex) when (TransferPlan.IsDiskError(ex)) {
                job.Failed = true;   // no abre: el archivo se da por fallido
            }
        }

        if (job.Failed || job.Stream == null)
            // Un `End` por archivo, se haya podido leer o no.
            return End(job, ok: false, out frame);

        long remaining = item.Size - job.FileSent;
        if (remaining <= 0) {
            // Ya se mandó lo que pesaba: solo es bueno si no queda nada por leer;
            // si crece o falla la lectura, no.
            bool clean;
            // One extra byte read tells whether the file grew since planning; any byte found marks
            // the file as not ok.
            try  { clean = job.Stream.ReadByte() < 0; }
            catch (Exception ex) when (TransferPlan.IsDiskError(ex)) { clean = false; }
            return End(job, ok: clean, out frame);
        }

        // Chunks are at most 32768 bytes, e.g. a 70000-byte file goes as 32768, 32768, 4464, then
        // End.
        int want = (int)Math.Min(32768, remaining);
        // A full window returns false without consuming anything; the same chunk is asked for
        // again later.
        if (!job.Window.CanSend(want)) return false;

        // The first 6 bytes are left for the chunk header written below; the payload follows at
        // offset 6.
        var buf = GC.AllocateUninitializedArray<byte>(FileChunk.HeaderSize + want);
        int n;
        try { n = job.Stream.ReadAtLeast(buf.AsSpan(FileChunk.HeaderSize, want), want, throwOnEndOfStream: false); }
        catch (Exception ex) when (TransferPlan.IsDiskError(ex)) { n = -1; }
        // A short read or disk error sends End with ok false for this file; the job moves on to
        // the next item instead of failing.
        if (n != want) return End(job, ok: false, out frame);   // no leyó todo lo que decía pesar

        // The item index is cast to ushort, so the header only addresses the first 65536 items
        // distinctly.
        FileChunk.WriteHeader(buf, job.Id, (ushort)job.Index);
        job.FileSent += want;
        job.Window.OnSent(want);
        frame = new TransferFrame(TransferTypes.FileData(_side), buf);
        return true;
    }

    private bool End(Job job, bool ok, out TransferFrame frame) {
        Close(job);
        var item = job.Plan.Items[job.Index];
        frame = new TransferFrame(
            TransferTypes.FileEnd(_side),
            new FileEnd(job.Id, (ushort)job.Index, ok).ToBytes());
        if (ok) job.FilesOk++;

        var done = new TransferFileDone(job.Id, job.Info.Purpose, Outgoing: true,
            item.Name, item.Size, ok);
        _events.Add(() => FileDone?.Invoke(done));

        job.Index++;
        // Per-file state is reset so the next item is opened fresh.
        job.Opened = job.Failed = false;
        job.FileSent = 0;

        if (job.Index >= job.Plan.Items.Count) job.AllEnded = true;
        else ReportProgress(job);
        return true;
    }

    // Lo aparca para avisar fuera del gate. El archivo mostrado no pasa del último.
    private void ReportProgress(Job job) {
        int count = job.Plan.Items.Count;
        // After the last End, Index equals the count; clamping keeps the name lookup in range.
        int display = Math.Min(job.Index, count - 1);
        var p = new TransferProgress(job.Id, job.Window.Acked, job.Info.TotalBytes,
            display, count, job.Plan.Items[display].Name);
        // Sin cambios no se avisa.
        if (p.Percent == job.LastPercent && display == job.LastIndex) return;
        job.LastPercent = p.Percent;
        job.LastIndex = display;
        _events.Add(() => Progress?.Invoke(p));
    }

    private void PushCancel(uint id, TransferError reason) {
        _control.Enqueue(new TransferFrame(TransferTypes.FileCancel(_side),
            new FileCancel(id, reason).ToBytes()));
    }

    // Termina un envío roto: avisa de que se cancela (para que el de enfrente
    // cierre el suyo) y lo da por finalizado aquí.
    private void Fail(Job job, TransferError reason) {
        PushCancel(job.Id, reason);
        Finish(job, reason, job.FilesOk);
    }

    // Cierra un envío, aparca su resultado y arranca el que sigue en la cola.
    private void Finish(Job job, TransferError error, int filesOk) {
        Close(job);
        // The reference check lets Finish be called for a job that is no longer active without
        // clearing a newer one.
        if (ReferenceEquals(_active, job)) _active = null;
        Report(job, error, filesOk);
        // Finishing always tries to start the next queued job, so the queue drains without outside
        // calls.
        ActivateNext();
    }

    private void Report(Job job, TransferError error, int filesOk = 0) {
        var result = new TransferResult(job.Info, error, filesOk, job.Window.Acked,
            null, Array.Empty<string>(), Array.Empty<string>());
        _events.Add(() => Finished?.Invoke(result));
    }

    private static void Close(Job job) {
        try { job.Stream?.Dispose(); } catch (Exception ex) when (TransferPlan.IsDiskError(ex)) { }
        job.Stream = null;
    }

    // Un envío con su estado. No sale de esta clase.
    private sealed class Job(TransferPlan plan, TransferInfo info, TransferWindow window) {
        public readonly TransferPlan Plan = plan;
        public readonly TransferInfo Info = info;
        public uint Id => Info.Id;
        public readonly TransferWindow Window = window;
        public bool Accepted;
        public bool AllEnded;
        public long AcceptDeadline;   // a tiempo para que el otro lado aceptara

        /// <summary>
        /// Equals the item count once every End is sent; Items[Index] must not be read then.
        /// </summary>
        public int Index;            // en el que está (count = todos mandados)
        public Stream? Stream;       // del que se lee ahora
        public bool Opened;          // ya se intentó abrir `Stream`
        public bool Failed;          // ese archivo no se pudo leer
        public long FileSent;        // bytes mandados del actual
        public int FilesOk;          // archivos mandados bien

        // Lo último avisado, para no repetirlo igual.
        public int LastPercent = -1;
        public int LastIndex = -1;
    }
}
