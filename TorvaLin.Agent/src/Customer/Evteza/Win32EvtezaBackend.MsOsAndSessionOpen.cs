/*
 * Builds and checks Microsoft OS 1.0 descriptors: the 0xEE string, the extended compat ID and the
 * extended properties. ADB and Fastboot interfaces, matched by class 0xFF, subclass 0x42 and
 * protocol 1 or 3, get a compatible ID and a DeviceInterfaceGUID from them. It opens WinUSB
 * sessions on a device node, or on its present USB children when the node has no interface of its
 * own, and retries short-lived open errors. When a session is not healthy it restarts the node or
 * recycles its port and opens it again. It also reads and writes the DeviceInterfaceGUIDs registry
 * values and holds the SetupAPI and Configuration Manager property readers and the OVERLAPPED
 * layout constants.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using TorvaLin.Shared;

namespace TorvaLin.Agent.Customer.Evteza;

internal sealed partial class Win32EvtezaBackend : IEvtezaBackend
{
    /// <summary>
    /// Rewrites a device's extended compat ID reply. Each parsed 24-byte entry is copied, and a
    /// blank compatible ID is filled in for ADB/Fastboot interfaces. ADB/Fastboot interfaces that
    /// have no entry are then appended. Finally the header is rebuilt around the new entry list. A
    /// reply that fails IsValidMsOsExtendedCompatId comes back as an unchanged copy.
    /// </summary>
    internal static byte[] MergeMsOsAdbExtendedCompatIdDescriptor(ReadOnlySpan<byte> deviceCompat, IReadOnlyList<EvtezaInterfaceInfo> interfaces)
    {
        if (!IsValidMsOsExtendedCompatId(deviceCompat))
            return deviceCompat.ToArray();

        byte deviceCount = deviceCompat[8];
        // bCount is not trusted beyond the bytes present. For example, a 64-byte reply claiming 5
        // entries gives (64 - 16) / 24 = 2 entries to parse.
        int maxEntries = Math.Max(0, (deviceCompat.Length - 16) / 24);
        int deviceToParse = Math.Min(deviceCount, maxEntries);

        // These 8 bytes fill the compatible ID field (entry bytes 2 to 9) of every entry this
        // method adds or fills in.
        ReadOnlySpan<byte> adbCompatID = [0x57, 0x49, 0x4E, 0x55, 0x53, 0x42, 0x00, 0x00];
        List<byte[]> mergedEntries = new(deviceToParse + 4);
        // Interface numbers that already have an entry, so the append pass below does not give an
        // interface a second entry.
        HashSet<byte> existingInterfaces = new();

        for (int i = 0; i < deviceToParse; i++)
        {
            byte[] entry = deviceCompat.Slice(16 + i * 24, 24).ToArray();
            byte interfaceNumber = entry[0];
            existingInterfaces.Add(interfaceNumber);

            // A compatible ID field of all zeros means the device left the interface without a
            // driver hint. Any non-zero byte keeps the device's own ID untouched.
            bool isBlank = true;
            for (int j = 2; j < 10; j++)
            {
                if (entry[j] != 0)
                {
                    isBlank = false;
                    break;
                }
            }
            // Only blank entries that belong to an ADB/Fastboot interface are filled in. Byte 1 is
            // set to 1, the same value the appended entries get.
            if (isBlank && IsAdbOrFastbootInterface(interfaces, interfaceNumber))
            {
                entry[1] = 1;
                adbCompatID.CopyTo(entry.AsSpan(2, 8));
            }
            mergedEntries.Add(entry);
        }

        // ADB/Fastboot interfaces with no entry in the reply. Duplicates in the interface list are
        // collapsed here.
        List<byte> missing = new(4);
        for (int i = 0; i < interfaces.Count; i++)
        {
            EvtezaInterfaceInfo info = interfaces[i];
            if (info.Class != 0xFF || info.SubClass != 0x42)
                continue;
            if (info.Protocol != 0x01 && info.Protocol != 0x03)
                continue;
            if (existingInterfaces.Contains(info.InterfaceNumber) || missing.Contains(info.InterfaceNumber))
                continue;
            missing.Add(info.InterfaceNumber);
        }

        if (missing.Count > 0)
        {
            // Sorting makes appended entries come out in ascending interface number order,
            // whatever order the interface list uses.
            missing.Sort();
            foreach (byte interfaceNumber in missing)
            {
                // The cap of 16 counts the device's own entries as well. A reply that already
                // holds 16 or more parsed entries gets nothing appended.
                if (mergedEntries.Count >= 16)
                    break;
                byte[] entry = new byte[24];
                entry[0] = interfaceNumber;
                entry[1] = 1;
                adbCompatID.CopyTo(entry.AsSpan(2, 8));
                mergedEntries.Add(entry);
            }
        }

        // For example, 2 parsed entries plus 1 appended give 16 + 3 * 24 = 88 bytes. That value
        // also goes into dwLength at offset 0.
        int length = 16 + mergedEntries.Count * 24;
        byte[] data = new byte[length];
        // Header bytes 9 to 15 are kept from the source. Length, version, index and count are then
        // overwritten, so a reply with a wrong dwLength or bCount comes out consistent.
        deviceCompat.Slice(0, 16).CopyTo(data.AsSpan(0, 16));
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(0, 4), (uint)length);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(4, 2), 0x0100);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(6, 2), 0x0004);
        data[8] = (byte)mergedEntries.Count;
        for (int i = 0; i < mergedEntries.Count; i++)
            mergedEntries[i].CopyTo(data.AsSpan(16 + i * 24, 24));
        return data;
    }

    /// <summary>
    /// Extended compat ID for a device that answers none: one 24-byte entry with compatible ID
    /// "WINUSB" per ADB/Fastboot interface, in interface number order and at most 16, after the
    /// 16-byte header. Empty when there is no such interface; cut to <paramref name="maxLength"/>
    /// with the length field still giving the full size.
    /// </summary>
    internal static byte[] BuildMsOsAdbExtendedCompatIdDescriptor(IReadOnlyList<EvtezaInterfaceInfo> interfaces, ushort maxLength)
    {
        if (!HasAnyAdbOrFastbootInterface(interfaces))
            return [];
        // A header with only version and index (the merge writes length and count) gives the same
        // layout as a device reply with no entries, to which every ADB/Fastboot interface is appended.
        byte[] header = new byte[16];
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4, 2), 0x0100);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(6, 2), 0x0004);
        byte[] full = MergeMsOsAdbExtendedCompatIdDescriptor(header, interfaces);
        // With one interface the full descriptor is 40 bytes. A request for 16 bytes returns only
        // the header, whose length field still reads 40.
        int count = Math.Min((int)maxLength, full.Length);
        return count > 0 ? full[..count] : [];
    }

    /// <summary>
    /// The MS OS 1.0 string descriptor at index 0xEE: bLength 18, type 3, "MSFT100" in UTF-16LE,
    /// the vendor code and a zero pad byte. Cut to <paramref name="maxLength"/>.
    /// </summary>
    internal static byte[] BuildMsOsString0xEEDescriptor(ushort maxLength, byte vendorCode)
    {
        byte[] data = new byte[18];
        data[0] = 18;
        data[1] = 0x03;
        // The UTF-16LE signature fills bytes 2 to 15 (14 bytes). Byte 17 is left as the zero pad.
        Encoding.Unicode.GetBytes("MSFT100").CopyTo(data, 2);
        data[16] = vendorCode;
        // A maxLength of 2, for example, returns just bLength and the descriptor type.
        int count = Math.Min((int)maxLength, data.Length);
        return count > 0 ? data[..count] : [];
    }

    /// <summary>
    /// Same class, subclass and protocol test as IsAdbOrFastbootInterface, but for any interface
    /// number. An empty list gives false.
    /// </summary>
    internal static bool HasAnyAdbOrFastbootInterface(IReadOnlyList<EvtezaInterfaceInfo> interfaces)
    {
        for (int i = 0; i < interfaces.Count; i++)
        {
            EvtezaInterfaceInfo info = interfaces[i];
            if (info.Class == 0xFF && info.SubClass == 0x42 && (info.Protocol == 0x01 || info.Protocol == 0x03))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Lays out an extended properties descriptor with one property. The 10-byte header holds
    /// dwLength, version 0x0100, index 5 and count 1. The property section holds dwSize, data type,
    /// name length, the name, data length and the data. Both strings are NUL-terminated UTF-16LE.
    /// </summary>
    private static byte[] CreateAdbMsOsExtendedProperties()
    {
        byte[] propertyName = Encoding.Unicode.GetBytes("DeviceInterfaceGUID\0");
        byte[] propertyData = Encoding.Unicode.GetBytes("{F72FE0D4-CBCB-407D-8814-9ED673D0DD6B}\0");
        // 4 (dwSize) + 4 (type) + 2 (name length) + name + 4 (data length) + data. The 20-char
        // name is 40 bytes and the 39-char data is 78 bytes, giving 132. Adding the 10-byte header
        // gives a total of 142.
        int featureBodyLen = 10 + propertyName.Length + 4 + propertyData.Length;
        int total = 10 + featureBodyLen;
        byte[] data = new byte[total];
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(0, 4), (uint)total);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(4, 2), 0x0100);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(6, 2), 0x0005);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(8, 2), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(10, 4), (uint)featureBodyLen);
        // Data type 1 is REG_SZ, a single NUL-terminated string.
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(14, 4), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(18, 2), (ushort)propertyName.Length);
        propertyName.CopyTo(data.AsSpan(20));
        int p = 20 + propertyName.Length;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(p, 4), (uint)propertyData.Length);
        propertyData.CopyTo(data.AsSpan(p + 4));
        return data;
    }

    internal static byte[] BuildMsOsAdbExtendedPropertiesDescriptor(ushort maxLength)
    {
        // The range operator on an array allocates a new array, so callers get their own bytes and
        // never share the cached FullAdbMsOsExtendedProperties.
        int count = Math.Min((int)maxLength, FullAdbMsOsExtendedProperties.Length);
        return count > 0 ? FullAdbMsOsExtendedProperties[..count] : [];
    }

    /// <summary>
    /// Reads the vendor code from a device's 0xEE string reply. That code is the bRequest a host
    /// uses to ask for the compat ID and properties descriptors. On any mismatch it returns false
    /// and vendorCode stays 0.
    /// </summary>
    internal static bool TryExtractMsOsVendorCodeFromString0xEE(ReadOnlySpan<byte> data, out byte vendorCode)
    {
        vendorCode = 0;
        // The reply must hold all 18 bytes, declare bLength of at least 18 and have descriptor
        // type 3 (string).
        if (data.Length < 18 || data[0] < 18 || data[1] != 0x03)
            return false;
        ReadOnlySpan<byte> signatureMsft = [0x4D, 0x00, 0x53, 0x00, 0x46, 0x00, 0x54, 0x00, 0x31, 0x00, 0x30, 0x00, 0x30, 0x00];
        // Bytes 2 to 15 must match the 14-byte signature exactly; any other string at 0xEE is
        // rejected.
        if (!data.Slice(2, 14).SequenceEqual(signatureMsft))
            return false;
        vendorCode = data[16];
        return true;
    }

    /// <summary>
    /// Only the size and the version and index fields are checked. dwLength and bCount are not
    /// checked here, and MergeMsOsAdbExtendedCompatIdDescriptor limits the count to the bytes
    /// present.
    /// </summary>
    internal static bool IsValidMsOsExtendedCompatId(ReadOnlySpan<byte> data) =>
        data.Length >= 16 &&
        BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(4, 2)) == 0x0100 &&
        BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(6, 2)) == 0x0004;

    /// <summary>
    /// Tells whether a device's own extended properties reply is usable. The transfer must have
    /// succeeded with data, and the data must be within the buffer.
    /// </summary>
    internal static bool HasNonEmptyMsOsExtendedProperties(EvtezaTransferResult res, ushort requestedLength)
    {
        if (res.Status != 0 || res.ActualLength <= 0 || res.Data.Length < res.ActualLength)
            return false;
        // A request shorter than the 10-byte header cannot be checked, so any non-empty reply
        // counts. For example, requestedLength 4 with ActualLength 4 returns true.
        if (requestedLength < 10)
            return true;
        if (res.ActualLength < 10)
            return false;
        ReadOnlySpan<byte> d = res.Data.AsSpan(0, res.ActualLength);
        // A full header needs version 0x0100, index 5 and at least one property (wCount at offset
        // 8).
        return BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(4, 2)) == 0x0100 &&
               BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(6, 2)) == 0x0005 &&
               BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(8, 2)) > 0;
    }

    /// <summary>
    /// True when any entry in the list carries this interface number with the ADB (protocol 1) or
    /// Fastboot (protocol 3) class triple.
    /// </summary>
    internal static bool IsAdbOrFastbootInterface(IReadOnlyList<EvtezaInterfaceInfo> interfaces, byte interfaceNumber)
    {
        for (int i = 0; i < interfaces.Count; i++)
        {
            EvtezaInterfaceInfo info = interfaces[i];
            if (info.InterfaceNumber == interfaceNumber && info.Class == 0xFF && info.SubClass == 0x42 && (info.Protocol == 0x01 || info.Protocol == 0x03))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Gates both the retry inside OpenSessionCore and the whole of RecoverSessionCore. When it is
    /// false, sessions are handed out without health checks and recovery returns null.
    /// </summary>
    private static bool AllowsHealthRecovery(EvtezaDeviceNode device) => EvtezaHost.NeedsCleanAdbBusReset(device);

    // Vuelve a enumerar el nodo por InstanceId para obtener sus datos actuales.
    // Nunca devuelve null: si la operación falla sigue sirviendo el nodo con el que venía.
    private static EvtezaDeviceNode RefreshNode(EvtezaDeviceNode device, CancellationToken ct)
    {
        try
        {
            // InstanceId is matched case-insensitively. Cancellation still propagates, since the
            // filter only swallows other exceptions.
            return EnumerateDevicesCore(ct).FirstOrDefault(n =>
                n.InstanceId.Equals(device.InstanceId, StringComparison.OrdinalIgnoreCase)) ?? device;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return device;
        }
    }

    private static void CloseSession(Win32EvtezaSession session)
    {
        // Waits synchronously on DisposeAsync and discards any exception, so a failed close cannot
        // stop the restart, reopen or throw that follows in the callers.
        try { session.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
        catch { }
    }

    // Secuencia de reinicio común a la apertura y a la recuperación: reiniciar el nodo,
    // esperar a que Configuration Manager se estabilice y a que la interfaz WinUSB vuelva a aparecer.
    private static void RestartNodeAndWait(string instanceId, CancellationToken ct)
    {
        // The candidate interface GUIDs are gathered before the restart and then used to wait for
        // the interface path to return.
        Guid[] candidates = BuildCandidateInterfaceGuids(instanceId);
        RestartDeviceNodeByInstanceId(instanceId);
        CMP_WaitNoPendingInstallEvents(1500);
        // A timeout is only noted. The caller goes on to open, and OpenSessionOnce then retries or
        // throws if the interface is still missing.
        if (!TryWaitForWinUsbInterface(instanceId, candidates, 2500, ct, true))
            TorvaLin.Shared.Diag.Note($"evteza: la interfaz WinUSB de {instanceId} no reapareció tras reiniciar el nodo");
    }

    private static Win32EvtezaSession OpenSessionCore(EvtezaDeviceNode device, CancellationToken ct)
    {
        Win32EvtezaSession session = OpenSessionOnce(device, ct);
        // Composite-child sessions and devices without health recovery are returned without any
        // health check.
        if (session.IsCompositeChildren || !AllowsHealthRecovery(device))
            return session;
        SessionHealth health = session.CheckHealth(device.ConfigurationValue);
        // PipesFailing is accepted at open time. Only the remaining states lead to a node restart
        // here.
        if (health is SessionHealth.Healthy or SessionHealth.PipesFailing)
            return session;

        // La sesión no nace sana: se cierra, se reinicia el nodo y se abre una segunda sesión.
        TorvaLin.Shared.Diag.Note($"evteza: [{device.BusId}] {health} al abrir; reiniciando el nodo para recuperar {device.InstanceId}");
        CloseSession(session);
        RestartNodeAndWait(device.InstanceId, ct);
        // After a restart the node's data, such as ConfigurationValue and interfaces, can differ,
        // so the second open uses the refreshed node. Exceptions from this second open propagate
        // to the caller.
        device = RefreshNode(device, ct);
        session = OpenSessionOnce(device, ct);
        health = session.CheckHealth(device.ConfigurationValue);
        if (health == SessionHealth.Unconfigured)
        {
            // Sigue sin configurar: se envía SET_CONFIGURATION al dispositivo y se vuelve a comprobar.
            byte configValue = device.ConfigurationValue == 0 ? (byte)1 : device.ConfigurationValue;
            // A ConfigurationValue of 0 sends SET_CONFIGURATION 1, and a value of 2 sends 2. The
            // Win32 result is only logged; the health check that follows decides.
            int rc = session.SetConfigurationOnDevice(configValue);
            TorvaLin.Shared.Diag.Note($"evteza: [{device.BusId}] SET_CONFIGURATION {configValue} real -> Win32 {rc}");
            health = session.CheckHealth(device.ConfigurationValue);
            if (health == SessionHealth.Unconfigured)
            {
                CloseSession(session);
                throw new IOException($"El dispositivo {device.InstanceId} sigue sin configurar tras recuperarlo.");
            }
        }
        // Any state other than Unconfigured is returned here; only Healthy is logged as recovered.
        TorvaLin.Shared.Diag.Note(health == SessionHealth.Healthy
            ? $"evteza: [{device.BusId}] recuperado tras reiniciar el nodo"
            : $"evteza: [{device.BusId}] continúa con aviso de salud ({health}); queda la recuperación en la primera transferencia");
        return session;
    }

    // La recuperación dura en dos pasos:
    // paso 1, reiniciar el nodo (RestartNodeAndWait) y reabrir la sesión;
    // paso 2, si la sesión reabierta no está sana, reciclar su puerto físico
    // (ReconnectPortAndWaitReadyCore) y reabrir de nuevo.
    // Devuelve null si no se permite la recuperación, si el dispositivo deja de estar
    // presente o si no se puede reabrir tras el paso 2.
    private static Win32EvtezaSession? RecoverSessionCore(EvtezaDeviceNode device, CancellationToken ct)
    {
        // Returns null without touching the device when health recovery is not allowed for it.
        if (!AllowsHealthRecovery(device))
            return null;

        // Paso 1: reinicio del dispositivo + reapertura.
        TorvaLin.Shared.Diag.Note($"evteza: [{device.BusId}] recuperación dura, paso 1: reiniciar el nodo {device.InstanceId}");
        RestartNodeAndWait(device.InstanceId, ct);

        Win32EvtezaSession? session = null;
        try
        {
            // Reopening is skipped if the node vanished after the restart. Control then goes
            // straight to the port recycle, which is step 2.
            if (IsDeviceNodePresent(device.InstanceId))
                session = OpenSessionOnce(RefreshNode(device, ct), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            TorvaLin.Shared.Diag.Note($"evteza: [{device.BusId}] no se pudo reabrir tras reiniciar el nodo: {ex.Message}");
        }
        if (session is not null)
        {
            // Step 1 demands Healthy, which is stricter than OpenSessionCore, where PipesFailing
            // is accepted.
            if (session.CheckHealth(RefreshNode(device, ct).ConfigurationValue) == SessionHealth.Healthy)
                return session;
            CloseSession(session);
            session = null;
        }

        // Paso 2: la sesión sigue sin estar sana -> reciclar el puerto físico y reabrir.
        TorvaLin.Shared.Diag.Note($"evteza: [{device.BusId}] recuperación dura, paso 2: reciclar el puerto de {device.InstanceId}");
        // The result of the recycle is only logged. Presence of the node, checked next, decides
        // whether to go on.
        bool recycled = ReconnectPortAndWaitReadyCore(device.InstanceId, ct);
        if (!IsDeviceNodePresent(device.InstanceId))
            return null;
        try
        {
            EvtezaDeviceNode freshNode = RefreshNode(device, ct);
            session = OpenSessionOnce(freshNode, ct);
            SessionHealth health = session.CheckHealth(freshNode.ConfigurationValue);
            TorvaLin.Shared.Diag.Note($"evteza: [{device.BusId}] sesión reabierta tras el paso 2 (puerto reciclado={recycled}, salud={health})");
            // After step 2 the session is returned whatever its health; the health value only goes
            // to the log.
            return session;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            TorvaLin.Shared.Diag.Note($"evteza: [{device.BusId}] no se pudo reabrir tras reciclar el puerto: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Opens one session. It first tries the node's own WinUSB interface, up to 6 times. If none is
    /// found, it opens every present USB child that exposes one. Each path checks presence, so an
    /// unplugged device throws DirectoryNotFoundException rather than a Win32 error.
    /// </summary>
    private static Win32EvtezaSession OpenSessionOnce(EvtezaDeviceNode device, CancellationToken ct)
    {
        Guid[] guids = BuildCandidateInterfaceGuids(device.InstanceId);

        for (int attempt = 0; attempt < 6; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            if (!IsDeviceNodePresent(device.InstanceId))
                throw new DirectoryNotFoundException($"El dispositivo {device.InstanceId} ya no está conectado.");
            // The path can be missing right after enumeration or a restart, and the loop retries
            // for that case.
            string? path = TryFindDeviceInterfacePath(device.InstanceId, guids);
            if (!string.IsNullOrEmpty(path))
            {
                SafeFileHandle file = CreateFileW(path, 0xC0000000u /* GENERIC_READ | GENERIC_WRITE */,
                    0x3u /* FILE_SHARE_READ | FILE_SHARE_WRITE */, IntPtr.Zero, 3u /* OPEN_EXISTING */,
                    0x40000080u /* FILE_FLAG_OVERLAPPED | FILE_ATTRIBUTE_NORMAL */, IntPtr.Zero);
                if (file.IsInvalid)
                {
                    int err = Marshal.GetLastWin32Error();
                    if (!IsDeviceNodePresent(device.InstanceId))
                        throw new DirectoryNotFoundException($"El dispositivo {device.InstanceId} se desconectó al abrir.");
                    // The five listed errors are treated as short-lived and retried after 65 ms on
                    // attempts 0 to 4. On the sixth attempt, or for any other error, a
                    // Win32Exception is thrown.
                    if (attempt < 5 && err is 2
                                                 or 5
                                                 or 31
                                                 or 32
                                                 or 0xAA)
                    {
                        Thread.Sleep(65);
                        continue;
                    }
                    throw new Win32Exception(err, $"CreateFileW (err={err}) failed for {path}");
                }
                try
                {
                    // On success, the file handle and the WinUSB handle both pass into the
                    // session, which then owns them.
                    if (!WinUsb_Initialize(file, out SafeWinUsbHandle iface))
                    {
                        int err = Marshal.GetLastWin32Error();
                        // The file handle is released before retrying or throwing, so each attempt
                        // opens a fresh handle.
                        file.Dispose();
                        if (!IsDeviceNodePresent(device.InstanceId))
                            throw new DirectoryNotFoundException($"El dispositivo {device.InstanceId} se desconectó al inicializar WinUSB.");
                        if (attempt < 5 && err is 2
                                                     or 5
                                                     or 31
                                                     or 32
                                                     or 0xAA)
                        {
                            Thread.Sleep(65);
                            continue;
                        }
                        throw new Win32Exception(err, $"WinUsb_Initialize (err={err}) failed.");
                    }
                    // Single-interface session: composite flag false, one handle pair.
                    return new Win32EvtezaSession(device.BusId, device.ConfigurationValue, device.NumConfigurations,
                        device.Interfaces, [(file, iface)], device.HubPath, device.HubPort, false, device.VendorId, device.ProductId);
                }
                catch
                {
                    // Releases the file handle if anything after CreateFileW throws, including the
                    // Win32Exception above, then rethrows.
                    file.Dispose();
                    throw;
                }
            }
            // A node with present USB children is handled through them, so the wait for a direct
            // interface stops early.
            if (GetPresentChildUsbInstanceIds(device.InstanceId).Count > 0)
                break;
            if (attempt < 5)
                Thread.Sleep(60);
        }

        // Sin interfaz WinUSB directa: se abren los hijos USB presentes del nodo.
        List<(SafeFileHandle File, SafeWinUsbHandle Iface)> sessions = [];
        try
        {
            // Up to 4 rounds, ending as soon as any child opens. Children that fail in a round are
            // skipped, not fatal.
            for (int childAttempt = 0; childAttempt < 4 && sessions.Count == 0; childAttempt++)
            {
                ct.ThrowIfCancellationRequested();
                bool anyLockedChild = false;
                foreach (string childId in GetPresentChildUsbInstanceIds(device.InstanceId))
                {
                    ct.ThrowIfCancellationRequested();
                    string? childPath = TryFindDeviceInterfacePath(childId, BuildCandidateInterfaceGuids(childId));
                    if (string.IsNullOrEmpty(childPath))
                        continue;
                    SafeFileHandle file = CreateFileW(childPath, 0xC0000000u /* GENERIC_READ | GENERIC_WRITE */,
                        0x3u /* FILE_SHARE_READ | FILE_SHARE_WRITE */, IntPtr.Zero, 3u /* OPEN_EXISTING */,
                        0x40000080u /* FILE_FLAG_OVERLAPPED | FILE_ATTRIBUTE_NORMAL */, IntPtr.Zero);
                    if (file.IsInvalid)
                    {
                        int fileErr = Marshal.GetLastWin32Error();
                        // Only the five listed errors mark a child as locked. Other failures skip
                        // the child silently.
                        if (fileErr is 2 or 5 or 31 or 32 or 0xAA)
                            anyLockedChild = true;
                        continue;
                    }
                    if (!WinUsb_Initialize(file, out SafeWinUsbHandle iface))
                    {
                        int initErr = Marshal.GetLastWin32Error();
                        if (initErr is 2 or 5 or 31 or 32 or 0xAA)
                            anyLockedChild = true;
                        file.Dispose();
                        continue;
                    }
                    sessions.Add((file, iface));
                }
                // The 65 ms pause between rounds happens only when some child looked locked, and
                // not after the last round.
                if (sessions.Count == 0 && anyLockedChild && childAttempt < 3)
                    Thread.Sleep(65);
            }

            // No child opened at all. Absence of the node is reported before the missing
            // interface, so an unplug is told apart.
            if (sessions.Count == 0)
            {
                if (!IsDeviceNodePresent(device.InstanceId))
                    throw new DirectoryNotFoundException($"El dispositivo {device.InstanceId} se desconectó antes de abrir WinUSB.");
                throw new IOException($"No se encontró la interfaz WinUSB para {device.BusId} ({device.InstanceId}).");
            }
            return new Win32EvtezaSession(device.BusId, device.ConfigurationValue, device.NumConfigurations,
                device.Interfaces, sessions, device.HubPath, device.HubPort, true, device.VendorId, device.ProductId);
        }
        catch
        {
            // Any exception, cancellation included, releases every pair opened so far before
            // rethrowing, so no half-built session leaks its handles.
            foreach ((SafeFileHandle f, SafeWinUsbHandle i) in sessions)
            {
                i.Dispose();
                f.Dispose();
            }
            throw;
        }
    }

    private static void SetBoolPipePolicy(SafeWinUsbHandle iface, byte pipeId, uint policyType, bool value)
    {
        // The policy value is passed as a single byte of 1 or 0, with length sizeof(byte), which
        // is 1.
        byte b = value ? (byte)1 : (byte)0;
        WinUsb_SetPipePolicy(iface, pipeId, policyType, sizeof(byte), ref b);
    }

    /// <summary>
    /// Appends the GUID strings stored in a REG_SZ or REG_MULTI_SZ value to target. It skips
    /// case-insensitive duplicates and keeps the first-seen order. A missing value, an empty value
    /// or one of another type adds nothing.
    /// </summary>
    private static void AppendRegGuidValues(IntPtr hKey, string valueName, List<string> target)
    {
        uint type = 0;
        uint size = 0;
        // The first query passes no buffer, only to learn the size. Fewer than 2 bytes cannot hold
        // one UTF-16 character.
        if (RegQueryValueExW(hKey, valueName, IntPtr.Zero, ref type, IntPtr.Zero, ref size) != 0 || size < sizeof(char))
            return;
        if (type != (uint)RegistryValueKind.MultiString && type != (uint)RegistryValueKind.String)
            return;

        byte[] buffer = new byte[size];
        if (RegQueryValueExW(hKey, valueName, IntPtr.Zero, ref type, buffer, ref size) != 0)
            return;

        int byteLen = (int)size;
        // An odd byte count is rounded down to whole UTF-16 characters. For example, 77 bytes are
        // read as 76, which is 38 chars.
        int charLen = byteLen & ~1;
        string raw = Encoding.Unicode.GetString(buffer, 0, charLen);
        // Splitting on NUL covers both types: a REG_SZ yields one entry and a REG_MULTI_SZ yields
        // several. The empty pieces from the terminators are dropped.
        foreach (string g in raw.Split('\0', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!target.Contains(g, StringComparer.OrdinalIgnoreCase))
                target.Add(g);
        }
    }

    /// <summary>
    /// Reads the device's hardware registry key read-only. Returns null when the key cannot be
    /// opened or holds no GUIDs.
    /// </summary>
    private static string[]? ReadDeviceInterfaceGuids(IntPtr hDevInfo, ref SP_DEVINFO_DATA devInfo)
    {
        IntPtr key = SetupDiOpenDevRegKey(hDevInfo, ref devInfo, DICS_FLAG_GLOBAL, 0, DIREG_DEV, KEY_QUERY_VALUE);
        if (key == InvalidHandleValue || key == IntPtr.Zero)
            return null;

        try
        {
            List<string> found = [];
            // The plural and singular values are merged into one list, plural first, with
            // duplicates dropped.
            AppendRegGuidValues(key, "DeviceInterfaceGUIDs", found);
            AppendRegGuidValues(key, "DeviceInterfaceGUID", found);
            return found.Count > 0 ? found.ToArray() : null;
        }
        finally
        {
            RegCloseKey(key);
        }
    }

    /// <summary>
    /// Replaces the interface GUIDs with a single DeviceInterfaceGUIDs multi-string. It creates the
    /// hardware key if it cannot be opened and throws when neither open nor create works.
    /// </summary>
    private static void WriteDeviceInterfaceGuids(IntPtr hDevInfo, ref SP_DEVINFO_DATA devInfo, string[] guids)
    {
        IntPtr key = SetupDiOpenDevRegKey(hDevInfo, ref devInfo, DICS_FLAG_GLOBAL, 0, DIREG_DEV, KEY_SET_VALUE);
        if (key == InvalidHandleValue || key == IntPtr.Zero)
            key = SetupDiCreateDevRegKeyW(hDevInfo, ref devInfo, DICS_FLAG_GLOBAL, 0, DIREG_DEV, IntPtr.Zero, null);
        if (key == InvalidHandleValue || key == IntPtr.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "SetupDiOpenDevRegKey/Create failed for DeviceInterfaceGUIDs.");
        try
        {
            // REG_MULTI_SZ layout: each string ends in NUL and one more NUL closes the list. For
            // example, ["{a}","{b}"] becomes "{a}\0{b}\0\0".
            string multiSz = string.Join('\0', guids) + "\0\0";
            byte[] bytes = Encoding.Unicode.GetBytes(multiSz);
            int rc = RegSetValueExW(key, "DeviceInterfaceGUIDs", 0, (uint)RegistryValueKind.MultiString, bytes, (uint)bytes.Length);
            if (rc != 0)
                throw new Win32Exception(rc, "RegSetValueExW(DeviceInterfaceGUIDs) failed.");
            // Removing the singular value leaves the plural one as the only source. Its result is
            // ignored because the value may not exist.
            RegDeleteValueW(key, "DeviceInterfaceGUID");
        }
        finally
        {
            RegCloseKey(key);
        }
    }

    /// <summary>
    /// Puts back a list saved earlier, for example one returned by ReadDeviceInterfaceGuids, which
    /// merges both values. The list is always written as the plural value. A key that cannot be
    /// opened is skipped silently.
    /// </summary>
    private static void RestoreInterfaceGuids(IntPtr hDevInfo, ref SP_DEVINFO_DATA devInfo, string[]? previous, bool deleteIfNull)
    {
        IntPtr key = SetupDiOpenDevRegKey(hDevInfo, ref devInfo, DICS_FLAG_GLOBAL, 0, DIREG_DEV, KEY_SET_VALUE);
        if (key == InvalidHandleValue || key == IntPtr.Zero)
            return;
        try
        {
            // The singular value is always removed, since any saved singular GUID is already part
            // of previous.
            RegDeleteValueW(key, "DeviceInterfaceGUID");
            if (previous is { Length: > 0 })
            {
                string multiSz = string.Join('\0', previous) + "\0\0";
                byte[] bytes = Encoding.Unicode.GetBytes(multiSz);
                RegSetValueExW(key, "DeviceInterfaceGUIDs", 0, (uint)RegistryValueKind.MultiString, bytes, (uint)bytes.Length);
            }
            else if (deleteIfNull)
            {
                // With no saved list, the plural value is removed only on request; otherwise the
                // current value is left as it is.
                RegDeleteValueW(key, "DeviceInterfaceGUIDs");
            }
        }
        finally
        {
            RegCloseKey(key);
        }
    }

    // ---------- SetupAPI helpers ----------

    private static string GetDeviceInstanceId(IntPtr hDevInfo, ref SP_DEVINFO_DATA devInfo)
    {
        var sb = new StringBuilder(512);
        // Any failure, including an ID longer than the 512-char buffer, yields an empty string
        // rather than null.
        if (!SetupDiGetDeviceInstanceIdW(hDevInfo, ref devInfo, sb, sb.Capacity, out _))
            return "";
        return sb.ToString();
    }

    private static string? GetDeviceRegistryString(IntPtr hDevInfo, ref SP_DEVINFO_DATA devInfo, uint prop)
    {
        // The sizing call with no buffer is expected to fail and report the required size. A
        // success here means the property has no data.
        if (SetupDiGetDeviceRegistryPropertyW(hDevInfo, ref devInfo, prop, out _, null, 0, out uint required))
            return null;
        if (required == 0) return null;
        var buf = new byte[required];
        if (!SetupDiGetDeviceRegistryPropertyW(hDevInfo, ref devInfo, prop, out _, buf, required, out _))
            return null;
        string s = Encoding.Unicode.GetString(buf);
        int nul = s.IndexOf('\0');
        // Only the text before the first NUL is kept, so for a multi-string property just the
        // first string is returned.
        return nul >= 0 ? s.Substring(0, nul) : s;
    }

    private static uint GetDeviceRegistryDword(IntPtr hDevInfo, ref SP_DEVINFO_DATA devInfo, uint prop)
    {
        var buf = new byte[4];
        // Returns 0 when the property cannot be read, so a stored 0 and a failure look the same.
        if (!SetupDiGetDeviceRegistryPropertyW(hDevInfo, ref devInfo, prop, out _, buf, 4, out _))
            return 0;
        return BitConverter.ToUInt32(buf, 0);
    }

    private static string? GetDevNodeStringProperty(uint devInst, uint cmProp)
    {
        uint cb = 0;
        // The first call only sizes the buffer and its return code is ignored. A size under 2
        // bytes means no usable string.
        CM_Get_DevNode_Registry_PropertyW(devInst, cmProp, out uint _, null, ref cb, 0);
        if (cb < sizeof(char))
            return null;
        byte[] buf = new byte[cb];
        if (CM_Get_DevNode_Registry_PropertyW(devInst, cmProp, out _, buf, ref cb, 0) != 0)
            return null;
        int byteLen = (int)cb;
        // Odd byte counts are rounded down to whole UTF-16 chars before decoding. The text is then
        // cut at the first NUL.
        int charLen = byteLen & ~1;
        string s = Encoding.Unicode.GetString(buf, 0, charLen);
        int nul = s.IndexOf('\0');
        return nul >= 0 ? s.Substring(0, nul) : s;
    }

    /// <summary>
    /// Multi-string counterpart of GetDevNodeStringProperty. It returns an empty list, not null,
    /// when the property is missing or unreadable, and drops empty and whitespace-only parts.
    /// </summary>
    private static IReadOnlyList<string> GetDevNodeMultiSzProperty(uint devInst, uint cmProp)
    {
        uint cb = 0;
        CM_Get_DevNode_Registry_PropertyW(devInst, cmProp, out uint _, null, ref cb, 0);
        if (cb < sizeof(char))
            return [];
        byte[] buf = new byte[cb];
        if (CM_Get_DevNode_Registry_PropertyW(devInst, cmProp, out _, buf, ref cb, 0) != 0)
            return [];
        int byteLen = (int)cb;
        int charLen = byteLen & ~1;
        string s = Encoding.Unicode.GetString(buf, 0, charLen);
        return s.Split('\0', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static string? GetDeviceInterfaceDetailPath(IntPtr hDevInfo, ref SP_DEVICE_INTERFACE_DATA ifData, ref SP_DEVINFO_DATA devInfo)
    {
        SetupDiGetDeviceInterfaceDetailW(hDevInfo, ref ifData, IntPtr.Zero, 0, out uint required, ref devInfo);
        // A size below 8 cannot hold the 4-byte cbSize field plus a path with its terminator.
        if (required < 8)
            return null;
        IntPtr buf = Marshal.AllocHGlobal((int)required);
        try
        {
            // cbSize must state the struct's declared size, which is 8 on 64-bit and 6 on 32-bit
            // because of packing, and not the allocated buffer size.
            Marshal.WriteInt32(buf, 0, IntPtr.Size == 8 ? 8 : 6);
            if (!SetupDiGetDeviceInterfaceDetailW(hDevInfo, ref ifData, buf, required, out _, ref devInfo))
                return null;
            // The device path starts right after the 4-byte cbSize. PtrToStringUni copies it into
            // a managed string before the buffer is freed.
            return Marshal.PtrToStringUni(new IntPtr(buf.ToInt64() + 4));
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    // ---------- constantes y overlapped ----------

    private static readonly Guid PandaInterfaceGuid = new Guid("{9B4F2C10-5E7A-4D3B-8F12-706E64736D68}");
    /// <summary>
    /// Standard Windows device interface class GUIDs for USB hubs and USB devices.
    /// </summary>
    private static readonly Guid GuidDevInterfaceUsbHub = new Guid("F18A0E88-C30C-11D0-8815-00A0C906BED8");
    private static readonly Guid GuidDevInterfaceUsbDevice = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
    /// <summary>
    /// Built once when the type is initialised. BuildMsOsAdbExtendedPropertiesDescriptor hands out
    /// copies of it, never the array itself.
    /// </summary>
    private static readonly byte[] FullAdbMsOsExtendedProperties = CreateAdbMsOsExtendedProperties();

    /// <summary>
    /// OVERLAPPED is two pointer-sized status fields, an 8-byte offset union and the event handle.
    /// That is 32 bytes on 64-bit and 20 on 32-bit.
    /// </summary>
    private static int OverlappedStructSize => IntPtr.Size * 3 + 8;
    /// <summary>
    /// The event handle comes after the two status fields and the offset union, at 24 on 64-bit and
    /// 16 on 32-bit.
    /// </summary>
    private static int OverlappedEventOffset => IntPtr.Size * 2 + 8;
    /// <summary>
    /// The -1 handle value that SetupDiOpenDevRegKey returns on failure. Callers also check for
    /// zero.
    /// </summary>
    private static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

    /// <summary>
    /// Maps 4 to 0 and 3 to 1. Every other value, 0 included, maps to 2.
    /// </summary>
    internal static int MapKindCode(byte code) => code switch
    {
        4 => 0,
        3 => 1,
        _ => 2,
    };
}
