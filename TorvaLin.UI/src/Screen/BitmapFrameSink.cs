using System;
using System.Buffers;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TorvaLin.Agent.Technician.Screen;
using TorvaLin.Shared.Screen;

namespace TorvaLin.UI.Screen
{
    /// <summary>
    /// Pinta el escritorio remoto en un WriteableBitmap del <b>tamaño real del escritorio</b>.
    ///
    /// La composición de los píxeles se delega a <see cref="FrameCanvas"/>. Aquí solo queda lo
    /// propio de la pestaña: el WriteableBitmap y el puente al hilo de la interfaz.
    /// </summary>
    public sealed class BitmapFrameSink : IFrameSink
    {
        private readonly Dispatcher _ui;
        private readonly FrameCanvas _canvas = new();
        private WriteableBitmap? _bitmap;

        // La generación con la que se construyó _bitmap: se pasa a FrameCanvas al pedir los
        // rectángulos sucios.
        private int _bitmapGeneration;

        // Solo vale 1 si hay UN pintado pendiente en el hilo de la interfaz: evita encolar una
        // copia por cada trama que llega mientras otra está pendiente.
        private int _paintQueued;
        private volatile bool _disposed;

        /// <summary>
        /// Without an argument this takes the dispatcher of the constructing thread.
        /// </summary>
        public BitmapFrameSink(Dispatcher? ui = null) => _ui = ui ?? Dispatcher.CurrentDispatcher;

        /// <summary>
        /// La imagen, UNA vez, al cambiar de escritorio.
        ///
        /// <b>No cuando cambie la zona visible:</b> la vista escala esta imagen sin tocar los
        /// píxeles, así que no hace falta rehacerla.
        /// </summary>
        public event Action<BitmapSource>? BitmapChanged;

        /// <summary>Un pintado acaba de terminar, en el hilo de la interfaz.</summary>
        public event Action? Painted;

        /// <summary>Una imagen nueva (arranque o resolución cambiada): la trama anterior no vale.</summary>
        public void Reset(int width, int height)
        {
            if (_disposed || width <= 0 || height <= 0) return;
            var generation = _canvas.Reset(width, height);
            Post(() =>
            {
                if (_disposed || generation != _canvas.Generation) return;                      // una reconexión se la llevó
                _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);  // Bgr32: sin canal alfa
                _bitmapGeneration = generation;
                BitmapChanged?.Invoke(_bitmap);                                                 // UNA vez, no en cada cambio de zoom
                // La parte NUEVA sí se pinta entera: es la primera vez que la vemos.
                _canvas.MarkAllDirty();
                Paint();
            });
        }

        public void Blit(PxRect r, ReadOnlySpan<byte> bgra, int stride) { if (!_disposed) _canvas.Blit(r, bgra, stride); }

        public void Present()
        {
            if (_disposed) return;
            // The flag is claimed only when the canvas reports something to paint. Otherwise it
            // stays free.
            if (_canvas.Present()
                && Interlocked.Exchange(ref _paintQueued, 1) == 0)
                Post(Paint);
        }

        /// <summary>
        /// La copia a la imagen, en el hilo de la interfaz.
        ///
        /// El dibujo es <c>WriteableBitmap.Lock</c> + <c>Marshal.Copy</c> + <c>AddDirtyRect</c>, que
        /// el hilo de lectura NO puede llamar: por eso este método existe. La composición de los
        /// píxeles en sí está en <see cref="FrameCanvas"/>; aquí queda solo la imagen y el aviso
        /// para que la vista se repinte.
        /// </summary>
        private void Paint()
        {
            // Se libera ANTES de copiar: si llega una trama mientras copio, podrá encolar otro
            // pintado y los últimos píxeles no se quedarán sin pintar.
            Volatile.Write(ref _paintQueued, 0);
            // A single read. The copy below works on this bitmap even if Reset replaces _bitmap
            // later.
            var bmp = _bitmap;
            if (_disposed || bmp == null) return;

            var redrawn = _canvas.TakeDirty(_bitmapGeneration, (pixels, stride, spots) =>
            {
                bmp.Lock();
                try
                {
                    var back = bmp.BackBuffer;
                    int backStride = bmp.BackBufferStride;
                    foreach (var rc in spots)
                    {
                        // A rectangle not wholly inside the current bitmap is skipped, not
                        // clipped. Otherwise Marshal.Copy would write past the back buffer.
                        if (rc.X < 0 || rc.Y < 0 || rc.X + rc.W > bmp.PixelWidth || rc.Y + rc.H > bmp.PixelHeight) continue;
                        // Bgr32 takes 4 bytes per pixel, so W = 50 copies 200 bytes per row.
                        int row = rc.W * 4;
                        for (int y = 0; y < rc.H; y++)
                            Marshal.Copy(pixels, (rc.Y + y) * stride + rc.X * 4,
                                         back + (rc.Y + y) * backStride + rc.X * 4, row);
                        bmp.AddDirtyRect(new Int32Rect(rc.X, rc.Y, rc.W, rc.H));
                    }
                }
                finally { bmp.Unlock(); }
            });
            // Painted fires only when at least one area was actually copied.
            if (redrawn > 0) Painted?.Invoke();                       // ya repintada -> la vista se refresca
        }

        // Al hilo de la interfaz, con prioridad de render; si se está apagando, no se encola nada.
        private void Post(Action action)
        {
            // The dispatcher can start shutting down between the check and BeginInvoke, hence the
            // catch.
            try { if (!_ui.HasShutdownStarted) _ui.BeginInvoke(action, DispatcherPriority.Render); }
            catch { /* ya se está apagando */ }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // The flag is set first, so any Reset or Paint callback still queued returns without
            // touching the bitmap.
            _disposed = true;
            _canvas.Dispose();
            // _bitmap is only touched on the interface thread, so it is cleared there.
            Post(() => _bitmap = null);
            BitmapChanged = null; Painted = null;
        }
    }

    /// <summary>
    /// Codificación y decodificación JPEG con WIC (los codificadores de WPF).
    ///
    /// Por qué un hilo propio: <c>JpegBitmapEncoder</c> y <c>JpegBitmapDecoder</c> necesitan un
    /// hilo con apartamento single-threaded (STA), así que todo el trabajo se encola a uno
    /// dedicado y quien llama espera el resultado.
    /// </summary>
    public sealed class WicImageCodec : IImageCodec
    {
        private readonly Thread _thread;
        private readonly System.Collections.Concurrent.BlockingCollection<Action> _work = new();
        private int _disposed;

        public WicImageCodec()
        {
            // A background thread, so it never keeps the process alive.
            _thread = new Thread(Loop) { IsBackground = true, Name = "Panda.Imagen" };
            _thread.SetApartmentState(ApartmentState.STA);   // WIC vive en STA
            _thread.Start();
        }

        private void Loop()
        {
            try { foreach (var job in _work.GetConsumingEnumerable()) job(); }
            catch (ObjectDisposedException) { }
            finally
            {
                // Se apaga el Dispatcher que el trabajo haya podido crear en este hilo.
                try { Dispatcher.CurrentDispatcher.InvokeShutdown(); } catch { }
            }
        }

        /// <summary>Un trabajo al hilo de WIC y a esperar su resultado.</summary>
        private T Run<T>(Func<T> job)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            // On the codec thread itself the job runs inline. Queuing it would wait on the very
            // thread that has to run it.
            if (Thread.CurrentThread == _thread) return job(); // ya estoy dentro: encolarme me esperaría a mí mismo

            T result = default!;
            Exception? error = null;
            using var done = new ManualResetEventSlim();
            try
            {
                _work.Add(() =>
                {
                    // done is set in finally, so a job that throws still releases the caller. The
                    // error is rethrown on the caller's thread.
                    try { result = job(); } catch (Exception ex) { error = ex; } finally { done.Set(); }
                });
            }
            catch (InvalidOperationException) { throw new ObjectDisposedException(nameof(WicImageCodec)); }   // parado mientras esperaba la cola

            // Por tandas cortas y no una espera eterna: si el hilo muere con el trabajo aún en
            // cola, done no se dispararía jamás.
            while (!done.Wait(250))
                if (!_thread.IsAlive && !done.IsSet) throw new ObjectDisposedException(nameof(WicImageCodec));
            // Every failure inside the job comes out here as InvalidDataException, with the
            // original as inner exception. That includes the size check in DecodeJpeg, so callers
            // only ever see the wrapper.
            if (error != null) throw new InvalidDataException(error.Message, error);
            return result;
        }

        public byte[] EncodeJpeg(ReadOnlySpan<byte> bgra, int width, int height, int stride, int quality)
        {
            // The last row only needs width * 4 bytes, not a full stride. For example, width 100,
            // stride 416 and height 3 need 416 * 2 + 400 = 1232 bytes. The long keeps the product
            // from overflowing.
            if (width <= 0 || height <= 0 || stride < width * 4 || bgra.Length < (long)stride * (height - 1) + width * 4)
                throw new ArgumentException("Imagen no válida.");

            int tight = width * 4;   // sin el relleno de cada fila
            // The pool may hand back a larger array. Only the first tight * height bytes are
            // filled and read.
            var copy = ArrayPool<byte>.Shared.Rent(tight * height);
            try
            {
                for (int y = 0; y < height; y++)
                    bgra.Slice(y * stride, tight).CopyTo(copy.AsSpan(y * tight, tight));

                int q = Math.Clamp(quality, 1, 100);
                return Run(() =>
                {
                    // The lambda captures the pooled array. Run blocks until the job finishes, so
                    // the array goes back to the pool only after WIC has read it. Bgr32 ignores
                    // the fourth byte of each pixel.
                    var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, copy, tight);
                    var encoder = new JpegBitmapEncoder { QualityLevel = q };
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    // The initial capacity is an eighth of the raw size. For 1920x1080 that is
                    // 7680 * 1080 / 8 = 1,036,800 bytes.
                    using var ms = new MemoryStream(Math.Max(1024, tight * height / 8));
                    encoder.Save(ms);
                    return ms.ToArray();
                });
            }
            finally { ArrayPool<byte>.Shared.Return(copy); }
        }

        public void DecodeJpeg(ReadOnlySpan<byte> jpeg, Span<byte> bgra, int width, int height, int stride)
        {
            if (width <= 0 || height <= 0 || stride < width * 4 || bgra.Length < (long)stride * (height - 1) + width * 4)
                throw new ArgumentException("Destino no válido.");

            int tight = width * 4;
            var data = jpeg.ToArray();                        // un span no puede viajar al hilo de WIC
            var pixels = ArrayPool<byte>.Shared.Rent(tight * height);
            try
            {
                Run(() =>
                {
                    using var ms = new MemoryStream(data, false);
                    // El flujo se cierra al salir de Run: se carga ya (OnLoad).
                    BitmapSource frame = new JpegBitmapDecoder(ms,
                        BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                    if (frame.PixelWidth != width || frame.PixelHeight != height)
                        throw new InvalidDataException("La imagen no mide lo anunciado.");
                    // PreservePixelFormat keeps the decoder's own format. Anything other than
                    // Bgra32 is converted, so CopyPixels writes exactly 4 bytes per pixel at
                    // stride tight.
                    if (frame.Format != PixelFormats.Bgra32)
                        frame = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
                    frame.CopyPixels(pixels, tight, 0);
                    return true;
                });

                for (int y = 0; y < height; y++)                    // la fila de destino trae su relleno,
                    pixels.AsSpan(y * tight, tight).CopyTo(bgra.Slice(y * stride, tight)); // y no hay que pisarlo
            }
            finally { ArrayPool<byte>.Shared.Return(pixels); }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            // The loop still runs the jobs already queued and then ends. Any later Add throws
            // InvalidOperationException, which Run turns into ObjectDisposedException.
            _work.CompleteAdding();
        }
    }
}
