using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using TorvaLin.Shared;

namespace TorvaLin.Agent.Customer.Evteza;

internal sealed partial class Win32EvtezaBackend : IEvtezaBackend
{
    private sealed partial class Win32EvtezaSession : IEvtezaSession, IAsyncDisposable
    {
        private readonly List<SafeFileHandle> _deviceFiles = [];
        private readonly Dictionary<SafeWinUsbHandle, SafeFileHandle> _fileByIface = [];
        private readonly SemaphoreSlim _ep0Gate = new(1, 1);
        private readonly List<SafeWinUsbHandle> _allIfaces = [];
        private readonly Dictionary<byte, SafeWinUsbHandle> _ifaceByNumber = [];
        private readonly ConcurrentDictionary<byte, byte> _altByInterface = new();
        private readonly ConcurrentDictionary<byte, PipeState> _pipesByAddress = new();
        private readonly object _pipeGate = new();

        public Win32EvtezaSession(string busId, byte activeConfig, byte numConfigurations,
            IReadOnlyList<EvtezaInterfaceInfo> interfaces,
            IReadOnlyList<(SafeFileHandle Df, SafeWinUsbHandle Iface)> roots,
            string hubPath, uint hubPort, bool isCompositeChildren, ushort vendorId, ushort productId = 0)
        {
            BusId = busId;
            _isApple = vendorId == 0x05AC;
            // Qué hacer al reponer el estado del dato de las tuberías queda en UsbModes; aquí solo
            // se aplica la decisión ya tomada.
            _softClearEndpointHalt = UsbModes.SoftClearEndpointHalt(UsbModes.Detect($"{vendorId:x4}", $"{productId:x4}", null).Kind);
            if (activeConfig == 0)
                Diag.Note($"evteza: [{busId}] el hub informa configuración 0 (dispositivo sin configurar); se asume 1 hasta comprobarlo");
            // A reported configuration of 0 is stored as 1 so the session has a usable value;
            // CheckHealth replaces it with whatever the device itself answers.
            _activeConfig = activeConfig == 0 ? (byte)1 : activeConfig;
            _selectedConfig = _activeConfig;
            // Keeps the count at least 1, so a zero from the caller still reads as "cfg=1/1" in
            // the log.
            _numConfigurations = Math.Max((byte)1, numConfigurations);
            _interfaces = interfaces;
            _hubPath = hubPath;
            _hubPort = hubPort;
            _isCompositeChildren = isCompositeChildren;
            // The first root's interface carries every EP0 request (GET_/SET_CONFIGURATION), so
            // roots must hold at least one entry or this line throws.
            _iface0 = roots[0].Iface;

            foreach (var (df, iface) in roots)
            {
                _deviceFiles.Add(df);
                _allIfaces.Add(iface);
                _fileByIface[iface] = df;
                RegisterInterfacePipes(iface);

                byte idx = 0;
                // Associated interfaces are asked for by index 0, 1, 2… until WinUSB refuses; each
                // shares the device file of its root.
                while (WinUsb_GetAssociatedInterface(iface, idx, out var assocH))
                {
                    _allIfaces.Add(assocH);
                    _fileByIface[assocH] = df;
                    RegisterInterfacePipes(assocH);
                    idx++;
                }
            }

            // PIPE_TRANSFER_TIMEOUT (3) = 0 en la tubería de control de cada interfaz: sin límite de tiempo.
            uint noTimeout = 0;
            foreach (var iface in _allIfaces)
                WinUsb_SetPipePolicy(iface, 0, 3, 4, ref noTimeout);

            var composite = _isCompositeChildren ? "usbccgp+MI" : "raiz";
            var ifaceNumbers = string.Join(",", _ifaceByNumber.Keys.OrderBy(k => k));
            var pipeList = string.Join(",", _pipesByAddress.Keys.OrderBy(k => k).Select(p => $"0x{p:X2}"));
            Diag.Note($"evteza: sesión [{BusId}] abierta ({composite}, cfg={_activeConfig}/{_numConfigurations}, " +
                      $"interfaces={_ifaceByNumber.Count}/{_interfaces.Count} [{ifaceNumbers}], pipes=[{pipeList}])");
        }

        /// <summary>
        /// Registra la interfaz (número y <c>bAlternateSetting</c>) y las tuberías que anuncia en ese alt-setting.
        /// </summary>
        private void RegisterInterfacePipes(SafeWinUsbHandle iface, byte altSetting = 0)
        {
            if (!WinUsb_QueryInterfaceSettings(iface, altSetting, out var info)) return;

            // Keyed by bInterfaceNumber, so a later handle reporting the same number replaces the
            // earlier one here.
            _ifaceByNumber[info.bInterfaceNumber] = iface;
            _altByInterface[info.bInterfaceNumber] = altSetting;

            // Se retiran las tuberías ya registradas de esta interfaz antes de añadir las nuevas.
            foreach (var kvp in _pipesByAddress.ToArray())
                if (ReferenceEquals(kvp.Value.InterfaceHandle, iface))
                    _pipesByAddress.TryRemove(kvp.Key, out _);

            for (byte i = 0; i < info.bNumEndpoints; i++)
            {
                if (!WinUsb_QueryPipe(iface, altSetting, i, out var pipe)) continue;
                if ((pipe.PipeId & 0x80) != 0)
                {
                    // IN: ALLOW_PARTIAL_READS (5) activo, AUTO_CLEAR_STALL (2) desactivado.
                    SetBoolPipePolicy(iface, pipe.PipeId, 5u, true);
                    SetBoolPipePolicy(iface, pipe.PipeId, 2u, false);
                }
                else
                {
                    // OUT: AUTO_CLEAR_STALL (2) desactivado.
                    SetBoolPipePolicy(iface, pipe.PipeId, 2u, false);
                }
                // Pipes are keyed by endpoint address alone; if two interfaces report the same
                // address, the last one registered wins.
                _pipesByAddress[pipe.PipeId] = new PipeState(
                    iface, pipe.PipeId, pipe.PipeType, pipe.MaximumPacketSize);
            }
        }

        public bool TryGetBulkInMaxPacketSize(uint endpointNumber, out int maxPacketSize)
        {
            // Only the low four bits of the endpoint number are kept and the IN bit is forced,
            // e.g. endpoint 2 → 0x82, endpoint 0x12 → 0x82 too.
            byte pipeId = (byte)(0x80 | (endpointNumber & 0x0F));
            if (_pipesByAddress.TryGetValue(pipeId, out var p) &&
                p.PipeType == 2 && // bulk
                p.MaxPacketSize > 0)
            {
                maxPacketSize = p.MaxPacketSize;
                return true;
            }
            maxPacketSize = 0;
            return false;
        }

        /// <summary>Aborta la E/S en vuelo en la tubería; best-effort y sin efecto si la sesión ya se cerró.</summary>
        public void AbortPipe(uint endpointNumber, bool isIn)
        {
            // After dispose the abort is skipped silently instead of touching released handles.
            if (Volatile.Read(ref _disposed) != 0) return;
            // Address is direction bit plus low nibble, e.g. endpoint 1 IN → 0x81, endpoint 1 OUT
            // → 0x01.
            byte pipeId = (byte)((isIn ? 0x80 : 0) | (int)(endpointNumber & 0x0F));
            if (_pipesByAddress.TryGetValue(pipeId, out var p))
            {
                try
                {
                    WinUsb_AbortPipe(p.InterfaceHandle, p.PipeId);
                }
                catch
                {
                    // Best-effort.
                }
            }
        }

        /// <summary><c>true</c> si las interfaces se abrieron como hijos MIxx de usbccgp.</summary>
        public bool IsCompositeChildren => _isCompositeChildren;

        /// <summary>
        /// <c>true</c> si la tubería está registrada en la sesión.
        /// </summary>
        public bool HasPipe(uint endpointNumber, bool isIn)
        {
            byte pipeId = (byte)((isIn ? 0x80 : 0) | (int)(endpointNumber & 0x0F));
            return _pipesByAddress.ContainsKey(pipeId);
        }

        /// <summary>
        /// Reset de la tubería con <c>WinUsb_ResetPipe</c>; devuelve 0 o el código de error Win32.
        /// </summary>
        public int ResetPipe(uint endpointNumber, bool isIn)
        {
            if (Volatile.Read(ref _disposed) != 0) return ERROR_DEVICE_NOT_CONNECTED;
            byte pipeId = (byte)((isIn ? 0x80 : 0) | (int)(endpointNumber & 0x0F));
            // An unregistered address is reported as file-not-found rather than as a device error.
            if (!_pipesByAddress.TryGetValue(pipeId, out var p)) return 2; // ERROR_FILE_NOT_FOUND
            try
            {
                if (WinUsb_ResetPipe(p.InterfaceHandle, p.PipeId)) return 0;
                int win32Err = Marshal.GetLastWin32Error();
                // A failed call with no last error still returns a nonzero code, so callers never
                // read 0 as success.
                return win32Err != 0 ? win32Err : ERROR_GEN_FAILURE;
            }
            catch (ObjectDisposedException)
            {
                return ERROR_DEVICE_NOT_CONNECTED;
            }
        }

        /// <summary>
        /// Pregunta al dispositivo su configuración actual (bmRequestType=0x80, GET_CONFIGURATION).
        /// Devuelve null si la transferencia EP0 falla o expira.
        /// </summary>
        private byte? QueryDeviceConfiguration(out int win32Err)
        {
            // EP0 is given 1.5 s; the call blocks the caller until the transfer ends or the token
            // fires.
            using var timeoutCts = new CancellationTokenSource(1500);
            var setup = new WINUSB_SETUP_PACKET
            {
                RequestType = 0x80, // dispositivo → host
                Request = 0x08,     // GET_CONFIGURATION
                Value = 0,
                Index = 0,
                Length = 1
            };
            var res = ExecuteControlOverlappedAsync(_iface0, setup, null, 1, true, timeoutCts.Token).GetAwaiter().GetResult();
            win32Err = res.Win32Error;
            // No status, or fewer than one byte back, means the configuration is unknown rather
            // than 0.
            if (res.Status != 0 || res.ActualLength < 1 || res.Data.Length < 1) return null;
            return res.Data[0];
        }

        /// <summary>
        /// Salud de la sesión:
        /// 1) Pregunta la configuración al dispositivo (GET_CONFIGURATION) y hace reset de cada tubería.
        /// 2) Si el dispositivo informa cfg=0 → <see cref="SessionHealth.Unconfigured"/>.
        /// 3) Si el dispositivo informa cfg=N, se adopta N; si <paramref name="hubConfiguration"/> es distinto de 0 y de N →
        ///    <see cref="SessionHealth.ConfigurationMismatch"/>.
        /// 4) Si alguna tubería falla al hacer reset → <see cref="SessionHealth.PipesFailing"/>; si no, <see cref="SessionHealth.Healthy"/>.
        /// </summary>
        public SessionHealth CheckHealth(byte hubConfiguration)
        {
            byte? deviceCfg = QueryDeviceConfiguration(out var devWin32);
            var failedPipes = new List<string>();
            // Every pipe is reset whether or not the device answered, so pipe health is always
            // measured.
            foreach (var p in _pipesByAddress.Values.OrderBy(x => x.PipeId))
            {
                if (!WinUsb_ResetPipe(p.InterfaceHandle, p.PipeId))
                    failedPipes.Add($"0x{p.PipeId:X2}:{Marshal.GetLastWin32Error()}");
            }
            var devCfgStr = deviceCfg.HasValue ? deviceCfg.Value.ToString() : $"sin respuesta (Win32 {devWin32})";
            var pipeHealth = failedPipes.Count == 0 ? "ninguna" : string.Join(",", failedPipes);
            Diag.Note($"evteza: salud [{BusId}]: configuración según el hub={hubConfiguration}, según el dispositivo={devCfgStr}, tuberías con fallo al limpiar (tubería:Win32)={pipeHealth}");

            // A null result compares unequal to 0, so a silent device does not count as
            // unconfigured.
            if (deviceCfg == 0)
                return SessionHealth.Unconfigured;

            // With no answer the stored configuration stays as it was and no mismatch can be
            // reported.
            if (deviceCfg.HasValue)
            {
                _activeConfig = deviceCfg.Value;
                _selectedConfig = deviceCfg.Value;
                // A hub value of 0 is not compared against the device.
                if (hubConfiguration != 0 && hubConfiguration != deviceCfg.Value)
                    return SessionHealth.ConfigurationMismatch;
            }

            return failedPipes.Count == 0 ? SessionHealth.Healthy : SessionHealth.PipesFailing;
        }

        /// <summary>
        /// Envía SET_CONFIGURATION al dispositivo; si tiene éxito, repone todas las tuberías.
        /// Devuelve 0 o el código de error Win32.
        /// </summary>
        public int SetConfigurationOnDevice(byte configurationValue)
        {
            using var timeoutCts = new CancellationTokenSource(1500);
            var setup = new WINUSB_SETUP_PACKET
            {
                RequestType = 0x00, // host → dispositivo
                Request = 0x09,     // SET_CONFIGURATION
                Value = configurationValue,
                Index = 0,
                Length = 0
            };
            var res = ExecuteControlOverlappedAsync(_iface0, setup, null, 0, false, timeoutCts.Token).GetAwaiter().GetResult();
            // Pipes are reset only when the device accepted the new configuration; on failure they
            // are left untouched.
            if (res.Status == 0)
                ResetAllPipes();
            if (res.Status == 0) return 0;
            return res.Win32Error != 0 ? res.Win32Error : ERROR_GEN_FAILURE;
        }

        private void ResetAllPipes()
        {
            foreach (var p in _pipesByAddress.Values)
            {
                try
                {
                    // Abort comes before reset so in-flight transfers are cancelled first; each
                    // call has its own try so a failure in one still runs the other.
                    WinUsb_AbortPipe(p.InterfaceHandle, p.PipeId);
                }
                catch
                {
                    // Best-effort.
                }
                try
                {
                    WinUsb_ResetPipe(p.InterfaceHandle, p.PipeId);
                }
                catch
                {
                    // Best-effort.
                }
                // The short-packet setting is cleared after the reset, and the write is taken
                // under _pipeGate.
                lock (_pipeGate)
                {
                    p.ShortPacketTerminate = null;
                }
            }
        }

        /// <summary>
        /// Closes the session once. In-flight transfers are aborted and given up to 2 s to
        /// complete; then the WinUSB handles (associated ones before their root) and the device
        /// files are released.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            foreach (var p in _pipesByAddress.Values)
            {
                try { WinUsb_AbortPipe(p.InterfaceHandle, p.PipeId); }
                catch { /* Best-effort. */ }
            }
            // A null OVERLAPPED cancels every request on the file, control transfers included.
            foreach (var file in _deviceFiles)
            {
                try { CancelIoEx(file, IntPtr.Zero); }
                catch { /* Best-effort. */ }
            }
            var waitStart = Environment.TickCount64;
            while (Volatile.Read(ref _pendingIo) > 0 && Environment.TickCount64 - waitStart < 2000)
                await Task.Delay(10).ConfigureAwait(false);
            for (var i = _allIfaces.Count - 1; i >= 0; i--)
                _allIfaces[i].Dispose();
            foreach (var file in _deviceFiles)
                file.Dispose();
            Diag.Note($"evteza: sesión [{BusId}] cerrada");
        }
    }
}
