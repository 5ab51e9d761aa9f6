/*
 * Implements the Windows side of ADB/Fastboot provisioning over SetupAPI, CfgMgr32 and the
 * registry. EnumeratePresentUsbNodes takes a snapshot of each present USB-enumerated node that
 * sits under the USB/IP controller: its service, hardware and compatible IDs, interface GUID
 * registry values, ancestor chain, and whether the ADB/Fastboot interface is published. The
 * polling loop reads those snapshots and passes actions to ApplyActionsAsync. ApplyActionsAsync
 * applies each action in process when the agent is already an administrator; otherwise it goes
 * through the elevation policy, which relaunches the agent. A change is either a rewrite of the
 * interface GUIDs followed by a property-change restart, or a full install of the inbox winusb.inf
 * with the driver search limited to that single INF.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace TorvaLin.Agent.Technician;

public static partial class TechUsbPnp
{
    /// <summary>
    /// ProvisionVirtualAdbFastbootAsync depends only on this interface, so enumeration, the install
    /// wait and the writes can be swapped out. Win32TechUsbPnpBackend is the implementation the
    /// public entry points pass in.
    /// </summary>
    internal interface ITechUsbPnpBackend
    {
        /// <summary>
        /// The Win32 implementation already drops nodes outside USB/IP ancestry. Callers still
        /// check ancestry again on every snapshot they act on.
        /// </summary>
        IReadOnlyList<UsbDevNodeSnapshot> EnumeratePresentUsbNodes();
        /// <summary>
        /// The polling loop passes 350 ms. False means installs were still pending when the timeout
        /// ran out, or the wait itself failed.
        /// </summary>
        bool WaitNoPendingInstallEvents(uint timeoutMs);
        /// <summary>
        /// Returns the number of nodes fixed, never negative. On the elevation path, the policy
        /// turns the child's "no candidates" result (-1) into 0 before returning.
        /// </summary>
        Task<int> ApplyActionsAsync(IReadOnlyList<ProvisionAction> actions, CancellationToken ct);
    }

    private sealed partial class Win32TechUsbPnpBackend : SetupApi, ITechUsbPnpBackend
    {
        /// <summary>
        /// A single shared instance. The public entry points, the elevated one-shot path and
        /// ApplySingleActionInProcess all use it to enumerate.
        /// </summary>
        public static readonly Win32TechUsbPnpBackend Instance = new();
        /// <summary>
        /// INVALID_HANDLE_VALUE (-1) is what SetupDiGetClassDevsW and SetupDiCreateDeviceInfoList
        /// return on failure. Registry key handles from SetupDiOpenDevRegKey are checked against it
        /// and also against zero.
        /// </summary>
        private static readonly nint InvalidHandleValue = new(-1);
    }

    /// <summary>
    /// SetupAPI, CfgMgr32 and registry interop shared by the PnP backends that derive from it: the
    /// technician one here and the customer USB engine (Customer/Evteza).
    /// </summary>
    internal abstract class SetupApi
    {
        /// <summary>
        /// These values mirror the Windows SDK headers. The SPDRP_* codes are for SetupAPI property
        /// reads and the CM_DRP_* codes for CfgMgr reads of the same property. Each CM_DRP code is
        /// its SPDRP code plus one: hardware ID is 1 versus 2, and service is 4 versus 5.
        /// </summary>
        internal const uint DIGCF_PRESENT = 0x0000_0002;
        internal const uint DIGCF_ALLCLASSES = 0x0000_0004;
        internal const uint DIGCF_DEVICEINTERFACE = 0x0000_0010;
        internal const uint SPDRP_HARDWAREID = 0x0000_0001;
        internal const uint SPDRP_COMPATIBLEIDS = 0x0000_0002;
        internal const uint SPDRP_SERVICE = 0x0000_0004;
        internal const uint CM_DRP_HARDWAREID = 0x0000_0002;
        internal const uint CM_DRP_SERVICE = 0x0000_0005;
        internal const uint DICS_FLAG_GLOBAL = 0x0000_0001;
        internal const uint DIREG_DEV = 0x0000_0001;
        internal const uint KEY_QUERY_VALUE = 0x0000_0001;
        internal const uint KEY_SET_VALUE = 0x0000_0002;
        internal const uint REG_SZ = 0x0000_0001;
        internal const uint REG_MULTI_SZ = 0x0000_0007;
        /// <summary>
        /// With DI_ENUMSINGLEINF, the driver search reads only the INF named in DriverPath.
        /// DI_QUIETINSTALL suppresses installer UI. DI_FLAGSEX_ALLOWEXCLUDEDDRVS keeps drivers
        /// marked as excluded from selection in the list.
        /// </summary>
        internal const uint DI_ENUMSINGLEINF = 0x0001_0000;
        internal const uint DI_QUIETINSTALL = 0x0080_0000;
        internal const uint DI_FLAGSEX_ALLOWEXCLUDEDDRVS = 0x0000_0800;
        internal const uint DIOD_INHERIT_CLASSDRVS = 0x0000_0002;
        internal const uint SPDIT_CLASSDRIVER = 0x0000_0001;
        /// <summary>
        /// RestartDeviceNode uses this pair: DIF_PROPERTYCHANGE as the install function and
        /// DICS_PROPCHANGE as the state change.
        /// </summary>
        internal const uint DIF_PROPERTYCHANGE = 0x0000_0012;
        internal const uint DICS_PROPCHANGE = 0x0000_0003;
        /// <summary>
        /// CfgMgr calls return zero on success. CMP_WaitNoPendingInstallEvents is also compared to
        /// this value, because its success code is zero as well.
        /// </summary>
        internal const uint CR_SUCCESS = 0x0000_0000;
        internal const uint CM_LOCATE_DEVNODE_NORMAL = 0x00000000;

        /// <summary>
        /// Every SetupAPI call that takes this struct requires cbSize to equal the marshalled size,
        /// and Create sets it. Reserved is pointer-sized, so the size differs between 32-bit and
        /// 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public nint Reserved;

            public static SP_DEVINFO_DATA Create() => new()
            {
                cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>()
            };
        }

        /// <summary>
        /// As with SP_DEVINFO_DATA, Create fills cbSize. SetupDiEnumDeviceInterfaces writes the
        /// other fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SP_DEVICE_INTERFACE_DATA
        {
            public uint cbSize;
            public Guid InterfaceClassGuid;
            public uint Flags;
            public nuint Reserved;

            public static SP_DEVICE_INTERFACE_DATA Create() => new()
            {
                cbSize = (uint)Marshal.SizeOf<SP_DEVICE_INTERFACE_DATA>()
            };
        }

        /// <summary>
        /// DriverPath is an inline buffer of 260 UTF-16 characters. InstallInboxWinUsbWithGuids
        /// puts the full path of winusb.inf in it so that DI_ENUMSINGLEINF has an INF to read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct SP_DEVINSTALL_PARAMS_W
        {
            public uint cbSize;
            public uint Flags;
            public uint FlagsEx;
            public nint hwndParent;
            public nint InstallMsgHandler;
            public nint InstallMsgHandlerContext;
            public nint FileQueue;
            public nuint ClassInstallReserved;
            public uint Reserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string DriverPath;

            /// <summary>
            /// Create starts DriverPath as an empty string. Callers replace it only after reading
            /// the current parameters.
            /// </summary>
            public static SP_DEVINSTALL_PARAMS_W Create() => new()
            {
                cbSize = (uint)Marshal.SizeOf<SP_DEVINSTALL_PARAMS_W>(),
                DriverPath = ""
            };
        }

        // Pack 4: setupapi.h packs to 1 on 32-bit (1564 bytes, DriverVersion at 1556); x64 is unchanged (1568).
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        internal struct SP_DRVINFO_DATA_V2_W
        {
            public uint cbSize;
            public uint DriverType;
            public nuint Reserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Description;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string MfgName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string ProviderName;
            public uint DriverDateLow;
            public uint DriverDateHigh;
            public ulong DriverVersion;

            /// <summary>
            /// SetupDiEnumDriverInfoW requires the caller to set cbSize. TryPickWinUsbDriver calls
            /// Create once per index so each enumeration starts from a correctly sized struct.
            /// </summary>
            public static SP_DRVINFO_DATA_V2_W Create() => new()
            {
                cbSize = (uint)Marshal.SizeOf<SP_DRVINFO_DATA_V2_W>()
            };
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct SP_CLASSINSTALL_HEADER
        {
            public uint cbSize;
            public uint InstallFunction;
        }

        /// <summary>
        /// The header must come first because SetupDiSetClassInstallParamsW reads the header at the
        /// start of the buffer. RestartDeviceNode passes the size of the whole struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SP_PROPCHANGE_PARAMS
        {
            public SP_CLASSINSTALL_HEADER ClassInstallHeader;
            public uint StateChange;
            public uint Scope;
            public uint HwProfile;
        }

        /// <summary>
        /// The nint ClassGuid overload lets EnumeratePresentUsbNodes pass IntPtr.Zero together with
        /// DIGCF_ALLCLASSES. Enumerator is "USB" in that call.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern nint SetupDiGetClassDevsW(
            nint ClassGuid,
            string Enumerator,
            nint hwndParent,
            uint Flags);

        /// <summary>
        /// IsDeviceInterfacePublished uses this ref Guid overload with DIGCF_DEVICEINTERFACE.
        /// There, Enumerator carries a device instance ID, which limits the set to that one device.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern nint SetupDiGetClassDevsW(
            ref Guid ClassGuid,
            string Enumerator,
            nint hwndParent,
            uint Flags);

        /// <summary>
        /// Creates an empty set. Devices are then added one at a time with SetupDiOpenDeviceInfoW,
        /// by instance ID.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern nint SetupDiCreateDeviceInfoList(
            nint ClassGuid,
            nint hwndParent);

        /// <summary>
        /// OpenFlags is either 0 or DIOD_INHERIT_CLASSDRVS. With the second flag, the opened device
        /// inherits the class driver list already built for the set.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiOpenDeviceInfoW(
            nint DeviceInfoSet,
            string DeviceInstanceId,
            nint hwndParent,
            uint OpenFlags,
            ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiDestroyDeviceInfoList(nint DeviceInfoSet);

        /// <summary>
        /// Returns false once MemberIndex passes the last element, and that ends the enumeration
        /// loops.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInfo(
            nint DeviceInfoSet,
            uint MemberIndex,
            ref SP_DEVINFO_DATA DeviceInfoData);

        /// <summary>
        /// DeviceInfoData is nint so callers can pass IntPtr.Zero and search interfaces across the
        /// whole set.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInterfaces(
            nint DeviceInfoSet,
            nint DeviceInfoData,
            ref Guid InterfaceClassGuid,
            uint MemberIndex,
            ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceInstanceIdW(
            nint DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            StringBuilder DeviceInstanceId,
            int DeviceInstanceIdSize,
            out uint RequiredSize);

        /// <summary>
        /// Callers call this twice: first with a null buffer and zero size to learn RequiredSize,
        /// then with a buffer of that size.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceRegistryPropertyW(
            nint DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            uint Property,
            out uint PropertyRegDataType,
            byte[]? PropertyBuffer,
            uint PropertyBufferSize,
            out uint RequiredSize);

        /// <summary>
        /// Returns INVALID_HANDLE_VALUE on failure. Callers also treat a zero handle as failure.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern nint SetupDiOpenDevRegKey(
            nint DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            uint Scope,
            uint HwProfile,
            uint KeyType,
            uint samDesired);

        /// <summary>
        /// WriteDeviceInterfaceGuids calls this only after the open fails, so the device key gets
        /// created when it does not exist yet.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern nint SetupDiCreateDevRegKeyW(
            nint DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            uint Scope,
            uint HwProfile,
            uint KeyType,
            nint InfHandle,
            string? InfSectionName);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceInstallParamsW(
            nint DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            ref SP_DEVINSTALL_PARAMS_W DeviceInstallParams);

        /// <summary>
        /// With IntPtr.Zero as DeviceInfoData, these overloads read and write the install
        /// parameters of the whole set rather than of one device.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceInstallParamsW(
            nint DeviceInfoSet,
            nint DeviceInfoData,
            ref SP_DEVINSTALL_PARAMS_W DeviceInstallParams);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiSetDeviceInstallParamsW(
            nint DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            ref SP_DEVINSTALL_PARAMS_W DeviceInstallParams);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiSetDeviceInstallParamsW(
            nint DeviceInfoSet,
            nint DeviceInfoData,
            ref SP_DEVINSTALL_PARAMS_W DeviceInstallParams);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiBuildDriverInfoList(
            nint DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            uint DriverType);

        /// <summary>
        /// The IntPtr.Zero form builds or destroys the set's global class driver list. The ref form
        /// works on one device's own list. Each list is destroyed in the same form it was built.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiBuildDriverInfoList(
            nint DeviceInfoSet,
            nint DeviceInfoData,
            uint DriverType);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiDestroyDriverInfoList(
            nint DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            uint DriverType);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiDestroyDriverInfoList(
            nint DeviceInfoSet,
            nint DeviceInfoData,
            uint DriverType);

        /// <summary>
        /// MemberIndex counts up from 0 until the call returns false.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiEnumDriverInfoW(
            nint DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            uint DriverType,
            uint MemberIndex,
            ref SP_DRVINFO_DATA_V2_W DriverInfoData);

        /// <summary>
        /// DriverInfoDetailData points at an SP_DRVINFO_DETAIL_DATA_W buffer; with IntPtr.Zero and a
        /// size of 0 the call fails with ERROR_INSUFFICIENT_BUFFER and only fills RequiredSize.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiGetDriverInfoDetailW(
            nint DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            ref SP_DRVINFO_DATA_V2_W DriverInfoData,
            nint DriverInfoDetailData,
            uint DriverInfoDetailDataSize,
            out uint RequiredSize);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiSetSelectedDriverW(
            nint DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            ref SP_DRVINFO_DATA_V2_W DriverInfoData);

        // La ruta de reinicio solo usa DIF_PROPERTYCHANGE.
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiSetClassInstallParamsW(
            nint DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            ref SP_PROPCHANGE_PARAMS ClassInstallParams,
            int ClassInstallParamsSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiCallClassInstaller(
            uint InstallFunction,
            nint DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData);

        /// <summary>
        /// InstallInboxWinUsbWithGuids passes Flags 0 and the driver it selected. NeedReboot feeds
        /// the decision to restart the node.
        /// </summary>
        [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool DiInstallDevice(
            nint hwndParent,
            nint DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            ref SP_DRVINFO_DATA_V2_W DriverInfoData,
            uint Flags,
            [MarshalAs(UnmanagedType.Bool)] out bool NeedReboot);

        /// <summary>
        /// With a zero DriverInfoData the best driver in the store is installed, or the null driver
        /// with DIIDFLAG_INSTALLNULLDRIVER.
        /// </summary>
        [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool DiInstallDevice(
            nint hwndParent,
            nint DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            nint DriverInfoData,
            uint Flags,
            [MarshalAs(UnmanagedType.Bool)] out bool NeedReboot);

        /// <summary>
        /// CfgMgr functions return a CONFIGRET status rather than setting the last error, so there
        /// is no SetLastError and every result is compared to CR_SUCCESS.
        /// </summary>
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        internal static extern uint CM_Locate_DevNodeW(
            out uint pdnDevInst,
            string pDeviceID,
            uint ulFlags);
        /// <summary>
        /// Callers stop walking when the parent is 0 or equals the current node.
        /// </summary>
        [DllImport("cfgmgr32.dll")]
        internal static extern uint CM_Get_Parent(out uint pdnDevInst, uint dnDevInst, uint ulFlags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        internal static extern uint CM_Get_Device_IDW(uint dnDevInst, StringBuilder Buffer, int BufferLen, uint ulFlags);

        /// <summary>
        /// pulLength is in bytes, and the call updates it. A first call with a null Buffer only
        /// reports the size needed.
        /// </summary>
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        internal static extern uint CM_Get_DevNode_Registry_PropertyW(
            uint dnDevInst, uint ulProperty, out uint pulRegDataType, byte[]? Buffer, ref uint pulLength, uint ulFlags);

        [DllImport("cfgmgr32.dll")]
        internal static extern uint CMP_WaitNoPendingInstallEvents(uint dwTimeout);

        /// <summary>
        /// The byte[] overload reads the data. The nint overload is called with IntPtr.Zero to get
        /// only the type and byte size.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int RegQueryValueExW(
            nint hKey,
            string lpValueName,
            nint lpReserved,
            ref uint lpType,
            byte[] lpData,
            ref uint lpcbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int RegQueryValueExW(
            nint hKey,
            string lpValueName,
            nint lpReserved,
            ref uint lpType,
            nint lpData,
            ref uint lpcbData);

        /// <summary>
        /// cbData is a byte count, which is twice the number of UTF-16 characters including the
        /// terminators.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int RegSetValueExW(
            nint hKey,
            string lpValueName,
            uint Reserved,
            uint dwType,
            byte[] lpData,
            uint cbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int RegDeleteValueW(nint hKey, string lpValueName);

        [DllImport("advapi32.dll")]
        internal static extern int RegCloseKey(nint hKey);
    }

    private sealed partial class Win32TechUsbPnpBackend
    {
        /// <summary>
        /// Returns an empty list when the device set cannot be created. Callers then see no targets
        /// rather than an exception.
        /// </summary>
        public IReadOnlyList<UsbDevNodeSnapshot> EnumeratePresentUsbNodes()
        {
            var nodes = new List<UsbDevNodeSnapshot>();
            // DIGCF_PRESENT (0x02) | DIGCF_ALLCLASSES (0x04): todos los dispositivos PRESENTES.
            var hDevInfo = SetupDiGetClassDevsW(IntPtr.Zero, "USB", IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
            if (hDevInfo == InvalidHandleValue) return nodes;

            try
            {
                // Los ancestros se cachean por DevInst dentro de una misma enumeración.
                var ancestorCache = new Dictionary<uint, AncestorInfo>();
                // One SP_DEVINFO_DATA is reused across iterations. SetupDiEnumDeviceInfo
                // overwrites its body and leaves the cbSize set by Create in place.
                var devInfo = SP_DEVINFO_DATA.Create();
                for (uint i = 0; SetupDiEnumDeviceInfo(hDevInfo, i, ref devInfo); i++)
                {
                    var instanceId = GetDeviceInstanceId(hDevInfo, ref devInfo);
                    // A node whose ID cannot be read is skipped, because every later lookup and
                    // action is keyed by instance ID.
                    if (string.IsNullOrEmpty(instanceId)) continue;

                    // Ancestry is checked before any device property is read, so nodes that are
                    // not virtual never get registry reads.
                    var ancestors = ReadAncestors(devInfo.DevInst, ancestorCache);
                    if (!IsVirtualUsbIpAncestry(ancestors)) continue;

                    // An empty service means no function driver is bound. The polling loop treats
                    // that as a driverless node.
                    var service = GetDeviceRegistryString(hDevInfo, ref devInfo, SPDRP_SERVICE) ?? "";
                    var hardwareIds = GetDeviceRegistryMultiSz(hDevInfo, ref devInfo, SPDRP_HARDWAREID);
                    var compatibleIds = GetDeviceRegistryMultiSz(hDevInfo, ref devInfo, SPDRP_COMPATIBLEIDS);
                    // Reads DeviceInterfaceGUIDs and DeviceInterfaceGUID from the device's
                    // hardware key. If the key is missing, both come back empty.
                    var (interfaceGuids, singleInterfaceGuid) = ReadDeviceInterfaceGuidValues(hDevInfo, ref devInfo);

                    // Interfaz activa = servicio WinUSB + interfaz ADB/Fastboot publicada.
                    var isAdbInterfaceActive = string.Equals(service, "WinUSB", StringComparison.OrdinalIgnoreCase)
                        && IsDeviceInterfacePublished(instanceId, AdbFastbootGuid);

                    // IsAdbInterfaceActive is always passed explicitly here, so the record's
                    // default of true never applies to real snapshots.
                    nodes.Add(new UsbDevNodeSnapshot(
                        instanceId,
                        service,
                        hardwareIds,
                        compatibleIds,
                        interfaceGuids,
                        singleInterfaceGuid,
                        ancestors,
                        isAdbInterfaceActive));
                }
            }
            finally
            {
                // Runs even if a property read throws, so the set handle is released on every path
                // after creation.
                SetupDiDestroyDeviceInfoList(hDevInfo);
            }

            return nodes;
        }

        public bool WaitNoPendingInstallEvents(uint timeoutMs)
        {
            // Maps the zero success result to true. A timeout or a failed wait both give false.
            return CMP_WaitNoPendingInstallEvents(timeoutMs) == CR_SUCCESS;
        }

        public async Task<int> ApplyActionsAsync(IReadOnlyList<ProvisionAction> actions, CancellationToken ct)
        {
            if (actions.Count == 0)
                return 0;

            // Example: an administrator agent with three actions, two of which succeed, returns 2
            // and never touches the cooldown state.
            if (IsCurrentProcessAdmin())
            {
                var fixedCount = 0;
                foreach (var action in actions)
                {
                    // Cancellation is checked between actions. An action that has started runs to
                    // completion.
                    ct.ThrowIfCancellationRequested();
                    if (ApplySingleActionInProcess(action))
                        fixedCount++;
                }
                return fixedCount;
            }

            // No elevado: intentar UNA VEZ relanzar el agente (UAC) en modo
            // --fix-usbip-pnp.
            return await ExecuteWithElevationPolicyAsync(
                actions,
                DateTimeOffset.UtcNow,
                InvokeSelfElevatedAsync,
                ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Punto de entrada del proceso elevado (rama <c>--fix-usbip-pnp</c>).
        /// Reenumera PnP local y, si se recibió una lista de ids, solo toca esos.
        /// Códigos: 0 = todo reparado, 2 = fallo parcial, 3 = sin candidatos,
        /// 5 = sin privilegios de administrador.
        /// </summary>
        public static int RunElevatedOneShotInProcess(HashSet<string>? allowedIds)
        {
            // Returns 5 before reading or writing anything. Every other exit code comes from the
            // actual pass over the nodes.
            if (!IsCurrentProcessAdmin())
                return 5;

            // Gives pending installs up to 500 ms to settle before the snapshot is taken. The
            // result is ignored, so the pass continues after a timeout.
            CMP_WaitNoPendingInstallEvents(500);

            // Takes a fresh snapshot in this process, so decisions reflect the node state at the
            // time the elevated pass runs rather than what the parent saw.
            var nodes = Instance.EnumeratePresentUsbNodes();
            var totalCandidates = 0;
            var fixedCount = 0;
            foreach (var node in nodes)
            {
                // A null allowedIds means every qualifying node is considered. When IDs were
                // given, only those are examined.
                if (allowedIds != null && !allowedIds.Contains(node.InstanceId))
                    continue;
                // The same format, ancestry and ADB/Fastboot class filters as the polling loop
                // apply. An allowed ID that no longer qualifies is skipped and does not count as a
                // candidate.
                if (!IsValidUsbInstanceId(node.InstanceId)
                    || !IsVirtualUsbIpAncestry(node.Ancestors)
                    || !IsAdbOrFastbootInterface(node.HardwareIds, node.CompatibleIds))
                    continue;

                if (string.Equals(node.Service, "WinUSB", StringComparison.OrdinalIgnoreCase))
                {
                    var hasGuid = HasAdbFastbootGuid(node.DeviceInterfaceGuids, node.SingleDeviceInterfaceGuid);
                    // A WinUSB node that already has the GUID counts as healthy if its interface
                    // is active or becomes active within InactiveGuidSettle (2.2 s). Such a node
                    // is neither counted nor modified.
                    if (hasGuid && (node.IsAdbInterfaceActive || WaitInterfacePublished(node.InstanceId, InactiveGuidSettle)))
                        continue;

                    totalCandidates++;
                    var mergedGuids = BuildMergedInterfaceGuids(node.DeviceInterfaceGuids, node.SingleDeviceInterfaceGuid);
                    // PrimaryHardwareId stays empty because it only feeds the cooldown key, which
                    // the parent process owns.
                    if (ApplySingleActionInProcess(new ProvisionAction(
                            ProvisionActionKind.AddInterfaceGuidAndRestart, node.InstanceId, mergedGuids, "")))
                        fixedCount++;
                }
                else if (string.IsNullOrWhiteSpace(node.Service))
                {
                    totalCandidates++;
                    var mergedGuids = BuildMergedInterfaceGuids(node.DeviceInterfaceGuids, node.SingleDeviceInterfaceGuid);
                    if (ApplySingleActionInProcess(new ProvisionAction(
                            ProvisionActionKind.InstallWinUsbWithGuid, node.InstanceId, mergedGuids, "")))
                        fixedCount++;
                }
            }

            // Example: 2 candidates with 1 fixed returns 2. With no candidates it returns 3, which
            // InvokeSelfElevatedAsync maps to -1 so that no cooldown is recorded.
            if (totalCandidates == 0) return 3;       // no candidates present
            if (fixedCount >= totalCandidates) return 0;
            return 2;                                  // partial failure
        }

        /// <summary>
        /// Asks SetupAPI for present interfaces of interfaceGuid, using the instance ID as the
        /// enumerator. Finding the interface at index 0 is enough to return true.
        /// </summary>
        private static bool IsDeviceInterfacePublished(string instanceId, Guid interfaceGuid)
        {
            var guid = interfaceGuid;
            var hDevInfo = SetupDiGetClassDevsW(ref guid, instanceId, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            if (hDevInfo == InvalidHandleValue)
                return false;
            try
            {
                var interfaceData = SP_DEVICE_INTERFACE_DATA.Create();
                return SetupDiEnumDeviceInterfaces(hDevInfo, IntPtr.Zero, ref guid, 0, ref interfaceData);
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(hDevInfo);
            }
        }

        /// <summary>
        /// Walks at most 16 parents, nearest first, so ancestors[0] is the immediate parent.
        /// ExtractVirtualUsbTargets relies on that order to find the serial. The walk stops at a
        /// failed call, at devnode 0, or when a node reports itself as its own parent.
        /// </summary>
        private static List<AncestorInfo> ReadAncestors(uint devInst, Dictionary<uint, AncestorInfo> cache)
        {
            var ancestors = new List<AncestorInfo>(8);
            var current = devInst;
            var buffer = new StringBuilder(512);
            for (var depth = 0; depth < 16; depth++)
            {
                if (CM_Get_Parent(out var parent, current, 0) != CR_SUCCESS || parent == 0 || parent == current)
                    break;
                current = parent;
                // The cache is keyed by DevInst, so sibling nodes in one enumeration share the ID
                // and property reads for their common ancestors. VerifyPresentVirtualNode passes a
                // fresh dictionary.
                if (!cache.TryGetValue(current, out var info))
                {
                    buffer.Clear();
                    // If the ID read fails, the ancestor gets an empty string. An empty ID matches
                    // neither the controller test nor the physical-bus test.
                    var instanceId = CM_Get_Device_IDW(current, buffer, buffer.Capacity, 0) == CR_SUCCESS
                        ? buffer.ToString()
                        : "";
                    var service = GetDevNodeStringProperty(current, CM_DRP_SERVICE) ?? "";
                    var hardwareIds = GetDevNodeMultiSzProperty(current, CM_DRP_HARDWAREID);
                    info = new AncestorInfo(instanceId, service, hardwareIds);
                    cache[current] = info;
                }
                ancestors.Add(info);
            }
            return ancestors;
        }

        /// <summary>
        /// Builds a set-wide driver list from the single INF and opens the device so it inherits
        /// that list. It then writes the GUIDs, picks a driver (building a per-device list if the
        /// inherited one is empty) and installs it. Finally it checks the GUIDs in a second set and
        /// restarts the node. It returns true once DiInstallDevice succeeds, even if the
        /// verification set cannot be created.
        /// </summary>
        private static bool InstallInboxWinUsbWithGuids(string instanceId, string winUsbInf, string[] targetGuids)
        {
            var hDevInfo = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
            if (hDevInfo == InvalidHandleValue)
                return false;

            // These flags record which driver lists and device entries exist, so the finally block
            // releases only what was actually built.
            var setDriverListBuilt = false;
            var deviceOpened = false;
            var deviceDriverListBuilt = false;
            var devInfo = SP_DEVINFO_DATA.Create();
            try
            {
                // Lista de drivers del set restringida al winusb.inf indicado.
                var setParams = SP_DEVINSTALL_PARAMS_W.Create();
                // If the current set parameters cannot be read, it starts from a fresh struct so
                // that cbSize is still correct for the write.
                if (!SetupDiGetDeviceInstallParamsW(hDevInfo, IntPtr.Zero, ref setParams))
                    setParams = SP_DEVINSTALL_PARAMS_W.Create();
                setParams.Flags |= DI_ENUMSINGLEINF | DI_QUIETINSTALL;
                setParams.FlagsEx |= DI_FLAGSEX_ALLOWEXCLUDEDDRVS;
                setParams.DriverPath = winUsbInf;
                if (!SetupDiSetDeviceInstallParamsW(hDevInfo, IntPtr.Zero, ref setParams))
                    return false;
                if (!SetupDiBuildDriverInfoList(hDevInfo, IntPtr.Zero, SPDIT_CLASSDRIVER))
                    return false;
                setDriverListBuilt = true;

                // DIOD_INHERIT_CLASSDRVS gives the device the set-wide list just built from
                // winusb.inf, so usually no per-device search is needed.
                if (!SetupDiOpenDeviceInfoW(hDevInfo, instanceId, IntPtr.Zero, DIOD_INHERIT_CLASSDRVS, ref devInfo))
                    return false;
                deviceOpened = true;

                // If the registry write fails, this throws out of the method. The finally block
                // still cleans up, and ApplySingleActionInProcess turns the exception into false.
                WriteDeviceInterfaceGuids(hDevInfo, ref devInfo, targetGuids);

                if (!TryPickWinUsbDriver(hDevInfo, ref devInfo, out var driver))
                {
                    // La lista heredada no trajo candidatos: construirla para el nodo.
                    var deviceParams = SP_DEVINSTALL_PARAMS_W.Create();
                    // This fallback repeats the set-level setup at device scope. It uses the same
                    // flags and INF path, then builds the device's own class driver list.
                    if (!SetupDiGetDeviceInstallParamsW(hDevInfo, ref devInfo, ref deviceParams))
                        deviceParams = SP_DEVINSTALL_PARAMS_W.Create();
                    deviceParams.Flags |= DI_ENUMSINGLEINF | DI_QUIETINSTALL;
                    deviceParams.FlagsEx |= DI_FLAGSEX_ALLOWEXCLUDEDDRVS;
                    deviceParams.DriverPath = winUsbInf;
                    if (!SetupDiSetDeviceInstallParamsW(hDevInfo, ref devInfo, ref deviceParams))
                        return false;
                    if (!SetupDiBuildDriverInfoList(hDevInfo, ref devInfo, SPDIT_CLASSDRIVER))
                        return false;
                    deviceDriverListBuilt = true;
                    if (!TryPickWinUsbDriver(hDevInfo, ref devInfo, out driver))
                        return false;
                }

                // The return value is ignored. DiInstallDevice receives the same driver explicitly
                // on the next line.
                SetupDiSetSelectedDriverW(hDevInfo, ref devInfo, ref driver);
                if (!DiInstallDevice(IntPtr.Zero, hDevInfo, ref devInfo, ref driver, 0, out var needRestart))
                    return false;

                // Tras instalar, confirmar el GUID en un set nuevo y reiniciar si hace falta.
                var hVerify = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
                if (hVerify != InvalidHandleValue)
                {
                    try
                    {
                        var verifyInfo = SP_DEVINFO_DATA.Create();
                        if (SetupDiOpenDeviceInfoW(hVerify, instanceId, IntPtr.Zero, 0, ref verifyInfo))
                        {
                            var (guids, singleGuid) = ReadDeviceInterfaceGuidValues(hVerify, ref verifyInfo);
                            // If the GUID is no longer in the device key after the install, the
                            // list is written again and a restart is forced so the new value is
                            // picked up.
                            if (!HasAdbFastbootGuid(guids, singleGuid))
                            {
                                WriteDeviceInterfaceGuids(hVerify, ref verifyInfo, targetGuids);
                                needRestart = true;
                            }
                            // The node is restarted if the install asked for it, if the GUIDs had
                            // to be rewritten, or if the ADB/Fastboot interface is still not
                            // published.
                            if (needRestart || !IsDeviceInterfacePublished(instanceId, AdbFastbootGuid))
                                RestartDeviceNode(hVerify, ref verifyInfo);
                        }
                    }
                    finally
                    {
                        SetupDiDestroyDeviceInfoList(hVerify);
                    }
                }
                return true;
            }
            finally
            {
                // The per-device list is destroyed first and only if it was built on an opened
                // device. Then the set-wide list is destroyed, and the set itself last.
                if (deviceDriverListBuilt && deviceOpened)
                    SetupDiDestroyDriverInfoList(hDevInfo, ref devInfo, SPDIT_CLASSDRIVER);
                if (setDriverListBuilt)
                    SetupDiDestroyDriverInfoList(hDevInfo, IntPtr.Zero, SPDIT_CLASSDRIVER);
                SetupDiDestroyDeviceInfoList(hDevInfo);
            }
        }

        // Prefiere el driver cuya descripción contiene "WinUsb"; si no, el primero listado.
        private static bool TryPickWinUsbDriver(nint hDevInfo, ref SP_DEVINFO_DATA devInfo, out SP_DRVINFO_DATA_V2_W selected)
        {
            selected = default;
            var found = false;
            for (uint index = 0; ; index++)
            {
                // A fresh struct for each index keeps cbSize valid even after an earlier
                // enumeration overwrote the fields.
                var driver = SP_DRVINFO_DATA_V2_W.Create();
                if (!SetupDiEnumDriverInfoW(hDevInfo, ref devInfo, SPDIT_CLASSDRIVER, index, ref driver))
                    break;
                if (!found)
                {
                    selected = driver;
                    found = true;
                }
                // The match is a case-insensitive substring search on Description only. The first
                // hit ends the search.
                if (driver.Description.Contains("WinUsb", StringComparison.OrdinalIgnoreCase))
                {
                    selected = driver;
                    return true;
                }
            }
            return found;
        }

        /// <summary>
        /// Both values are read from the hardware (DIREG_DEV) key. If that key cannot be opened,
        /// the result is an empty list and null.
        /// </summary>
        private static (IReadOnlyList<string> Multi, string? Single) ReadDeviceInterfaceGuidValues(nint hDevInfo, ref SP_DEVINFO_DATA devInfo)
        {
            var hKey = SetupDiOpenDevRegKey(hDevInfo, ref devInfo, DICS_FLAG_GLOBAL, 0, DIREG_DEV, KEY_QUERY_VALUE);
            if (hKey == InvalidHandleValue || hKey == IntPtr.Zero)
                return (Array.Empty<string>(), null);
            try
            {
                var multi = ReadRegStrings(hKey, "DeviceInterfaceGUIDs");
                var single = ReadRegStrings(hKey, "DeviceInterfaceGUID");
                // Only the first string of DeviceInterfaceGUID is kept, even when that value is
                // stored as REG_MULTI_SZ.
                return (multi, single.Count > 0 ? single[0] : null);
            }
            finally
            {
                RegCloseKey(hKey);
            }
        }

        private static IReadOnlyList<string> ReadRegStrings(nint hKey, string valueName)
        {
            uint type = 0;
            uint size = 0;
            // The first query only learns the type and byte size. Any other type, or a size below
            // 2 bytes (less than one UTF-16 character), counts as absent.
            if (RegQueryValueExW(hKey, valueName, IntPtr.Zero, ref type, IntPtr.Zero, ref size) != 0
                || size < 2
                || (type != REG_SZ && type != REG_MULTI_SZ))
            {
                return Array.Empty<string>();
            }

            var data = new byte[size];
            if (RegQueryValueExW(hKey, valueName, IntPtr.Zero, ref type, data, ref size) != 0 || size < 2)
                return Array.Empty<string>();

            // The byte count is rounded down to an even number so no UTF-16 character is cut in
            // half; for example, 77 bytes decode as 76. Splitting on NUL drops the terminators and
            // empty pieces, so a REG_SZ value becomes a one-item list.
            var length = (int)size & ~1;
            return Encoding.Unicode.GetString(data, 0, length)
                .Split('\0', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        /// <summary>
        /// Writes the list as the REG_MULTI_SZ value DeviceInterfaceGUIDs and then deletes the
        /// singular DeviceInterfaceGUID, leaving only the plural value. It throws Win32Exception if
        /// the key cannot be opened or created, or if the write fails.
        /// </summary>
        private static void WriteDeviceInterfaceGuids(nint hDevInfo, ref SP_DEVINFO_DATA devInfo, string[] guids)
        {
            var hKey = SetupDiOpenDevRegKey(hDevInfo, ref devInfo, DICS_FLAG_GLOBAL, 0, DIREG_DEV, KEY_SET_VALUE);
            if (hKey == InvalidHandleValue || hKey == IntPtr.Zero)
                hKey = SetupDiCreateDevRegKeyW(hDevInfo, ref devInfo, DICS_FLAG_GLOBAL, 0, DIREG_DEV, IntPtr.Zero, null);
            if (hKey == InvalidHandleValue || hKey == IntPtr.Zero)
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "SetupDiOpenDevRegKey failed.");

            try
            {
                // Example: ["{A}","{B}"] becomes "{A}\0{B}\0\0", which ends the last string and
                // then the whole list as REG_MULTI_SZ requires.
                var multiSz = string.Join('\0', guids) + "\0\0";
                var data = Encoding.Unicode.GetBytes(multiSz);
                var status = RegSetValueExW(hKey, "DeviceInterfaceGUIDs", 0, REG_MULTI_SZ, data, (uint)data.Length);
                if (status != 0)
                    throw new System.ComponentModel.Win32Exception(status, "RegSetValueExW(DeviceInterfaceGUIDs) failed.");
                // The result is ignored, so a missing singular value is not an error.
                RegDeleteValueW(hKey, "DeviceInterfaceGUID");
            }
            finally
            {
                RegCloseKey(hKey);
            }
        }

        // DIF_PROPERTYCHANGE + DICS_PROPCHANGE reinicia el nodo sin reenumerarlo.
        private static void RestartDeviceNode(nint hDevInfo, ref SP_DEVINFO_DATA devInfo)
        {
            // Scope is global with hardware profile 0, so the restart applies to the device in
            // every profile.
            var propChange = new SP_PROPCHANGE_PARAMS
            {
                ClassInstallHeader = new SP_CLASSINSTALL_HEADER
                {
                    cbSize = (uint)Marshal.SizeOf<SP_CLASSINSTALL_HEADER>(),
                    InstallFunction = DIF_PROPERTYCHANGE
                },
                StateChange = DICS_PROPCHANGE,
                Scope = DICS_FLAG_GLOBAL,
                HwProfile = 0
            };
            // The class installer runs only after the parameters are accepted. Neither result is
            // returned to the caller.
            if (SetupDiSetClassInstallParamsW(hDevInfo, ref devInfo, ref propChange, Marshal.SizeOf<SP_PROPCHANGE_PARAMS>()))
                SetupDiCallClassInstaller(DIF_PROPERTYCHANGE, hDevInfo, ref devInfo);
        }

        /// <summary>
        /// Returns "" on failure. EnumeratePresentUsbNodes skips nodes with an empty ID.
        /// </summary>
        private static string GetDeviceInstanceId(nint hDevInfo, ref SP_DEVINFO_DATA devInfo)
        {
            var buffer = new StringBuilder(512);
            if (!SetupDiGetDeviceInstanceIdW(hDevInfo, ref devInfo, buffer, buffer.Capacity, out _))
                return "";
            return buffer.ToString();
        }

        private static string? GetDeviceRegistryString(nint hDevInfo, ref SP_DEVINFO_DATA devInfo, uint prop)
        {
            // This first call only gets the size. A required size below 2 bytes (no room for one
            // character) means the property is absent, and the result is null.
            SetupDiGetDeviceRegistryPropertyW(hDevInfo, ref devInfo, prop, out _, null, 0, out var required);
            if (required < 2)
                return null;
            var buffer = new byte[required];
            if (!SetupDiGetDeviceRegistryPropertyW(hDevInfo, ref devInfo, prop, out _, buffer, required, out _))
                return null;
            // Only the text up to the first NUL is kept, which drops the terminator and any
            // padding.
            var text = Encoding.Unicode.GetString(buffer);
            var end = text.IndexOf('\0');
            return end < 0 ? text : text.Substring(0, end);
        }

        private static IReadOnlyList<string> GetDeviceRegistryMultiSz(nint hDevInfo, ref SP_DEVINFO_DATA devInfo, uint prop)
        {
            SetupDiGetDeviceRegistryPropertyW(hDevInfo, ref devInfo, prop, out _, null, 0, out var required);
            if (required < 2)
                return Array.Empty<string>();
            var buffer = new byte[required];
            if (!SetupDiGetDeviceRegistryPropertyW(hDevInfo, ref devInfo, prop, out _, buffer, required, out _))
                return Array.Empty<string>();
            // Rounding the length to an even number and then splitting on NUL turns the
            // REG_MULTI_SZ buffer into its strings, with empty pieces removed.
            var length = buffer.Length & ~1;
            return Encoding.Unicode.GetString(buffer, 0, length)
                .Split('\0', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        /// <summary>
        /// This is the CfgMgr counterpart of GetDeviceRegistryString, used for ancestors that are
        /// known only by DevInst. The second call updates length to the bytes actually written.
        /// </summary>
        private static string? GetDevNodeStringProperty(uint devInst, uint cmProp)
        {
            uint length = 0;
            CM_Get_DevNode_Registry_PropertyW(devInst, cmProp, out _, null, ref length, 0);
            if (length < 2)
                return null;
            var buffer = new byte[length];
            if (CM_Get_DevNode_Registry_PropertyW(devInst, cmProp, out _, buffer, ref length, 0) != CR_SUCCESS)
                return null;
            var text = Encoding.Unicode.GetString(buffer, 0, (int)length & ~1);
            var end = text.IndexOf('\0');
            return end < 0 ? text : text.Substring(0, end);
        }

        private static IReadOnlyList<string> GetDevNodeMultiSzProperty(uint devInst, uint cmProp)
        {
            uint length = 0;
            CM_Get_DevNode_Registry_PropertyW(devInst, cmProp, out _, null, ref length, 0);
            if (length < 2)
                return Array.Empty<string>();
            var buffer = new byte[length];
            if (CM_Get_DevNode_Registry_PropertyW(devInst, cmProp, out _, buffer, ref length, 0) != CR_SUCCESS)
                return Array.Empty<string>();
            // Decodes only the bytes the second call reported, rounded down to an even count,
            // before splitting on NUL.
            return Encoding.Unicode.GetString(buffer, 0, (int)length & ~1)
                .Split('\0', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
    }
}
