/*
 * Handles the elevated repair path. InvokeSelfElevatedAsync relaunches the agent's own executable
 * with the runas verb, passing --fix-usbip-pnp followed by the affected instance IDs encoded in
 * Base64. It then turns the child's exit code back into a count for the elevation policy. In the
 * child, RunElevatedFixFromCli decodes and filters the IDs and hands them to
 * RunElevatedOneShotInProcess. ApplySingleActionInProcess is the per-node writer used both
 * directly by an administrator agent and by that elevated pass.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using TorvaLin.Shared;

namespace TorvaLin.Agent.Technician;

/// <summary>Ruta elevada (--fix-usbip-pnp): relanzamiento con UAC y aplicación
/// de las acciones PnP dentro del proceso.</summary>
public static partial class TechUsbPnp
{
    /// <summary>
    /// Entrada de línea de comandos del proceso elevado. <c>args[1]</c>, si existe,
    /// trae en Base64 los InstanceId permitidos separados por saltos de línea.
    /// </summary>
    public static int RunElevatedFixFromCli(string[] args)
    {
        // Returns exit code 1 on other platforms before parsing any arguments.
        if (!OperatingSystem.IsWindows())
            return 1;

        try
        {
            HashSet<string>? allowedIds = null;
            // With no ID argument, allowedIds stays null and the elevated pass considers every
            // qualifying node.
            if (args.Length >= 2 && !string.IsNullOrWhiteSpace(args[1]))
            {
                // An invalid Base64 argument throws FormatException. The catch below turns it into
                // exit code 2.
                var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(args[1]));
                allowedIds = decoded
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(id => ValidUsbInstanceIdRe().IsMatch(id))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // IDs were given but none passed the format check, so it reports 0 without
                // touching any node.
                if (allowedIds.Count == 0)
                    return 0;
            }
            return Win32TechUsbPnpBackend.RunElevatedOneShotInProcess(allowedIds);
        }
        catch
        {
            // Any exception becomes 2. The parent treats that as a failure, and the policy records
            // the cooldown.
            return 2;
        }
    }

    internal static void ResetSettleHistoryForTests() => InactiveGuidSince.Clear();

    private sealed partial class Win32TechUsbPnpBackend
    {
        /// <summary>
        /// Maps the child's exit code to a count. 3 (no candidates) becomes -1, 0 becomes
        /// actions.Count, and any other code, a refused prompt, a timeout or an error becomes 0.
        /// </summary>
        private static async Task<int> InvokeSelfElevatedAsync(
            IReadOnlyList<ProvisionAction> actions,
            CancellationToken ct)
        {
            // SelfUpdate.ExePath is tried first and Environment.ProcessPath second. The file must
            // exist before any relaunch is attempted.
            var exePath = SelfUpdate.ExePath ?? Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            {
                Diag.Note("TechUsbPnp: no se encontró el ejecutable propio para --fix-usbip-pnp (ERROR_ACCESS_DENIED sin admin)");
                // 0 = no se reparó nada; el caller marca el cooldown por comando.
                return 0;
            }

            // El proceso elevado recibe los InstanceId afectados en Base64.
            var instanceIds = string.Join('\n', actions.Select(a => a.InstanceId));
            // Example: two IDs are joined with '\n', encoded as UTF-8 and then as Base64. The
            // resulting argument contains only Base64 characters, with no spaces or quotes to
            // break command-line parsing.
            var encodedIds = Convert.ToBase64String(Encoding.UTF8.GetBytes(instanceIds));
            var args = ElevatedFixArg + " " + encodedIds;

            try
            {
                // UseShellExecute must be true for the runas verb to show the UAC prompt.
                var startInfo = new System.Diagnostics.ProcessStartInfo(exePath)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                    Arguments = args
                };
                using var proc = System.Diagnostics.Process.Start(startInfo);
                // Process.Start can return null with shell execute. That case counts as nothing
                // repaired.
                if (proc is null)
                    return 0;
                // Waits at most 20 seconds. A timeout, or cancellation of ct, surfaces as an
                // exception caught by the generic handler below and yields 0.
                await proc.WaitForExitAsync(ct)
                    .WaitAsync(TimeSpan.FromSeconds(20), ct)
                    .ConfigureAwait(false);

                switch (proc.ExitCode)
                {
                    case 3:
                        // El proceso elevado no encontró candidatos: no es un rechazo.
                        return -1;
                    case 0:
                        return actions.Count;
                    default:
                        Diag.Note($"TechUsbPnp: pasada elevada {ElevatedFixArg} terminó con código {proc.ExitCode}");
                        return 0;
                }
            }
            catch (System.ComponentModel.Win32Exception w32) when (w32.NativeErrorCode == 1223)
            {
                // Native error 1223 is ERROR_CANCELLED, raised when the technician declines the
                // UAC prompt. It returns 0 so the policy records the cooldown.
                Diag.Note($"TechUsbPnp: el técnico canceló el permiso de administrador ({ElevatedFixArg})");
                return 0;
            }
            catch (Exception ex)
            {
                Diag.Note($"TechUsbPnp: fallo ejecutando {ElevatedFixArg}: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Checks whether the current token is in the built-in Administrators role. A token
        /// filtered by UAC reports false here.
        /// </summary>
        private static bool IsCurrentProcessAdmin()
        {
            if (!OperatingSystem.IsWindows())
                return false;
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(id);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        private static bool ApplySingleActionInProcess(ProvisionAction action)
        {
            try
            {
                // Every action is checked again inside the process that writes, whichever path
                // produced it.
                if (!IsValidUsbInstanceId(action.InstanceId))
                    return false;

                // The node must still be present and still sit under the USB/IP controller at
                // write time.
                if (!VerifyPresentVirtualNode(action.InstanceId))
                    return false;

                // Runs before the new snapshot, so the node is re-read after any usbflags change.
                ClearPoisonedUsbFlagsOsvc(action.InstanceId);
                var nodes = Instance.EnumeratePresentUsbNodes();
                var node = nodes.FirstOrDefault(n => n.InstanceId.Equals(action.InstanceId, StringComparison.OrdinalIgnoreCase));
                if (node is null)
                    return false;

                var isWinUsb = string.Equals(node.Service, "WinUSB", StringComparison.OrdinalIgnoreCase);
                // A node that is already healthy counts as a success without being touched. This
                // keeps a stale action from restarting a working device.
                if (isWinUsb && node.IsAdbInterfaceActive
                    && HasAdbFastbootGuid(node.DeviceInterfaceGuids, node.SingleDeviceInterfaceGuid))
                {
                    Diag.Note($"TechUsbPnp: {action.InstanceId} ya está sano; no se toca");
                    return true;
                }

                // Si el nodo ya trae un driver propio (no-WinUSB), NO lo reemplazamos.
                if (action.Kind == ProvisionActionKind.InstallWinUsbWithGuid &&
                    !string.IsNullOrWhiteSpace(node.Service))
                {
                    // A node that now has a non-WinUSB driver is reported as a success and left
                    // unchanged.
                    if (!isWinUsb)
                    {
                        Diag.Note($"TechUsbPnp: {action.InstanceId} ya tiene driver propio; no se reemplaza");
                        return true;
                    }
                    // WinUSB bound the node after the action was planned. The install becomes a
                    // GUID rewrite, with the list rebuilt from the node's current registry values.
                    action = action with
                    {
                        Kind = ProvisionActionKind.AddInterfaceGuidAndRestart,
                        TargetInterfaceGuids = BuildMergedInterfaceGuids(node.DeviceInterfaceGuids, node.SingleDeviceInterfaceGuid)
                    };
                }

                if (action.Kind == ProvisionActionKind.AddInterfaceGuidAndRestart)
                {
                    var hDevInfo = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
                    if (hDevInfo == InvalidHandleValue)
                        return false;
                    try
                    {
                        var devInfo = SP_DEVINFO_DATA.Create();
                        // A node that cannot be opened by instance ID counts as not fixed.
                        if (!SetupDiOpenDeviceInfoW(hDevInfo, action.InstanceId, IntPtr.Zero, 0, ref devInfo))
                            return false;

                        // If the registry write throws, the restart is skipped and the catch below
                        // returns false.
                        WriteDeviceInterfaceGuids(hDevInfo, ref devInfo, action.TargetInterfaceGuids);
                        RestartDeviceNode(hDevInfo, ref devInfo);

                        Diag.Note($"TechUsbPnp: GUID {AdbFastbootGuidString} asegurado y nodo hijo reiniciado en {action.InstanceId}");
                        return true;
                    }
                    finally
                    {
                        SetupDiDestroyDeviceInfoList(hDevInfo);
                    }
                }

                // winusb.inf se toma de la carpeta INF de Windows, no de CWD ni de OEM*.inf.
                var winUsbInf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", "winusb.inf");

                // Reached only for InstallWinUsbWithGuid on a node that still has no driver.
                var installed = InstallInboxWinUsbWithGuids(action.InstanceId, winUsbInf, action.TargetInterfaceGuids);

                if (installed)
                    Diag.Note($"TechUsbPnp: winusb.inf + GUID {AdbFastbootGuidString} instalado en {action.InstanceId}");

                return installed;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the registry writes, is logged and reported as
                // not fixed instead of escaping to the caller.
                Diag.Note($"TechUsbPnp: fallo aplicando {action.Kind} en {action.InstanceId}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Checks first, then compares the elapsed time, then sleeps 150 ms. So there is always at
        /// least one check, and the last check happens right before the deadline test.
        /// </summary>
        private static bool WaitInterfacePublished(string instanceId, TimeSpan max)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                if (IsDeviceInterfacePublished(instanceId, TechUsbPnp.AdbFastbootGuid))
                    return true;
                if (sw.Elapsed >= max)
                    return false;
                System.Threading.Thread.Sleep(150);
            }
        }

        // El nodo debe estar presente y colgar del controlador USB/IP virtual.
        private static bool VerifyPresentVirtualNode(string instanceId)
        {
            // CM_LOCATE_DEVNODE_NORMAL finds only present devnodes. A zero handle is rejected as
            // well.
            if (CM_Locate_DevNodeW(out var devInst, instanceId, CM_LOCATE_DEVNODE_NORMAL) != CR_SUCCESS || devInst == 0)
                return false;
            // A fresh cache is used, so this check never relies on ancestor data from an earlier
            // enumeration.
            return IsVirtualUsbIpAncestry(ReadAncestors(devInst, new Dictionary<uint, AncestorInfo>()));
        }

        // Borra el valor "osvc" envenenado (REG_BINARY 00 00) de usbflags para el VID/PID del nodo.
        private static void ClearPoisonedUsbFlagsOsvc(string instanceId)
        {
            if (!OperatingSystem.IsWindows())
                return;

            try
            {
                // Groups 1 and 2 are the VID and PID hex digits. For example,
                // USB\VID_1234&PID_ABCD\XYZ gives "1234ABCD".
                var match = ValidUsbInstanceIdRe().Match(instanceId);
                if (!match.Success)
                    return;
                var vidPid = (match.Groups[1].Value + match.Groups[2].Value).ToUpperInvariant();
                if (vidPid.Length != 8)
                    return;

                // Opened writable under HKLM. A missing key means there is nothing to clear.
                using var usbFlags = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\usbflags", writable: true);
                if (usbFlags is null)
                    return;

                foreach (var subKeyName in usbFlags.GetSubKeyNames())
                {
                    // Only subkeys whose names begin with this VID and PID are examined.
                    if (!subKeyName.StartsWith(vidPid, StringComparison.OrdinalIgnoreCase))
                        continue;
                    using var subKey = usbFlags.OpenSubKey(subKeyName, writable: true);
                    // Only a value that IsPoisonedOsvc accepts is deleted. Other osvc values are
                    // left in place.
                    if (subKey != null && IsPoisonedOsvc(subKey.GetValue("osvc")))
                        subKey.DeleteValue("osvc", throwOnMissingValue: false);
                }
            }
            catch
            {
                // best-effort
            }
        }
    }
}
