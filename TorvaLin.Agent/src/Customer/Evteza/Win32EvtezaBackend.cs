/*
 * Lists USB devices on Windows, builds readable names for them, power-cycles a device's USB port,
 * stops local adb processes and restores device drivers recorded in journal entries. Enumeration
 * starts at each root hub, or at any hub without a known parent hub, and walks down through child
 * hubs. It matches each connected port to a PnP record through three lookup tables built from the
 * PnP device list. The reconnect check reads the hub path and port that enumeration recorded for a
 * device and watches that port through TryReadPortState. Journal entries are captured by
 * PrepareJournalEntryCore and cleaned by NormalizeOriginalState before any driver change, and
 * PurgeAllReportAsync later uses them to restore drivers. Every SetupDi device info list opened
 * here is destroyed in a finally block.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using TorvaLin.Shared;

namespace TorvaLin.Agent.Customer.Evteza;

internal sealed partial class Win32EvtezaBackend : IEvtezaBackend
{
    /// <summary>
    /// Returns false without opening anything when there is no hub path or the port is 0. Hub ports
    /// are numbered from 1, so 0 works as "unknown". The out values are reset first, so a caller
    /// that ignores the return value still sees "not connected, address 0".
    /// </summary>
    private static bool TryReadPortState(string? hubPath, uint port, out bool connected, out ushort address)
    {
        connected = false;
        address = 0;
        if (string.IsNullOrWhiteSpace(hubPath) || port == 0) return false;

        using var hub = OpenHubHandle(hubPath);
        if (hub.IsInvalid) return false;
        if (!TryGetConnectionInfoEx(hub, port, out var info)) return false;

        // A ConnectionStatus other than 1 gives connected = false but still returns true, so
        // callers can tell "the port was read and is empty" apart from "the port could not be
        // read".
        connected = info.ConnectionStatus == 1u; // DeviceConnected
        address = info.DeviceAddress;
        return true;
    }

    /// <summary>
    /// Reciclado del puerto USB (como desenchufar y enchufar el cable). Ver <see cref="IEvtezaBackend.ReconnectPortAndWaitReady"/>.
    /// </summary>
    private static bool ReconnectPortAndWaitReadyCore(string instanceId, CancellationToken ct)
    {
        // A device node that is not present leaves nothing to power-cycle, so the method fails at
        // once.
        if (!IsDeviceNodePresent(instanceId)) return false;

        // Lo que se sabe del teléfono antes de tocarlo: su puerto en el hub y la dirección USB que tiene.
        EvtezaDeviceNode? node = null;
        bool knewPort;
        ushort beforeAddress;
        // The lookup runs a full enumeration. Any failure other than cancellation is only logged
        // and leaves node null. The port check further down then fails, and the polling loop can
        // only detect the drop by the node disappearing.
        try { node = EnumerateDevicesCore(ct).FirstOrDefault(n =>
            n.InstanceId.Equals(instanceId, StringComparison.OrdinalIgnoreCase)); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Diag.Note($"evteza: no se pudo leer el puerto de {instanceId} antes de reciclar: {e.Message}");
        }
        // With a null node, the hub path is null and the port is 0, so TryReadPortState returns
        // false and beforeAddress stays 0.
        knewPort = TryReadPortState(node?.HubPath, node?.HubPort ?? 0, out _, out beforeAddress);

        Diag.Note($"evteza: reciclando puerto USB para estado limpio en {instanceId} (dirección USB {beforeAddress})");

        // The candidate GUIDs are computed before the reconnect request and reused afterwards,
        // when the method waits for the WinUSB interface.
        var guids = BuildCandidateInterfaceGuids(instanceId);
        UsbPort.Outcome outcome;
        try
        {
            // Any exception from Reconnect ends the method with false, without polling.
            outcome = UsbPort.Reconnect(instanceId);
            Diag.Note($"evteza: reciclado de puerto pedido en {instanceId} por {outcome}");
        }
        catch (Exception e)
        {
            Diag.Note($"evteza: UsbPort.Reconnect falló en {instanceId}: {e.Message}");
            return false;
        }

        // La comprobación real: tiene que haberse CAÍDO y haber VUELTO. Un puerto que ya estaba
        // libre devuelve OK y, sin esto, daría el reciclado por hecho sin haber hecho nada.
        var cyclesPort = false;
        var sw = Stopwatch.StartNew();
        // Polls every 10 ms for up to 1500 ms. For example, if the node vanishes at about 120 ms,
        // cyclesPort becomes true and droppedAfterMs is about 120.
        while (sw.ElapsedMilliseconds < 1500) // la caída tarda poco
        {
            ct.ThrowIfCancellationRequested();
            // Three signals count as a drop: the node leaves PnP, or, when the port is known, the
            // port reads as disconnected or reports a different address. For example, an address
            // of 5 before and 7 now counts as cycled.
            if (!IsDeviceNodePresent(instanceId)) { cyclesPort = true; break; }
            // O el puerto ya no tiene nada conectado, o el dispositivo volvió con otra dirección USB.
            if (knewPort && TryReadPortState(node!.HubPath, node.HubPort, out var now, out var nowAddress)
                && (!now || nowAddress != beforeAddress)) { cyclesPort = true; break; }
            Thread.Sleep(10);
        }

        if (!cyclesPort)
        {
            Diag.Note($"evteza: el puerto de {instanceId} NO se re-enumeró tras {sw.ElapsedMilliseconds} ms (el hub ignoró el reciclado)");
            return false;
        }

        var droppedAfterMs = sw.ElapsedMilliseconds;
        // The result of the pending-install wait (up to 1800 ms) is discarded, so it only acts as
        // a pause. The WinUSB wait that follows lasts up to 3500 ms and tolerates the interface
        // being briefly absent.
        _ = CMP_WaitNoPendingInstallEvents(1800);
        // Importa que la interfaz vuelva con WinUSB.
        var ready = TryWaitForWinUsbInterface(instanceId, guids, 3500, ct, allowTemporaryAbsence: true);
        // The after-address is used only in the log line. If the read fails, it shows as 0.
        TryReadPortState(node?.HubPath, node?.HubPort ?? 0, out _, out var afterAddress);
        Diag.Note(ready
            ? $"evteza: puerto reciclado de verdad en {instanceId} (se fue a los {droppedAfterMs} ms, volvió a los {sw.ElapsedMilliseconds} ms, dirección USB {beforeAddress} -> {afterAddress})"
            : $"evteza: {instanceId} se fue a los {droppedAfterMs} ms pero no volvió con WinUSB en {sw.ElapsedMilliseconds} ms");
        return ready;
    }

    /// <summary>
    /// Returns 0 off Windows. Each process named adb is killed together with its child processes,
    /// and the method waits up to 2 s for it to exit. Only processes whose wait completes are
    /// counted. Any exception, including one raised by cancellation, is absorbed for that process,
    /// and Dispose runs every time.
    /// </summary>
    public async Task<int> StopLocalAdbAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) return 0;

        var stopped = 0;
        foreach (var proc in Process.GetProcessesByName("adb"))
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                proc.Kill(entireProcessTree: true);
                await proc.WaitForExitAsync(ct).WaitAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
                stopped++;
            }
            catch
            {
                // Best effort: si ya salió o el proceso no puede ser cerrado, seguimos.
            }
            finally
            {
                proc.Dispose();
            }
        }

        return stopped;
    }

    /// <summary>
    /// Runs the same purge and discards the list of failed entries.
    /// </summary>
    public Task PurgeAllAsync(IReadOnlyList<EvtezaJournalEntry> pendingJournalEntries, CancellationToken ct)
        => PurgeAllReportAsync(pendingJournalEntries, ct);

    public async Task<IReadOnlyList<EvtezaJournalEntry>> PurgeAllReportAsync(
        IReadOnlyList<EvtezaJournalEntry> pendingJournalEntries,
        CancellationToken ct)
    {
        // Devuelve las entradas del diario que NO se pudieron restaurar (fallo real): el llamador
        // conserva el diario y avisa en vez de marcar todo como "sano". Un fallo con el teléfono ya
        // desenchufado no puede quedar silenciado.
        var failed = new List<EvtezaJournalEntry>();
        // Off Windows, an empty list is returned, which reads as "nothing failed".
        if (!OperatingSystem.IsWindows()) return failed;

        // Compares case-insensitively and is shared by both passes, so each instance ID gets at
        // most one restore attempt per call.
        var handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Restaurar por el borrador guardado.
        foreach (var entry in pendingJournalEntries)
        {
            ct.ThrowIfCancellationRequested();
            // The ID is marked before the restore is attempted. A journal entry that fails is
            // therefore not retried by the orphan sweep, which would run it with no original
            // service.
            handled.Add(entry.InstanceId);
            try
            {
                await RestoreDriverAsync(entry.InstanceId, entry.OriginalService, entry.PreviousInterfaceGuids, entry.AddedInterfaceGuids, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Only failures of journal entries go into the returned list. Failures in the
                // orphan sweep are logged and nothing more.
                failed.Add(entry);
                Diag.Note($"evteza purge restore failed for {entry.InstanceId}: {ex.Message}");
            }
        }

        // Barrido de huérfanos: nodos ligados a Panda pero SIN borrador. Los GUIDs no-Panda se
        // derivan del propio nodo. Best-effort, SIN error.
        try
        {
            // Orphans are nodes bound to the Panda GUID. Absent phantom nodes are appended to this
            // list unless already in it.
            var orphans = FindPandaBoundInstanceIds();

            // Barrido adicional: fantasmas NO presentes con GUID Panda y Service=WinUSB en registro.
            foreach (var instanceId in FindPandaGuidPhantomInstanceIds())
                if (!orphans.Contains(instanceId)) orphans.Add(instanceId);

            foreach (var instanceId in orphans)
            {
                if (!handled.Add(instanceId)) continue;
                try
                {
                    // The GUIDs are read from the node itself, without the Panda GUID. The restore
                    // then runs with a null service and addedAny set to true.
                    var guids = ReadNonPandaInterfaceGuids(instanceId, out _);
                    // originalService=null: sin servicio de origen conocido.
                    await RestoreDriverAsync(instanceId, null, guids, addedAny: true, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Diag.Note($"evteza orphan purge failed for {instanceId}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            // An exception while building the orphan list ends the sweep, but the journal failures
            // are still returned.
            Diag.Note($"evteza orphan sweep failed: {ex.Message}");
        }

        return failed;
    }

    /// <summary>
    /// Núcleo de <see cref="IEvtezaBackend.PrepareJournalEntry"/> (Windows): el snapshot que se
    /// persiste ANTES de tocar el driver, leído del dispositivo aún sin tocar: el Service y los
    /// GUIDs de interfaz, normalizados.
    /// </summary>
    private static EvtezaJournalEntry? PrepareJournalEntryCore(string instanceId, string busId)
    {
        // Returns null if the list cannot be created or the instance cannot be opened. Every path
        // after creation destroys the list in finally.
        var devInfo = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        if (devInfo == InvalidHandleValue) return null;
        try
        {
            var data = SP_DEVINFO_DATA.Create();
            if (!SetupDiOpenDeviceInfoW(devInfo, instanceId, IntPtr.Zero, 0, ref data)) return null;
            var service = GetDeviceRegistryString(devInfo, ref data, SPDRP_SERVICE);

            var guids = ReadDeviceInterfaceGuids(devInfo, ref data);
            // Cleans the snapshot in case the driver was already patched when it was read, so the
            // journal does not keep patched values as originals.
            NormalizeOriginalState(ref service, ref guids);
            // Snapshot pre-parche, marcado como reciente.
            return new EvtezaJournalEntry(instanceId, busId, service, guids, DriverSnapshotFresh: true);
        }
        finally
        {
            _ = SetupDiDestroyDeviceInfoList(devInfo);
        }
    }

    /// <summary>
    /// Normaliza un snapshot pre-parche que pudo leerse con el driver YA parcheado: un Service
    /// VBoxUSB no es el original. Si hay GUIDs Panda, se filtran como parches propios (una lista
    /// que queda vacía pasa a null) y un Service WinUSB tampoco se toma como original.
    /// Pura y estática.
    /// </summary>
    internal static void NormalizeOriginalState(ref string? service, ref string[]? guids)
    {
        // Example: service "WinUSB" with GUIDs [Panda, X] becomes service null with GUIDs [X].
        // Service "WinUSB" with only [X] stays unchanged, because WinUSB is dropped only when the
        // Panda GUID was present. GUIDs [Panda] alone become null.
        if (string.Equals(service, "VBoxUSB", StringComparison.OrdinalIgnoreCase)) service = null;

        if (guids is null || !guids.Any(g =>
                Guid.TryParse(g, out var gg) && gg == PandaInterfaceGuid)) return;

        // Strings that do not parse as GUIDs are kept, because the filter removes only parsed
        // matches.
        var filtered = guids.Where(g => !Guid.TryParse(g, out var gg) || gg != PandaInterfaceGuid)
                            .ToArray();
        guids = filtered.Length > 0 ? filtered : null;
        if (string.Equals(service, "WinUSB", StringComparison.OrdinalIgnoreCase)) service = null;
    }

    /// <summary>
    /// Fantasmas USB NO presentes con Service=WinUSB en registro y el GUID Panda entre sus GUIDs
    /// de interfaz.
    /// </summary>
    private static List<string> FindPandaGuidPhantomInstanceIds()
    {
        var ids = new List<string>();
        // Uses DIGCF_ALLCLASSES without DIGCF_PRESENT, so the list for the "USB" enumerator
        // includes non-present devices. These are then selected by the presence check below.
        var devInfo = SetupDiGetClassDevsW(IntPtr.Zero, "USB", IntPtr.Zero, DIGCF_ALLCLASSES);
        if (devInfo == InvalidHandleValue) return ids;
        try
        {
            var data = SP_DEVINFO_DATA.Create();
            // The loop ends when SetupDiEnumDeviceInfo returns false, whether at the end of the
            // list or on an error.
            for (uint mi = 0; SetupDiEnumDeviceInfo(devInfo, mi, ref data); mi++)
            {
                var id = GetDeviceInstanceId(devInfo, ref data);
                if (string.IsNullOrEmpty(id)) continue;
                if (IsDeviceNodePresent(id)) continue;
                if (!string.Equals(GetDeviceRegistryString(devInfo, ref data, SPDRP_SERVICE),
                                   "WinUSB", StringComparison.OrdinalIgnoreCase)) continue;
                var guids = ReadDeviceInterfaceGuids(devInfo, ref data);
                if (guids is null) continue;
                if (!guids.Any(g => Guid.TryParse(g, out var gg) && gg == PandaInterfaceGuid)) continue;
                ids.Add(id);
            }
        }
        finally
        {
            _ = SetupDiDestroyDeviceInfoList(devInfo);
        }
        return ids;
    }

    /// <summary>
    /// Builds three indexes over the same records. For duplicate keys, TryAdd keeps the first
    /// record. Records with a blank driver key are left out of byDriverKey. Records with a zero
    /// parent or zero address are left out of byParentAddr. childrenByParent keeps every record
    /// that has a parent.
    /// </summary>
    private static void BuildPnpLookups(
        List<PnpUsbRecord> pnpDevices,
        out Dictionary<string, PnpUsbRecord> byDriverKey,
        out Dictionary<(uint, uint), PnpUsbRecord> byParentAddr,
        out Dictionary<uint, List<PnpUsbRecord>> childrenByParent)
    {
        byDriverKey = new Dictionary<string, PnpUsbRecord>(StringComparer.OrdinalIgnoreCase);
        byParentAddr = new Dictionary<(uint, uint), PnpUsbRecord>();
        childrenByParent = new Dictionary<uint, List<PnpUsbRecord>>();
        foreach (var rec in pnpDevices)
        {
            if (!string.IsNullOrWhiteSpace(rec.DriverKeyName))
                byDriverKey.TryAdd(rec.DriverKeyName, rec);
            if (rec.ParentDevInst != 0 && rec.Address != 0)
                byParentAddr.TryAdd((rec.ParentDevInst, rec.Address), rec);
            if (rec.ParentDevInst != 0)
            {
                if (!childrenByParent.TryGetValue(rec.ParentDevInst, out var children))
                    childrenByParent[rec.ParentDevInst] = children = new List<PnpUsbRecord>();
                children.Add(rec);
            }
        }
    }

    private static IReadOnlyList<EvtezaDeviceNode> EnumerateDevicesCore(CancellationToken ct)
    {
        var pnp = QueryAllPresentUsbPnpDevices();
        BuildPnpLookups(pnp, out var byDriverKey, out var byParentAddr, out var childrenByParent);
        var hubs = QueryUsbHubs(pnp);

        // Cada hub se indexa por (devInst del padre, dirección) para poder bajar a él desde el puerto del padre.
        var hubByParentPort = new Dictionary<(uint, uint), HubRecord>();
        foreach (var hub in hubs)
        {
            // If the hub's own address is not found, FindAddress returns 0. No byParentAddr key
            // holds address 0, so that lookup misses, and the else branch then tries the hub's own
            // record.
            if (byParentAddr.TryGetValue((hub.ParentDevInst, FindAddress(pnp, hub.DevInst)), out var rec) && rec.Address != 0)
            {
                hubByParentPort.TryAdd((hub.ParentDevInst, rec.Address), hub);
            }
            else
            {
                var self = pnp.FirstOrDefault(p => p.DevInst == hub.DevInst);
                if (self is not null && self.Address != 0)
                    hubByParentPort.TryAdd((self.ParentDevInst, self.Address), hub);
            }
        }

        // Se empieza por los hubs raíz (y los que no cuelgan de otro hub conocido).
        var hubDevInsts = hubs.Select(h => h.DevInst).ToHashSet();
        // Root hubs come first, then hubs whose parent is not a known hub, ordered by instance ID.
        // Bus numbers 1, 2, … follow this order.
        var roots = hubs.Where(h => h.IsRootHub || !hubDevInsts.Contains(h.ParentDevInst))
                        .OrderBy(h => h.IsRootHub ? 0 : 1)
                        .ThenBy(h => h.InstanceId, StringComparer.OrdinalIgnoreCase)
                        .ToList();

        var results = new List<EvtezaDeviceNode>();
        var visitedHubs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        uint busNum = 0;
        // This flag is passed by ref through the whole recursion, so PnP is re-read at most once
        // per enumeration, not once per hub.
        var refreshedPnpOnce = false;
        foreach (var root in roots)
        {
            ct.ThrowIfCancellationRequested();
            busNum++;
            WalkHub(root, busNum, $"{busNum}-", results, hubs, hubByParentPort,
                ref byDriverKey, ref byParentAddr, ref childrenByParent, ref refreshedPnpOnce, visitedHubs, ct);
        }
        return results;
    }

    /// <summary>
    /// A linear scan. Returns 0 when no record has that devInst.
    /// </summary>
    private static uint FindAddress(List<PnpUsbRecord> records, uint devInst)
    {
        for (var i = 0; i < records.Count; i++)
        {
            if (records[i].DevInst == devInst) return records[i].Address;
        }
        return 0;
    }

    private static void WalkHub(
        HubRecord hub,
        uint busNum,
        string prefix,
        List<EvtezaDeviceNode> results,
        List<HubRecord> allHubs,
        Dictionary<(uint, uint), HubRecord> hubByParentPort,
        ref Dictionary<string, PnpUsbRecord> byDriverKey,
        ref Dictionary<(uint, uint), PnpUsbRecord> byParentAddr,
        ref Dictionary<uint, List<PnpUsbRecord>> childrenByParent,
        ref bool refreshedPnpOnce,
        HashSet<string> visitedHubs,
        CancellationToken ct)
    {
        // Keying on the hub path stops a hub from being walked twice, for example when it is both
        // a root candidate and a child of another hub.
        if (!visitedHubs.Add(hub.HubPath)) return;

        using var handle = OpenHubHandle(hub.HubPath);
        if (handle.IsInvalid) return;

        // The port count from the hub record is used when it is positive. Otherwise the count is
        // queried from the open handle.
        var portCount = hub.NumberOfPorts > 0 ? hub.NumberOfPorts : QueryHubPortCount(handle);
        for (uint port = 1; port <= portCount; port++)
        {
            ct.ThrowIfCancellationRequested();
            if (!TryGetConnectionInfoEx(handle, port, out var info) || info.ConnectionStatus != 1u) continue; // DeviceConnected
            // Devices with VID 0 and PID 0 that are not hubs are skipped.
            if (!info.IsHub && info.VendorId == 0 && info.ProductId == 0) continue;

            // Example: prefix "1-" and port 3 give "1-3". A child hub there, with a device on its
            // port 2, gives "1-3.2".
            var portPath = prefix.EndsWith('-') ? $"{prefix}{port}" : $"{prefix}.{port}";

            if (info.IsHub)
            {
                // The child hub is found first by driver key, then by (this hub's devInst, port).
                // A hub that cannot be resolved is skipped silently. Either way, hubs never become
                // device entries.
                var hubKey = TryGetConnectionDriverKeyName(handle, port);
                HubRecord? child = null;
                if (hubKey is not null && byDriverKey.TryGetValue(hubKey, out var pnpHub))
                    child = allHubs.FirstOrDefault(h => h.DevInst == pnpHub.DevInst);
                child ??= hubByParentPort.GetValueOrDefault((hub.DevInst, port));
                if (child is not null)
                {
                    WalkHub(child, busNum, portPath, results, allHubs, hubByParentPort,
                        ref byDriverKey, ref byParentAddr, ref childrenByParent, ref refreshedPnpOnce, visitedHubs, ct);
                }
                continue;
            }

            var driverKey = TryGetConnectionDriverKeyName(handle, port);
            PnpUsbRecord? rec = null;
            if (!string.IsNullOrWhiteSpace(driverKey)) byDriverKey.TryGetValue(driverKey, out rec);
            rec ??= byParentAddr.GetValueOrDefault((hub.DevInst, port));
            // The first unmatched port triggers a single 25 ms wait and a rebuild of the three
            // indexes. Because they are ref parameters, callers further up the recursion also use
            // the rebuilt tables. The driver key is re-read only if the first read returned null.
            if (rec is null && !refreshedPnpOnce)
            {
                // PnP puede no haber registrado aún el nodo: una sola relectura por enumeración.
                refreshedPnpOnce = true;
                Thread.Sleep(25);
                BuildPnpLookups(QueryAllPresentUsbPnpDevices(), out byDriverKey, out byParentAddr, out childrenByParent);
                driverKey ??= TryGetConnectionDriverKeyName(handle, port);
                if (!string.IsNullOrWhiteSpace(driverKey)) byDriverKey.TryGetValue(driverKey, out rec);
                rec ??= byParentAddr.GetValueOrDefault((hub.DevInst, port));
            }
            if (rec is null) continue;

            var instanceId = rec.InstanceId;
            var service = rec.Service;
            var speed = MapSpeed(handle, port, info.RawSpeed);
            var interfaces = QueryActiveConfigInterfaces(handle, port, info.ConfigurationValue, info.NumConfigurations);
            childrenByParent.TryGetValue(rec.DevInst, out var children);
            // Compuesto con todos sus hijos en WinUSB.
            var allChildrenWinUsb = string.Equals(service, "usbccgp", StringComparison.OrdinalIgnoreCase)
                && children is { Count: > 0 }
                && children.All(c => string.Equals(c.Service, "WinUSB", StringComparison.OrdinalIgnoreCase));
            var product = TryGetStringDescriptor(handle, port, info.IProduct);
            var manufacturer = TryGetStringDescriptor(handle, port, info.IManufacturer);
            var childNames = children?.Select(c => (c.FriendlyName, c.Description)).ToList();
            var description = ResolveDeviceDescription(info.VendorId, info.ProductId, rec.FriendlyName, rec.Description,
                manufacturer, product, childNames, interfaces);
            // If the hub reports address 0, the port number is used instead.
            var address = info.DeviceAddress != 0 ? info.DeviceAddress : port;
            results.Add(new EvtezaDeviceNode(portPath, busNum, address, speed, info.VendorId, info.ProductId,
                info.BcdDevice, info.DeviceClass, info.DeviceSubClass, info.DeviceProtocol,
                info.ConfigurationValue, info.NumConfigurations, instanceId, hub.HubPath, port,
                description, service, false, interfaces, allChildrenWinUsb));
        }
    }

    /// <summary>
    /// Name preference: friendly name, first non-generic child friendly name, manufacturer and
    /// product strings, PnP description, then child description. For example, a friendly name of
    /// "USB Composite Device" is generic and is passed over.
    /// </summary>
    internal static string ResolveDeviceDescription(
        ushort vid,
        ushort pid,
        string? friendlyName,
        string? pnpDescription,
        string? mfgStr,
        string? productStr,
        IReadOnlyList<(string?, string?)>? childNames,
        IReadOnlyList<EvtezaInterfaceInfo> interfaces)
    {
        var fromStrings = FormatUsbStrings(mfgStr, productStr);
        var childFriendly = childNames?.Select(c => CleanUsbText(c.Item1))
                                       .FirstOrDefault(s => s.Length > 0 && !IsGenericOsUsbName(s));
        var childDescription = childNames?.Select(c => CleanUsbText(c.Item2))
                                          .FirstOrDefault(s => s.Length > 0 && !IsGenericOsUsbName(s));

        var name = FirstMeaningful(friendlyName, childFriendly, fromStrings, pnpDescription, childDescription);
        // With nothing meaningful found, the fallback candidates end with a synthetic name. For
        // example, VID 0x1234 and PID 0x5678 give "USB 1234:5678".
        if (name.Length == 0)
            name = FirstNonEmpty(new[] { pnpDescription, friendlyName, $"USB {vid:x4}:{pid:x4}" });

        // Generic names and synthetic "USB …" names are replaced by a name inferred from the
        // interfaces, but only if the inference gives a non-empty result.
        if (IsGenericOsUsbName(name) || name.StartsWith("USB ", StringComparison.OrdinalIgnoreCase))
        {
            var inferred = InferDescriptionFromInterfaces(vid, interfaces);
            if (!string.IsNullOrEmpty(inferred)) return inferred;
        }

        // Interfaz fastboot (ff/42/03) en un dispositivo que no se reconoce ya como fastboot.
        if (interfaces.Any(i => i.Class == 255 && i.SubClass == 66 && i.Protocol == 3)
            && UsbModes.Detect($"{vid:x4}", $"{pid:x4}", name).Kind != UsbKind.Fastboot)
            return name + " (Fastboot)";

        // The name is returned without a suffix unless a 255/66/3 interface exists and UsbModes
        // does not already classify the device as Fastboot.
        return name;
    }

    /// <summary>
    /// Returns the first candidate that is non-empty and non-generic after cleaning. Returns "" if
    /// no candidate qualifies.
    /// </summary>
    private static string FirstMeaningful(params string?[] candidates)
    {
        foreach (var candidate in candidates)
        {
            var cleaned = CleanUsbText(candidate);
            if (cleaned.Length > 0 && !IsGenericOsUsbName(cleaned)) return cleaned;
        }
        return "";
    }

    // Quita los caracteres de control que traen algunos descriptores USB.
    private static string CleanUsbText(string? raw)
    {
        // Null or blank input gives "".
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var sb = new System.Text.StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            // Every character below a space is dropped, including NUL padding. Example: "Phone\0\0
            // " becomes "Phone".
            if (ch >= ' ') sb.Append(ch);
        }
        return sb.ToString().Trim();
    }

    private static string FormatUsbStrings(string? mfg, string? product)
    {
        var maker = CleanUsbText(mfg);
        var model = CleanUsbText(product);
        // Generic strings are blanked before combining, so a generic product never ends up in the
        // name.
        if (IsGenericOsUsbName(maker)) maker = "";
        if (IsGenericOsUsbName(model)) model = "";

        // With no model, the maker is returned, which may be "".
        if (model.Length == 0) return maker;
        // A maker of "Android" adds nothing, so only the model is used.
        if (maker.Length == 0 || maker.Equals("Android", StringComparison.OrdinalIgnoreCase)) return model;
        if (maker.StartsWith("Apple", StringComparison.OrdinalIgnoreCase))
            return model.StartsWith("Apple", StringComparison.OrdinalIgnoreCase) ? model : "Apple " + model;
        // Example: maker "Acme" with model "Acme X1" gives "Acme X1", while model "X1" gives "Acme
        // X1" through the last line.
        if (model.Contains(maker, StringComparison.OrdinalIgnoreCase)) return model;
        return maker + " " + model;
    }

    /// <summary>
    /// Nombres genéricos que pone Windows (en español e inglés) y que no dicen nada del dispositivo.
    /// </summary>
    internal static bool IsGenericOsUsbName(string? name)
    {
        // Null or blank counts as generic, so callers treat missing text and OS placeholder text
        // the same way.
        if (string.IsNullOrWhiteSpace(name)) return true;
        // Lowercasing and removing acute accents lets spelling variants such as "Dispositivo USB
        // genérico" match the accent-free entries. Only exact whole-string matches count.
        var normalized = name.Trim().ToLowerInvariant()
            .Replace('á', 'a').Replace('é', 'e').Replace('í', 'i').Replace('ó', 'o').Replace('ú', 'u');
        return normalized switch
        {
            "dispositivo compuesto usb" or "usb composite device" or "usb printing support"
                or "dispositivo usb" or "usb device" or "generic usb device"
                or "dispositivo winusb" or "dispositivo usb generico" or "winusb device"
                or "dispositivo de entrada usb" or "usb input device"
                or "compatibilidad con impresoras usb" => true,
            _ => false,
        };
    }
}
