using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using TorvaLin.Shared.Net;

namespace TorvaLin.Shared.UsbIp;

/// <summary>
/// Retransmisor de frames del protocolo USB/IP entre el socket del puerto
/// local de windows y un tunel hacia la maquina remota.
/// Los CMD_SUBMIT que la cache sabe contestar se resuelven en local sin viajar; el
/// resto se reenvia y los RET_SUBMIT vuelven tal cual.
/// </summary>
public static partial class UsbIpForwarder
{
    /// <summary>
    /// Command codes 1 to 4 are the standard USB/IP ones; codes 5 (credit) and 6 (Turbo push) are
    /// used only in Turbo mode and are defined in UsbIpProto.
    /// </summary>
    private const uint CmdSubmit = 0x00000001;
    private const uint CmdUnlink = 0x00000002;
    private const uint RetSubmit = 0x00000003;
    private const uint RetUnlink = 0x00000004;
    /// <summary>
    /// Upper bound for any transfer length or actual length read from either side. A header above
    /// it ends the session instead of allocating that much.
    /// </summary>
    private const int MaxPayload = 64 * 1024 * 1024;

    // errores negativos estilo kernel
    private const int ErrnoConnReset = -104;    // -ECONNRESET
    /// <summary>
    /// Sent to Windows only for a waiter flagged URB_SHORT_NOT_OK whose payload came out shorter
    /// than its requested length.
    /// </summary>
    private const int ErrnoRemoteIo = -121;     // -EREMOTEIO: URB corto no admitido
    /// <summary>
    /// When ENODEV arrives in a push or a probe reply, the endpoint switches to normal mode for
    /// good: NoTurbo is never cleared again.
    /// </summary>
    private const int ErrnoNoDev = -19;         // -ENODEV: el modo adelantado no llega a montar, sigue el modo normal

    // credito inicial de las lecturas adelantadas por endpoint
    private const int InitialTurboCredits = 256;

    // se reponen cada vez que se consume esta cantidad de empujes
    private const int TurboReplenishStep = 64;

    // tope de un empuje individual
    private const int MaxTurboPush = 1048576;

    // margen de empujes por encima del credito concedido
    private const int TurboBudgetSlack = 64;

    // tras este tiempo sin empujes en una ep recien arrancada, se envia una sonda
    private const int TurboProbeAfterMs = 1500;

    // sonda de verificacion del pipe por el cable: seq con bit alto para no chocar
    // con los numeros de secuencia que entrega Windows
    private const uint TurboProbeSeqBase = 0x7C000000;


    /// <summary>
    /// Bucle principal: lee comandos de los dos extremos hasta que alguno cae.
    /// Al salir cierra ambos extremos para que el otro tambien salga.
    /// </summary>
    public static async Task RunAsync(Stream local, Stream remote, IReadOnlyDictionary<ulong, UsbIpPrefetch.Entry> cache, ByteCounter? toRemote = null, ByteCounter? toLocal = null, UsbIpTrace? trace = null, Action? answered = null, bool turbo = false, byte activeConfig = 0)
    {
        // topologia solo con el modo Turbo
        BulkInTopology? topo = turbo
            ? BulkInTopology.FromCache(cache, activeConfig)
            : null;
        // Turbo state exists only when turbo is true. Every Turbo branch checks both TurboEps and
        // topo before touching either.
        var link = new Link(local, remote, turbo ? CreateTurboStates() : null, toRemote, toLocal, trace);
        using var stop = new CancellationTokenSource();
        // Each direction runs on its own task. The Link's semaphores serialize writes, because
        // both tasks, and the watchdog, can write to the same stream.
        var up = Task.Run(() => UpAsync(link, cache, topo, answered));
        var down = Task.Run(() => DownAsync(link));
        // solo con el modo Turbo montado habra endpoints atendidos que vigilar
        var watchdog = link.TurboEps == null ? Task.CompletedTask : Task.Run(() => TurboWatchdogAsync(link, stop.Token));

        // The first direction to end decides the end of the session. Closing both streams unblocks
        // whichever read is still pending on the other task.
        await Task.WhenAny(up, down).ConfigureAwait(false);
        // Cancel can throw if it races with disposal when the method exits. It is swallowed so the
        // streams are still closed.
        try { stop.Cancel(); } catch { }
        Pipe.Close(local);
        Pipe.Close(remote);
        // Failures of the tasks are ignored here. The only goal is that none of them still uses
        // the link after this method returns.
        try { await up.ConfigureAwait(false); } catch { }
        try { await down.ConfigureAwait(false); } catch { }
        try { await watchdog.ConfigureAwait(false); } catch { }
    }

    /// <summary>
    /// Estado Turbo de los endpoints IN posibles: direccion 0x81..0x8F.
    /// </summary>
    private static TurboEndpointState[] CreateTurboStates()
    {
        // The array is indexed directly by endpoint number. Index 0 stays null and is never read,
        // since every loop runs from 1 to 15.
        var states = new TurboEndpointState[16];
        for (int ep = 1; ep <= 15; ep++) states[ep] = new TurboEndpointState();
        return states;
    }

    /// <summary>
    /// Topologia Bulk-IN del dispositivo remoto, decodificada de los descriptores.
    /// Guarda la talla maxima activa de cada endpoint, que se ajusta con cada
    /// SELECT_CONFIGURATION y con cada SET_INTERFACE.
    /// </summary>
    private sealed class BulkInTopology
    {
        /// <summary>
        /// Descriptores de configuracion observados, por bConfigurationValue.
        /// </summary>
        private readonly Dictionary<byte, ConfigBulkInMap> _configs = [];
        // talla maxima activa por endpoint de lectura (1-15)
        private readonly int[] _activeMps = new int[16];
        /// <summary>
        /// Up reads _activeMps for each Bulk-IN read while control requests rewrite it, so every
        /// access goes through this lock.
        /// </summary>
        private readonly object _lock = new();
        private byte _currentCfg;

        /// <summary>
        /// Construye la topologia a partir de la cache del handshake, leyendo los
        /// descriptores de configuracion (tipo 0x02).
        /// </summary>
        public static BulkInTopology FromCache(IReadOnlyDictionary<ulong, UsbIpPrefetch.Entry> cache, byte activeConfig = 0)
        {
            var topo = new BulkInTopology();

            // por cada bConfigurationValue se queda la respuesta mas larga;
            // sin activeConfig valido se selecciona la configuracion de la mas larga
            var rawByCfg = new Dictionary<byte, byte[]>();
            // If no configuration descriptor is cached, fallback stays 0 and no configuration is
            // selected. GetBulkInMaxPacketSize then returns 0 and all reads go the normal way.
            byte fallback = 0;
            int bestLen = -1;

            foreach (var entry in cache.Values)
            {
                // Fewer than 9 bytes cannot hold a configuration header: bConfigurationValue is at
                // offset 5.
                if (entry.Status != 0 || entry.Data.Length < 9) continue;
                // Bytes 2-3 of the setup packet are wValue, whose high byte is the requested
                // descriptor type.
                ushort w = BinaryPrimitives.ReadUInt16LittleEndian(entry.Setup.AsSpan(2));
                byte descType = (byte)(w >> 8);
                if (descType != 0x02) continue; // TYPE_CONFIG
                byte cfgVal = entry.Data[5];
                // A value of 0 would mean "unconfigured" in SelectConfiguration, so it is stored
                // as configuration 1.
                if (cfgVal == 0) cfgVal = 1;
                // Requests with a short wLength return only the header. Keeping the longest copy
                // ensures the interface and endpoint descriptors are parsed.
                if (!rawByCfg.TryGetValue(cfgVal, out var prev) || entry.Data.Length > prev.Length)
                {
                    rawByCfg[cfgVal] = entry.Data;
                }
                if (entry.Data.Length > bestLen)
                {
                    bestLen = entry.Data.Length;
                    fallback = cfgVal;
                }
            }

            foreach (var kv in rawByCfg)
            {
                topo._configs[kv.Key] = ParseSingleConfig(kv.Value);
            }

            // The activeConfig given by the caller is only honoured if its descriptor is in the
            // cache. Otherwise the longest descriptor seen is used.
            var selected = activeConfig != 0 && topo._configs.ContainsKey(activeConfig)
                ? activeConfig
                : fallback;
            if (selected != 0 && topo._configs.ContainsKey(selected))
            {
                topo.SelectConfiguration(selected);
            }

            return topo;
        }

        private static ConfigBulkInMap ParseSingleConfig(byte[] cfg)
        {
            var map = new ConfigBulkInMap();
            byte curIfNum = 0;
            byte curAlt = 0;
            bool haveSetting = false;
            int pos = 0;
            // The walk needs at least the length and type bytes. It stops at the first descriptor
            // that is malformed or truncated, keeping whatever was already parsed.
            while (pos + 2 <= cfg.Length)
            {
                byte dLen = cfg[pos];
                byte dType = cfg[pos + 1];
                // A dLen below 2 would leave pos where it is, or move it backwards, and the loop
                // would never end.
                if (dLen < 2 || pos + dLen > cfg.Length) break;
                if (dType == 4 && dLen >= 9)
                {
                    curIfNum = cfg[pos + 2];
                    curAlt = cfg[pos + 3];
                    // Endpoint descriptors that come before any interface descriptor are ignored,
                    // because they have no interface or alt setting to belong to.
                    haveSetting = true;
                    map.SeenIfaces.Add(curIfNum);
                    map.AltEndpoints.TryAdd((curIfNum, curAlt), []);
                    map.IfaceEps.TryAdd(curIfNum, []);
                }
                else if (dType == 5 && dLen >= 7 && haveSetting)
                {
                    byte epAddr = cfg[pos + 2];
                    byte attrs = cfg[pos + 3];
                    ushort mpsRaw = BinaryPrimitives.ReadUInt16LittleEndian(cfg.AsSpan(pos + 4));
                    // The low 11 bits are the packet size; bits 11-12 are extra transactions per
                    // microframe. For example 0x1400 gives 0x0400 = 1024. Max(1) keeps it non-zero
                    // so the endpoint still counts as active.
                    int mpsEff = Math.Max(1, mpsRaw & 0x07FF);
                    // Direction bit set and transfer type 2 means Bulk IN; interrupt and
                    // isochronous endpoints are never served by Turbo.
                    if ((epAddr & 0x80) != 0 && (attrs & 0x03) == 0x02)
                    {
                        uint rep = (uint)(epAddr & 0x0F);
                        if (rep >= 1 && rep <= 15)
                        {
                            map.AltEndpoints[(curIfNum, curAlt)].Add((rep, mpsEff));
                            // IfaceEps collects endpoints from every alt setting of the interface,
                            // so ApplyAlternateSetting can clear any of them, whichever alt was
                            // active before.
                            map.IfaceEps[curIfNum].Add(rep);
                        }
                    }
                }
                pos += dLen;
            }
            return map;
        }

        /// <summary>
        /// Talla maxima activa del endpoint; 0 si no es un Bulk-IN activo o la
        /// direccion esta fuera de rango.
        /// </summary>
        public int GetBulkInMaxPacketSize(uint ep)
        {
            // This range check also prevents indexing outside _activeMps with endpoint numbers
            // taken from the wire.
            if (ep < 1 || ep > 15) return 0;
            lock (_lock)
            {
                return _activeMps[ep];
            }
        }

        /// <summary>
        /// SELECT_CONFIGURATION (bRequest 9, RequestType 0x00): aplica la talla
        /// de cada endpoint de la configuracion indicada sobre todas sus
        /// interfaces (alt 0). Con cfgVal=0 se limpia _activeMps.
        /// </summary>
        public void SelectConfiguration(byte cfgVal)
        {
            lock (_lock)
            {
                if (cfgVal == 0)
                {
                    _currentCfg = 0;
                    Array.Clear(_activeMps);
                    return;
                }
                if (!_configs.TryGetValue(cfgVal, out var cmap))
                {
                    // configuracion desconocida (no estaba en la cache): se
                    // mantiene sin endpoints activos, modo normal
                    _currentCfg = cfgVal;
                    Array.Clear(_activeMps);
                    return;
                }
                _currentCfg = cfgVal;
                Array.Clear(_activeMps);
                foreach (var iface in cmap.SeenIfaces)
                {
                    // Only alt setting 0 counts after a configuration change. Other alt settings
                    // only become active through a SET_INTERFACE.
                    if (!cmap.AltEndpoints.TryGetValue((iface, 0), out var aeps)) continue;
                    foreach (var (rep, mpsEff) in aeps)
                    {
                        _activeMps[rep] = mpsEff;
                    }
                }
            }
        }

        /// <summary>
        /// Cambio de alt setting (SET_INTERFACE, bRequest 11): limpia los endpoints
        /// de la interfaz y aplica los del nuevo alt setting de la configuracion activa.
        /// </summary>
        public void ApplyAlternateSetting(byte ifNum, byte alt)
        {
            lock (_lock)
            {
                // With no known active configuration, a SET_INTERFACE leaves the topology as it
                // is.
                if (!_configs.TryGetValue(_currentCfg, out var cmap)) return;
                // limpiar los endpoints del alt setting anterior de la interfaz
                if (cmap.IfaceEps.TryGetValue(ifNum, out var prevEps))
                {
                    foreach (var rep in prevEps)
                    {
                        _activeMps[rep] = 0;
                    }
                }
                // aplicar el alt setting nuevo
                if (cmap.AltEndpoints.TryGetValue((ifNum, alt), out var aeps))
                {
                    foreach (var (rep, mpsEff) in aeps)
                    {
                        _activeMps[rep] = mpsEff;
                    }
                }
            }
        }
    }

    private sealed class ConfigBulkInMap
    {
        public readonly Dictionary<(byte Iface, byte Alt), List<(uint Rep, int MpsEff)>> AltEndpoints = [];
        public readonly Dictionary<byte, HashSet<uint>> IfaceEps = [];
        public readonly HashSet<byte> SeenIfaces = [];
    }

    /// <summary>
    /// Enlace entre el lado Windows y el lado remoto. Lleva las direcciones de
    /// cada URB para saber como interpretar la respuesta.
    /// </summary>
    private sealed class Link
    {
        public readonly Stream Local;
        public readonly Stream Remote;
        // un estado Turbo por endpoint IN (indice 1..15), null si el modo
        // Turbo no esta activo
        public readonly TurboEndpointState[]? TurboEps;
        public readonly ByteCounter? ToRemote;
        public readonly ByteCounter? ToLocal;
        public readonly UsbIpTrace? Trace;
        /// <summary>
        /// One semaphore per stream, because Up, Down and the watchdog can all write to the same
        /// side at the same time.
        /// </summary>
        public readonly SemaphoreSlim WriteLocal = new(1, 1);
        public readonly SemaphoreSlim WriteRemote = new(1, 1);
        /// <summary>
        /// A RET_SUBMIT whose seq is in neither Inbound nor Retired ends the session, so every
        /// forwarded submit has to be registered here first.
        /// </summary>
        public readonly ConcurrentDictionary<uint, bool> Inbound = new(); // seq -> era submit de entrada
        public readonly ConcurrentDictionary<uint, uint> Unlinks = new(); // seq de retirada -> seq pendiente
        public readonly RecentUrbs Retired = new(1024); // URB retirados cuya respuesta aun puede llegar tarde
        // seq de sonda por el cable -> endpoint que comprueba
        public readonly ConcurrentDictionary<uint, uint> Probes = new();
        // serializa el paso a modo normal con el reenvio ordinario al lado remoto
        public readonly SemaphoreSlim ForwardGate = new(1, 1);
        // contador para los seq de sonda
        public uint NextProbe;

        public Link(Stream local, Stream remote, TurboEndpointState[]? turboEps, ByteCounter? toRemote, ByteCounter? toLocal, UsbIpTrace? trace)
        {
            Local = local;
            Remote = remote;
            TurboEps = turboEps;
            ToRemote = toRemote;
            ToLocal = toLocal;
            Trace = trace;
        }
    }

    /// <summary>
    /// Estado del modo Turbo de un endpoint Bulk-IN: epoca, credito, paquetes
    /// empujados aun sin consumir y lecturas de Windows en espera.
    /// </summary>
    private sealed class TurboEndpointState
    {
        // epoca actual y previa; PrevEpoch es 0 si no hay epoca previa aceptada
        public readonly object Sync = new();
        /// <summary>
        /// Epoch starts at 1 so that 0 can mean "no previous epoch" in PrevEpoch.
        /// </summary>
        public uint Epoch = 1;
        public uint PrevEpoch;
        public bool Started;
        public bool Faulted;
        public bool NoTurbo;
        /// <summary>
        /// Set by the first push accepted in the current or previous epoch. Once set, the watchdog
        /// never probes this endpoint.
        /// </summary>
        public bool AnyPush;
        // credito concedido menos empujes recibidos
        public int PushBudget;
        public bool Probed;
        public long CreditedAtMs;
        // paquetes empujados aun sin entregar
        public readonly LinkedList<PushedPacket> Packets = [];
        public readonly List<LocalInWaiter> Waiters = [];
        public int ConsumedSinceReplenish;
        // seq de lecturas ya contestadas (para la cancelacion tardia)
        public readonly Queue<uint> CompletedOrder = [];
        public readonly HashSet<uint> CompletedSet = [];

        public void RememberCompleted(uint seq)
        {
            if (!CompletedSet.Add(seq)) return;
            CompletedOrder.Enqueue(seq);
            // Remembers only the last 512 completed seqs. An unlink for an older read is not
            // recognized here and is forwarded to the remote side.
            while (CompletedOrder.Count > 512)
                CompletedSet.Remove(CompletedOrder.Dequeue());
        }
    }

    /// <summary>
    /// Paquete empujado por el lado remoto. IsShort es true cuando el paquete es
    /// mas corto que la talla maxima indicada y cierra la lectura.
    /// Recycled marca datos devueltos a la cola, que no cuentan para reponer credito.
    /// </summary>
    private readonly record struct PushedPacket(int Status, byte[] Data, bool IsShort, bool Recycled = false);

    /// <summary>
    /// Una lectura en vuelo de Windows en un endpoint Turbo.
    /// Acumula hasta sumar su talla exacta o hasta un paquete corto.
    /// El caso habitual, un solo trozo, se guarda sin segunda copia; con varios
    /// se pasa a un MemoryStream.
    /// </summary>
    private sealed class LocalInWaiter(uint seq, int targetLength, bool shortNotOk, byte[] head)
    {
        public readonly uint Seq = seq;
        public readonly byte[] Head = head;
        public readonly int TargetLength = targetLength;
        // URB_SHORT_NOT_OK: una respuesta corta se completa con -EREMOTEIO
        public readonly bool ShortNotOk = shortNotOk;
        public byte[]? SingleChunk;
        public MemoryStream? MultiBuffer;
        public int Accumulated;

        public void Append(ReadOnlySpan<byte> chunk)
        {
            if (chunk.IsEmpty) return;
            // The first chunk is kept as its own array. A MemoryStream is only created when a
            // second chunk arrives.
            if (Accumulated == 0 && MultiBuffer == null)
            {
                SingleChunk = chunk.ToArray();
                Accumulated = SingleChunk.Length;
                return;
            }
            if (MultiBuffer == null)
            {
                // The initial capacity is capped at TargetLength so small reads don't reserve 4
                // KiB. For example, TargetLength 512 and two 256-byte chunks gives capacity
                // Min(512, 4096) = 512.
                MultiBuffer = new MemoryStream(Math.Min(
                    Math.Max(1, TargetLength),
                    Math.Max(4096, Accumulated + chunk.Length)));
                if (SingleChunk is { Length: > 0 })
                {
                    MultiBuffer.Write(SingleChunk);
                }
                SingleChunk = null;
            }
            MultiBuffer.Write(chunk);
            Accumulated += chunk.Length;
        }

        public byte[] TakePayload()
        {
            return MultiBuffer is { } ms
                ? ms.ToArray()
                : SingleChunk ?? [];
        }
    }

    /// <summary>
    /// Sentido Windows a tunel. Contesta desde la cache lo que puede, atiende en
    /// local las lecturas Bulk-IN del modo Turbo y reenvia el resto.
    /// </summary>
    private static async Task UpAsync(Link link, IReadOnlyDictionary<ulong, UsbIpPrefetch.Entry> cache, BulkInTopology? topo, Action? answered)
    {
        var local = link.Local;
        var turboEps = link.TurboEps;
        var trace = link.Trace;
        // Every USB/IP command has a fixed 48-byte header; a payload may follow it.
        var head = new byte[48];
        var readyReplies = new List<byte[]>(4);
        while (true)
        {
            if (!await ReadAllAsync(local, head).ConfigureAwait(false)) return;
            uint command = BinaryPrimitives.ReadUInt32BigEndian(head);
            // reenvio bajo ForwardGate para no adelantarse a un paso a modo normal
            bool ordered = false;
            int payloadLength;
            if (command == CmdSubmit)
            {
                uint seq = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(4));
                bool input = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(12)) == 1;
                uint ep = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(16));
                uint flags = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(20));
                int length = BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(24));
                int packetCount = BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(32));
                // packetCount is negative when there are no isochronous packets, and then adds
                // nothing to payloadLength. The 65536 cap keeps packetCount * 16 from overflowing.
                if (length < 0 || length > MaxPayload || packetCount > 65536)
                {
                    Diag.Note($"Reenvío USB/IP (técnico): CMD_SUBMIT fuera de rango (seq {seq}, len {length}, packets {packetCount})");
                    return;
                }
                // OUT submits carry their data after the header, and each isochronous descriptor
                // adds 16 bytes. For example, OUT length 512 with 2 packets gives 512 + 32 = 544.
                payloadLength = (input ? 0 : length) + (packetCount > 0 ? packetCount * 16 : 0);
                // Only commands with no payload can be answered from the cache, because a cached
                // answer skips reading the rest of the frame from the stream.
                if (payloadLength == 0)
                {
                    var cached = UsbIpPrefetch.Answer(head, cache);
                    if (cached != null)
                    {
                        trace?.Commands.Feed(head);
                        await WriteLocalAsync(link, cached).ConfigureAwait(false);
                        trace?.Replies.Feed(cached);
                        answered?.Invoke();
                        continue;
                    }
                }
                if (turboEps != null && topo != null)
                {
                    // Control requests on ep0 are still forwarded. They are only inspected to
                    // reset Turbo state, and the replies they abort go to Windows before the
                    // request itself.
                    if (ep == 0)
                    {
                        readyReplies.Clear();
                        HandleControlEpochReset(head.AsSpan(40, 8), topo, turboEps, readyReplies);
                        foreach (var reply in readyReplies)
                        {
                            await WriteLocalAsync(link, reply).ConfigureAwait(false);
                            trace?.Replies.Feed(reply);
                        }
                    }
                    else if (input && ep <= 15 && packetCount < 0)
                    {
                        readyReplies.Clear();
                        byte[]? grant = null;
                        List<LocalInWaiter>? demoted = null;
                        var state = turboEps[ep];
                        bool shortNotOk = (flags & 1) != 0;
                        bool bulkIn = topo.GetBulkInMaxPacketSize(ep) > 0;
                        bool served;
                        lock (state.Sync)
                        {
                            served = bulkIn && !state.NoTurbo;
                            // Reads for an endpoint already in normal mode wait on ForwardGate, so
                            // they cannot overtake a demotion that is still forwarding older
                            // reads.
                            ordered = state.NoTurbo;
                            if (served)
                            {
                                // The header is copied because head is reused on the next loop.
                                // The copy becomes the probe template or the submit forwarded on
                                // demotion.
                                state.Waiters.Add(new LocalInWaiter(seq, length, shortNotOk, head.ToArray()));
                                DrainTurboLocked(state, readyReplies);
                                if (state.NoTurbo)
                                {
                                    demoted = TakeWaitersLocked(state);
                                }
                                else if (!state.Started || state.Faulted)
                                {
                                    if (state.Faulted)
                                    {
                                        // Starting a new epoch after a fault makes pushes still in
                                        // flight from the failed epoch get rejected.
                                        state.Epoch++;
                                        state.PrevEpoch = 0;
                                        state.Faulted = false;
                                        state.Packets.Clear();
                                    }
                                    state.Started = true;
                                    state.ConsumedSinceReplenish = 0;
                                    state.CreditedAtMs = Environment.TickCount64;
                                    grant = GrantLocked(state, ep, InitialTurboCredits);
                                }
                                else if (state.ConsumedSinceReplenish >= TurboReplenishStep)
                                {
                                    int step = state.ConsumedSinceReplenish;
                                    state.ConsumedSinceReplenish = 0;
                                    grant = GrantLocked(state, ep, step);
                                }
                            }
                        }
                        if (served)
                        {
                            trace?.Commands.Feed(head);
                            if (grant != null)
                            {
                                // The credit goes out before the replies, so the remote side can
                                // start pushing right away.
                                await WriteRemoteAsync(link, grant).ConfigureAwait(false);
                            }
                            foreach (var reply in readyReplies)
                            {
                                await WriteLocalAsync(link, reply).ConfigureAwait(false);
                                trace?.Replies.Feed(reply);
                            }
                            if (demoted != null)
                            {
                                await ForwardDemotedAsync(link, demoted).ConfigureAwait(false);
                            }
                            continue;
                        }
                    }
                }
                // Registered before the frame is forwarded, so the RET_SUBMIT cannot arrive from
                // Down before its seq is known.
                link.Inbound[seq] = input;
            }
            else if (command == CmdUnlink)
            {
                uint seq = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(4));
                uint targetSeq = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(20));
                if (turboEps != null)
                {
                    readyReplies.Clear();
                    // Unlinks for Turbo reads are answered here: -ECONNRESET if the read was still
                    // waiting, 0 if it was already answered.
                    if (TryUnlinkTurbo(turboEps, targetSeq, out int unlinkStatus, readyReplies))
                    {
                        trace?.Commands.Feed(head);
                        // RET_UNLINK goes before any replies for other reads that come from
                        // re-draining the returned data.
                        var ret = BuildRetUnlink(seq, unlinkStatus);
                        await WriteLocalAsync(link, ret).ConfigureAwait(false);
                        trace?.Replies.Feed(ret);
                        foreach (var reply in readyReplies)
                        {
                            await WriteLocalAsync(link, reply).ConfigureAwait(false);
                            trace?.Replies.Feed(reply);
                        }
                        continue;
                    }
                    ordered = true;
                }
                // Registered before forwarding so Down can match the RET_UNLINK and, if the unlink
                // failed, move the target into Retired.
                link.Unlinks[seq] = targetSeq;
                payloadLength = 0;
            }
            else
            {
                Diag.Note($"Reenvío USB/IP (técnico): comando inesperado 0x{command:X8}");
                return;
            }

            // Rent can return a larger array, so only the first 48 + payloadLength bytes are
            // written.
            var buf = ArrayPool<byte>.Shared.Rent(48 + payloadLength);
            try
            {
                head.CopyTo(buf, 0);
                if (payloadLength > 0 && !await ReadAllAsync(local, buf.AsMemory(48, payloadLength)).ConfigureAwait(false)) return;
                int total = 48 + payloadLength;
                trace?.Commands.Feed(buf.AsSpan(0, total));
                if (ordered)
                {
                    await link.ForwardGate.WaitAsync().ConfigureAwait(false);
                }
                try
                {
                    await WriteRemoteAsync(link, buf.AsMemory(0, total)).ConfigureAwait(false);
                }
                finally
                {
                    if (ordered) link.ForwardGate.Release();
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buf);
            }
        }
    }
}
