/*
 * Builds a picture of the USB devices and hubs Windows currently reports, then reads per-port
 * details from each hub through hub IOCTLs. QueryAllPresentUsbPnpDevices collects the present USB
 * device nodes first, and QueryUsbHubs uses that list both to find parents and to skip hubs that
 * sit under a USB/IP virtual stack. For each hub, a handle from OpenHubHandle is passed to the
 * port queries, which return connection info, speed, driver key name and string descriptors. The
 * config descriptor parser and InferDescriptionFromInterfaces then turn a device's interfaces into
 * a fallback display name when no better text is available.
 */
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace TorvaLin.Agent.Customer.Evteza;

internal sealed partial class Win32EvtezaBackend : IEvtezaBackend
{
    /// <summary>
    /// Picks a fallback name from a device's vendor ID and the class, subclass and protocol triples
    /// of its interfaces. Checks run in a fixed order and the first match wins, so an earlier rule
    /// shadows a later one. An empty list or a device that matches no rule yields null.
    /// </summary>
    internal static string? InferDescriptionFromInterfaces(
        ushort vid,
        IReadOnlyList<EvtezaInterfaceInfo> interfaces)
    {
        // With no interfaces there is nothing to match, so no name is guessed.
        if (interfaces.Count == 0)
            return null;

        // --- 1. Android Composite Device ---
        // ADB: class=0xFF, subclass=0x42, protocol=0x01
        if (interfaces.Any(i => i.Class == 0xFF && i.SubClass == 0x42 && i.Protocol == 0x01))
            return "Android ADB Interface";

        // Fastboot: class=0xFF, subclass=0x42, protocol=0x03
        if (interfaces.Any(i => i.Class == 0xFF && i.SubClass == 0x42 && i.Protocol == 0x03))
            return "Android Bootloader Interface";

        // --- 2. Apple Mobile Device Service ---
        // Apple VID = 0x05AC
        // AMDS interface: class=0xFF, subclass=0xFE, protocol=0x02
        if (vid == 0x05AC)
        {
            // Apple AMDS driver - Windows'a iTunes ile gelen driver
            if (interfaces.Any(i => i.Class == 0xFF && i.SubClass == 0xFE && i.Protocol == 0x02))
                return "Apple Mobile Device USB Driver";
        }

        // --- 3. MTP / PTP ---
        // MTP: class=0x06, subclass=0x01, protocol=0x01
        if (interfaces.Any(i => i.Class == 0x06 && i.SubClass == 0x01 && i.Protocol == 0x01))
        {
            // The MTP/PTP triple is checked for every vendor, but an Apple vendor ID gets its own
            // label. For example, vid 0x05AC with interface 06/01/01 gives "Apple iPhone (PTP)".
            if (vid == 0x05AC)
                return "Apple iPhone (PTP)";
            return "MTP USB Device";
        }

        // --- 4. Network Interface (NDIS / RNDIS / CDC) ---
        // RNDIS: class=0x02, subclass=0x02, protocol=0xFF veya class=0xE0, subclass=0x01, protocol=0x03
        if (interfaces.Any(i =>
            (i.Class == 0xE0 && i.SubClass == 0x01 && i.Protocol == 0x03) ||
            (i.Class == 0x02 && i.SubClass == 0x02 && i.Protocol == 0xFF)))
        {
            // This check comes before the class group below. So an 0xE0 interface with subclass
            // 0x01 and protocol 0x03 is named RNDIS, and it never reaches the "USB Bluetooth"
            // branch.
            return "Android USB Ethernet/RNDIS";
        }

        // --- 5. Normal class-based device ---
        // Generic class kontrolu sadece non-Apple device'larda yapilir.
        if (vid != 0x05AC)
        {
            // Every interface must belong to the listed classes. A single vendor-specific (0xFF)
            // or other interface disqualifies the whole device, which then falls through to null.
            var isNormalClassGroup = interfaces.All(i =>
                i.Class == 0x01 || // Audio
                i.Class == 0x03 || // HID
                i.Class == 0x07 || // Printer
                i.Class == 0x08 || // Mass Storage
                i.Class == 0x09 || // Hub
                i.Class == 0x0D || // Camera/SmartCard
                i.Class == 0x0E || // Video
                i.Class == 0xE0);  // Wireless

            // Inside the group, priority follows the order of the checks, not the order of the
            // interfaces. For example, a device with both Audio (0x01) and HID (0x03) interfaces
            // is named "USB Audio".
            if (isNormalClassGroup)
            {
                if (interfaces.Any(i => i.Class == 0x0E))
                    return "Integrated Camera";

                if (interfaces.Any(i => i.Class == 0x08))
                    return "USB Mass Storage Device";

                if (interfaces.Any(i => i.Class == 0xE0))
                    return "USB Bluetooth";

                if (interfaces.Any(i => i.Class == 0x01))
                    return "USB Audio";

                if (interfaces.Any(i => i.Class == 0x07))
                    return "USB Printer";

                if (interfaces.Any(i => i.Class == 0x09))
                    return "USB Hub";

                if (interfaces.Any(i => i.Class == 0x0D))
                    return "USB Biometric";

                // HID only counts when its subclass is 0x01. A device whose interfaces are all HID
                // with another subclass ends up with null.
                if (interfaces.Any(i => i.Class == 0x03 && i.SubClass == 0x01))
                    return "USB Input Device";
            }
        }

        // Reached by Apple devices without an AMDS or PTP match, and by any device no rule
        // recognised.
        return null;
    }

    /// <summary>
    /// Returns the first candidate that is neither null nor whitespace, trimmed. When none
    /// qualifies it returns an empty string rather than null, so callers can chain fallbacks
    /// without null checks.
    /// </summary>
    private static string FirstNonEmpty(params string?[] candidates)
    {
        foreach (var c in candidates)
        {
            if (!string.IsNullOrWhiteSpace(c))
                return c.Trim();
        }

        return "";
    }

    /// <summary>
    /// Converts the hub's raw speed byte into this backend's speed codes: 0→1, 1→2, 2→3 and 3→5.
    /// Raw value 3 becomes 6 only when the extra IOCTL in IsSuperSpeedPlus sets its flag bit. Any
    /// other raw value falls back to 3, so an unknown speed is reported as 3.
    /// </summary>
    private static uint MapSpeed(SafeFileHandle hHub, uint port, byte rawSpeed)
    {
        return rawSpeed switch
        {
            0 => 1, // USB_SPEED_FULL
            1 => 2, // USB_SPEED_LOW
            2 => 3, // USB_SPEED_HIGH
            3 => IsSuperSpeedPlus(hHub, port) ? 6u : 5u, // USB_SPEED_SUPER or USB_SPEED_SUPERSPLUS
            _ => 3
        };
    }

    // ---------- PnP Enumeration ----------

    private static List<PnpUsbRecord> QueryAllPresentUsbPnpDevices()
    {
        // Returned as-is, so it is empty if the device set cannot be opened.
        var list = new List<PnpUsbRecord>();

        // Asks SetupAPI for present devices of every setup class under the "USB" enumerator. The
        // resulting set must be released in the finally block below.
        var hDevInfo = SetupDiGetClassDevsW(
            IntPtr.Zero,
            "USB",
            IntPtr.Zero,
            DIGCF_PRESENT | DIGCF_ALLCLASSES);

        if (hDevInfo == InvalidHandleValue)
            return list;

        try
        {
            var devInfoData = SP_DEVINFO_DATA.Create();

            // Enumeration runs until SetupDiEnumDeviceInfo returns false, which happens once the
            // index passes the last device.
            for (uint index = 0;
                 SetupDiEnumDeviceInfo(hDevInfo, index, ref devInfoData);
                 index++)
            {
                var instanceId = GetDeviceInstanceId(hDevInfo, ref devInfoData);
                // Devices without an instance ID are skipped, because the ID is the record's
                // identity in later lookups.
                if (string.IsNullOrEmpty(instanceId))
                    continue;

                // Parent
                CM_Get_Parent(out var parentInst, devInfoData.DevInst, 0);

                // Address and driver key are kept as returned. Service, description and friendly
                // name are coalesced to empty strings, so later code can test their length
                // directly.
                var address = GetDeviceRegistryDword(hDevInfo, ref devInfoData, SPDRP_ADDRESS);
                var driverKey = GetDeviceRegistryString(hDevInfo, ref devInfoData, 0x09);
                var service = GetDeviceRegistryString(hDevInfo, ref devInfoData,
                    SPDRP_SERVICE) ?? "";
                var description = GetDeviceRegistryString(hDevInfo, ref devInfoData,
                    0x00 /* SPDRP_DEVICEDESC */) ?? "";
                var friendly = GetDeviceRegistryString(hDevInfo, ref devInfoData,
                    SPDRP_FRIENDLYNAME) ?? "";

                list.Add(new PnpUsbRecord(
                    instanceId,
                    devInfoData.DevInst,
                    parentInst,
                    address,
                    driverKey,
                    service,
                    description,
                    friendly));
            }
        }
        finally
        {
            // Runs on every exit from the try block, so the set is always freed once it was
            // opened.
            SetupDiDestroyDeviceInfoList(hDevInfo);
        }

        return list;
    }

    // ---------- Hub Discovery ----------

    private static List<HubRecord> QueryUsbHubs(List<PnpUsbRecord> pnpDevices)
    {
        var list = new List<HubRecord>();
        // Index used to find a hub's parent and service without another SetupAPI call.
        // ToDictionary throws if two records share a DevInst.
        var pnpByInst = pnpDevices.ToDictionary(p => p.DevInst);

        Guid guid = GuidDevInterfaceUsbHub;
        // Enumerates present device interfaces of the USB hub interface class. Each member yields
        // a device path that CreateFileW can open.
        var hDevInfo = SetupDiGetClassDevsW(
            ref guid,
            null,
            IntPtr.Zero,
            DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);

        if (hDevInfo == InvalidHandleValue)
            return list;

        try
        {
            var ifData = SP_DEVICE_INTERFACE_DATA.Create();
            for (uint memberIndex = 0;
                 SetupDiEnumDeviceInterfaces(hDevInfo, IntPtr.Zero, ref guid, memberIndex, ref ifData);
                 memberIndex++)
            {
                var devInfoData = SP_DEVINFO_DATA.Create();
                // The devinfo data is filled by this call, so a fresh struct is created for each
                // member before it is used for the instance ID.
                var devicePath = GetDeviceInterfaceDetailPath(hDevInfo, ref ifData, ref devInfoData);
                if (string.IsNullOrEmpty(devicePath))
                    continue;

                var instanceId = GetDeviceInstanceId(hDevInfo, ref devInfoData);
                uint parent = 0;
                var svc = "";
                // Parent and service come from the PnP list when the hub is in it. Otherwise the
                // parent is asked from the config manager, and the service stays empty.
                if (pnpByInst.TryGetValue(devInfoData.DevInst, out var pd))
                {
                    parent = pd.ParentDevInst;
                    svc = pd.Service;
                }
                else
                {
                    _ = CM_Get_Parent(out parent, devInfoData.DevInst, 0);
                }

                // Hubs whose own IDs, service or ancestors point to USB/IP are left out of the
                // result entirely.
                if (LooksLikeVirtualUsbIpAncestry(devInfoData.DevInst, instanceId, svc, pnpByInst))
                    continue;

                // A hub is a root hub only when its instance ID starts with "USB\ROOT_HUB",
                // ignoring case.
                var root = instanceId.StartsWith("USB\\ROOT_HUB", StringComparison.OrdinalIgnoreCase);
                using var fs = OpenHubHandle(devicePath);
                // A hub whose handle cannot be opened is still listed, but with 0 ports. The
                // handle is disposed at the end of each loop iteration.
                var ports = fs.IsInvalid ? 0 : QueryHubPortCount(fs);

                list.Add(new HubRecord(
                    HubPath: devicePath,
                    InstanceId: instanceId,
                    DevInst: devInfoData.DevInst,
                    ParentDevInst: parent,
                    IsRootHub: root,
                    NumberOfPorts: ports));
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(hDevInfo);
        }

        return list;
    }

    /// <summary>
    /// Decides whether a device is a USB/IP virtual device or sits beneath one. First its own
    /// instance ID and service are tested. Then up to 16 ancestors are walked, checking each
    /// ancestor's instance ID, service and hardware IDs. Reaching a PCI\ or ACPI\ ancestor returns
    /// false at once, even if a virtual ancestor was already seen lower down.
    /// </summary>
    private static bool LooksLikeVirtualUsbIpAncestry(
        uint devInst,
        string instanceId,
        string svc,
        Dictionary<uint, PnpUsbRecord> pnpByInst)
    {
        if (IsVirtualUsbIpToken(instanceId) || IsVirtualUsbIpService(svc))
            return true;

        const int maxDepth = 16;
        var at = devInst;
        var foundVirtualAncestor = false;
        var sb = new StringBuilder(512);
        for (var depth = 0; depth < maxDepth; depth++)
        {
            uint p;
            // The walk stops when the parent lookup fails, returns 0, or returns the same node.
            // Without the self check, a node that reports itself as parent would loop until
            // maxDepth.
            if (CM_Get_Parent(out p, at, 0) != 0 || p == 0 || p == at)
                break;
            at = p;

            var parentDevInst = at;
            var virtualFound = false;
            var parentInstanceId = "";
            var parentSvc = "";

            if (pnpByInst.TryGetValue(parentDevInst, out var rec))
            {
                parentInstanceId = rec.InstanceId;
                parentSvc = rec.Service;
            }

            // Registry can miss for some USB/IP stacks; ask CM_Get_Device_ID.
            if (parentInstanceId.Length == 0)
            {
                sb.Clear();
                // Falls back to the config manager's device ID when the PnP list has no entry. The
                // ID is read into the reused 512-character builder.
                if (CM_Get_Device_IDW(parentDevInst, sb, sb.Capacity, 0) == 0)
                    parentInstanceId = sb.ToString();
            }

            if (parentInstanceId.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase)
                || parentInstanceId.StartsWith("ACPI\\", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The service is looked up on the node itself only when the PnP list did not supply
            // one.
            if (parentSvc.Length == 0)
                parentSvc = GetDevNodeStringProperty(parentDevInst, CM_DRP_SERVICE) ?? "";

            if (IsVirtualUsbIpToken(parentInstanceId) || IsVirtualUsbIpService(parentSvc))
                virtualFound = true;

            const uint CM_DRP_HARDWAREID = 0x00000002;
            var hwIds = GetDevNodeMultiSzProperty(parentDevInst, CM_DRP_HARDWAREID);
            // Any hardware ID starting with PCI\ or ACPI\ ends the search with false. An ID
            // containing "USBIP" marks this ancestor as virtual.
            for (int k = 0; k < hwIds.Count; k++)
            {
                var hwId = hwIds[k];
                if (hwId.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase)
                    || hwId.StartsWith("ACPI\\", StringComparison.OrdinalIgnoreCase))
                    return false;

                if (IsVirtualUsbIpToken(hwId))
                    virtualFound = true;
            }

            if (virtualFound)
                foundVirtualAncestor = true;
        }

        // True only if some ancestor looked virtual and no PCI or ACPI ancestor was found within
        // the walked depth.
        return foundVirtualAncestor;
    }

    private static bool IsVirtualUsbIpToken(string? id)
    {
        return !string.IsNullOrWhiteSpace(id)
               && id.Contains("USBIP", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any service name containing "usbip" counts as virtual, except exactly "usbip2_filter", and
    /// "vhci_ude" also counts. For example, "USBIP2_UDE" is true and "usbip2_filter" is false.
    /// </summary>
    private static bool IsVirtualUsbIpService(string? svc)
    {
        return !string.IsNullOrWhiteSpace(svc)
               && !svc.Equals("usbip2_filter", StringComparison.OrdinalIgnoreCase)
               && (svc.Equals("usbip2_ude", StringComparison.OrdinalIgnoreCase)
                   || svc.Equals("vhci_ude", StringComparison.OrdinalIgnoreCase)
                   || svc.Equals("usbip_vhci", StringComparison.OrdinalIgnoreCase)
                   || svc.Contains("usbip", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Opens an existing hub device for read and write, sharing read and write. The caller owns the
    /// returned handle and must check IsInvalid and dispose it.
    /// </summary>
    private static SafeFileHandle OpenHubHandle(string hubPath)
    {
        return CreateFileW(
            hubPath,
            0xC0000000u, // GENERIC_READ | GENERIC_WRITE
            0x00000003, // FILE_SHARE_READ | FILE_SHARE_WRITE
            IntPtr.Zero,
            3, // OPEN_EXISTING
            0,
            IntPtr.Zero);
    }

    /// <summary>
    /// The same 128-byte buffer serves as both input and output for the node information IOCTL.
    /// </summary>
    private static int QueryHubPortCount(SafeFileHandle hHub)
    {
        // USB_NODE_INFORMATION: first 4 bytes = NodeType, hub descriptor ports at offset 6.
        var buf = new byte[128];
        // A failed IOCTL, fewer than 8 returned bytes, or a node type other than hub all yield 0
        // ports.
        if (!DeviceIoControl(
                hHub,
                IOCTL_USB_GET_NODE_INFORMATION,
                buf,
                buf.Length,
                buf,
                buf.Length,
                out var ret,
                IntPtr.Zero))
        {
            return 0;
        }

        if (ret < 8)
            return 0;

        var nodeType = BitConverter.ToUInt32(buf, 0);
        if (nodeType != 0) // UsbHub = 0
            return 0;

        // A single byte, so the reported count ranges from 0 to 255.
        var ports = buf[6];
        return ports;
    }

// ---------- IOCTL: Connection Info ----------

    private static bool TryGetConnectionInfoEx(SafeFileHandle hHub, uint port, out ConnectionInfoSnapshot info)
    {
        // info stays default on every failure path, so callers must rely on the return value
        // rather than on info.
        info = default;
        var inBuf = new byte[512];
        // The 1-based port number goes in the first four bytes. The driver overwrites the same
        // buffer with the result.
        BitConverter.TryWriteBytes(inBuf.AsSpan(0, 4), port);

        if (!DeviceIoControl(
                hHub,
                IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX,
                inBuf,
                inBuf.Length,
                inBuf,
                inBuf.Length,
                out var ret,
                IntPtr.Zero))
        {
            return false;
        }

        // The last field read is the 4-byte ConnectionStatus at offset 31, so at least 31+4=35
        // bytes must have come back.
        if (ret < 35) // ConnectionIndex + flag + ConnectionStatus + Speed meaningful fields
            return false;

        // Fields are read at fixed, packed byte offsets. Multi-byte values are little-endian, as
        // BitConverter reads them on this platform.
        info = new ConnectionInfoSnapshot(
            VendorId: BitConverter.ToUInt16(inBuf, 12),
            ProductId: BitConverter.ToUInt16(inBuf, 14),
            BcdDevice: BitConverter.ToUInt16(inBuf, 16),
            DeviceClass: inBuf[8],
            DeviceSubClass: inBuf[9],
            DeviceProtocol: inBuf[10],
            IManufacturer: inBuf[18],
            IProduct: inBuf[19],
            NumConfigurations: inBuf[21],
            ConfigurationValue: inBuf[22],
            RawSpeed: inBuf[23],
            IsHub: inBuf[24] != 0,
            DeviceAddress: BitConverter.ToUInt16(inBuf, 25),
            ConnectionStatus: BitConverter.ToUInt32(inBuf, 31));

        return true;
    }

    /// <summary>
    /// Sends a 16-byte request: the port, then two further 32-bit values at offsets 4 and 8. It
    /// reads a flags word back at offset 12. Any failure, or fewer than 16 returned bytes, reports
    /// false.
    /// </summary>
    private static bool IsSuperSpeedPlus(SafeFileHandle hHub, uint port)
    {
        var inBuf = new byte[16];
        BitConverter.TryWriteBytes(inBuf.AsSpan(0, 4), port);
        BitConverter.TryWriteBytes(inBuf.AsSpan(4, 4), 0x00000010);

        BitConverter.TryWriteBytes(inBuf.AsSpan(8, 4), (uint)7);

        if (!DeviceIoControl(
                hHub,
                IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX_V2,
                inBuf,
                inBuf.Length,
                inBuf,
                inBuf.Length,
                out var ret,
                IntPtr.Zero))
        {
            return false;
        }

        if (ret < 16)
            return false;

        var flags = BitConverter.ToUInt32(inBuf, 12);
        // Mask 0x4 tests bit 2. For example, flags 0x6 gives true and flags 0x3 gives false.
        var supportsSuperSpeedPlus = (flags & 0x00000004) != 0; // bit index 2
        return supportsSuperSpeedPlus;
    }

// ---------- Driver Key & String Descriptors ----------

    private static string? TryGetConnectionDriverKeyName(SafeFileHandle hHub, uint port)
    {
        // The first attempt uses 512 bytes, with the port in the first four bytes. The reply
        // carries the needed size at offset 4 and the name from offset 8.
        var inBuf = new byte[512];
        BitConverter.TryWriteBytes(inBuf.AsSpan(0, 4), port);

        if (!DeviceIoControl(
                hHub,
                IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME,
                inBuf,
                inBuf.Length,
                inBuf,
                inBuf.Length,
                out var ret,
                IntPtr.Zero))
        {
            return null;
        }

        if (ret < 10)
            return null;

        var actualLen = BitConverter.ToUInt32(inBuf, 4);
        // Retries with a buffer of exactly the reported size, but only if that size is larger than
        // 512 bytes and no more than 16 KiB. Sizes outside that range keep the first, possibly
        // shorter, reply.
        if (actualLen > inBuf.Length && actualLen <= 16 * 1024)
        {
            inBuf = new byte[(int)actualLen];
            BitConverter.TryWriteBytes(inBuf.AsSpan(0, 4), port);
            if (!DeviceIoControl(
                    hHub,
                    IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME,
                    inBuf,
                    inBuf.Length,
                    inBuf,
                    inBuf.Length,
                    out ret,
                    IntPtr.Zero))
            {
                return null;
            }
        }

        // Bytes after the 8-byte header are UTF-16 text. For example, ret 58 leaves 50 bytes,
        // which is 25 characters including the terminator. Fewer than 2 bytes cannot hold even one
        // character, so null is returned.
        var nameLen = Math.Max(0, ret - 8);
        if (nameLen < 2)
            return null;

        // Driver key name is a null-terminated Unicode string beyond offset 8
        var text = Encoding.Unicode.GetString(inBuf, 8, nameLen);
        // The text is cut at the first NUL so that trailing buffer bytes do not leak into the
        // name.
        var nul = text.IndexOf('\0');
        return (nul >= 0 ? text[..nul] : text).Trim();
    }

    private static string? TryGetStringDescriptor(SafeFileHandle hHub, uint port, byte stringIndex)
    {
        // Index 0 means the device offers no string for this field, so nothing is requested.
        if (stringIndex == 0)
            return null;

        // Try with EN-US first (0x0409), then with the device's primary language ID
        var s = TryGetStringDescriptorWithLang(hHub, port, stringIndex, 0x0409);
        if (!string.IsNullOrEmpty(s))
            return s;

        // The second attempt is skipped when no language ID could be read, or when it equals the
        // one already tried.
        var primaryLang = TryGetPrimaryLangId(hHub, port);
        if (primaryLang == 0 || primaryLang == 0x0409)
            return null;

        return TryGetStringDescriptorWithLang(hHub, port, stringIndex, primaryLang);
    }

    /// <summary>
    /// Gets the Language ID from the first string descriptor (index 0).
    /// </summary>
    private static ushort TryGetPrimaryLangId(SafeFileHandle hHub, uint port)
    {
        // Requests string descriptor 0, which lists language IDs, limited to 64 bytes. The reply
        // must be at least 4 bytes long and of type 0x03.
        if (!TryGetRawDescriptorFromHubHandle(hHub, port, 0x0300 /* STRING << 8 */, 0x0000, 64, out var langDesc))
            return 0;
        if (langDesc.Length < 4 || langDesc[1] != 0x03)
            return 0;
        // Only the first listed language ID is used, read little-endian from bytes 2–3.
        return BitConverter.ToUInt16(langDesc, 2);
    }

    /// <summary>
    /// Gets a string descriptor by index with a specific Language ID.
    /// </summary>
    private static string? TryGetStringDescriptorWithLang(SafeFileHandle hHub, uint port, byte stringIndex,
        ushort langId)
    {
        // The descriptor type goes in the high byte and the index in the low byte. For example,
        // index 2 gives 0x0302.
        var wValue = (ushort)(0x0300 | stringIndex);
        if (!TryGetRawDescriptorFromHubHandle(hHub, port, wValue, langId, 256, out var descriptor))
            return null;

        if (descriptor.Length <= 2 || descriptor[1] != 0x03)
            return null;

        // The declared bLength is capped by the bytes actually received. For example, bLength 10
        // leaves 8 bytes of UTF-16, which is 4 characters.
        var bLength = Math.Min((int)descriptor[0], descriptor.Length);
        if (bLength <= 2)
            return null;

        // Leading and trailing NULs and spaces are removed, so a descriptor made only of padding
        // gives an empty string.
        var s = Encoding.Unicode.GetString(descriptor, 2, bLength - 2).Trim('\0', ' ');
        return s;
    }

// ---------- Raw Descriptors ----------

    private static bool TryGetRawDescriptorFromHub(string hubPath, uint port, ushort wValue, ushort wIndex, ushort wLength,
        out byte[] descriptor)
    {
        // Opens a hub handle just for this one request and disposes it afterwards. A blank path or
        // port 0 fails without opening anything.
        descriptor = [];

        if (string.IsNullOrWhiteSpace(hubPath) || port == 0)
            return false;

        using var hHub = OpenHubHandle(hubPath);
        if (hHub.IsInvalid)
            return false;

        return TryGetRawDescriptorFromHubHandle(hHub, port, wValue, wIndex, wLength, out descriptor);
    }

    // Unified descriptor fetch with trimming by payload length (wTotalLength for config, bLength otherwise)
    private static bool TryGetRawDescriptorFromHubHandle(SafeFileHandle hHub, uint port, ushort wValue, ushort wIndex,
        ushort wLength, out byte[] descriptor)
    {
        // Builds the 12-byte request header (port, direction 0x80, request 6, wValue, wIndex,
        // wLength), followed by room for the data. The reply data starts at offset 12 of the same
        // buffer.
        descriptor = [];

        // The requested length is clamped to 0–4096. A length of 0 succeeds at once with an empty
        // array, without any IOCTL.
        var length = Math.Clamp((int)wLength, 0, 4096);
        if (length == 0)
            return true;

        var inBuf = new byte[12 + length];
        BitConverter.TryWriteBytes(inBuf.AsSpan(0, 4), port);
        inBuf[4] = 128; // IN
        inBuf[5] = 6; // USB_REQUEST_GET_DESCRIPTOR
        BitConverter.TryWriteBytes(inBuf.AsSpan(6, 2), wValue);
        BitConverter.TryWriteBytes(inBuf.AsSpan(8, 2), wIndex);
        BitConverter.TryWriteBytes(inBuf.AsSpan(10, 2), (ushort)length);

        if (!DeviceIoControl(
                hHub,
                IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION,
                inBuf,
                inBuf.Length,
                inBuf,
                inBuf.Length,
                out var ret,
                IntPtr.Zero))
        {
            return false;
        }

        // A reply of 12 bytes or fewer holds only the header, so it counts as failure.
        if (ret <= 12)
            return false;

        var dataAvailable = Math.Min(ret - 12, length);
        var descriptorType = (byte)(wValue >> 8);

        // Some stacks (notably virtual topologies) may return configuration descriptor
        // payloads longer than wTotalLength. Trim to the declared total length for configuration
        // descriptors to avoid feeding padded bytes into parsers (e.g. 262 vs 256 length issue).
        if (descriptorType == 0x02 /* CONFIGURATION */ || descriptorType == 0x0F /* BOS */)
        {
            // For configuration descriptors, wTotalLength is at data bytes 2–3 (buffer offset 14).
            // BOS replies keep everything received, up to the requested length.
            if (descriptorType == 0x02 && dataAvailable >= 4)
            {
                var totalLength = BitConverter.ToUInt16(inBuf, 14);
                if (totalLength > 0)
                    dataAvailable = Math.Min(dataAvailable, totalLength);
            }
        }
        else if (dataAvailable >= 1)
        {
            // Other descriptor types are cut to their own bLength. For example, a 256-byte reply
            // to a string request with bLength 18 becomes 18 bytes.
            var bLength = inBuf[12];
            if (bLength > 0)
                dataAvailable = Math.Min(dataAvailable, bLength);
        }

        descriptor = new byte[dataAvailable];
        Buffer.BlockCopy(inBuf, 12, descriptor, 0, dataAvailable);
        return true;
    }

// ---------- Active Config Descriptor ----------

    private static IReadOnlyList<EvtezaInterfaceInfo> QueryActiveConfigInterfaces(SafeFileHandle hHub, uint port,
        byte activeConfigValue, byte numConfigurations)
    {
        // Asks for configuration descriptors by index, from 0 up to numConfigurations. At least 1
        // and at most 8 are probed.
        var inBuf = new byte[12 + 4096];
        var probeLimit = Math.Clamp((int)numConfigurations, 1, 8);
        IReadOnlyList<EvtezaInterfaceInfo>? firstParsed = null;

        for (int cfgIndex = 0; cfgIndex < probeLimit; cfgIndex++)
        {
            // Only the header is reset before each request. The data area is reused, and later
            // reads are bounded by the returned length.
            Array.Clear(inBuf, 0, 12); // Header'i temizle
            BitConverter.TryWriteBytes(inBuf.AsSpan(0, 4), port);
            inBuf[4] = 128;
            inBuf[5] = 6;
            BitConverter.TryWriteBytes(inBuf.AsSpan(6, 2), (ushort)(0x0200 | cfgIndex));
            BitConverter.TryWriteBytes(inBuf.AsSpan(8, 2), (ushort)0);
            BitConverter.TryWriteBytes(inBuf.AsSpan(10, 2), (ushort)4096);

            if (!DeviceIoControl(
                    hHub,
                    IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION,
                    inBuf,
                    inBuf.Length,
                    inBuf,
                    inBuf.Length,
                    out var ret,
                    IntPtr.Zero))
            {
                continue;
            }

            // 21 bytes is the 12-byte header plus the 9-byte configuration descriptor, the minimum
            // needed to read wTotalLength and the configuration value.
            if (ret < 21)
                continue;

            var dataAvailable = ret - 12;
            var totalLength = BitConverter.ToUInt16(inBuf, 14);
            var safeLength = Math.Min(dataAvailable, totalLength);
            // Data byte 5 is the descriptor's configuration value, which is compared with the
            // device's active configuration.
            var configValue = inBuf[17];

            var parsed = ParseConfigInterfaces(inBuf.AsSpan(12, safeLength));
            firstParsed ??= parsed;

            // When the active value is unknown (0), the first configuration that parses is taken.
            // Otherwise the loop keeps probing until the values match.
            if (activeConfigValue == 0 || configValue == activeConfigValue)
                return parsed;
        }

        // If no configuration matches, the first one parsed is used. If every probe failed, the
        // result is empty.
        return firstParsed ?? Array.Empty<EvtezaInterfaceInfo>();
    }

    // ---------- Configuration Descriptor Parse ----------

    internal static IReadOnlyList<EvtezaInterfaceInfo> ParseConfigInterfaces(ReadOnlySpan<byte> configBlob)
    {
        // Walks the descriptors one by one using their bLength fields. It records only alternate
        // setting 0 of each interface number, and only the first time that number appears.
        // Endpoint descriptors attach to the interface currently being recorded. Other descriptor
        // types are skipped without closing it.
        var result = new List<EvtezaInterfaceInfo>();

        byte ifNum = 0, altSet = 0, cls = 0, sub = 0, proto = 0;
        List<EvtezaEndpointInfo>? eps = null;
        var seen = new HashSet<byte>();
        bool inTargetInterface = false;

        int offset = 0;
        while (offset + 2 <= configBlob.Length)
        {
            var bLength = configBlob[offset];
            var bDescType = configBlob[offset + 1];

            // Parsing stops at a length below 2 or at one that overruns the blob. A zero length
            // would otherwise never advance the offset.
            if (bLength < 2 || offset + bLength > configBlob.Length)
                break;

            if (bDescType == 0x04 /* INTERFACE */ && bLength >= 9)
            {
                // A new interface descriptor closes the pending one, so its endpoints are complete
                // when it is added.
                if (inTargetInterface && eps != null)
                    result.Add(new EvtezaInterfaceInfo(ifNum, altSet, cls, sub, proto, eps));

                var curIfNum = configBlob[offset + 2];
                var curAltSet = configBlob[offset + 3];

                // A repeated interface number, or a non-zero alternate setting, turns recording
                // off. For example, interface 0 alt 1 with 2 endpoints after interface 0 alt 0
                // adds nothing.
                if (curAltSet == 0 && seen.Add(curIfNum))
                {
                    ifNum = curIfNum;
                    altSet = curAltSet;
                    cls = configBlob[offset + 5];
                    sub = configBlob[offset + 6];
                    proto = configBlob[offset + 7];
                    eps = new List<EvtezaEndpointInfo>();
                    inTargetInterface = true;
                }
                else
                {
                    inTargetInterface = false;
                    eps = null;
                }
            }
            else if (bDescType == 0x05 /* ENDPOINT */ && bLength >= 7 && inTargetInterface && eps != null)
            {
                var addr = configBlob[offset + 2];
                var attr = configBlob[offset + 3];
                // wMaxPacketSize is little-endian. For example, bytes 0x00 0x02 give 512.
                var mps = (ushort)(configBlob[offset + 4] | (configBlob[offset + 5] << 8));
                var interval = configBlob[offset + 6];

                eps.Add(new EvtezaEndpointInfo(addr, attr, mps, interval));
            }

            offset += bLength;
        }

        // The last recorded interface is added here, because no later interface descriptor closed
        // it.
        if (inTargetInterface && eps != null)
            result.Add(new EvtezaInterfaceInfo(ifNum, altSet, cls, sub, proto, eps));

        return result;
    }
}
