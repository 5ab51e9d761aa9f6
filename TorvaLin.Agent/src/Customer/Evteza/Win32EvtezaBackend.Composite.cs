using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using TorvaLin.Shared;

namespace TorvaLin.Agent.Customer.Evteza;

/// <summary>
/// iPhone/iPod with several configurations: usbccgp is told which configuration to select
/// (OriginalConfigurationValue in the device key) and WinUSB is bound to its MIxx children.
/// </summary>
internal sealed partial class Win32EvtezaBackend : IEvtezaBackend
{
    /// <summary>usbccgp's configuration choice for a multi-configuration device.</summary>
    private const string OriginalConfigurationValueName = "OriginalConfigurationValue";

    /// <summary>The choice that stood before the agent's, 0 for none; its presence marks the agent's change.</summary>
    private const string PreviousConfigurationValueName = "EvtezaPreviousConfigurationValue";

    /// <summary>
    /// True when the device has more than one configuration and one of them carries the Apple
    /// usbmux interface (ff/fe/02); <paramref name="selected"/> is that configuration's value.
    /// </summary>
    private static bool TryFindAppleMultiConfig(string instanceId, out byte selected, out byte total)
    {
        selected = 0;
        total = 0;
        EvtezaDeviceNode? node;
        try
        {
            node = EnumerateDevicesCore(CancellationToken.None).FirstOrDefault(n =>
                n.InstanceId.Equals(instanceId, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception e)
        {
            Diag.Note($"evteza: no se pudieron leer las configuraciones de {instanceId}: {e.Message}");
            return false;
        }
        if (node is null || node.NumConfigurations < 2) return false;
        total = node.NumConfigurations;
        for (var index = 0; index < Math.Min((int)node.NumConfigurations, 8); index++)
        {
            if (!TryGetRawDescriptorFromHub(node.HubPath, node.HubPort, (ushort)(0x0200 | index), 0, 4096, out var config)
                || config.Length < 9)
                continue;
            if (ParseConfigInterfaces(config).Any(i => i.Class == 0xFF && i.SubClass == 0xFE && i.Protocol == 0x02))
            {
                selected = config[5]; // bConfigurationValue
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Selects <paramref name="selectedConfig"/> through usbccgp (installing it from usb.inf when
    /// another driver holds the device) and binds WinUSB with the agent's GUID to every child.
    /// </summary>
    private static EvtezaBindResult BindAppleCompositeWinUsb(string instanceId, byte selectedConfig, byte totalConfigs,
        string? originalService, string[]? previousGuids, CancellationToken ct)
    {
        Diag.Note($"evteza: {instanceId} tiene {totalConfigs} configuraciones; se asocia la {selectedConfig} por usbccgp");
        WriteCompositeConfiguration(instanceId, selectedConfig);

        if (!string.Equals(ReadCurrentService(instanceId), "usbccgp", StringComparison.OrdinalIgnoreCase))
        {
            TrySetNullDriver(instanceId, isFleeting: false, out _);
            if (!InstallInboxCompositeDriver(instanceId))
            {
                RestoreCompositeConfiguration(instanceId);
                if (IsDeviceNodePresent(instanceId))
                    TryReinstallDefaultDriver(instanceId);
                throw new InvalidOperationException($"No se pudo instalar usbccgp en {instanceId}.");
            }
        }
        // The restart makes usbccgp select the configuration and enumerate its children.
        RestartDeviceNodeByInstanceId(instanceId);
        CMP_WaitNoPendingInstallEvents(2500);

        var children = GetPresentChildUsbInstanceIds(instanceId);
        for (var waited = 0; children.Count == 0 && waited < 3000 && IsDeviceNodePresent(instanceId); waited += 100)
        {
            ct.ThrowIfCancellationRequested();
            Thread.Sleep(100);
            children = GetPresentChildUsbInstanceIds(instanceId);
        }
        if (children.Count == 0)
        {
            if (!IsDeviceNodePresent(instanceId))
                return new EvtezaBindResult(false, originalService, previousGuids, addedInterfaceGuids: true, restored: true);
            throw new InvalidOperationException($"usbccgp no enumeró las interfaces de {instanceId}.");
        }

        var winUsbInf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", "winusb.inf");
        var bound = 0;
        foreach (var child in children)
        {
            ct.ThrowIfCancellationRequested();
            if (!string.IsNullOrEmpty(ReadCurrentService(child)))
                TrySetNullDriver(child, isFleeting: false, out _);
            if (!InstallInboxWinUsbDriver(child, winUsbInf, out var reboot, out var rewroteGuid))
            {
                Diag.Note($"evteza: WinUSB no se pudo asociar a la interfaz {child}");
                continue;
            }
            if (reboot || rewroteGuid || !TryWaitForWinUsbInterface(child, [PandaInterfaceGuid], 1400, ct))
                RestartDeviceNodeByInstanceId(child);
            bound++;
        }
        if (bound == 0)
        {
            if (!IsDeviceNodePresent(instanceId))
                return new EvtezaBindResult(false, originalService, previousGuids, addedInterfaceGuids: true, restored: true);
            throw new InvalidOperationException($"No se pudo asociar WinUSB a ninguna interfaz de {instanceId}.");
        }
        Diag.Note($"evteza: WinUSB asociado a {bound} de {children.Count} interfaces de {instanceId} (anterior: {originalService ?? "ninguno"})");
        return new EvtezaBindResult(false, originalService, previousGuids, addedInterfaceGuids: true);
    }

    /// <summary>
    /// Undoes <see cref="BindAppleCompositeWinUsb"/>: the children carrying the agent's GUID get
    /// their drivers back and the configuration choice is put back. Returns whether there was
    /// such a composite bind; <paramref name="compositeHandled"/> is true when nothing is left for
    /// the caller (the original driver was usbccgp itself, restarted here).
    /// </summary>
    private static bool RestoreCompositeChildrenAndConfigIfNeeded(string instanceId, string? restoreTo, bool nodePresent,
        CancellationToken ct, out bool compositeHandled)
    {
        compositeHandled = false;
        var restoredChildren = 0;
        if (nodePresent)
        {
            foreach (var child in GetPresentChildUsbInstanceIds(instanceId))
            {
                ct.ThrowIfCancellationRequested();
                var guids = ReadNonPandaInterfaceGuids(child, out var hadPanda);
                if (!hadPanda) continue;
                RestoreDriverCore(child, null, guids, true, ct);
                restoredChildren++;
            }
        }
        var configRestored = RestoreCompositeConfiguration(instanceId);
        if (restoredChildren == 0 && !configRestored) return false;

        Diag.Note($"evteza: compuesto {instanceId} restaurado ({restoredChildren} interfaces, configuración {(configRestored ? "repuesta" : "sin cambios")})");
        if (nodePresent && string.Equals(restoreTo, "usbccgp", StringComparison.OrdinalIgnoreCase))
        {
            RestartDeviceNodeByInstanceId(instanceId);
            compositeHandled = true;
        }
        return true;
    }

    /// <summary>Installs usb.inf's composite driver (usbccgp, hardware ID USB\COMPOSITE) on the node.</summary>
    private static bool InstallInboxCompositeDriver(string instanceId)
    {
        var usbInf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", "usb.inf");
        var h = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        if (h == InvalidHandleValue) return false;
        var data = SP_DEVINFO_DATA.Create();
        var listBuilt = false;
        try
        {
            if (!SetupDiOpenDeviceInfoW(h, instanceId, IntPtr.Zero, 0, ref data)) return false;
            var installParams = SP_DEVINSTALL_PARAMS_W.Create();
            if (!SetupDiGetDeviceInstallParamsW(h, ref data, ref installParams))
                installParams = SP_DEVINSTALL_PARAMS_W.Create();
            installParams.Flags |= DI_QUIETINSTALL | DI_ENUMSINGLEINF;
            installParams.FlagsEx |= DI_FLAGSEX_ALLOWEXCLUDEDDRVS;
            installParams.DriverPath = usbInf;
            if (!SetupDiSetDeviceInstallParamsW(h, ref data, ref installParams)
                || !SetupDiBuildDriverInfoList(h, ref data, SPDIT_CLASSDRIVER))
            {
                Diag.Note($"evteza: usb.inf no se pudo listar para {instanceId} (err=0x{Marshal.GetLastWin32Error():X8})");
                return false;
            }
            listBuilt = true;
            for (uint i = 0; ; i++)
            {
                var driver = SP_DRVINFO_DATA_V2_W.Create();
                if (!SetupDiEnumDriverInfoW(h, ref data, SPDIT_CLASSDRIVER, i, ref driver)) return false;
                if (!string.Equals(GetDriverHardwareId(h, ref data, ref driver), @"USB\COMPOSITE", StringComparison.OrdinalIgnoreCase)) continue;
                SetupDiSetSelectedDriverW(h, ref data, ref driver);
                if (DiInstallDevice(IntPtr.Zero, h, ref data, ref driver, 0, out _)) return true;
                Diag.Note($"evteza: DiInstallDevice('{driver.Description}') err=0x{Marshal.GetLastWin32Error():X8} en {instanceId}");
                return false;
            }
        }
        finally
        {
            if (listBuilt)
                SetupDiDestroyDriverInfoList(h, ref data, SPDIT_CLASSDRIVER);
            SetupDiDestroyDeviceInfoList(h);
        }
    }

    /// <summary>
    /// The driver's hardware ID, the first string of SP_DRVINFO_DETAIL_DATA_W.HardwareID ("" when its
    /// INF line names none); null when the detail cannot be read.
    /// </summary>
    private static string? GetDriverHardwareId(IntPtr h, ref SP_DEVINFO_DATA data, ref SP_DRVINFO_DATA_V2_W driver)
    {
        // cbSize is sizeof(SP_DRVINFO_DETAIL_DATA_W) and HardwareID follows the fixed fields:
        // setupapi.h packs to 8 on x64 (0x630, HardwareID at 0x628) and to 1 on 32-bit (0x622, at 0x620).
        var cbSize = IntPtr.Size == 8 ? 0x630 : 0x622;
        var hardwareIdOffset = IntPtr.Size == 8 ? 0x628 : 0x620;
        if (SetupDiGetDriverInfoDetailW(h, ref data, ref driver, IntPtr.Zero, 0, out var required)
            || Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
            return null;
        var size = Math.Max((int)required, cbSize);
        var buf = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.WriteInt32(buf, 0, cbSize);
            if (!SetupDiGetDriverInfoDetailW(h, ref data, ref driver, buf, (uint)size, out _)) return null;
            return Marshal.PtrToStringUni(buf + hardwareIdOffset);
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    /// <summary>Sets usbccgp's configuration choice, keeping the one that stood before for the restore.</summary>
    private static void WriteCompositeConfiguration(string instanceId, byte configurationValue)
    {
        WithDeviceKey(instanceId, create: true, key =>
        {
            if (ReadRegDword(key, PreviousConfigurationValueName) is null)
                WriteRegDword(key, PreviousConfigurationValueName, ReadRegDword(key, OriginalConfigurationValueName) ?? 0);
            WriteRegDword(key, OriginalConfigurationValueName, configurationValue);
            return true;
        });
    }

    /// <summary>Puts back the configuration choice the agent replaced; false when it made none.</summary>
    private static bool RestoreCompositeConfiguration(string instanceId)
    {
        return WithDeviceKey(instanceId, create: false, key =>
        {
            var previous = ReadRegDword(key, PreviousConfigurationValueName);
            if (previous is null) return false;
            if (previous == 0)
                RegDeleteValueW(key, OriginalConfigurationValueName);
            else
                WriteRegDword(key, OriginalConfigurationValueName, previous.Value);
            RegDeleteValueW(key, PreviousConfigurationValueName);
            return true;
        });
    }

    /// <summary>Runs <paramref name="action"/> on the node's device (hardware) key; false when it cannot be opened.</summary>
    private static bool WithDeviceKey(string instanceId, bool create, Func<IntPtr, bool> action)
    {
        var h = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        if (h == InvalidHandleValue) return false;
        try
        {
            var data = SP_DEVINFO_DATA.Create();
            if (!SetupDiOpenDeviceInfoW(h, instanceId, IntPtr.Zero, 0, ref data)) return false;
            var key = SetupDiOpenDevRegKey(h, ref data, DICS_FLAG_GLOBAL, 0, DIREG_DEV, KEY_QUERY_VALUE | KEY_SET_VALUE);
            if ((key == InvalidHandleValue || key == IntPtr.Zero) && create)
                key = SetupDiCreateDevRegKeyW(h, ref data, DICS_FLAG_GLOBAL, 0, DIREG_DEV, IntPtr.Zero, null);
            if (key == InvalidHandleValue || key == IntPtr.Zero)
            {
                if (create)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), $"No se pudo abrir la clave del dispositivo {instanceId}.");
                return false;
            }
            try
            {
                return action(key);
            }
            finally
            {
                RegCloseKey(key);
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(h);
        }
    }

    private static uint? ReadRegDword(IntPtr key, string name)
    {
        uint type = 0;
        uint size = 4;
        var buffer = new byte[4];
        if (RegQueryValueExW(key, name, IntPtr.Zero, ref type, buffer, ref size) != 0
            || type != (uint)RegistryValueKind.DWord || size != 4)
            return null;
        return BitConverter.ToUInt32(buffer, 0);
    }

    private static void WriteRegDword(IntPtr key, string name, uint value)
    {
        var rc = RegSetValueExW(key, name, 0, (uint)RegistryValueKind.DWord, BitConverter.GetBytes(value), 4);
        if (rc != 0)
            throw new Win32Exception(rc, $"RegSetValueExW({name}) failed.");
    }
}
