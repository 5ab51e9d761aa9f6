using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TorvaLin.Agent.Customer;

/// <summary>
/// Reconnects a device first by cycling its hub port, then by removing and rescanning the device
/// when the cycle fails.
/// </summary>
internal static class UsbPort
{
    private const uint IoctlUsbHubCyclePort = 0x220444;
    private const uint CmDrpAddress = 0x0000001D;
    private const uint CmRemoveUiNotOk = 0x00000001;
    private const uint CmReenumerateSynchronous = 0x00000001;
    private const uint CmLocateDevNodePhantom = 0x00000001;
    private const uint CmSetupDevNodeReady = 0x00000000;
    private const uint GenericWrite = 0x40000000;
    private const uint FileShareRead = 0x00000001;
    private const uint FileShareWrite = 0x00000002;
    private const uint OpenExisting = 3;
    private const int CrSuccess = 0;

    // Detail carries the port's USBD status, not only the outer control code.
    internal readonly record struct Outcome(string Via, string Detail)
    {
        public override string ToString() => $"{Via} ({Detail})";
    }

    private static readonly Guid HubInterface =
        new("f18a0e88-c30c-11d0-8815-00a0c906bed8");

    public static Outcome Reconnect(string instanceId)
    {
        // Flag 0 locates only a present device node; a phantom node fails here and is handled only
        // in the rescan fallback.
        if (CM_Locate_DevNodeW(out var dev, instanceId, CmSetupDevNodeReady) != CrSuccess)
            throw new InvalidOperationException("Windows no encuentra el dispositivo.");
        if (CM_Get_Parent(out var hub, dev, CmSetupDevNodeReady) != CrSuccess)
            throw new InvalidOperationException("Windows no encuentra el hub del dispositivo.");

        try
        {
            // A USBD status that is not success still returns here; only a failed control call or
            // lookup falls through to removal.
            var status = CyclePort(dev, hub);
            return new Outcome("ciclo de puerto", $"estado USBD 0x{status:X8}");
        }
        catch (Exception first)
        {
            // Device-only: this removes only the downstream device, never the hub.
            if (TryRemoveAndRescan(instanceId, dev, hub, out var fallback))
                return new Outcome("quitar y volver a buscar", $"el ciclo de puerto falló: {first.Message}; {fallback}");
            // Both failures are reported together, with the cycle error kept as the inner
            // exception.
            throw new InvalidOperationException(
                $"ciclo de puerto: {first.Message}; quitar y volver a buscar: {fallback}", first);
        }
    }

    private static uint CyclePort(uint dev, uint hub)
    {
        var buffer = new byte[4];
        var length = 4u;
        // The address property of a USB device node is its port number on the parent hub, a 4-byte
        // value.
        if (CM_Get_DevNode_Registry_PropertyW(dev, CmDrpAddress, out _, buffer, ref length, 0)
                != CrSuccess)
            throw new InvalidOperationException("Windows no da el número de puerto.");
        var port = BitConverter.ToUInt32(buffer, 0);

        var hubIdBuffer = new char[512];
        if (CM_Get_Device_IDW(hub, hubIdBuffer, hubIdBuffer.Length, 0) != CrSuccess)
            throw new InvalidOperationException("Hub sin identificador.");
        // The buffer is zero-filled, so trimming trailing NULs leaves just the ID.
        var hubId = new string(hubIdBuffer).TrimEnd('\0');

        var interfaceClass = HubInterface;
        // The list is a double-NUL-terminated multi-string; a length of 1 is only the final NUL,
        // meaning no interface exists.
        if (CM_Get_Device_Interface_List_SizeW(out var listLength, ref interfaceClass, hubId, 0) != CrSuccess
                || listLength <= 1)
            throw new InvalidOperationException("El hub no ofrece su interfaz.");
        var list = new char[(int)listLength];
        if (CM_Get_Device_Interface_ListW(ref interfaceClass, hubId, list, listLength, 0) != CrSuccess)
            throw new InvalidOperationException("El hub no ofrece su interfaz.");
        // Only the first interface path is used; empty entries come from the terminating NULs.
        var path = new string(list).Split('\0', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
            ?? throw new InvalidOperationException("El hub no ofrece su interfaz.");

        using var handle = CreateFileW(
            path, GenericWrite, FileShareRead | FileShareWrite, 0, OpenExisting, 0, 0);
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());

        // The same struct is passed as input and output so the hub can write StatusReturned back
        // into it.
        var parameters = new CyclePortParams { ConnectionIndex = port };
        var size = Marshal.SizeOf<CyclePortParams>();
        if (!DeviceIoControl(handle, IoctlUsbHubCyclePort,
                             ref parameters, size, ref parameters, size,
                             out _, nint.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        // This is the hub's own status, distinct from the success of DeviceIoControl itself.
        return parameters.StatusReturned;
    }

    private static bool TryRemoveAndRescan(string instanceId, uint dev, uint hub, out string detail)
    {
        // CmRemoveUiNotOk suppresses any user prompt; a veto from another component fails the
        // removal and reports its type.
        var cr = CM_Query_And_Remove_SubTreeW(dev, out var veto, null, 0, CmRemoveUiNotOk);
        if (cr != CrSuccess)
        {
            detail = $"Windows no dejó quitarlo (CR 0x{cr:X}, veto {veto})";
            return false;
        }

        // Rescanning the hub re-detects whatever is still plugged into it.
        var search = CM_Reenumerate_DevNode(hub, CmReenumerateSynchronous);
        // If the device did not come back as a live node but remains as a phantom, it is set up
        // again and the hub rescanned a second time.
        if (CM_Locate_DevNodeW(out _, instanceId, CmSetupDevNodeReady) != CrSuccess &&
            CM_Locate_DevNodeW(out var phantom, instanceId, CmLocateDevNodePhantom) == CrSuccess)
        {
            var setup = CM_Setup_DevNode(phantom, CmSetupDevNodeReady);
            search = CM_Reenumerate_DevNode(hub, CmReenumerateSynchronous);
            detail = $"nodo reactivado (CR 0x{setup:X}), búsqueda CR 0x{search:X}";
            // Success depends only on the second rescan; the setup result is reported but not
            // checked.
            return search == CrSuccess;
        }

        detail = $"búsqueda CR 0x{search:X}";
        return search == CrSuccess;
    }

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNodeW", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Parent")]
    private static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_IDW", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_IDW(uint devInst, char[] buffer, int length, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_DevNode_Registry_PropertyW")]
    private static extern int CM_Get_DevNode_Registry_PropertyW(
        uint devInst, uint property, out uint regType, byte[] buffer, ref uint length, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_Interface_List_SizeW", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_Interface_List_SizeW(
        out uint length, ref Guid interfaceClass, string deviceId, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_Interface_ListW", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_Interface_ListW(
        ref Guid interfaceClass, string deviceId, char[] buffer, uint length, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Query_And_Remove_SubTreeW", CharSet = CharSet.Unicode)]
    private static extern int CM_Query_And_Remove_SubTreeW(
        uint devInst, out int vetoType, char[]? vetoName, int nameLength, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Reenumerate_DevNode")]
    private static extern int CM_Reenumerate_DevNode(uint devInst, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Setup_DevNode")]
    private static extern int CM_Setup_DevNode(uint devInst, uint flags);

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share,
        nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle handle, uint code, ref CyclePortParams input, int inputSize,
        ref CyclePortParams output, int outputSize, out int returned, nint overlapped);

    // USB_CYCLE_PORT_PARAMS (usbioctl.h): StatusReturned is the USBD status the hub
    // reports; the outer IOCTL result only says the control completed.
    private struct CyclePortParams
    {
        public uint ConnectionIndex;
        public uint StatusReturned;
    }
}
