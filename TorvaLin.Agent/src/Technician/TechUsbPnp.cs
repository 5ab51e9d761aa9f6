using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using TorvaLin.Shared;

namespace TorvaLin.Agent.Technician;

/// <summary>
/// Abre/configura interfaces ADB/Fastboot de los hijos vhci_ude.
/// </summary>
public static partial class TechUsbPnp
{
    /// <summary>
    /// Argumento con el que el agente se relanza elevado (UAC) para reparar los
    /// nodos hijos del vhci_ude.
    /// </summary>
    public const string ElevatedFixArg = "--fix-usbip-pnp";

    /// <summary>
    /// AdbFastbootGuidString must name the same GUID as AdbFastbootGuid. It is the exact text
    /// appended to DeviceInterfaceGUIDs, while all comparisons use the parsed value.
    /// </summary>
    public static readonly System.Guid AdbFastbootGuid = new("F72FE0D4-CBCB-407D-8814-9ED673D0DD6B");
    public const string AdbFastbootGuidString = "{F72FE0D4-CBCB-407D-8814-9ED673D0DD6B}";

    // Serializa todo el aprovisionamiento local del agente que toca cfgmgr32/setupapi.
    private static readonly SemaphoreSlim ProvisionGate = new(1, 1);

    // Si el técnico cancela o falla el intento elevado, no se relanza en cada
    // sesión/refresh: se suprime POR COMANDO (instanceId + Hardware ID primario)
    // durante DeclinedCooldown. Un intento elevado exitoso limpia la marca.
    private static readonly ConcurrentDictionary<string, DateTimeOffset> ElevationDeclined =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The check is strict. A decline stamped at 10:00 still skips the command at 10:09:59 and lets
    /// it through again from 10:10:00.
    /// </summary>
    private static readonly TimeSpan DeclinedCooldown = TimeSpan.FromMinutes(10);

    // Tiempo que un WinUSB con GUID publicado pero sin interfaz activa se considera
    // transitorio antes de reescribirlo.
    internal static readonly TimeSpan InactiveGuidSettle = TimeSpan.FromMilliseconds(2200);

    /// <summary>
    /// The value is Environment.TickCount64 in milliseconds. It is shared across windows, so a
    /// settle started in one window continues in the next. Entries are pruned once the node is no
    /// longer a present virtual node.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> InactiveGuidSince =
        new(StringComparer.OrdinalIgnoreCase);

    internal static void ResetElevationHistoryForTests() => ElevationDeclined.Clear();

    /// <summary>
    /// Omite las acciones que siguen en cooldown tras una cancelación/fallo de UAC,
    /// ejecuta el resto con <paramref name="elevatedExecutor"/> y actualiza el cooldown
    /// según el resultado.
    /// </summary>
    internal static async Task<int> ExecuteWithElevationPolicyAsync(
        IReadOnlyList<ProvisionAction> actions,
        DateTimeOffset now,
        Func<IReadOnlyList<ProvisionAction>, CancellationToken, Task<int>> elevatedExecutor,
        CancellationToken ct)
    {
        var eligible = new List<ProvisionAction>();
        foreach (var action in actions)
        {
            // Invalid IDs are dropped here, so they never reach the elevated process and never get
            // a cooldown stamp.
            if (!IsValidUsbInstanceId(action.InstanceId))
                continue;

            // The same key is used for the check here and for the stamp and clear below.
            var key = BuildDeclineKey(action);
            if (ElevationDeclined.TryGetValue(key, out var declinedAt) &&
                now - declinedAt < DeclinedCooldown)
            {
                continue;
            }
            eligible.Add(action);
        }

        // An empty list means every command is still cooling down. The executor is not called and
        // no UAC prompt appears.
        if (eligible.Count == 0)
        {
            Diag.Note("TechUsbPnp: aprovisionamiento omitido temporalmente tras cancelación/fallo previo de UAC");
            return 0;
        }

        int fixedCount = await elevatedExecutor(eligible, ct).ConfigureAwait(false);

        // -1 = el proceso elevado no encontró candidatos => NO es un rechazo humano
        // y NO se marca el cooldown.
        if (fixedCount < 0)
        {
            foreach (var action in eligible)
                ElevationDeclined.TryRemove(BuildDeclineKey(action), out _);
            return 0;
        }
        // Zero covers a refused prompt, a missing executable, a timeout and any exit code other
        // than 0 and 3, and every eligible command is stamped. Any positive count clears all of
        // them, even if fewer were fixed.
        if (fixedCount == 0)
        {
            foreach (var action in eligible)
                ElevationDeclined[BuildDeclineKey(action)] = now;
        }
        else
        {
            foreach (var action in eligible)
                ElevationDeclined.TryRemove(BuildDeclineKey(action), out _);
        }
        return fixedCount;
    }

    // La marca de denegación UAC se acota a ESTE comando: InstanceId más el
    // Hardware ID primario (el que lidera SPDRP_HARDWAREID), así una cancelación
    // sobre una instancia no envenena otra del mismo serial.
    private static string BuildDeclineKey(ProvisionAction action) =>
        string.IsNullOrWhiteSpace(action.PrimaryHardwareId)
            ? action.InstanceId
            : $"{action.InstanceId}|{action.PrimaryHardwareId}";

    // Precondición fail-fast para los comandos de consola: ventana corta de 1.2 s
    // que termina en cuanto no hay targets presentes.
    public static async Task EnsureReadyBeforeConsoleCommandAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
            return;

        try
        {
            await ProvisionVirtualAdbFastbootAsync(
                    Win32TechUsbPnpBackend.Instance,
                    "consola",
                    window: TimeSpan.FromMilliseconds(1200),
                    pollInterval: TimeSpan.FromMilliseconds(100),
                    ct: ct,
                    exitWhenNoTargets: true)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller. Any other failure only skips provisioning, and the
            // console command still runs.
            throw;
        }
        catch (Exception ex)
        {
            Diag.Note($"TechUsbPnp [consola]: omitido ({ex.Message})");
        }
    }

    /// <summary>
    /// Encola un aprovisionamiento para un eje vhci_ude. Sondeo de hasta 3.2 s
    /// usando setupapi/CfgMgr32 (sin spawn de powershell) para crear/configurar
    /// interfaces ADB/Fastboot.
    ///
    /// Si el agente no corre como administrador, se relanza UNA VEZ con verbo
    /// runas (UAC) el binario propio con <c>--fix-usbip-pnp</c>.
    /// </summary>
    public static void StartProvisionAfterAttach(string busId, int? vhciPort,
        int minTargetCount = 1)
    {
        if (!OperatingSystem.IsWindows())
            return;

        // Mínimo 1: el caller pide cuántos targets esperar antes de cerrar la ventana.
        _ = Task.Run(async () =>
        {
            // The task is never awaited, so errors are only logged here. It runs with
            // CancellationToken.None and may first wait on ProvisionGate behind another window.
            try
            {
                await ProvisionVirtualAdbFastbootAsync(
                        Win32TechUsbPnpBackend.Instance, busId,
                        window: TimeSpan.FromMilliseconds(3200),
                        pollInterval: TimeSpan.FromMilliseconds(150),
                        ct: CancellationToken.None,
                        minTargetCount: Math.Max(1, minTargetCount))
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Diag.Note($"TechUsbPnp [{busId}] (vhci={vhciPort?.ToString() ?? "?"}): omitido ({ex.Message})");
            }
        });
    }

    /// <summary>
    /// Expone los targets ADB/Fastboot virtuales presentes en el agente.
    /// </summary>
    public static IReadOnlyList<VirtualUsbTarget> GetVirtualUsbTargets()
    {
        if (!OperatingSystem.IsWindows())
            return Array.Empty<VirtualUsbTarget>();

        try
        {
            // EnumeratePresentUsbNodes already keeps only virtual nodes. ExtractVirtualUsbTargets
            // checks the ancestry again on the snapshot.
            return ExtractVirtualUsbTargets(Win32TechUsbPnpBackend.Instance.EnumeratePresentUsbNodes());
        }
        catch (Exception ex)
        {
            Diag.Note($"TechUsbPnp.GetVirtualUsbTargets: {ex.Message}");
            return Array.Empty<VirtualUsbTarget>();
        }
    }

    // ---------- Motor del aprovisionamiento (Windows) ----------

    internal static async Task<int> ProvisionVirtualAdbFastbootAsync(
        ITechUsbPnpBackend backend,
        string busId,
        TimeSpan window,
        TimeSpan pollInterval,
        CancellationToken ct,
        bool exitWhenNoTargets = false,
        int minTargetCount = 1,
        TimeSpan? inactiveGuidSettle = null)
    {
        // Serializa todas las invocaciones en proceso para evitar lecturas
        // concurrentes de detalles del dispositivo durante una misma ventana.
        await ProvisionGate.WaitAsync(ct).ConfigureAwait(false);
        // The try starts only after the gate is acquired, so a cancellation inside WaitAsync
        // throws without calling Release. The gate is held for the whole window, so a console
        // command can queue behind a 3.2 s attach window.
        try
        {
            var sw = Stopwatch.StartNew();
            // handled lasts for one window. A node marked handled is not revisited in this window,
            // even if its state changes.
            var handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Driverless settle is 30% of the window, capped at 350 ms and at least 1 ms. So 3200
            // ms gives 350 ms, 1200 ms gives 350 ms and 500 ms gives 150 ms.
            var firstSeenDriverless = new Dictionary<string, TimeSpan>(StringComparer.OrdinalIgnoreCase);
            var totalFixed = 0;

            // Un driverless es un candidato que WinUSB puede reclamar poco después:
            // se difiere mientras Windows siga instalando.
            var driverlessSettleMin = TimeSpan.FromMilliseconds(Math.Min(350, Math.Max(1, window.TotalMilliseconds * 0.3)));
            // With the 1200 ms console window, the 2200 ms default settle is only reached if an
            // earlier window already started the entry.
            var inactiveGuidSettleMin = inactiveGuidSettle ?? InactiveGuidSettle;

            while (true)
            {
                ct.ThrowIfCancellationRequested();

                var nodes = backend.EnumeratePresentUsbNodes();
                var virtualNodes = new List<UsbDevNodeSnapshot>();
                for (var i = 0; i < nodes.Count; i++)
                {
                    if (IsVirtualUsbIpAncestry(nodes[i].Ancestors))
                        virtualNodes.Add(nodes[i]);
                }
                // Entries for nodes that left the virtual tree are dropped, so a replugged node
                // starts its settle time again.
                foreach (var key in InactiveGuidSince.Keys)
                {
                    if (!virtualNodes.Any(n => n.InstanceId.Equals(key, StringComparison.OrdinalIgnoreCase)))
                        InactiveGuidSince.TryRemove(key, out _);
                }

                var actions = new List<ProvisionAction>();
                var anyPendingTarget = false;
                var targetSeenCount = 0;
                // This is computed before the scan. The pass that starts after the window has
                // elapsed is the last one, and it acts on deferred driverless nodes without
                // waiting.
                var isFinalPass = sw.Elapsed >= window;

                foreach (var node in virtualNodes)
                {
                    if (!IsAdbOrFastbootInterface(node.HardwareIds, node.CompatibleIds))
                        continue;

                    // Targets are counted before the handled check, so targets settled in earlier
                    // passes still count toward minTargetCount.
                    targetSeenCount++;
                    if (handled.Contains(node.InstanceId))
                        continue;

                    // Seguridad: nunca meter un InstanceId fuera del formato seguro.
                    if (!IsValidUsbInstanceId(node.InstanceId))
                        continue;

                    if (string.Equals(node.Service, "WinUSB", StringComparison.OrdinalIgnoreCase))
                    {
                        var hasGuid = HasAdbFastbootGuid(node.DeviceInterfaceGuids, node.SingleDeviceInterfaceGuid);
                        if (hasGuid && node.IsAdbInterfaceActive)
                        {
                            // GUID presente e interfaz activa: el driver quedó en buen estado.
                            InactiveGuidSince.TryRemove(node.InstanceId, out _);
                            handled.Add(node.InstanceId);
                            continue;
                        }

                        if (hasGuid && !node.IsAdbInterfaceActive)
                        {
                            // GUID publicado sin interfaz activa: puede ser transitorio
                            // mientras Windows termina la instalación.
                            var now = Environment.TickCount64;
                            var inactiveSince = InactiveGuidSince.GetOrAdd(node.InstanceId, now);
                            // Example: first seen at tick 10000, at 11500 only 1500 ms have
                            // passed, so the node stays pending; from 12200 it proceeds if the
                            // install queue is idle. WaitNoPendingInstallEvents is reached only
                            // after the settle and can block up to 350 ms per node.
                            if (now - inactiveSince < inactiveGuidSettleMin.TotalMilliseconds
                                || !backend.WaitNoPendingInstallEvents(350))
                            {
                                anyPendingTarget = true;
                                continue;
                            }

                            // Sigue sin interfaz activa tras el settle: releer antes de
                            // escribir por si el nodo cambió entretanto.
                            var refreshed = backend.EnumeratePresentUsbNodes().FirstOrDefault(
                                n => n.InstanceId.Equals(node.InstanceId, StringComparison.OrdinalIgnoreCase));
                            // The node vanished, left the virtual tree or published its interface
                            // meanwhile, so there is nothing to write.
                            if (refreshed == null || !IsVirtualUsbIpAncestry(refreshed.Ancestors)
                                || refreshed.IsAdbInterfaceActive)
                            {
                                InactiveGuidSince.TryRemove(node.InstanceId, out _);
                                handled.Add(node.InstanceId);
                                continue;
                            }
                            InactiveGuidSince.TryRemove(node.InstanceId, out _);
                        }

                        // This is reached with no ADB GUID, or with the GUID still inactive after
                        // settle and idle. The merged list keeps the existing GUIDs.
                        handled.Add(node.InstanceId);
                        var mergedGuids = BuildMergedInterfaceGuids(node.DeviceInterfaceGuids, node.SingleDeviceInterfaceGuid);
                        // The first hardware ID feeds only the decline key. An empty string makes
                        // the key the InstanceId alone.
                        actions.Add(new ProvisionAction(
                            ProvisionActionKind.AddInterfaceGuidAndRestart,
                            node.InstanceId,
                            mergedGuids,
                            node.HardwareIds.FirstOrDefault() ?? ""));
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(node.Service))
                    {
                        // A driverless node is deferred one pass on its first sighting, unless the
                        // window is already over.
                        if (!firstSeenDriverless.ContainsKey(node.InstanceId))
                        {
                            firstSeenDriverless[node.InstanceId] = sw.Elapsed;
                            if (!isFinalPass)
                            {
                                anyPendingTarget = true;
                                continue;
                            }
                        }

                        var idle = backend.WaitNoPendingInstallEvents(350);
                        var seen = sw.Elapsed - firstSeenDriverless[node.InstanceId] >= driverlessSettleMin;
                        // On the final pass the node is acted on even if install events are
                        // pending or it was first seen less than driverlessSettleMin ago.
                        if (!isFinalPass && (!idle || !seen))
                        {
                            anyPendingTarget = true;
                            continue;
                        }

                        // Releer, nunca reutilizar resultados añejos: Windows pudo
                        // asignar driver entretanto.
                        var freshNode = backend.EnumeratePresentUsbNodes().FirstOrDefault(
                            n => n.InstanceId.Equals(node.InstanceId, StringComparison.OrdinalIgnoreCase));
                        if (freshNode == null || !IsVirtualUsbIpAncestry(freshNode.Ancestors))
                        {
                            handled.Add(node.InstanceId);
                            continue;
                        }
                        var primaryHardwareId = freshNode.HardwareIds.FirstOrDefault() ?? "";

                        if (string.Equals(freshNode.Service, "WinUSB", StringComparison.OrdinalIgnoreCase))
                        {
                            // WinUSB ya tomó el nodo: completar el GUID sobre el MISMO nodo.
                            if (!HasAdbFastbootGuid(freshNode.DeviceInterfaceGuids, freshNode.SingleDeviceInterfaceGuid))
                            {
                                handled.Add(freshNode.InstanceId);
                                var mergedGuids = BuildMergedInterfaceGuids(freshNode.DeviceInterfaceGuids, freshNode.SingleDeviceInterfaceGuid);
                                actions.Add(new ProvisionAction(
                                    ProvisionActionKind.AddInterfaceGuidAndRestart,
                                    freshNode.InstanceId,
                                    mergedGuids,
                                    primaryHardwareId));
                            }
                            else if (freshNode.IsAdbInterfaceActive)
                            {
                                handled.Add(freshNode.InstanceId);
                            }
                            else
                            {
                                // TryAdd keeps an existing start tick, so this path never resets
                                // the settle time.
                                InactiveGuidSince.TryAdd(freshNode.InstanceId, Environment.TickCount64);
                                anyPendingTarget = true;
                            }
                            continue;
                        }
                        // Another driver claimed the node, so it is left alone.
                        if (!string.IsNullOrWhiteSpace(freshNode.Service))
                        {
                            handled.Add(freshNode.InstanceId);
                            continue;
                        }

                        handled.Add(freshNode.InstanceId);
                        var driverlessGuids = BuildMergedInterfaceGuids(freshNode.DeviceInterfaceGuids, freshNode.SingleDeviceInterfaceGuid);
                        actions.Add(new ProvisionAction(
                            ProvisionActionKind.InstallWinUsbWithGuid,
                            freshNode.InstanceId,
                            driverlessGuids,
                            primaryHardwareId));
                        continue;
                    }

                    // Un Service no vacío que no es WinUSB también cuenta como
                    // handled para que el bucle de espera no quede colgado.
                    handled.Add(node.InstanceId);
                }

                if (actions.Count > 0)
                {
                    var fixedNow = await backend.ApplyActionsAsync(actions, ct).ConfigureAwait(false);
                    totalFixed += fixedNow;
                    if (fixedNow > 0)
                        Diag.Note($"TechUsbPnp [{busId}]: {fixedNow} interfaz(es) ADB/Fastboot virtual(es) aprovisionadas con GUID ADB");
                }

                // Driverless virtual nodes that are not ADB/Fastboot are never added to handled.
                // Any one of them keeps this true, and the loop then runs until the window ends.
                var hasDeferredDriverless = virtualNodes.Any(n =>
                    string.IsNullOrWhiteSpace(n.Service) && !handled.Contains(n.InstanceId));
                var sawRequiredTargets = targetSeenCount >= Math.Max(1, minTargetCount);
                if (isFinalPass || (exitWhenNoTargets && targetSeenCount == 0 && !hasDeferredDriverless) ||
                    (sawRequiredTargets && !anyPendingTarget && !hasDeferredDriverless))
                {
                    break;
                }

                var remaining = window - sw.Elapsed;
                // The last sleep is clipped. With window 3200 ms, elapsed 3100 ms and poll 150 ms
                // it sleeps 100 ms, and the next pass is the final one.
                var delay = remaining < pollInterval ? remaining : pollInterval;
                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay, ct).ConfigureAwait(false);
            }

            return totalFixed;
        }
        finally
        {
            ProvisionGate.Release();
        }
    }

    internal enum ProvisionActionKind
    {
        /// <summary>
        /// The node already runs WinUSB. Only DeviceInterfaceGUIDs is rewritten and the node
        /// restarted, and the driver stays.
        /// </summary>
        AddInterfaceGuidAndRestart,
        /// <summary>
        /// Instala el winusb.inf de la bandeja de Windows con la lista de GUIDs
        /// ADB/Fastboot y reinicia el nodo hijo.
        /// </summary>
        InstallWinUsbWithGuid
    }

    /// <summary>
    /// TargetInterfaceGuids is the full list written to DeviceInterfaceGUIDs, not just the added
    /// GUID. PrimaryHardwareId only shapes the decline key.
    /// </summary>
    internal sealed record ProvisionAction(
        ProvisionActionKind Kind,
        string InstanceId,
        string[] TargetInterfaceGuids,
        string PrimaryHardwareId = "");

    // ---------- Detección de targets virtuales ADB/Fastboot ----------

    /// <summary>
    /// Target virtual ADB/Fastboot presente en el agente (detectado a través
    /// del vhci_ude).
    /// </summary>
    public sealed record VirtualUsbTarget(
        string Vid,
        string Pid,
        string? Serial,
        bool HasAdb,
        bool HasFastboot);

    /// <summary>
    /// Ancestors are ordered from the immediate parent upward, and ExtractVirtualUsbTargets reads
    /// index 0 as the parent.
    /// </summary>
    internal sealed record AncestorInfo(string InstanceId, string Service, IReadOnlyList<string> HardwareIds);

    /// <summary>
    /// IsAdbInterfaceActive defaults to true. A snapshot built without it counts as healthy once it
    /// runs WinUSB with the ADB GUID.
    /// </summary>
    internal sealed record UsbDevNodeSnapshot(
        string InstanceId,
        string Service,
        IReadOnlyList<string> HardwareIds,
        IReadOnlyList<string> CompatibleIds,
        IReadOnlyList<string> DeviceInterfaceGuids,
        string? SingleDeviceInterfaceGuid,
        IReadOnlyList<AncestorInfo> Ancestors,
        // True si el nodo ya publica una interfaz del GUID ADB/Fastboot.
        bool IsAdbInterfaceActive = true);
}
