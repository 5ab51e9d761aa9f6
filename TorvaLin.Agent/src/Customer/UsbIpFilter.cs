using System.Buffers.Binary;
using TorvaLin.Shared;
using TorvaLin.Shared.UsbIp;
using TorvaLin.Shared.Net;

namespace TorvaLin.Agent.Customer;

/// <summary>
/// Serves the requests a USB/IP client sends to this machine and applies
/// the rules saved in the agent: which ports may be imported and which
/// devices may show.
///
/// A request for a port we did not grant is refused before the local
/// service hears of it. The device list and an import reply carry only
/// devices the rules allow. A port that is held here for another
/// machine's client is answered from that hold and handed to its adapter.
/// </summary>
public static class UsbIpFilter
{
    /// <summary>
    /// Serves one request from a USB/IP client. `remote` is the line the
    /// client speaks, and `local` is the one to the local usbip service.
    /// `granted` answers "may this port be imported at all?". `allowed`
    /// answers "may this device, named by its port and its VID/PID, show?".
    /// `allowedAsync`, when given, replaces `allowed` for the checks made
    /// on an import.
    ///
    /// `takeHeld` returns the hold for a port that is kept here for another
    /// machine's client, or null. Such a port is answered from the hold and
    /// bridged to it, and `holdNote` goes with the bridge. `prepare` runs
    /// before the import is forwarded, and the hold is looked for once more
    /// after it. `onImport` says which port has been brought in.
    /// `toLocal` and `toRemote` count the bytes carried.
    ///
    /// `localFailed` is told the port and the status when the local service
    /// could not attach. `prefetch` says whether a port's prefetch list is
    /// to travel with the import reply. `turbo` says whether the service
    /// gets the turbo mark after it. `prefetchFailed` is told the port when
    /// fetching that list failed, and the import is then refused.
    ///
    /// Every wait for a request or a reply is bounded to 30 seconds. The
    /// data copied once the import is answered is not. Returns the text
    /// naming why a request was refused, or null.
    /// </summary>
    // ReSharper disable once CognitiveComplexity
    public static async Task<string?> ServeAsync(
        Stream remote,
        Stream local,
        Func<string, bool> granted,
        Func<string, ushort, ushort, bool> allowed,
        Action<string>? onImport = null,
        ByteCounter? toLocal = null,
        ByteCounter? toRemote = null,
        Func<string, Task>? prepare = null,
        Action<string, uint>? localFailed = null,
        Func<string, bool>? prefetch = null,
        Action<string, Exception>? prefetchFailed = null,
        Func<string, Task<MtkHold.Held?>>? takeHeld = null,
        Action<string>? holdNote = null,
        Func<string, bool>? turbo = null,
        Func<string, ushort, ushort, Task<bool>>? allowedAsync = null)
    {
        try
        {
            // Both checks are made awaitable, so callers never need to branch on which one was
            // given.
            var allow = (string busId, ushort vendor, ushort product) =>
                allowedAsync != null
                    ? allowedAsync(busId, vendor, product)
                    : Task.FromResult(allowed(busId, vendor, product));

            // The request line is bounded, so a peer that opens this line
            // and sends nothing at all does not keep it for good.
            OpHeader h;
            using (var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                h = await OpHeader.ReadAsync(remote, deadline.Token).ConfigureAwait(false);
            string busId;
            {
                if (h.Code == UsbIpProto.OpReqDevlist)
                {
                    await local.WriteAsync(h.ToBytes()).ConfigureAwait(false);

                    // ...and the answering has to have time to finish.
                    using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30));

                    // One deadline covers both the reply header and the filtered device list.
                    var reply = await OpHeader.ReadAsync(local, deadline.Token).ConfigureAwait(false);
                    // A failed listing is passed back as its bare header, with no device list read
                    // or sent.
                    if (reply.Status != 0)
                    {
                        await remote.WriteAsync(reply.ToBytes()).ConfigureAwait(false);
                        return null;
                    }

                    // The reply of the service behind us is trimmed to the
                    // devices the rules allow to show.
                    var devices = await UsbIpProto
                        .FilterDevlistAsync(local, allowed, deadline.Token)
                        .ConfigureAwait(false);

                    // The service's header goes back unchanged ahead of the trimmed device list.
                    byte[] listing = [.. reply.ToBytes(), .. devices];
                    await remote.WriteAsync(listing).ConfigureAwait(false);
                    return null;
                }
                else if (h.Code == UsbIpProto.OpReqImport)
                {
                    byte[] devHeader;
                    using (var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                        (busId, devHeader) = await UsbIpProto.ReadBusIdAsync(remote, deadline.Token)
                            .ConfigureAwait(false);

                    // A port that was not granted is refused before the
                    // local service hears of it.
                    if (!granted(busId))
                    {
                        // A refusal keeps the client's protocol version, so the client can read
                        // it.
                        await remote.WriteAsync(new OpHeader(h.Version, UsbIpProto.OpRepImport, UsbIpProto.StNoDev).ToBytes()).ConfigureAwait(false);
                        return Text.T("a.blocked.port", ["port", busId]);
                    }

                    // A hold that already exists wins over the local service, before `prepare`
                    // runs.
                    var served = await ServeHeldAsync().ConfigureAwait(false);
                    if (served.Done)
                        return served.Result;

                    // `prepare` may set up a hold for this port, so the
                    // hold is looked for once more afterwards.
                    if (prepare != null)
                    {
                        await prepare(busId).ConfigureAwait(false);
                        // If `prepare` created a hold, it is served instead of the local service.
                        served = await ServeHeldAsync().ConfigureAwait(false);
                        if (served.Done)
                            return served.Result;
                    }

                    byte[] request = [.. h.ToBytes(), .. devHeader];
                    await local.WriteAsync(request).ConfigureAwait(false);

                    byte[] answer;
                    using (var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                    {
                        var reply = await OpHeader.ReadAsync(local, deadline.Token).ConfigureAwait(false);
                        if (reply.Status != 0)
                        {
                            // The service could not attach. The failure is
                            // passed on, and the watcher tells the customer.
                            await remote.WriteAsync(reply.ToBytes()).ConfigureAwait(false);
                            localFailed?.Invoke(busId, reply.Status);
                            return null;
                        }

                        // The device record in an import reply has the fixed size of 312 bytes. It
                        // is read under the same deadline as the header, so a service that stalls
                        // mid-reply is cut off too.
                        var udevBytes = await Pipe.ReadExactAsync(local, 312, deadline.Token).ConfigureAwait(false);
                        // The parsed record is checked twice below. Its bus id must match the one
                        // asked for, and its VID/PID must pass the rules. Either failure refuses
                        // the import, although the local service has already attached.
                        var udev = UsbIpProto.ParseUdev(udevBytes);

                        // The device behind the port has to be the one asked
                        // for, and one the rules let through.
                        if (udev.BusId != busId ||
                            !await allow(busId, udev.VendorId, udev.ProductId).ConfigureAwait(false))
                        {
                            await remote.WriteAsync(new OpHeader(h.Version, UsbIpProto.OpRepImport, UsbIpProto.StNoDev).ToBytes()).ConfigureAwait(false);
                            return Text.T("a.blocked.device", ["port", busId]);
                        }

                        // The answer is only built, not sent, until every check and the prefetch
                        // have passed. The client therefore never sees a device that is refused
                        // afterwards.
                        answer = [.. reply.ToBytes(), .. udevBytes];

                        if (prefetch != null)
                        {
                            byte[] records;
                            if (!prefetch(busId))
                            {
                                // When a prefetch list is expected but not wanted for this port,
                                // an empty list is still encoded. The reply keeps the same
                                // length-led shape whenever `prefetch` is given.
                                records = UsbIpPrefetch.Encode(Array.Empty<UsbIpPrefetch.Entry>(), false);
                            }
                            else
                            {
                                try
                                {
                                    // `turbo` is asked only for ports whose prefetch list travels.
                                    var turbo2 = turbo != null
                                        ? turbo(busId) : false;
                                    records = await UsbIpPrefetch
                                        .FetchAsync(local, udevBytes, deadline.Token, turbo2)
                                        .ConfigureAwait(false);

                                    if (turbo2)
                                    {
                                        // The mark is 48 bytes. The constant fills the first four
                                        // and the rest stay zero. It is written only after the
                                        // prefetch has finished reading from the service.
                                        var mark = new byte[48];
                                        BinaryPrimitives.WriteUInt32BigEndian(mark, 0x504E4454);
                                        await local.WriteAsync(mark, deadline.Token).ConfigureAwait(false);
                                        await local.FlushAsync(deadline.Token).ConfigureAwait(false);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // The prefetch list could not be read, so
                                    // the import is refused.
                                    prefetchFailed?.Invoke(busId, e);

                                    await remote.WriteAsync(new OpHeader(
                                            h.Version, UsbIpProto.OpRepImport, UsbIpProto.StError).ToBytes())
                                        .ConfigureAwait(false);
                                    // On a failed prefetch the client gets a refusal, and null is
                                    // returned rather than a reason text. The reason goes through
                                    // `prefetchFailed` instead.
                                    return null;
                                }
                            }

                            // The prefetch list follows the device, led by
                            // its length.
                            var lengthPrefix = new byte[4];
                            // The length is a big-endian 32-bit count of the record bytes. For 100
                            // bytes of records the prefix is 00 00 00 64.
                            BinaryPrimitives.WriteInt32BigEndian(lengthPrefix, records.Length);

                            answer = [.. answer, .. lengthPrefix, .. records];
                        }
                    }

                    // The answer is written outside the deadline's scope, and nothing after this
                    // point is bounded.
                    await remote.WriteAsync(answer).ConfigureAwait(false);

                    // `onImport` fires only after the client has its reply, and before any data is
                    // copied.
                    onImport?.Invoke(busId);

                    // This copy runs until either side ends, with no time limit.
                    await Pipe.SpliceAsync(remote, local, toLocal, toRemote, null, null).ConfigureAwait(false);

                    return null;
                }
                else
                {
                    // Only the listing and the import are served.
                    return Text.T("a.blocked.other", []);
                }
            }

            // A port held here for another machine's client is answered
            // from that hold and handed to its adapter instead of the local
            // service. The result is (false, null) when the port has no hold.
            async Task<(bool Done, string? Result)> ServeHeldAsync()
            {
                if (takeHeld == null)
                    return (false, null);

                var held = await takeHeld(busId).ConfigureAwait(false);
                if (held == null)
                    return (false, null);

                // The hold is disposed whether the device is refused or the bridge ends.
                using (held)
                {
                    var info = held.Info;
                    // A held port is checked against the hold's own VID/PID, because the local
                    // service is never asked about it.
                    if (!await allow(busId, info.VendorId, info.ProductId).ConfigureAwait(false))
                    {
                        await remote.WriteAsync(new OpHeader(h.Version, UsbIpProto.OpRepImport, UsbIpProto.StNoDev).ToBytes()).ConfigureAwait(false);
                        return (true, Text.T("a.blocked.device", ["port", busId]));
                    }

                    // The success header is made here with status 0, because no service reply
                    // exists for a held port.
                    byte[] announce = [.. new OpHeader(h.Version, UsbIpProto.OpRepImport, UsbIpProto.StOk).ToBytes(), .. held.Udev];
                    if (prefetch != null)
                    {
                        // The hold's saved bundle stands in for a fetched prefetch list, and an
                        // empty list is sent when prefetch is off for the port.
                        var bundle = prefetch(busId)
                            ? held.Bundle
                            : UsbIpPrefetch.Encode(Array.Empty<UsbIpPrefetch.Entry>(), false);
                        var lengthPrefix = new byte[4];
                        BinaryPrimitives.WriteInt32BigEndian(lengthPrefix, bundle.Length);
                        announce = [.. announce, .. lengthPrefix, .. bundle];
                    }

                    await remote.WriteAsync(announce).ConfigureAwait(false);

                    onImport?.Invoke(busId);

                    await MtkHold.BridgeAsync(remote, held, toLocal, toRemote, holdNote).ConfigureAwait(false);
                    return (true, null);
                }
            }
        }
        catch (Exception)
        {
            // Whatever happens mid-exchange, such as a stream that dies or
            // a peer that goes silent and times out, ends the exchange
            // quietly.
            return null;
        }
        finally
        {
            // Both streams are always closed, including after refusals, and on the held path where
            // `local` was never used.
            Pipe.Close(remote);
            Pipe.Close(local);
        }
    }
}
