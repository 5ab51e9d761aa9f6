using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TorvaLin.Agent.Customer.Screen;

/// <summary>
/// Reads a monitor's picture through Windows' own way: the DXGI desktop duplication.
/// The picture is held in the video card, and Windows reports whether something
/// changed since the last frame, so an unchanged screen costs almost nothing.
///
/// The COM interfaces are called through their method tables, with no interop
/// library; only dxgi.dll and d3d11.dll are imported.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class DesktopDuplicator : IDisposable
{
    // HRESULTs this file works with.
    public const int HrWaitTimeout = unchecked((int)0x887A0027);
    public const int HrAccessLost = unchecked((int)0x887A0026);

    // DXGI formats this reads: the monitor's pixels.
    private const uint FormatBgra = 87; // DXGI_FORMAT_B8G8R8A8_UNORM
    private const uint FormatBgraSrgb = 91; // DXGI_FORMAT_B8G8R8A8_UNORM_SRGB

    private nint _device;         // ID3D11Device
    private nint _context;        // ID3D11DeviceContext
    private nint _duplication;    // IDXGIOutputDuplication
    private nint _staging;        // staging texture the CPU can read
    private readonly AcquireNextFrameFn _acquire;
    private readonly ReleaseFrameFn _releaseFrame;
    private readonly CopyResourceFn _copyResource;
    private readonly MapFn _map;
    private readonly UnmapFn _unmap;
    private readonly CreateTexture2DFn _createTexture;

    /// <summary>Width of the frame in pixels.</summary>
    public int Width { get; }
    /// <summary>Height of the frame in pixels.</summary>
    public int Height { get; }
    /// <summary>Reason the last attempt failed, for the log.</summary>
    public string LastError { get; private set; } = "";

    private DesktopDuplicator(nint device, nint context, nint duplication, int width, int height)
    {
        _device = device;
        _context = context;
        _duplication = duplication;
        Width = width;
        Height = height;

        // A COM object is its method pointers in a list, in the order its header
        // declares them. Read at the place this names; Marshal.GetDelegateForFunctionPointer
        // gives them to C# as a method call.
        _acquire = Method<AcquireNextFrameFn>(duplication, 8);
        _releaseFrame = Method<ReleaseFrameFn>(duplication, 14);
        _createTexture = Method<CreateTexture2DFn>(device, 5);
        _map = Method<MapFn>(context, 14);
        _unmap = Method<UnmapFn>(context, 15);
        _copyResource = Method<CopyResourceFn>(context, 47);
    }

    /// <summary>
    /// Takes over the screen belonging to that monitor, or null with <paramref name="why"/>
    /// if it is not available — names it, because "did not work" on its own never said why.
    /// The capture keeps the standard copy whenever it is not.
    /// </summary>
    public static DesktopDuplicator? TryCreate(nint monitorHandle, int width, int height, out string why)
    {
        why = "";
        nint factory = 0;
        try
        {
            var iid = IidFactory1;
            int hr = CreateDXGIFactory1(ref iid, out factory);
            if (hr < 0 || factory == 0) { why = $"sin DXGI (0x{hr:X8})"; return null; }

            // The monitor belongs to an adapter and an output on it — Windows names
            // both. What is taken is the duplication of that output.
            var enumAdapters = Method<EnumFn>(factory, 12); // EnumAdapters1
            // Enumeration stops at the first index that fails, which is how DXGI reports the end
            // of the list. 16 is an upper bound on both loops.
            for (uint a = 0; a < 16; a++)
            {
                nint adapter = 0;
                try
                {
                    hr = enumAdapters(factory, a, out adapter);
                    if (hr < 0 || adapter == 0) break;
                    var enumOutputs = Method<EnumFn>(adapter, 7); // EnumOutputs
                    for (uint o = 0; o < 16; o++)
                    {
                        nint output = 0;
                        try
                        {
                            hr = enumOutputs(adapter, o, out output);
                            if (hr < 0 || output == 0) break;
                            // An output whose description cannot be read is skipped, not treated
                            // as fatal.
                            if (!ReadOutputDesc(output, out nint outMonitor, out bool attached,
                                                out int rotation, out int outWidth, out int outHeight)) continue;
                            if (outMonitor != monitorHandle || !attached) continue;
                            // Rotation 0 (unspecified) and 1 (identity) pass. Any turned mode
                            // gives no duplicator.
                            if (rotation > RotationIdentity) { why = "pantalla girada"; return null; }
                            if (outWidth != width || outHeight != height)
                            { why = $"tamaño distinto ({outWidth}×{outHeight} y no {width}×{height})"; return null; }
                            // Start takes its own references (output1 through QueryInterface, and
                            // the new device). The output and adapter of this loop are still
                            // released by the finally blocks on return.
                            return Start(adapter, output, width, height, out why);
                        }
                        finally { Release(ref output); }
                    }
                }
                finally { Release(ref adapter); }
            }
            why = "sin salida de vídeo para ese monitor";
            return null;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException
            or MarshalDirectiveException or InvalidOperationException)
        { why = "DXGI no disponible (" + e.GetType().Name + ")"; return null; }
        finally { Release(ref factory); }
    }

    private static DesktopDuplicator? Start(nint adapter, nint output, int width, int height, out string why)
    {
        why = "";
        nint output1 = 0, device = 0, context = 0, duplication = 0;
        try
        {
            int hr = QueryInterface(output, IidOutput1, out output1);
            if (hr < 0 || output1 == 0) { why = $"salida sin duplicación (0x{hr:X8})"; return null; }

            // With an explicit adapter, the driver type must be UNKNOWN. Zero feature levels means
            // the default list, and the level chosen is discarded.
            hr = D3D11CreateDevice(adapter, 0 /*UNKNOWN*/, 0, 0, 0, 0, D3D11SdkVersion,
                                   out device, out _, out context);
            if (hr < 0 || device == 0 || context == 0) { why = $"sin dispositivo de vídeo (0x{hr:X8})"; return null; }

            var duplicate = Method<DuplicateOutputFn>(output1, 22); // IDXGIOutput1::DuplicateOutput
            hr = duplicate(output1, device, out duplication);
            if (hr < 0 || duplication == 0) { why = $"duplicación no disponible (0x{hr:X8})"; return null; }

            // Check what it hands back: a turned screen would paint it crooked.
            var needed = 64;
            var ptr = Marshal.AllocHGlobal(needed);
            try
            {
                // The block is zeroed first. This GetDesc returns nothing, so there is no error
                // code to check.
                for (int i = 0; i < needed; i += 4) Marshal.WriteInt32(ptr, i, 0);
                var get = Method<VoidDescFn>(duplication, 7); // GetDesc
                get(duplication, ptr);
                if (Marshal.ReadInt32(ptr, OffsetDuplicationRotation) > RotationIdentity)
                { why = "pantalla girada"; return null; }
            }
            finally { Marshal.FreeHGlobal(ptr); }

            var made = new DesktopDuplicator(device, context, duplication, width, height);
            // These are cleared so the finally below does not release what the new object now
            // owns.
            device = context = duplication = 0; // the new object owns them now
            return made;
        }
        finally
        {
            Release(ref output1);
            // On success these three are already zero. On any failure, whatever was created is
            // released here, duplication first and device last.
            Release(ref duplication);
            Release(ref context);
            Release(ref device);
        }
    }

    private static bool ReadOutputDesc(nint output, out nint monitor, out bool attached,
                                       out int rotation, out int width, out int height)
    {
        monitor = 0; attached = false; rotation = 0; width = 0; height = 0;
        // 128 bytes covers DXGI_OUTPUT_DESC, which is 96 bytes on 64-bit with the HMONITOR at 88.
        int size = 128;
        var ptr = Marshal.AllocHGlobal(size);
        try
        {
            for (int i = 0; i < size; i += 4) Marshal.WriteInt32(ptr, i, 0);
            var get = Method<DescFn>(output, 7); // GetDesc
            if (get(output, ptr) < 0) return false;
            monitor = Marshal.ReadIntPtr(ptr, OffsetMonitor);
            attached = Marshal.ReadInt32(ptr, OffsetAttached) != 0;
            rotation = Marshal.ReadInt32(ptr, OffsetRotation);
            // The size comes from desktop coordinates. Left 1920 and Right 3840 give width 1920.
            width = Marshal.ReadInt32(ptr, OffsetRight) - Marshal.ReadInt32(ptr, OffsetLeft);
            height = Marshal.ReadInt32(ptr, OffsetBottom) - Marshal.ReadInt32(ptr, OffsetTop);
            return true;
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    /// <summary>
    /// Takes the next picture into <paramref name="into"/> (width × height × 4 bytes).
    ///
    /// <para>When the screen has not changed within the wait, the result is
    /// <see cref="Result.NoChange"/> and <paramref name="into"/> is left as it
    /// was; when only the pointer moved it is <see cref="Result.PointerOnly"/>.</para>
    /// </summary>
    public Result Acquire(int timeoutMs, byte[] into, bool needImage = false)
    {
        if (_duplication == 0) return Fail("ya liberado");
        // The size is worked out in long so a large screen cannot overflow int. 1920 × 1080 × 4 =
        // 8,294,400 bytes.
        if ((long)into.Length < (long)Width * Height * 4) return Fail("búfer pequeño");

        // A negative wait is clamped to 0, which polls without waiting. A timeout returns before
        // the try, so ReleaseFrame is only called when a frame was actually acquired.
        int hr = _acquire(_duplication, (uint)Math.Max(0, timeoutMs), out var info, out var resource);
        if (hr == HrWaitTimeout) return Result.NoChange;
        if (hr < 0)
        {
            LastError = hr == HrAccessLost ? "Windows retiró el acceso a la pantalla" : $"sin fotograma (0x{hr:X8})";
            // After access is lost, this duplication gives no more frames. Lost tells the caller
            // to dispose it and call TryCreate again.
            return hr == HrAccessLost ? Result.Lost : Result.Failed;
        }

        nint texture = 0;
        try
        {
            // No present time: only the mouse cursor has moved, and the picture
            // under it did not change.
            bool pictureChanged = info.LastPresentTime != 0;

            // When the caller needs a picture and the frame still carries a resource,
            // it is read anyway; otherwise only the pointer is reported.
            if (!pictureChanged && !(needImage && resource != 0)) return Result.PointerOnly;
            if (resource == 0) return Fail("fotograma vacío");

            int q = QueryInterface(resource, IidTexture2D, out texture);
            if (q < 0 || texture == 0) return Fail($"fotograma sin textura (0x{q:X8})");

            var get = Method<TextureDescFn>(texture, 10);
            get(texture, out var desc);
            if ((int)desc.Width != Width || (int)desc.Height != Height)
                return Fail($"tamaño cambiado ({desc.Width}×{desc.Height})");
            // Only 4-byte BGRA pixels are accepted, because the copy below assumes Width × 4 bytes
            // per row.
            if (desc.Format is not (FormatBgra or FormatBgraSrgb))
                return Fail($"formato de pantalla {desc.Format}");

            // A texture to read: this one the video card cannot hand to the CPU.
            if (_staging == 0)
            {
                // The staging texture is made once from the first frame's description. Later
                // frames must match Width and Height (checked above), so it stays the right size.
                var d = desc;
                d.MipLevels = 1; d.ArraySize = 1; d.SampleCount = 1; d.SampleQuality = 0;
                d.Usage = UsageStaging; d.BindFlags = 0;
                d.CpuAccessFlags = CpuAccessRead; d.MiscFlags = 0;
                q = _createTexture(_device, ref d, 0, out _staging);
                // The field is reset so that the next call tries to create the texture again.
                if (q < 0 || _staging == 0) { _staging = 0; return Fail($"sin textura de lectura (0x{q:X8})"); }
            }

            _copyResource(_context, _staging, texture);
            // Map with no flags waits until the GPU has finished the copy above.
            q = _map(_context, _staging, 0, MapRead, 0, out var mapped);
            if (q < 0) return Fail($"no se pudo leer la imagen (0x{q:X8})");
            try
            {
                int rowBytes = Width * 4;
                int pitch = (int)mapped.RowPitch;
                // Rows may be padded, so the pitch can exceed Width × 4 but never fall below it.
                // For example, 1920 wide gives rowBytes 7680.
                if (mapped.Data == 0 || pitch < rowBytes) return Fail("imagen con filas cortas");
                if (pitch == rowBytes)
                {
                    // Unpadded rows go in one block, e.g. 7680 × 1080 = 8,294,400 bytes.
                    Marshal.Copy(mapped.Data, into, 0, rowBytes * Height);
                }
                else
                {
                    // Padded rows are copied one at a time so the padding bytes are skipped.
                    for (int y = 0; y < Height; y++)
                        Marshal.Copy(mapped.Data + (nint)y * pitch, into, y * rowBytes, rowBytes);
                }
            }
            finally { _unmap(_context, _staging, 0); }
            return Result.NewImage;
        }
        finally
        {
            Release(ref texture);
            Release(ref resource);
            // Every successful AcquireNextFrame must be matched by one ReleaseFrame before the
            // next acquire. The texture and resource references are dropped first.
            _releaseFrame(_duplication);
        }
    }

    private Result Fail(string why) { LastError = why; return Result.Failed; }

    /// <summary>Result of one attempt to take the screen.</summary>
    public enum Result
    {
        /// <summary>Nothing changed since the last picture.</summary>
        NoChange,
        /// <summary>Only the mouse cursor moved.</summary>
        PointerOnly,
        /// <summary>There is a new picture.</summary>
        NewImage,
        /// <summary>Windows took the screen back — it is taken again from the start.</summary>
        Lost,
        /// <summary>Could not read it now — the caller draws it the standard way.</summary>
        Failed
    }

    public void Dispose()
    {
        // Objects made from the device are released before the context and the device itself.
        Release(ref _staging);
        Release(ref _duplication);
        Release(ref _context);
        Release(ref _device);
    }

    // --- COM plumbing: every object starts with a table of function pointers. -----
    // One delegate per function pointer and delegate type, cached.
    private static readonly ConcurrentDictionary<(nint vtable, Type delegateType), Delegate> Methods = new();

    /// <summary>
    /// The first pointer in a COM object is its vtable. The slot is scaled by pointer size, so slot
    /// 47 on 64-bit is byte 376.
    /// </summary>
    private static T Method<T>(nint obj, int slot) where T : Delegate
    {
        var vtable = Marshal.ReadIntPtr(obj);
        var address = Marshal.ReadIntPtr(vtable, slot * IntPtr.Size);
        // The cache is keyed by the function address plus the delegate type. All objects of one
        // class share the same functions, so each delegate is built once.
        return (T)Methods.GetOrAdd((address, typeof(T)),
            k => Marshal.GetDelegateForFunctionPointer(k.Item1, k.Item2));
    }

    private static int QueryInterface(nint obj, Guid iid, out nint result)
    {
        var qi = Method<QueryInterfaceFn>(obj, 0);
        return qi(obj, ref iid, out result);
    }

    private static void Release(ref nint obj)
    {
        // Zero is treated as already released, so releasing twice is harmless.
        if (obj == 0) return;
        var ptr = obj;
        // The field is cleared before the call, so a second Release or Dispose never releases the
        // same pointer again.
        obj = 0;
        var release = Method<ReleaseFn>(ptr, 2);
        release(ptr);
    }

    // Where the needed fields sit in DXGI_OUTPUT_DESC and DXGI_OUTDUPL_DESC.
    private const uint D3D11SdkVersion = 7;
    private const int RotationIdentity = 1;         // nothing turned
    private const uint UsageStaging = 3;            // D3D11_USAGE_STAGING
    private const uint MapRead = 1;                 // D3D11_MAP_READ
    private const uint CpuAccessRead = 0x20000;     // D3D11_CPU_ACCESS_READ
    private const int OffsetLeft = 64;
    private const int OffsetTop = 68;
    private const int OffsetRight = 72;
    private const int OffsetBottom = 76;
    private const int OffsetAttached = 80;
    private const int OffsetRotation = 84;
    private const int OffsetMonitor = 88;
    private const int OffsetDuplicationRotation = 28;

    // --- Native entry points. -------------------------------------------------------

    [DllImport("dxgi.dll", EntryPoint = "CreateDXGIFactory1", ExactSpelling = true)]
    private static extern int CreateDXGIFactory1(ref Guid iid, out nint factory);

    [DllImport("d3d11.dll", EntryPoint = "D3D11CreateDevice", ExactSpelling = true)]
    private static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags,
        nint featureLevels, uint levelCount, uint sdkVersion, out nint device, out int featureLevel, out nint context);

    /// <summary>
    /// The interface IDs requested from CreateDXGIFactory1 and QueryInterface.
    /// </summary>
    private static readonly Guid IidFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");
    private static readonly Guid IidOutput1 = new("00cddea8-939b-4b83-a340-a685226666cc");
    private static readonly Guid IidTexture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    // --- Delegate types, matched to each method's place in its vtable. -------------
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int QueryInterfaceFn(nint self, ref Guid iid, out nint obj);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint ReleaseFn(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int DescFn(nint self, nint desc);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void VoidDescFn(nint self, nint desc);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumFn(nint self, uint index, out nint item);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int DuplicateOutputFn(nint self, nint device, out nint duplication);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int AcquireNextFrameFn(nint self, uint timeoutMs, out FrameInfo info, out nint resource);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int ReleaseFrameFn(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateTexture2DFn(nint self, ref TextureDesc desc, nint initialData, out nint texture);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void TextureDescFn(nint self, out TextureDesc desc);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MapFn(nint self, nint resource, uint subresource, uint mapType, uint mapFlags, out Mapped mapped);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void UnmapFn(nint self, nint resource, uint subresource);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void CopyResourceFn(nint self, nint destination, nint source);

    /// <summary>
    /// Field order and sizes follow DXGI_OUTDUPL_FRAME_INFO, whose values AcquireNextFrame writes
    /// straight into this struct.
    /// </summary>
    private struct FrameInfo
    {
        public long LastPresentTime;
        public long LastMouseUpdateTime;
        public uint AccumulatedFrames;
        public int RectsCoalesced;
        public int ProtectedContentMaskedOut;
        public int PointerX;
        public int PointerY;
        public int PointerVisible;
        public uint TotalMetadataBufferSize;
        public uint PointerShapeBufferSize;
    }

    /// <summary>
    /// Field order follows D3D11_TEXTURE2D_DESC, with the sample description flattened into two
    /// fields.
    /// </summary>
    private struct TextureDesc
    {
        public uint Width, Height, MipLevels, ArraySize;
        public uint Format;
        public uint SampleCount, SampleQuality;
        public uint Usage, BindFlags, CpuAccessFlags, MiscFlags;
    }

    private struct Mapped
    {
        public nint Data;
        public uint RowPitch;
        public uint DepthPitch;
    }
}
