using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using TorvaLin.Agent.Technician;

namespace TorvaLin.Agent.Customer.Evteza;

/// <summary>
/// WinUSB, hub IOCTL and kernel32 interop of the engine. The SetupAPI/CfgMgr32/registry part is
/// shared with the technician PnP backend through <see cref="TechUsbPnp.SetupApi"/>.
/// </summary>
internal sealed partial class Win32EvtezaBackend : TechUsbPnp.SetupApi, IEvtezaBackend
{
    private const uint SPDRP_FRIENDLYNAME = 0x0000_000C;
    private const uint SPDRP_ADDRESS = 0x0000_001C;

    // usbioctl.h: CTL_CODE(FILE_DEVICE_USB, function, METHOD_BUFFERED, FILE_ANY_ACCESS).
    private const uint IOCTL_USB_GET_NODE_INFORMATION = 0x0022_0408;                  // 258
    private const uint IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION = 0x0022_0410;   // 260
    private const uint IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME = 0x0022_0420;    // 264
    private const uint IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX = 0x0022_0448;    // 274
    private const uint IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX_V2 = 0x0022_045C; // 279

    private const int ERROR_GEN_FAILURE = 31;
    private const int ERROR_INSUFFICIENT_BUFFER = 122;
    private const int ERROR_OPERATION_ABORTED = 995;
    private const int ERROR_IO_PENDING = 997;
    private const int ERROR_DEVICE_NOT_CONNECTED = 1167;
    private const int ERROR_NO_DRIVER_SELECTED = unchecked((int)0xE000_0203);

    /// <summary>The agent's interface GUID as written to DeviceInterfaceGUIDs.</summary>
    private static string PandaInterfaceGuidString => PandaInterfaceGuid.ToString("B").ToUpperInvariant();

    /// <summary>Copied over each OVERLAPPED before use.</summary>
    private static readonly byte[] ZeroOverlapped = new byte[OverlappedStructSize];

    /// <summary>Starts one overlapped WinUSB transfer; false with ERROR_IO_PENDING means it is in flight.</summary>
    private delegate bool OverlappedStarter(nint buffer, int bufferLength, nint overlapped, out uint transferred);

    /// <summary>Shared by an in-flight transfer's completion callback and its cancellation, under <see cref="Sync"/>.</summary>
    private sealed class OverlappedWaitState
    {
        public readonly object Sync = new();
        public bool Completed;
        public RegisteredWaitHandle? WaitHandle;
        public CancellationTokenRegistration CtReg;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct WINUSB_SETUP_PACKET
    {
        public byte RequestType;
        public byte Request;
        public ushort Value;
        public ushort Index;
        public ushort Length;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct USB_INTERFACE_DESCRIPTOR
    {
        public byte bLength;
        public byte bDescriptorType;
        public byte bInterfaceNumber;
        public byte bAlternateSetting;
        public byte bNumEndpoints;
        public byte bInterfaceClass;
        public byte bInterfaceSubClass;
        public byte bInterfaceProtocol;
        public byte iInterface;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINUSB_PIPE_INFORMATION
    {
        /// <summary>USBD_PIPE_TYPE: 0 control, 1 isochronous, 2 bulk, 3 interrupt.</summary>
        public int PipeType;
        public byte PipeId;
        public ushort MaximumPacketSize;
        public byte Interval;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, byte[] lpInBuffer,
        int nInBufferSize, byte[] lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CancelIoEx(SafeFileHandle hFile, IntPtr lpOverlapped);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInterfaceDetailW(IntPtr DeviceInfoSet,
        ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData, IntPtr DeviceInterfaceDetailData,
        uint DeviceInterfaceDetailDataSize, out uint RequiredSize, ref SP_DEVINFO_DATA DeviceInfoData);

    [DllImport("newdev.dll", SetLastError = true)]
    private static extern bool DiUninstallDevice(IntPtr hwndParent, IntPtr DeviceInfoSet,
        ref SP_DEVINFO_DATA DeviceInfoData, uint Flags, [MarshalAs(UnmanagedType.Bool)] out bool NeedReboot);

    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Reenumerate_DevNode(uint dnDevInst, uint ulFlags);

    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Get_Child(out uint pdnDevInst, uint dnDevInst, uint ulFlags);

    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Get_Sibling(out uint pdnDevInst, uint dnDevInst, uint ulFlags);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_Initialize(SafeFileHandle DeviceHandle, out SafeWinUsbHandle InterfaceHandle);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_GetAssociatedInterface(SafeWinUsbHandle InterfaceHandle,
        byte AssociatedInterfaceIndex, out SafeWinUsbHandle AssociatedInterfaceHandle);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_QueryInterfaceSettings(SafeWinUsbHandle InterfaceHandle,
        byte AlternateInterfaceNumber, out USB_INTERFACE_DESCRIPTOR UsbAltInterfaceDescriptor);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_QueryPipe(SafeWinUsbHandle InterfaceHandle, byte AlternateInterfaceNumber,
        byte PipeIndex, out WINUSB_PIPE_INFORMATION PipeInformation);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_SetPipePolicy(SafeWinUsbHandle InterfaceHandle, byte PipeID, uint PolicyType,
        uint ValueLength, ref byte Value);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_SetPipePolicy(SafeWinUsbHandle InterfaceHandle, byte PipeID, uint PolicyType,
        uint ValueLength, ref uint Value);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_ResetPipe(SafeWinUsbHandle InterfaceHandle, byte PipeID);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_AbortPipe(SafeWinUsbHandle InterfaceHandle, byte PipeID);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_SetCurrentAlternateSetting(SafeWinUsbHandle InterfaceHandle, byte SettingNumber);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_GetCurrentAlternateSetting(SafeWinUsbHandle InterfaceHandle, out byte SettingNumber);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_ControlTransfer(SafeWinUsbHandle InterfaceHandle, WINUSB_SETUP_PACKET SetupPacket,
        IntPtr Buffer, uint BufferLength, out uint LengthTransferred, IntPtr Overlapped);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_ReadPipe(SafeWinUsbHandle InterfaceHandle, byte PipeID, IntPtr Buffer,
        uint BufferLength, out uint LengthTransferred, IntPtr Overlapped);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_WritePipe(SafeWinUsbHandle InterfaceHandle, byte PipeID, IntPtr Buffer,
        uint BufferLength, out uint LengthTransferred, IntPtr Overlapped);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_GetOverlappedResult(SafeWinUsbHandle InterfaceHandle, IntPtr lpOverlapped,
        out uint lpNumberOfBytesTransferred, bool bWait);
}
