using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using TorvaLin.Shared;

namespace TorvaLin.Agent.Customer.Evteza;

/// <summary>Instala WinUSB (winusb.inf + nulldrv null + preinstall) vía SetupAPI en el PC.</summary>
internal sealed partial class Win32EvtezaBackend : IEvtezaBackend
{
    /// <summary>
    /// Binds the system WinUSB driver to the device and stamps the agent's interface GUID on it. A
    /// devnode that disappears after the driver is in place is not an error: the result then
    /// carries restored: true, and the driver takes effect on reconnect. Throws when the device
    /// identity changed or the interface never appears while the node stays present.
    /// </summary>
    private EvtezaBindResult BindWinUsbCore(string instanceId, string expectedVid, string expectedPid, CancellationToken ct)
    {
        var hInfo = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        if (hInfo == InvalidHandleValue)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "SetupDiCreateDeviceInfoList failed.");

        // Declared outside the try so the values survive after the info list is destroyed; the
        // install steps below still need them.
        bool fleeting, service;
        string? originalService, originalForState;
        string[]? prevGuids;
        try
        {
            var data = SP_DEVINFO_DATA.Create();
            if (!SetupDiOpenDeviceInfoW(hInfo, instanceId, IntPtr.Zero, 0, ref data))
                throw new Win32Exception(Marshal.GetLastWin32Error(),
                    $"Device '{instanceId}' is no longer present.");

            ValidateVidPid(instanceId, expectedVid, expectedPid);

            // Los dispositivos fugaces tienen el ciclo más corto: hay que instalar rápido.
            var expectedKind = UsbModes.Detect(expectedVid, expectedPid, null).Kind;
            fleeting = UsbModes.IsFleeting(expectedKind);
            service = UsbModes.IsService(expectedKind);

            originalService = GetDeviceRegistryString(hInfo, ref data, SPDRP_SERVICE);
            if (string.IsNullOrEmpty(originalService))
            {
                // PnP todavía no escogió driver: espera a que terminen las instalaciones pendientes y vuelve a leer.
                CMP_WaitNoPendingInstallEvents((uint)(fleeting ? 30 : service ? 120 : 2500));
                originalService = GetDeviceRegistryString(hInfo, ref data, SPDRP_SERVICE);
            }

            prevGuids = ReadDeviceInterfaceGuids(hInfo, ref data);

            // VBoxUSB is never recorded as the service to restore, so restore cannot put it back.
            // RestoreDriverCore applies the same mapping to its own input.
            originalForState = string.Equals(originalService, "VBoxUSB",
                StringComparison.OrdinalIgnoreCase) ? null : originalService;

            if (string.Equals(originalService, "WinUSB", StringComparison.OrdinalIgnoreCase))
            {
                // Sesión anterior sin cerrar: ya está en WinUSB con nuestro GUID, no reiniciar el nodo.
                if (prevGuids is { Length: > 0 } && prevGuids.Any(g => Guid.TryParse(g, out var parsed) && parsed == PandaInterfaceGuid)
                    && TryFindDeviceInterfacePath(instanceId, [PandaInterfaceGuid]) is not null)
                {
                    var origState = originalForState;
                    var state = prevGuids!;
                    NormalizeOriginalState(ref origState, ref state);
                    Diag.Note($"evteza: {instanceId} ya usa WinUSB con GUID existente (resto de una sesión anterior)");
                    // The first flag is true only on the paths where WinUSB was already the
                    // service before binding.
                    return new EvtezaBindResult(true, origState, state, true);
                }

                // Ya en WinUSB (p. ej. reanudación) ⇒ solo restaurar el GUID.
                WriteDeviceInterfaceGuids(hInfo, ref data, [PandaInterfaceGuidString]);
                // The restart is needed for the newly written GUID to produce an interface.
                RestartDeviceNode(hInfo, ref data);
                if (!TryWaitForWinUsbInterface(instanceId, [PandaInterfaceGuid], 3500, ct))
                {
                    // If the node vanished during the restart, the GUID is already written, so
                    // this counts as success rather than a failure.
                    if (!IsDeviceNodePresent(instanceId))
                    {
                        Diag.Note($"evteza: GUID preasociado a {instanceId} tras desconexión fugaz");
                        return new EvtezaBindResult(true, originalForState, prevGuids, addedInterfaceGuids: true, restored: true);
                    }
                    throw new InvalidOperationException(
                        $"La interfaz WinUSB de {instanceId} no quedó lista tras reiniciar el nodo.");
                }
                Diag.Note($"evteza: GUID agregado a dispositivo WinUSB {instanceId}");
                return new EvtezaBindResult(true, originalForState, prevGuids, addedInterfaceGuids: true);
            }
        }
        finally
        {
            // The list is released before installing because every later step opens its own list
            // on the instance id.
            SetupDiDestroyDeviceInfoList(hInfo);
        }

        // iPhone/iPod con varias configuraciones: se asocia por el camino compuesto.
        if (string.Equals(expectedVid, "05ac", StringComparison.OrdinalIgnoreCase)
            && TryFindAppleMultiConfig(instanceId, out var appleSelected, out var appleTotal))
        {
            return BindAppleCompositeWinUsb(instanceId,
                appleSelected, appleTotal, originalForState, prevGuids, ct);
        }

        var needReboot = false;

        // Paso 1: driver nulo para limpiar el driver original antes de instalar.
        if (!string.IsNullOrEmpty(originalService))
        {
            TrySetNullDriver(instanceId, fleeting, out needReboot);
            Thread.Sleep(fleeting ? 25 : service ? 80 : 250);
        }

        // Paso 2: winusb.inf usando el driver de sistema (como Zadig / UsbDk).
        var winUsbInf = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "INF", "winusb.inf");

        // One retry, after letting pending installs settle (50 ms fleeting, 1000 ms otherwise)
        // plus a short sleep.
        var ok = InstallInboxWinUsbDriver(instanceId, winUsbInf, out var installReboot,
            out var restartedForGuid);
        if (!ok)
        {
            CMP_WaitNoPendingInstallEvents((uint)(fleeting ? 50 : 1000));
            Thread.Sleep(fleeting ? 40 : 300);
            ok = InstallInboxWinUsbDriver(instanceId, winUsbInf, out installReboot,
                out restartedForGuid);
        }

        if (!ok)
        {
            // Puts back the previous GUIDs, deleting the value if there were none. The default
            // driver is reinstalled only while the node is still present.
            TryRestoreInterfaceGuids(instanceId, prevGuids, deleteIfNull: true);
            if (IsDeviceNodePresent(instanceId))
                TryReinstallDefaultDriver(instanceId);
            throw new InvalidOperationException($"No se pudo asociar WinUSB a {instanceId}.");
        }

        if (!IsDeviceNodePresent(instanceId))
        {
            // Preinstalado pero el devnode ya se desconectó: el driver queda listo al reconectar.
            Diag.Note($"evteza: WinUSB preinstalado en {instanceId} tras desconexión fugaz; quedará listo al reconectar (anterior: {originalService ?? "ninguno"})");
            return new EvtezaBindResult(false, originalForState, prevGuids, addedInterfaceGuids: true, restored: true);
        }

        // Any pending reboot or GUID rewrite means the interface will not appear without a node
        // restart.
        var needCycle = needReboot | installReboot | restartedForGuid;

        // Sin reinicio pendiente la interfaz puede aparecer ya al instalar.
        var waitMs = fleeting ? 450 : 1400;
        // Short-circuits: when a cycle is needed, no time is spent waiting here.
        var winUsbReady = !needCycle && TryWaitForWinUsbInterface(instanceId, [PandaInterfaceGuid],
            waitMs, ct);

        if (!winUsbReady && !IsDeviceNodePresent(instanceId))
        {
            Diag.Note($"evteza: WinUSB conservado en {instanceId} (se desconectó tras instalar; anterior: {originalService ?? "ninguno"})");
            return new EvtezaBindResult(false, originalForState, prevGuids, addedInterfaceGuids: true, restored: true);
        }

        // PnP a veces sobreescribe el servicio: reintenta el install antes de reiniciar el nodo.
        if (!winUsbReady)
        {
            // A service other than WinUSB here means the install was overridden. Null driver and
            // install are repeated once, and nr replaces the earlier reboot flag.
            var curService = ReadCurrentService(instanceId);
            if (IsDeviceNodePresent(instanceId)
                && !string.Equals(curService, "WinUSB", StringComparison.OrdinalIgnoreCase))
            {
                Diag.Note($"evteza: PnP sobreescribió servicio ({curService ?? "ninguno"}) en {instanceId}, reintentando WinUSB");
                CMP_WaitNoPendingInstallEvents((uint)(fleeting ? 50 : 1200));
                TrySetNullDriver(instanceId, fleeting, out var nr);
                Thread.Sleep(fleeting ? 25 : 250);
                if (InstallInboxWinUsbDriver(instanceId, winUsbInf, out installReboot, out restartedForGuid))
                {
                    if (!IsDeviceNodePresent(instanceId))
                    {
                        Diag.Note($"evteza: WinUSB conservado en {instanceId} tras reintento fugaz (anterior: {originalService ?? "ninguno"})");
                        return new EvtezaBindResult(false, originalForState, prevGuids, addedInterfaceGuids: true, restored: true);
                    }
                    needCycle = nr || installReboot || restartedForGuid;
                    winUsbReady = !needCycle && TryWaitForWinUsbInterface(instanceId, [PandaInterfaceGuid],
                        fleeting ? 450 : 1400, ct);
                }
            }
        }

        // Node restart, then a wait of 500 ms for fleeting kinds or 1500 ms otherwise.
        if (!winUsbReady && IsDeviceNodePresent(instanceId))
        {
            RestartDeviceNodeByInstanceId(instanceId);
            var afterCycleMs = fleeting ? 500 : 1500;
            winUsbReady = TryWaitForWinUsbInterface(instanceId, [PandaInterfaceGuid], afterCycleMs, ct);
        }

        if (!winUsbReady && !IsDeviceNodePresent(instanceId))
        {
            // El dispositivo se desconectó durante el reinicio del nodo: el driver WinUSB
            // ya quedó preinstalado y se usará al reconectar.
            Diag.Note($"evteza: WinUSB conservado en {instanceId} (se desconectó durante el reinicio del nodo)");
            return new EvtezaBindResult(false, originalForState, prevGuids, addedInterfaceGuids: true, restored: true);
        }

        // Nodo aún enumerado pero la interfaz no respondió: reciclar el puerto una vez.
        if (!winUsbReady && !fleeting && IsDeviceNodePresent(instanceId))
        {
            Diag.Note($"evteza: interfaz WinUSB no respondió tras RestartDeviceNode (needCycle={needCycle}), reciclando puerto {instanceId}");
            try { UsbPort.Reconnect(instanceId); }
            catch (Exception ex) { Diag.Note($"evteza: UsbPort.Reconnect falló en {instanceId}: {ex.Message}"); }
            winUsbReady = TryWaitForWinUsbInterface(instanceId, [PandaInterfaceGuid], 2500, ct,
                allowTemporaryAbsence: true);
        }

        if (!winUsbReady)
        {
            if (!IsDeviceNodePresent(instanceId))
            {
                Diag.Note($"evteza: WinUSB conservado en {instanceId} tras desconexión");
                return new EvtezaBindResult(false, originalForState, prevGuids, addedInterfaceGuids: true, restored: true);
            }

            var curService = ReadCurrentService(instanceId);
            Diag.Note($"evteza: interfaz WinUSB ausente tras asociar {instanceId} (servicio actual: {curService ?? "ninguno"}, anterior: {originalService ?? "ninguno"})");
            throw new InvalidOperationException(
                $"La interfaz WinUSB de {instanceId} no quedó lista (servicio actual: {curService ?? "ninguno"}).");
        }

        Diag.Note($"evteza: WinUSB asociado a {instanceId} (anterior: {originalService ?? "ninguno"})");

        // Fresh bind: the first flag is false because WinUSB was not the service before.
        return new EvtezaBindResult(false, originalForState, prevGuids, addedInterfaceGuids: true);
    }

    /// <summary>
    /// Throws only on a real mismatch. Blank expectations or an id without a VID_/PID_ pair pass
    /// silently. Comparison ignores case, e.g. "USB\VID_1234&amp;PID_ABCD\X" matches 1234/abcd.
    /// </summary>
    private static void ValidateVidPid(string instanceId, string expectedVid, string expectedPid)
    {
        if (string.IsNullOrWhiteSpace(expectedVid) || string.IsNullOrWhiteSpace(expectedPid))
            return;
        var m = Regex.Match(instanceId, @"VID_([0-9A-Fa-f]{4})&PID_([0-9A-Fa-f]{4})");
        if (!m.Success)
            return;
        if (!m.Groups[1].Value.Equals(expectedVid, StringComparison.OrdinalIgnoreCase)
            || !m.Groups[2].Value.Equals(expectedPid, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"El dispositivo en {instanceId} cambió (esperado {expectedVid}:{expectedPid}).");
        }
    }

    /// <summary>
    /// Instala el driver nulo en el nodo (vacía el servicio).
    /// Devuelve false si no se pudo tras dos intentos.
    /// </summary>
    private static bool TrySetNullDriver(string instanceId, bool isFleeting, out bool needReboot)
    {
        // At most two attempts. Create or open failures return false at once, and only a failed
        // install is retried. needReboot reflects the last install call.
        const uint DIIDFLAG_INSTALLNULLDRIVER = 4;
        needReboot = false;
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            var hInfo = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
            if (hInfo == InvalidHandleValue)
            {
                Diag.Note($"evteza: SetNullDriver intento {attempt} create err=0x{Marshal.GetLastWin32Error():X8} en {instanceId}");
                return false;
            }
            try
            {
                var data = SP_DEVINFO_DATA.Create();
                if (!SetupDiOpenDeviceInfoW(hInfo, instanceId, IntPtr.Zero, 0, ref data))
                {
                    Diag.Note($"evteza: SetNullDriver intento {attempt} open err=0x{Marshal.GetLastWin32Error():X8} en {instanceId}");
                    return false;
                }
                if (DiInstallDevice(IntPtr.Zero, hInfo, ref data, IntPtr.Zero, DIIDFLAG_INSTALLNULLDRIVER, out needReboot))
                    return true;

                Diag.Note($"evteza: SetNullDriver intento {attempt} err=0x{Marshal.GetLastWin32Error():X8} en {instanceId}");
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(hInfo);
            }

            // Between attempts: wait for pending installs (80 ms fleeting, 800 ms otherwise), then
            // sleep 50 or 200 ms.
            if (attempt == 1)
            {
                CMP_WaitNoPendingInstallEvents((uint)(isFleeting ? 80 : 800));
                Thread.Sleep(isFleeting ? 50 : 200);
            }
        }

        return false;
    }

    /// <summary>
    /// Instala el WinUSB de sistema (winusb.inf) en el nodo, como Zadig/UsbDk.
    /// </summary>
    private static bool InstallInboxWinUsbDriver(string instanceId, string winUsbInf,
        out bool installReboot, out bool restartedForGuid)
    {
        const uint DI_QUIETINSTALL = 0x00800000;
        installReboot = false;
        restartedForGuid = false;
        // Lista global primero y, si no hay candidato, lista por nodo.
        var hInstall = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        if (hInstall == InvalidHandleValue)
        {
            Diag.Note($"evteza: SetupDiCreateDeviceInfoList(install) err=0x{Marshal.GetLastWin32Error():X8}");
            return false;
        }

        var globalState = false;
        var perDeviceState = false;
        var perDeviceEnumerated = false;
        var devInstall = SP_DEVINFO_DATA.Create();
        try
        {
            var globalParams = SP_DEVINSTALL_PARAMS_W.Create();
            if (!SetupDiGetDeviceInstallParamsW(hInstall, IntPtr.Zero, ref globalParams))
                globalParams = SP_DEVINSTALL_PARAMS_W.Create();

            // DI_ENUMSINGLEINF with DriverPath limits the search to winusb.inf alone. The FlagsEx
            // bit lets drivers marked as excluded still be listed.
            globalParams.Flags |= DI_QUIETINSTALL | DI_ENUMSINGLEINF;
            globalParams.FlagsEx |= DI_FLAGSEX_ALLOWEXCLUDEDDRVS;
            globalParams.DriverPath = winUsbInf;
            if (!SetupDiSetDeviceInstallParamsW(hInstall, IntPtr.Zero, ref globalParams))
            {
                Diag.Note($"evteza: SetupDiSetDeviceInstallParamsW(global) err=0x{Marshal.GetLastWin32Error():X8}");
                return false;
            }

            if (!SetupDiBuildDriverInfoList(hInstall, IntPtr.Zero, SPDIT_CLASSDRIVER))
            {
                Diag.Note($"evteza: SetupDiBuildDriverInfoList(global winusb.inf) err=0x{Marshal.GetLastWin32Error():X8}");
                return false;
            }
            globalState = true;

            if (!SetupDiOpenDeviceInfoW(hInstall, instanceId, IntPtr.Zero, DIOD_INHERIT_CLASSDRVS, ref devInstall))
            {
                Diag.Note($"evteza: SetupDiOpenDeviceInfoW(install) err=0x{Marshal.GetLastWin32Error():X8} en {instanceId}");
                return false;
            }
            perDeviceState = true;

            // Escribir el GUID en el registro del devnode antes de instalar.
            try
            {
                // A failure to write the GUID aborts before any driver is installed.
                WriteDeviceInterfaceGuids(hInstall, ref devInstall, [PandaInterfaceGuidString]);
            }
            catch (Exception ex)
            {
                Diag.Note($"evteza: WriteDeviceInterfaceGuids(pre) falló en {instanceId}: {ex.Message}");
                return false;
            }

            // The per-device list is built only when the global list yields no candidate.
            if (!TryPickWinUsbDriver(hInstall, ref devInstall, out var winUsbDriver))
            {
                var deviceParams = SP_DEVINSTALL_PARAMS_W.Create();
                if (!SetupDiGetDeviceInstallParamsW(hInstall, ref devInstall, ref deviceParams))
                    deviceParams = SP_DEVINSTALL_PARAMS_W.Create();

                deviceParams.Flags |= DI_QUIETINSTALL | DI_ENUMSINGLEINF;
                deviceParams.FlagsEx |= DI_FLAGSEX_ALLOWEXCLUDEDDRVS;
                deviceParams.DriverPath = winUsbInf;
                if (!SetupDiSetDeviceInstallParamsW(hInstall, ref devInstall, ref deviceParams))
                {
                    Diag.Note($"evteza: SetupDiSetDeviceInstallParamsW(dev) err=0x{Marshal.GetLastWin32Error():X8}");
                    return false;
                }

                if (!SetupDiBuildDriverInfoList(hInstall, ref devInstall, SPDIT_CLASSDRIVER))
                {
                    Diag.Note($"evteza: SetupDiBuildDriverInfoList(dev class) err=0x{Marshal.GetLastWin32Error():X8}");
                    return false;
                }
                perDeviceEnumerated = true;

                if (!TryPickWinUsbDriver(hInstall, ref devInstall, out winUsbDriver))
                {
                    Diag.Note("evteza: winusb.inf no devolvió ningún candidato en SPDIT_CLASSDRIVER");
                    return false;
                }
            }

            // A failed selection is only logged; the install below still passes the driver
            // explicitly.
            if (!SetupDiSetSelectedDriverW(hInstall, ref devInstall, ref winUsbDriver))
                Diag.Note($"evteza: SetupDiSetSelectedDriverW('{winUsbDriver.Description}') err=0x{Marshal.GetLastWin32Error():X8}");

            if (!DiInstallDevice(IntPtr.Zero, hInstall, ref devInstall, ref winUsbDriver,
                    0, out installReboot))
            {
                Diag.Note($"evteza: DiInstallDevice('{winUsbDriver.Description}') err=0x{Marshal.GetLastWin32Error():X8}");
                return false;
            }
            Diag.Note($"evteza: DiInstallDevice ok (driver='{winUsbDriver.Description}', needReboot={installReboot})");
        }
        finally
        {
            // Each driver list is destroyed only if it was actually built, the per-device one also
            // needing an opened device.
            if (perDeviceEnumerated && perDeviceState)
                SetupDiDestroyDriverInfoList(hInstall, ref devInstall, SPDIT_CLASSDRIVER);
            if (globalState)
                SetupDiDestroyDriverInfoList(hInstall, IntPtr.Zero, SPDIT_CLASSDRIVER);
            SetupDiDestroyDeviceInfoList(hInstall);
        }

        // Runs only after a successful install. Any failure here is logged and the method still
        // returns true.
        var verify = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        if (verify != InvalidHandleValue)
        {
            try
            {
                var vData = SP_DEVINFO_DATA.Create();
                if (SetupDiOpenDeviceInfoW(verify, instanceId, IntPtr.Zero, 0, ref vData))
                {
                    var guids = ReadDeviceInterfaceGuids(verify, ref vData);
                    // Si la instalación dejó la clave sin el GUID del agente, volver a escribirlo.
                    if (guids == null
                        || !guids.Any(g => Guid.TryParse(g, out var parsed) && parsed == PandaInterfaceGuid))
                    {
                        WriteDeviceInterfaceGuids(verify, ref vData, [PandaInterfaceGuidString]);
                        // Tells the caller a node restart is needed for the rewritten GUID to take
                        // effect.
                        restartedForGuid = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Diag.Note($"evteza: verificación DeviceInterfaceGUIDs falló en {instanceId}: {ex.Message}");
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(verify);
            }
        }

        return true;
    }

    /// <summary>
    /// Prefers the first candidate whose description contains "WinUsb" and otherwise keeps the
    /// first one listed. Returns false only when the list is empty; enumeration ends at the first
    /// failing index.
    /// </summary>
    private static bool TryPickWinUsbDriver(IntPtr hInstall, ref SP_DEVINFO_DATA devInstall,
        out SP_DRVINFO_DATA_V2_W selected)
    {
        selected = default;
        var have = false;
        for (uint i = 0;; i++)
        {
            var drv = SP_DRVINFO_DATA_V2_W.Create();
            if (!SetupDiEnumDriverInfoW(hInstall, ref devInstall, SPDIT_CLASSDRIVER, i, ref drv))
                break;
            if (!have) { selected = drv; have = true; }
            if (drv.Description.Contains("WinUsb", StringComparison.OrdinalIgnoreCase))
            {
                selected = drv;
                have = true;
                break;
            }
        }
        return have;
    }

    private static string? ReadCurrentService(string instanceId)
    {
        var h = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        if (h == InvalidHandleValue) return null;
        try
        {
            var d = SP_DEVINFO_DATA.Create();
            return SetupDiOpenDeviceInfoW(h, instanceId, IntPtr.Zero, 0, ref d)
                ? GetDeviceRegistryString(h, ref d, SPDRP_SERVICE)
                : null;
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(h);
        }
    }

    private static void RestartDeviceNodeByInstanceId(string instanceId)
    {
        var h = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        if (h == InvalidHandleValue) return;
        try
        {
            var d = SP_DEVINFO_DATA.Create();
            if (SetupDiOpenDeviceInfoW(h, instanceId, IntPtr.Zero, 0, ref d))
                RestartDeviceNode(h, ref d);
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(h);
        }
    }

    private static void TryRestoreInterfaceGuids(string instanceId, string[]? prevGuids, bool deleteIfNull)
    {
        var h = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        if (h == InvalidHandleValue) return;
        try
        {
            var d = SP_DEVINFO_DATA.Create();
            if (SetupDiOpenDeviceInfoW(h, instanceId, IntPtr.Zero, 0, ref d))
                RestoreInterfaceGuids(h, ref d, prevGuids, deleteIfNull);
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(h);
        }
    }

    private static void TryReinstallDefaultDriver(string instanceId)
    {
        var h = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        if (h == InvalidHandleValue) return;
        try
        {
            var d = SP_DEVINFO_DATA.Create();
            if (SetupDiOpenDeviceInfoW(h, instanceId, IntPtr.Zero, 0, ref d))
                DiInstallDevice(IntPtr.Zero, h, ref d, IntPtr.Zero, 0, out _);
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(h);
        }
    }

    private static bool IsDeviceNodePresent(string instanceId)
    {
        if (string.IsNullOrWhiteSpace(instanceId))
            return false;
        // Flag 0 locates only devnodes that are currently present, so a disconnected phantom node
        // counts as absent. A blank id returns false without calling.
        return CM_Locate_DevNodeW(out _, instanceId, 0) == CR_SUCCESS;
    }

    /// <summary>
    /// Restores the original driver. Leaves nodes whose service is not WinUSB, VBoxUSB or (after a
    /// composite restore) usbccgp untouched.
    /// </summary>
    private static void RestoreDriverCore(string instanceId, string? originalService, string[]? previousInterfaceGuids,
        bool addedInterfaceGuids, CancellationToken ct)
    {
        var restoreTo = string.Equals(originalService, "VBoxUSB", StringComparison.OrdinalIgnoreCase)
            ? null
            : originalService;
        var nodePresent = IsDeviceNodePresent(instanceId);
        // Los dispositivos compuestos restauran hijos y configuración por su cuenta.
        var compositeRestored = RestoreCompositeChildrenAndConfigIfNeeded(instanceId, restoreTo,
            nodePresent, ct, out var compositeHandled);
        // Composite devices are fully handled there, including disconnected ones.
        if (compositeHandled)
            return;

        bool needReboot;
        var h = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        if (h == InvalidHandleValue)
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"SetupDiCreateDeviceInfoList falló al restaurar {instanceId}.");
        try
        {
            var data = SP_DEVINFO_DATA.Create();
            if (!SetupDiOpenDeviceInfoW(h, instanceId, IntPtr.Zero, 0, ref data))
                return;

            if (addedInterfaceGuids)
                RestoreInterfaceGuids(h, ref data, previousInterfaceGuids, deleteIfNull: true);

            var currentService = GetDeviceRegistryString(h, ref data, SPDRP_SERVICE);
            var hasWinUsbDriver = string.Equals(currentService, "WinUSB", StringComparison.OrdinalIgnoreCase);
            var hasVBoxUsbDriver = string.Equals(currentService, "VBoxUSB", StringComparison.OrdinalIgnoreCase);
            var hasUsbCcgpDriver = compositeRestored
                && string.Equals(currentService, "usbccgp", StringComparison.OrdinalIgnoreCase);
            if (!hasWinUsbDriver && !hasVBoxUsbDriver && !hasUsbCcgpDriver)
                return;

            // The original was already WinUSB. Only the GUID change needs applying, which takes a
            // restart while the node is present.
            if (hasWinUsbDriver && string.Equals(restoreTo, "WinUSB", StringComparison.OrdinalIgnoreCase))
            {
                if (addedInterfaceGuids && nodePresent)
                    RestartDeviceNode(h, ref data);
                return;
            }

            // A failure to uninstall the disconnected node throws instead of falling through to
            // the install path.
            if (!nodePresent)
            {
                // El dispositivo ya no está: desinstalar el nodo para que el original se instale limpio al reconectar.
                if (DiUninstallDevice(IntPtr.Zero, h, ref data, 0, out var uninstallReboot))
                {
                    Diag.Note($"evteza: nodo desconectado limpiado para restaurar driver OEM en {instanceId}");
                    return;
                }
                var uninstallErr = Marshal.GetLastWin32Error();
                Diag.Note($"evteza: DiUninstallDevice(fantasma) err=0x{uninstallErr:X8} en {instanceId}");
                throw new Win32Exception(uninstallErr, $"No se pudo limpiar el nodo desconectado {instanceId}.");
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(h);
        }

        ct.ThrowIfCancellationRequested();

        // The null driver clears WinUSB. The install with no driver selected then lets Windows
        // choose the best match.
        TrySetNullDriver(instanceId, isFleeting: false, out var nullReboot);
        Thread.Sleep(250);

        var h2 = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        if (h2 == InvalidHandleValue)
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"SetupDiCreateDeviceInfoList falló al restaurar {instanceId}.");
        try
        {
            var data2 = SP_DEVINFO_DATA.Create();
            if (!SetupDiOpenDeviceInfoW(h2, instanceId, IntPtr.Zero, 0, ref data2))
                return;

            if (!IsDeviceNodePresent(instanceId))
            {
                DiUninstallDevice(IntPtr.Zero, h2, ref data2, 0, out _);
                return;
            }

            needReboot = false;
            if (!DiInstallDevice(IntPtr.Zero, h2, ref data2, IntPtr.Zero, 0, out needReboot))
            {
                var installErr = Marshal.GetLastWin32Error();
                // ERROR_NO_DRIVER_SELECTED is expected when no better driver exists and is not
                // logged.
                if (installErr != ERROR_NO_DRIVER_SELECTED)
                    Diag.Note($"evteza: DiInstallDevice(default) err=0x{installErr:X8} al restaurar {instanceId}");
            }
            if (nullReboot | needReboot)
                RestartDeviceNode(h2, ref data2);

            var restored = GetDeviceRegistryString(h2, ref data2, SPDRP_SERVICE);
            // Only when the original service was known: the parent is re-enumerated first, then
            // the node with installation retried. With no known original, an empty service is left
            // as is.
            if (string.IsNullOrEmpty(restored) && !string.IsNullOrEmpty(restoreTo))
            {
                const uint CM_REENUMERATE_NORMAL = 0;
                const uint CM_REENUMERATE_RETRY_INSTALLATION = 2;
                // Disparar re-enumeración para que se ofrezca de nuevo el driver original
                if (CM_Get_Parent(out var parent, data2.DevInst, 0) == CR_SUCCESS)
                    CM_Reenumerate_DevNode(parent, CM_REENUMERATE_NORMAL);
                CM_Reenumerate_DevNode(data2.DevInst, CM_REENUMERATE_RETRY_INSTALLATION);
                restored = GetDeviceRegistryString(h2, ref data2, SPDRP_SERVICE);
            }
            Diag.Note($"evteza: driver restaurado en {instanceId} (actual: {restored ?? "re-enumerando"})");

            // Still WinUSB while the original was another service throws, so the caller sees the
            // restore as failed.
            if (string.Equals(restored, "WinUSB", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(restoreTo)
                && !string.Equals(restoreTo, "WinUSB", StringComparison.OrdinalIgnoreCase)
                && IsDeviceNodePresent(instanceId))
                throw new IOException($"El driver de {instanceId} sigue siendo WinUSB (el original era {restoreTo}).");
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(h2);
        }
    }

    /// <summary>
    /// Restores every present device under the USB enumerator still bound to VBoxUSB. Ids are
    /// collected first and the list destroyed before any restore opens its own.
    /// </summary>
    internal static void RestoreOrphanedVBoxUsbDevices()
    {
        if (!OperatingSystem.IsWindows())
            return;

        var orphanIds = new List<string>();
        var hDevInfo = SetupDiGetClassDevsW(IntPtr.Zero, "USB", IntPtr.Zero,
            DIGCF_PRESENT | DIGCF_ALLCLASSES);
        if (hDevInfo != InvalidHandleValue)
        {
            try
            {
                var devInfo = SP_DEVINFO_DATA.Create();
                for (uint i = 0; SetupDiEnumDeviceInfo(hDevInfo, i, ref devInfo); i++)
                {
                    if (string.Equals(GetDeviceRegistryString(hDevInfo, ref devInfo, SPDRP_SERVICE),
                            "VBoxUSB", StringComparison.OrdinalIgnoreCase))
                    {
                        var instanceId = GetDeviceInstanceId(hDevInfo, ref devInfo);
                        if (!string.IsNullOrEmpty(instanceId))
                            orphanIds.Add(instanceId);
                    }
                }
            }
            catch (Exception ex)
            {
                Diag.Note("evteza: error enumerando VBoxUSB huérfanos: " + ex.Message);
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(hDevInfo);
            }
        }

        foreach (var id in orphanIds)
        {
            try
            {
                Diag.Note($"evteza: restaurando devnode huérfano VBoxUSB {id}");
                // With no original service, restoreTo is null, so no re-enumeration is forced.
                // Each failure is logged so the remaining devices are still processed.
                RestoreDriverCore(id, null, null, false, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Diag.Note($"evteza: error restaurando VBoxUSB huérfano {id}: {ex.Message}");
            }
        }
    }

    private static void RestartDeviceNode(IntPtr hDevInfo, ref SP_DEVINFO_DATA devInfo)
    {
        const uint DICS_PROPCHANGE = 3;
        const uint DICS_FLAG_GLOBAL = 1;
        // cbSize 8 is the size of SP_CLASSINSTALL_HEADER, two 32-bit fields. DICS_PROPCHANGE with
        // global scope stops and restarts the device.
        var pcp = new SP_PROPCHANGE_PARAMS
        {
            ClassInstallHeader = new SP_CLASSINSTALL_HEADER
            {
                cbSize         = 8u,
                InstallFunction = DIF_PROPERTYCHANGE,
            },
            StateChange = DICS_PROPCHANGE,
            Scope       = DICS_FLAG_GLOBAL,
            HwProfile   = 0,
        };

        // If the parameters cannot be set, the restart is silently skipped.
        if (SetupDiSetClassInstallParamsW(hDevInfo, ref devInfo, ref pcp,
                Marshal.SizeOf<SP_PROPCHANGE_PARAMS>()))
        {
            SetupDiCallClassInstaller(DIF_PROPERTYCHANGE, hDevInfo, ref devInfo);
        }
    }

    /// <summary>
    /// Espera la interfaz WinUSB; si el nodo desaparece durante la ventana aborta sin dormir el timeout
    /// completo.
    /// </summary>
    private static bool TryWaitForWinUsbInterface(string instanceId, Guid[] guids, int timeoutMs, CancellationToken ct,
        bool allowTemporaryAbsence = false)
    {
        // Polls every 15 ms, with one final check after the deadline. Without
        // allowTemporaryAbsence the grace ends at start, so the first absent poll returns false.
        // With it, timeout 2500 gives 1800 ms of grace and timeout 1400 gives 1400.
        var start = DateTime.UtcNow;
        var deadline = start.AddMilliseconds(timeoutMs);
        // Con allowTemporaryAbsence se tolera una ausencia breve del nodo (hasta 1,8 s),
        // p. ej. tras reciclar el puerto.
        var presenceGraceUntil = allowTemporaryAbsence
            ? start.AddMilliseconds(Math.Min(timeoutMs, 1800))
            : start;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            if (TryFindDeviceInterfacePath(instanceId, guids) is not null)
                return true;
            if (!IsDeviceNodePresent(instanceId) && DateTime.UtcNow >= presenceGraceUntil)
                return false;
            Thread.Sleep(15);
        }

        return TryFindDeviceInterfacePath(instanceId, guids) is not null;
    }
}
