using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using TorvaLin.Shared.Net;

namespace TorvaLin.Shared.UsbIp;

public static partial class UsbIpForwarder
{
    /// <summary>
    /// Vigilancia de los endpoints Turbo. Si una ep arrancada no recibe ningun
    /// empuje en TurboProbeAfterMs con lecturas esperando, envia una vez una
    /// sonda por el cable con la cabecera de la primera lectura.
    /// </summary>
    private static async Task TurboWatchdogAsync(Link link, CancellationToken ct)
    {
        // Only started when TurboEps is not null.
        var turboEps = link.TurboEps!;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Checks every 500 ms, so a probe goes out between 1500 and about 2000 ms after
                // the credit.
                await Task.Delay(500, ct).ConfigureAwait(false);
                long now = Environment.TickCount64;
                for (uint ep = 1; ep <= 15; ep++)
                {
                    var state = turboEps[ep];
                    byte[]? head = null;
                    lock (state.Sync)
                    {
                        // Probes only an endpoint that received credit but has had no accepted
                        // push yet, and only once per start. Probed is never reset.
                        if (!state.NoTurbo && state.Started && !state.AnyPush && !state.Probed &&
                            state.Waiters.Count > 0 && now - state.CreditedAtMs >= TurboProbeAfterMs)
                        {
                            state.Probed = true;
                            head = (byte[])state.Waiters[0].Head.Clone();
                        }
                    }
                    if (head == null) continue;
                    // sello propio; evita chocar con la serie en vuelo
                    uint probeSeq;
                    // Only the low 24 bits of NextProbe are used, so probe seqs cycle within
                    // 0x7C000000..0x7CFFFFFF. Seqs that are still in Inbound are skipped.
                    do
                    {
                        probeSeq = TurboProbeSeqBase + (link.NextProbe++ & 0x00FFFFFF);
                    } while (link.Inbound.ContainsKey(probeSeq));
                    BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(4, 4), probeSeq);
                    // sin flags y con longitud cero
                    BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(20, 4), 0);
                    // With length 0 the probe asks for no data. Only the status of its reply
                    // matters.
                    BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(24, 4), 0);
                    // Registered before sending so Down recognizes the reply and does not treat it
                    // as unexpected.
                    link.Probes[probeSeq] = ep;
                    await WriteRemoteAsync(link, head).ConfigureAwait(false);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Paso de un endpoint a modo normal: limpia su estado Turbo y reenvia al
    /// lado remoto las lecturas que estaban en espera.
    /// </summary>
    private static async Task DemoteAsync(Link link, TurboEndpointState state, uint ep)
    {
        // The gate is taken before changing the state, so no ordered submit for this endpoint can
        // go out before the stranded reads are forwarded.
        await link.ForwardGate.WaitAsync().ConfigureAwait(false);
        try
        {
            List<LocalInWaiter> stranded;
            lock (state.Sync)
            {
                // DrainTurboLocked may already have demoted the endpoint on an ENODEV push; the
                // second call does nothing.
                if (state.NoTurbo)
                {
                    return;
                }
                state.NoTurbo = true;
                state.Started = false;
                state.Packets.Clear();
                stranded = TakeWaitersLocked(state);
            }
            Diag.Note($"Reenvío USB/IP: el cliente no tiene ep{ep} para lectura adelantada; sus lecturas pasan a modo normal ({stranded.Count} pendientes)");
            await ForwardDemotedAsync(link, stranded).ConfigureAwait(false);
        }
        finally
        {
            link.ForwardGate.Release();
        }
    }

    /// <summary>
    /// Vacia la lista de lecturas en espera y la devuelve. Debe llamarse dentro del cerrojo.
    /// </summary>
    private static List<LocalInWaiter> TakeWaitersLocked(TurboEndpointState state)
    {
        // A copy is returned because the list itself is cleared and stays with the state.
        var waiters = new List<LocalInWaiter>(state.Waiters);
        state.Waiters.Clear();
        return waiters;
    }

    /// <summary>
    /// Reenvia al lado remoto las lecturas retiradas del modo Turbo, como submits normales.
    /// </summary>
    private static async Task ForwardDemotedAsync(Link link, List<LocalInWaiter> waiters)
    {
        foreach (var w in waiters)
        {
            // Each read is registered in Inbound before it is written, so its RET_SUBMIT is
            // accepted in Down.
            link.Inbound[w.Seq] = true;
            await WriteRemoteAsync(link, w.Head).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Concede credito al endpoint y construye el mensaje. Debe llamarse dentro del cerrojo.
    /// </summary>
    private static byte[] GrantLocked(TurboEndpointState state, uint ep, int credits)
    {
        // PushBudget grows by each grant and is consumed by each push in Down.
        state.PushBudget += credits;
        return BuildTurboCredit(ep, state.Epoch, credits);
    }

    /// <summary>
    /// Completa con exito la primera lectura en espera. Con URB_SHORT_NOT_OK y
    /// datos cortos responde -EREMOTEIO.
    /// </summary>
    private static void CompleteSuccessWaiter(TurboEndpointState state, LocalInWaiter w, List<byte[]> replies)
    {
        // Always removes index 0, so w has to be the first waiter.
        state.Waiters.RemoveAt(0);
        state.RememberCompleted(w.Seq);
        byte[] payload = w.TakePayload();
        // Completing short is normal unless the waiter asked for URB_SHORT_NOT_OK.
        int status = w.ShortNotOk && payload.Length < w.TargetLength ? ErrnoRemoteIo : 0;
        replies.Add(BuildRetSubmit(w.Seq, status, payload));
    }

    /// <summary>
    /// Reparte los paquetes acumulados entre las lecturas en espera. Debe llamarse dentro del cerrojo.
    /// </summary>
    private static void DrainTurboLocked(TurboEndpointState state, List<byte[]> replies)
    {
        while (state.Waiters.Count > 0)
        {
            var node = state.Packets.First;
            if (node == null) break;
            var w = state.Waiters[0];
            var packet = node.Value;
            // An error packet counts as consumed too, so it returns credit like a data packet.
            if (packet.Status != 0)
            {
                state.Packets.RemoveFirst();
                if (!packet.Recycled) state.ConsumedSinceReplenish++;
                if (packet.Status == ErrnoNoDev)
                {
                    // el endpoint no sirve para el modo Turbo: pasa a modo normal
                    state.NoTurbo = true;
                    state.Started = false;
                    state.Packets.Clear();
                    // A waiter with partial data is completed with what it has. Waiters with no
                    // data stay in the list for the caller to forward in normal mode.
                    if (w.Accumulated > 0)
                    {
                        CompleteSuccessWaiter(state, w, replies);
                    }
                    return;
                }
                // error: se completan todas las lecturas con el mismo estado
                state.Faulted = true;
                for (int i = 0; i < state.Waiters.Count; i++)
                {
                    var failed = state.Waiters[i];
                    state.RememberCompleted(failed.Seq);
                    // Only the first waiter can have accumulated data, so it is the only one that
                    // gets a payload with the error.
                    replies.Add(BuildRetSubmit(failed.Seq, packet.Status, i == 0 ? failed.TakePayload() : []));
                }
                state.Waiters.Clear();
                return;
            }
            // An empty packet is a zero-length packet: it closes the current read, even if that
            // read has no data.
            if (packet.Data.Length == 0)
            {
                state.Packets.RemoveFirst();
                if (!packet.Recycled) state.ConsumedSinceReplenish++;
                CompleteSuccessWaiter(state, w, replies);
                continue;
            }
            int remaining = w.TargetLength - w.Accumulated;
            // Only a waiter with TargetLength 0 reaches this. It completes without consuming the
            // packet, which stays for the next waiter.
            if (remaining <= 0)
            {
                CompleteSuccessWaiter(state, w, replies);
            }
            else if (packet.Data.Length <= remaining)
            {
                state.Packets.RemoveFirst();
                if (!packet.Recycled) state.ConsumedSinceReplenish++;
                w.Append(packet.Data);
                if (packet.IsShort || w.Accumulated >= w.TargetLength)
                {
                    CompleteSuccessWaiter(state, w, replies);
                }
            }
            else
            {
                // el resto del paquete queda para la siguiente lectura
                w.Append(packet.Data.AsSpan(0, remaining));
                // The rest of the packet stays at the front of the queue as the same node, with
                // its Recycled flag, so it is not counted twice for credit.
                node.Value = packet with { Data = packet.Data[remaining..] };
                CompleteSuccessWaiter(state, w, replies);
            }
        }
    }

    /// <summary>
    /// Observa las peticiones de control que cambian la topologia o el estado de
    /// los endpoints y reinicia los estados Turbo afectados.
    /// </summary>
    private static void HandleControlEpochReset(ReadOnlySpan<byte> setup, BulkInTopology topo, TurboEndpointState[] turboEps, List<byte[]> abortedReplies)
    {
        // Setup: bmRequestType byte0, bRequest byte1, wValue bytes 2-3,
        // wIndex bytes 4-5, wLength bytes 6-7
        byte bmRequestType = setup[0];
        byte bRequest = setup[1];
        ushort wValue = BinaryPrimitives.ReadUInt16LittleEndian(setup.Slice(2, 2));
        ushort wIndex = BinaryPrimitives.ReadUInt16LittleEndian(setup.Slice(4, 2));

        // CLEAR_FEATURE(ENDPOINT_HALT) sobre un endpoint IN: reinicio conservando los datos
        if (bmRequestType == 0x02 && bRequest == 0x01 && wValue == 0)
        {
            byte endpointAddr = (byte)(wIndex & 0xFF);
            if ((endpointAddr & 0x80) != 0)
            {
                uint rep = (uint)(endpointAddr & 0x0F);
                if (rep >= 1 && rep <= 15)
                {
                    RestartTurboEndpointKeepingData(turboEps[rep], abortedReplies);
                }
            }
            return;
        }

        bool isSetInterface = bmRequestType == 0x01 && bRequest == 0x0B;
        bool isSelectConfig = bmRequestType == 0x00 && bRequest == 0x09;
        // This combination is also treated as a reset of every endpoint, just like a configuration
        // or interface change.
        bool isPortReset = bmRequestType == 0x23 && bRequest == 0x03 && wValue == 4;

        // primero actualiza la topologia: SELECT_CONFIGURATION fija la
        // configuracion con sus tallas para el itinerario Turbo
        if (isSelectConfig)
        {
            byte cfgVal = (byte)(wValue & 0xFF);
            topo.SelectConfiguration(cfgVal);
        }
        // SET_INTERFACE aplica los endpoints del alt setting nuevo y limpia los del viejo
        else if (isSetInterface)
        {
            byte ifNum = (byte)(wIndex & 0xFF);
            byte alt = (byte)(wValue & 0xFF);
            topo.ApplyAlternateSetting(ifNum, alt);
        }

        // cualquiera de estas peticiones reinicia todos los endpoints Turbo
        if (isSelectConfig || isSetInterface || isPortReset)
        {
            for (int ep = 1; ep <= 15; ep++)
            {
                ResetSingleTurboEndpoint(turboEps[ep], abortedReplies);
            }
        }
    }

    /// <summary>
    /// Reinicia un endpoint Turbo arrancado pasando a una epoca nueva. Sin fallo
    /// previo conserva los datos acumulados y acepta aun los empujes de la epoca
    /// anterior; las lecturas en espera se abortan con -ECONNRESET.
    /// </summary>
    private static void RestartTurboEndpointKeepingData(TurboEndpointState state, List<byte[]> abortedReplies)
    {
        lock (state.Sync)
        {
            if (state.NoTurbo || !state.Started)
            {
                return;
            }

            if (state.Faulted)
            {
                state.Packets.Clear();
                state.PrevEpoch = 0;
            }
            else
            {
                // The epoch being closed stays accepted, so pushes already on their way are not
                // lost.
                state.PrevEpoch = state.Epoch;
                // lo acumulado por la primera lectura vuelve al frente de la cola
                if (state.Waiters.Count > 0 && state.Waiters[0].Accumulated > 0)
                {
                    // Marked Recycled so these bytes do not return credit a second time.
                    state.Packets.AddFirst(new PushedPacket(0, state.Waiters[0].TakePayload(), false, true));
                }
            }

            // Started=false makes the next read grant InitialTurboCredits again in the new epoch.
            state.Epoch++;
            state.Started = false;
            state.Faulted = false;
            state.ConsumedSinceReplenish = 0;

            foreach (var w in state.Waiters)
            {
                state.RememberCompleted(w.Seq);
                abortedReplies.Add(BuildRetSubmit(w.Seq, ErrnoConnReset, []));
            }

            state.Waiters.Clear();
        }
    }

    /// <summary>
    /// Reinicia un endpoint Turbo por completo: epoca nueva, sin datos acumulados
    /// y con las lecturas en espera abortadas con -ECONNRESET.
    /// </summary>
    private static void ResetSingleTurboEndpoint(TurboEndpointState state, List<byte[]> abortedReplies)
    {
        lock (state.Sync)
        {
            state.Epoch++;
            // Unlike a halt clear, pushes from the previous epoch are not accepted here.
            state.PrevEpoch = 0;
            state.Started = false;
            state.Faulted = false;
            state.ConsumedSinceReplenish = 0;
            state.Packets.Clear();

            foreach (var w in state.Waiters)
            {
                state.RememberCompleted(w.Seq);
                abortedReplies.Add(BuildRetSubmit(w.Seq, ErrnoConnReset, []));
            }

            state.Waiters.Clear();
        }
    }

    /// <summary>
    /// Looks for the seq in every endpoint, because the unlink does not say which endpoint it
    /// belongs to.
    /// </summary>
    private static bool TryUnlinkTurbo(TurboEndpointState[] turboEps, uint targetSeq, out int unlinkStatus, List<byte[]> replies)
    {
        for (int ep = 1; ep <= 15; ep++)
        {
            var state = turboEps[ep];
            lock (state.Sync)
            {
                int idx = state.Waiters.FindIndex(w => w.Seq == targetSeq);
                if (idx >= 0)
                {
                    var w = state.Waiters[idx];
                    state.Waiters.RemoveAt(idx);
                    if (w.Accumulated > 0)
                    {
                        // The partial data goes back to the front of the queue and is
                        // redistributed to the next waiters.
                        state.Packets.AddFirst(new PushedPacket(0, w.TakePayload(), false, true));
                        DrainTurboLocked(state, replies);
                    }
                    unlinkStatus = ErrnoConnReset;
                    return true;
                }

                if (state.CompletedSet.Contains(targetSeq))
                {
                    unlinkStatus = 0;
                    return true;
                }
            }
        }
        unlinkStatus = 0;
        return false;
    }

    /// <summary>
    /// Mensaje de credito Turbo hacia el lado remoto: endpoint, epoca y creditos concedidos.
    /// </summary>
    private static byte[] BuildTurboCredit(uint ep, uint epoch, int creditDelta)
    {
        var head = new byte[48];
        // Code 5 is the Turbo credit message. It carries ep at offset 16, epoch at offset 20 and
        // credits at offset 24.
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(0, 4), UsbIpProto.CmdTurboInCredit);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(16, 4), ep);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(20, 4), epoch);
        BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(24, 4), creditDelta);
        return head;
    }

    /// <summary>
    /// RET_SUBMIT hacia Windows con el estado y los datos indicados.
    /// </summary>
    private static byte[] BuildRetSubmit(uint seq, int status, byte[] data)
    {
        var frame = new byte[48 + data.Length];
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(0, 4), RetSubmit);
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(4, 4), seq);
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(20, 4), status);
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(24, 4), data.Length);
        // -1 in the number_of_packets field marks the frame as non-isochronous.
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(32, 4), 0xFFFFFFFF);
        if (data.Length > 0) data.CopyTo(frame.AsSpan(48));
        return frame;
    }

    /// <summary>
    /// RET_UNLINK hacia Windows con el estado indicado.
    /// </summary>
    private static byte[] BuildRetUnlink(uint seq, int status)
    {
        var frame = new byte[48];
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(0, 4), RetUnlink);
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(4, 4), seq);
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(20, 4), status);
        return frame;
    }

    private static async Task WriteLocalAsync(Link link, ReadOnlyMemory<byte> data)
    {
        await link.WriteLocal.WaitAsync().ConfigureAwait(false);
        try
        {
            await link.Local.WriteAsync(data).ConfigureAwait(false);
            await link.Local.FlushAsync().ConfigureAwait(false);
        }
        finally
        {
            link.WriteLocal.Release();
        }
    }

    private static async Task WriteRemoteAsync(Link link, ReadOnlyMemory<byte> data)
    {
        await link.WriteRemote.WaitAsync().ConfigureAwait(false);
        try
        {
            await link.Remote.WriteAsync(data).ConfigureAwait(false);
            await link.Remote.FlushAsync().ConfigureAwait(false);
            // ToRemote counts every byte written to the remote side, including credits and probes.
            link.ToRemote?.Add(data.Length);
        }
        finally
        {
            link.WriteRemote.Release();
        }
    }

    /// <summary>
    /// Lee exactamente el tamaño del buffer; false si el flujo se corta.
    /// </summary>
    private static async Task<bool> ReadAllAsync(Stream s, Memory<byte> buf)
    {
        try
        {
            await s.ReadExactlyAsync(buf).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sentido tunel a Windows. Atiende los empujes Turbo, las respuestas a las
    /// sondas y reenvia tal cual los RET_SUBMIT y RET_UNLINK.
    /// </summary>
    private static async Task DownAsync(Link link)
    {
        var remote = link.Remote;
        var turboEps = link.TurboEps;
        var trace = link.Trace;
        var head = new byte[48];
        // respuestas para Windows generadas al repartir los empujes
        var readyReplies = new List<byte[]>(4);
        while (true)
        {
            if (!await ReadAllAsync(remote, head).ConfigureAwait(false)) return;
            uint command = BinaryPrimitives.ReadUInt32BigEndian(head);
            int payloadLength;
            // 6: empuje Turbo de un endpoint IN
            if (command == UsbIpProto.RetTurboPushIn && turboEps != null)
            {
                uint ep = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(16));
                int status = BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20));
                int actualLength = BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(24));
                int maxPacket = BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(28));
                uint pushEpoch = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(36));
                bool validRange = ep >= 1 && ep <= 15;
                if (!validRange || actualLength < 0 || actualLength > MaxTurboPush)
                {
                    Diag.Note($"Reenvío USB/IP (cliente): RetTurboPushIn fuera de rango (ep {ep}, actual {actualLength})");
                    return;
                }
                // The payload is always read, even if the push is later rejected, so the stream
                // stays in sync.
                var push = actualLength == 0 ? [] : new byte[actualLength];
                if (actualLength > 0 && !await ReadAllAsync(remote, push).ConfigureAwait(false)) return;
                link.ToLocal?.Add(48 + actualLength);

                // A push shorter than the packet size closes the read; a zero packet size counts
                // as 1.
                bool isShort = actualLength < Math.Max(1, maxPacket);

                readyReplies.Clear();
                byte[]? grant = null;
                List<LocalInWaiter>? failed = null;
                bool overran = false;
                var state = turboEps[ep];
                // un -ENODEV puede pasar el endpoint a modo normal: se serializa con el reenvio
                bool noDev = status == ErrnoNoDev;
                if (noDev)
                {
                    // The gate is taken before the lock, in the same order as DemoteAsync.
                    await link.ForwardGate.WaitAsync().ConfigureAwait(false);
                }
                try
                {
                    lock (state.Sync)
                    {
                        // The budget is decremented even for rejected pushes. Going more than 64
                        // over the credit ends the session.
                        if (--state.PushBudget < -TurboBudgetSlack)
                        {
                            overran = true;
                        }
                        else if (!state.NoTurbo)
                        {
                            // A push from an epoch other than the current or previous one is
                            // dropped without changing the state.
                            bool currentEpoch = state.Started && pushEpoch == state.Epoch;
                            bool pastEpoch = state.PrevEpoch != 0 && pushEpoch == state.PrevEpoch;
                            if (currentEpoch || pastEpoch)
                            {
                                state.AnyPush = true;
                                state.Packets.AddLast(new PushedPacket(status, push, isShort));
                                DrainTurboLocked(state, readyReplies);
                                if (state.NoTurbo)
                                {
                                    failed = TakeWaitersLocked(state);
                                }
                                else if (state.Started && !state.Faulted && state.ConsumedSinceReplenish >= TurboReplenishStep)
                                {
                                    int step = state.ConsumedSinceReplenish;
                                    state.ConsumedSinceReplenish = 0;
                                    grant = GrantLocked(state, ep, step);
                                }
                            }
                        }
                    }
                    if (overran)
                    {
                        Diag.Note($"Reenvío USB/IP (cliente): más empujes Turbo que crédito concedido en ep{ep}; se corta el montaje");
                        return;
                    }

                    foreach (byte[] replyBuffer in readyReplies)
                    {
                        await WriteLocalAsync(link, replyBuffer).ConfigureAwait(false);
                        trace?.Replies.Feed(replyBuffer);
                    }

                    if (grant != null)
                    {
                        await WriteRemoteAsync(link, grant).ConfigureAwait(false);
                    }
                    if (failed != null)
                    {
                        Diag.Note($"Reenvío USB/IP: el cliente no lee ep{ep} por adelantado; sus lecturas pasan a modo normal ({failed.Count} pendientes)");
                        await ForwardDemotedAsync(link, failed).ConfigureAwait(false);
                    }
                    continue;
                }
                finally
                {
                    if (noDev) link.ForwardGate.Release();
                }
            }
            if (command == RetSubmit)
            {
                uint seq = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(4));
                int actualLength = BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(24));
                int packetCount = BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(32));
                // respuesta a una sonda: se descarta y, con -ENODEV, el endpoint pasa a modo normal
                if (turboEps != null && link.Probes.TryRemove(seq, out uint probeEp))
                {
                    if (actualLength < 0 || actualLength > MaxPayload ||
                        packetCount > 0)
                    {
                        return;
                    }
                    if (actualLength > 0 && !await ReadAllAsync(remote, new byte[actualLength]).ConfigureAwait(false)) return;
                    link.ToLocal?.Add(48 + actualLength);
                    // ENODEV is the only status that demotes the endpoint; any other reply is just
                    // discarded.
                    if (BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20)) == ErrnoNoDev)
                    {
                        await DemoteAsync(link, turboEps[probeEp], probeEp).ConfigureAwait(false);
                    }
                    continue;
                }

                bool hadInbound = link.Inbound.TryRemove(seq, out bool inbound);
                // A reply for a URB whose unlink failed is accepted once from Retired.
                if (!hadInbound && !link.Retired.TryRemove(seq, out inbound))
                {
                    Diag.Note($"Reenvío USB/IP (cliente): respuesta inesperada seq {seq}");
                    return;
                }
                if (actualLength < 0 || actualLength > MaxPayload ||
                    packetCount > 65536)
                {
                    Diag.Note($"Reenvío USB/IP (cliente): RET_SUBMIT fuera de rango (seq {seq}, actual {actualLength}, packets {packetCount})");
                    return;
                }
                // Only IN replies carry data; OUT replies only have isochronous descriptors.
                payloadLength = (inbound ? actualLength : 0) + (packetCount > 0 ? packetCount * 16 : 0);
            }
            else if (command == RetUnlink)
            {
                if (link.Unlinks.TryRemove(BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(4)), out uint cancelledSeq))
                {
                    int status = BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20));
                    // A zero status means the URB was unlinked and its RET_SUBMIT will not arrive.
                    // Otherwise it is kept so the late reply is still accepted.
                    if (status != 0 && link.Inbound.TryRemove(cancelledSeq, out bool wasIn))
                    {
                        // la retirada no llego a tiempo: el RET_SUBMIT del URB aun puede llegar
                        link.Retired.Add(cancelledSeq, wasIn);
                    }
                }
                payloadLength = 0;
            }
            else
            {
                Diag.Note($"Reenvío USB/IP (cliente): respuesta inesperada 0x{command:X8}");
                return;
            }

            var buf = ArrayPool<byte>.Shared.Rent(48 + payloadLength);
            try
            {
                head.CopyTo(buf, 0);
                if (payloadLength > 0 && !await ReadAllAsync(remote, buf.AsMemory(48, payloadLength)).ConfigureAwait(false)) return;
                int total = 48 + payloadLength;
                trace?.Replies.Feed(buf.AsSpan(0, total));
                await WriteLocalAsync(link, buf.AsMemory(0, total)).ConfigureAwait(false);
                // The total is counted after the write, so data that did not reach Windows is not
                // counted.
                link.ToLocal?.Add(total);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buf);
            }
        }
    }
}
