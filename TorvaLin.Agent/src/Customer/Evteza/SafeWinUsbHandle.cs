using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TorvaLin.Agent.Customer.Evteza;

/// <summary>A WinUSB interface handle (WinUsb_Initialize / WinUsb_GetAssociatedInterface), freed with WinUsb_Free.</summary>
internal sealed class SafeWinUsbHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public SafeWinUsbHandle() : base(ownsHandle: true)
    {
    }

    protected override bool ReleaseHandle() => WinUsb_Free(handle);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_Free(IntPtr InterfaceHandle);
}
