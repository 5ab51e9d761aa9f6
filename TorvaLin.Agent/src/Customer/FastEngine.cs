using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using TorvaLin.Shared;

namespace TorvaLin.Agent.Customer;

/// <summary>Swaps the USB engine for the length of a session; StartAsync says whether the swap took.</summary>
public interface IEngineSwitch
{
    Task<bool> StartAsync();
    Task StopAsync();
}

/// <summary>
/// TorvaLin's own Motor: the bundled usbipd build that hands over a reserved device without
/// replugging it. While a session lasts it serves port 3240 in place of the installed usbipd
/// service, over the same drivers; StopAsync gives the port back to the service.
/// </summary>
public sealed class FastEngine : IEngineSwitch
{
    private const int Port = 3240;

    /// <summary>Where the Motor is extracted to; its folder holds only the Motor.</summary>
    public static string ExePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Dralavik", "TorvaLin", "motor", "usbipd-panda.exe");

    // One resource per OS architecture, named like the installer's in ComponentInstaller.
    private static string Resource =>
        "MotorUsb.engine." + (RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64");

    private readonly Func<string?> _installed;
    private readonly object _gate = new();
    private Process? _proc;

    private FastEngine(Func<string?> installed) => _installed = installed;

    /// <summary>
    /// The Motor of this build, or null when the build bundles none. <paramref name="installed"/>
    /// gives the installed usbipd.exe (null when absent): without it there are no drivers to serve.
    /// </summary>
    public static FastEngine? FromBundle(Func<string?> installed) =>
        Assembly.GetEntryAssembly()?.GetManifestResourceInfo(Resource) is null ? null : new FastEngine(installed);

    public async Task<bool> StartAsync()
    {
        if (!OperatingSystem.IsWindows() || _installed() is null) return false;
        try
        {
            await ExtractAsync().ConfigureAwait(false);
            await ProcessRunner.RunAsync("sc.exe", ["stop", "usbipd"], TimeSpan.FromSeconds(20)).ConfigureAwait(false);
            // The service lets go of the port a moment after the stop is accepted.
            for (var i = 0; i < 20 && await ReachableAsync().ConfigureAwait(false); i++)
                await Task.Delay(250).ConfigureAwait(false);

            var p = Process.Start(new ProcessStartInfo(ExePath, "server") { UseShellExecute = false, CreateNoWindow = true });
            lock (_gate) { _proc = p; }
            for (var i = 0; i < 20 && p is { HasExited: false }; i++)
            {
                if (await ReachableAsync().ConfigureAwait(false))
                {
                    Diag.Note("Motor USB sin reinicio: activo");
                    return true;
                }
                await Task.Delay(250).ConfigureAwait(false);
            }
            Diag.Note("Motor USB sin reinicio: no llegó a escuchar; se vuelve al instalado");
        }
        catch (Exception e) { Diag.Note($"Motor USB sin reinicio: no arrancó ({e.GetType().Name}); se vuelve al instalado"); }
        await StopAsync().ConfigureAwait(false);
        return false;
    }

    public async Task StopAsync()
    {
        Process? p;
        lock (_gate) { p = _proc; _proc = null; }
        if (p is not null)
        {
            try
            {
                p.Kill(entireProcessTree: true);
                await p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            }
            catch { /* already exited */ }
            finally { p.Dispose(); }
        }
        try { await ProcessRunner.RunAsync("sc.exe", ["start", "usbipd"], TimeSpan.FromSeconds(20)).ConfigureAwait(false); }
        catch { /* the next CheckAsync starts the service again */ }
    }

    // The bundled file is written again only when its size differs from the one on disk.
    private static async Task ExtractAsync()
    {
        await using var src = Assembly.GetEntryAssembly()!.GetManifestResourceStream(Resource)
                              ?? throw new InvalidOperationException("Motor USB sin reinicio: falta en este build");
        var file = new FileInfo(ExePath);
        if (file.Exists && file.Length == src.Length) return;
        Directory.CreateDirectory(file.DirectoryName!);
        await using var dst = File.Create(ExePath);
        await src.CopyToAsync(dst).ConfigureAwait(false);
    }

    private static async Task<bool> ReachableAsync()
    {
        try
        {
            using var c = new TcpClient();
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            await c.ConnectAsync("127.0.0.1", Port, cancel.Token).ConfigureAwait(false);
            return true;
        }
        catch { return false; }
    }
}
