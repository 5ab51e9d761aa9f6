using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using TorvaLin.Shared;

namespace TorvaLin.Agent;

/// <summary>
/// Instalación y purga del motor USB embebido en esta app:
///   - Cliente: el MSI embebido se extrae a %TEMP% y se instala en silencio con msiexec.
///   - Técnico: el instalador embebido corre elevado con /VERYSILENT y deja un log en %TEMP%.
///   - Purga del camino clásico: desinstala el producto, y solo con prueba de que son nuestros,
///     los drivers VBoxUSB compartidos.
/// </summary>
public static class ComponentInstaller
{
    /// <summary>Build mínima de Windows para el instalador del técnico (x64).</summary>
    public const int TechnicianMinBuild = 18362;
    public const int TechnicianMinBuildArm64 = 22000;

    /// <summary>Windows 10 1809 (17763): la build mínima para el cliente.</summary>
    public const int CustomerMinBuild = 17763;

    /// <summary>
    /// Set once with _bundledInstalled under ProductGate. After that the cached answer is returned,
    /// even when it is null.
    /// </summary>
    private static bool _bundledChecked;

    private static bool? _bundledInstalled;

    /// <summary>Nombre visible del producto.</summary>
    public static string ProductName => Text.T("common.product");

    private static readonly object ProductGate = new();

    /// <summary>
    /// One resource per OS architecture. Any architecture other than Arm64 uses the x64 resource.
    /// </summary>
    private static string Resource =>
        "MotorUsb." + (RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64");

    /// <summary>Este build de la app trae el installer embebido para esta arquitectura.</summary>
    public static bool IsBundled => Assembly.GetEntryAssembly()?.GetManifestResourceInfo(Resource) != null;

    /// <summary>Por qué esta PC no puede instalar el producto, o null si puede.</summary>
    public static string? WhyUnsupported(bool technician)
        => OperatingSystem.IsWindows()
            ? WhyUnsupported(technician, Environment.OSVersion.Version,
                RuntimeInformation.OSArchitecture == Architecture.Arm64)
            : null;

    public static string? WhyUnsupported(bool technician, Version windows, bool arm64)
    {
        // Arm64 technicians need build 22000. Customers need 17763 on either architecture.
        var min = technician ? (arm64 ? TechnicianMinBuildArm64 : TechnicianMinBuild) : CustomerMinBuild;
        // Any major version above 10 passes. Within 10, only the build number matters, for example
        // 10.0.17763 passes for the customer but fails for a technician on x64 (18362).
        if (windows.Major > 10 || (windows.Major == 10 && windows.Build >= min)) return null;
        var need = technician
            ? Text.T(arm64 ? "a.win.need.tech.arm" : "a.win.need.tech")
            : Text.T("a.win.need.customer");
        return technician
            ? Text.T("a.win.old.tech", "windows", WindowsName(windows), "build", windows.Build, "product", ProductName, "need", need)
            : Text.T("a.win.old.customer", "windows", WindowsName(windows), "need", need);
    }

    /// <summary>Nombre de marketing del Windows de esta PC, solo informativo.</summary>
    private static string WindowsName(Version v)
    {
        // Only for messages. Builds not listed fall back to a generic name.
        if (v.Major < 10)
        {
            return (v.Major, v.Minor) switch
            {
                (6, 1) => "Windows 7",
                (6, 2) => "Windows 8",
                (6, 3) => "Windows 8.1",
                _ => Text.T("a.win.before10", "version", $"{v.Major}.{v.Minor}"),
            };
        }
        return v.Build switch
        {
            10240 => Text.T("a.win.10", "release", "1507"),
            10586 => Text.T("a.win.10", "release", "1511"),
            14393 => Text.T("a.win.10.server2016"),
            15063 => Text.T("a.win.10", "release", "1703"),
            16299 => Text.T("a.win.10", "release", "1709"),
            17134 => Text.T("a.win.10", "release", "1803"),
            17763 => Text.T("a.win.10.server2019"),
            _ => "Windows 10",
        };
    }

    /// <summary>Cliente: extrae el MSI embebido a %TEMP%, lo instala en silencio con msiexec y limpia.</summary>
    public static async Task InstallCustomerAsync(IProgress<string> progress, CancellationToken ct)
    {
        var why = WhyUnsupported(false);
        if (why != null) throw new InvalidOperationException(why);
        progress.Report(Text.T("a.install.customer", "product", ProductName));
        var dir = await ExtractAsync(".msi", ct);
        try
        {
            var r = await ProcessRunner.RunAsync("msiexec.exe",
                ["/i", Path.Combine(dir, "motor.msi"), "/qn", "/norestart"], TimeSpan.FromMinutes(10), ct);
            // Accepted codes are success, 1638 (another version of the product is already
            // installed), 1641 (restart started) and 3010 (restart required). Any other code is a
            // failed install.
            if (r.ExitCode is not 0 and not 1638 and not 1641 and not 3010)
                throw new InvalidOperationException(Text.T("a.install.customer.fail", "product", ProductName));
        }
        finally { TryDelete(dir); }
    }

    public static string ClassicJournalPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Dralavik", "TorvaLin", "motor-usb.json");

    public static string EvtezaJournalPath => Customer.Evteza.EvtezaHost.DefaultJournalPath;

    /// <summary>Trazas del camino clásico en esta PC: archivos propios, o el servicio usbipd con nuestro producto instalado.</summary>
    public static bool HasClassicCustomerTraces()
    {
        if (!OperatingSystem.IsWindows()) return false;
        if (HasOwnClassicFiles()) return true;
        using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\usbipd");
        // The service alone proves nothing, because other software installs usbipd. A null result
        // (unknown) counts as not ours.
        return k != null && IsBundledProductInstalled() == true; // el servicio solo cuenta si nuestro producto está instalado
    }

    /// <summary>
    /// Any one of these paths existing counts as our trace.
    /// </summary>
    private static bool HasOwnClassicFiles() =>
        File.Exists(ClassicJournalPath) ||
        File.Exists(Customer.FastEngine.ExePath) ||
        Directory.Exists(Path.GetDirectoryName(Customer.FastEngine.ExePath)!);

    /// <summary>¿Hay VirtualBox en el host? Clave de registro, servicio VBoxSup/VBoxDrv o carpeta Oracle\VirtualBox. Ante un error se supone que sí.</summary>
    public static bool IsVirtualBoxInstalled()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // Any sign of VirtualBox counts, and an error also returns true, so doubt always
            // leaves the shared drivers in place.
            using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Oracle\VirtualBox")) if (k != null) return true;
            foreach (var svc in new[] { "VBoxSup", "VBoxDrv" })
                using (var k = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{svc}")) if (k != null) return true;
            return Directory.Exists(Util.ProgramFiles("Oracle", "VirtualBox"));
        }
        catch { return true; }
    }

    /// <summary>Alcance de la purga clásica. Los drivers VBoxUSB compartidos solo se purgan con prueba de que son nuestros y sin servicio usbipd ni VirtualBox que los use.</summary>
    public readonly record struct ClassicPurgeScope(bool SharedDrivers, bool InstallFolder);

    /// <summary>
    /// Shared drivers need proof of ownership (a removed product or our own files) and no remaining
    /// user: no usbipd service and no VirtualBox. Example: (true, false, false, true) keeps the
    /// drivers and deletes only the install folder.
    /// </summary>
    public static ClassicPurgeScope ScopeOfClassicPurge(
        bool ourProductRemoved, bool ourTraces, bool usbipdServiceRemains, bool virtualBoxInstalled)
        => new(SharedDrivers: (ourProductRemoved || ourTraces) && !usbipdServiceRemains && !virtualBoxInstalled,
               InstallFolder: ourProductRemoved);

    /// <summary>
    /// Nombres oem*.inf (en minúsculas, sin repetir) de los bloques de la salida de
    /// <c>pnputil /enum-drivers</c> que mencionan VBoxUSB o VBoxUSBMon.
    /// </summary>
    public static IReadOnlyList<string> ParseVBoxOemInfs(string pnputilOutput)
    {
        if (string.IsNullOrWhiteSpace(pnputilOutput)) return Array.Empty<string>();
        var result = new List<string>();
        // pnputil separates drivers with blank lines, so each block is one driver. Both CRLF and
        // LF output split the same way.
        foreach (var item in Regex.Split(pnputilOutput, @"\r?\n\s*\r?\n"))
        {
            if (string.IsNullOrWhiteSpace(item)) continue;
            var inf = Regex.Match(item, @"\boem\d+\.inf\b", RegexOptions.IgnoreCase);
            // Both the oem name and a VBoxUSB mention must appear in the same block. Word
            // boundaries keep names such as oem12.inf from matching inside longer tokens.
            if (!inf.Success || !Regex.IsMatch(item, @"\bvboxusb(?:mon)?(?:\.inf)?\b", RegexOptions.IgnoreCase)) continue;
            var value = inf.Value.ToLowerInvariant();
            // Duplicates are dropped, so each package is deleted only once.
            if (!result.Contains(value, StringComparer.OrdinalIgnoreCase)) result.Add(value);
        }
        return result;
    }

    /// <summary>Quita el motor del cliente: la purga del camino clásico.</summary>
    public static Task RemoveCustomerAsync(IProgress<string>? progress, CancellationToken ct) =>
        PurgeClassicCustomerEngineAsync(progress, ct);

    /// <summary>Purga el camino clásico: desinstala el producto embebido si está, purga los drivers compartidos cuando el alcance lo permite y borra los archivos propios del motor.</summary>
    public static async Task PurgeClassicCustomerEngineAsync(IProgress<string>? progress, CancellationToken ct)
    {
        progress?.Report(Text.T("a.remove.customer", "product", ProductName));
        // Taken before the uninstall and the file cleanup, because both can remove the very files
        // that count as proof of our traces.
        var ourTraces = OperatingSystem.IsWindows() && HasOwnClassicFiles();
        // Stopped first so the bundled engine does not hold its files or the driver open during
        // uninstall and deletion.
        KillProcessIfRunning("usbipd-panda");
        bool ourProductRemoved = false;
        if (IsBundled)
        {
            string? dir = null;
            try
            {
                dir = await ExtractAsync(".msi", ct);
                var msi = Path.Combine(dir, "motor.msi");
                // con el producto instalado, el servicio usbipd se detiene antes de desinstalar
                if (IsProductInstalled(ReadMsiProductCode(msi)) == true)
                {
                    try { await ProcessRunner.RunAsync("sc.exe", ["stop", "usbipd"], TimeSpan.FromSeconds(15), ct); }
                    catch { }
                    KillProcessIfRunning("usbipd");
                }

                var r = await ProcessRunner.RunAsync("msiexec.exe", ["/x", msi, "/qn", "/norestart"], TimeSpan.FromMinutes(10), ct);
                // Windows Installer codes: 1605 means the product is unknown, and 1641 and 3010
                // mean success with a restart started or pending. Any other nonzero code aborts
                // before any driver is touched.
                if (r.ExitCode is not 0 and not 1605 and not 1641 and not 3010)
                    throw new InvalidOperationException(Text.T("a.remove.customer.fail", "product", ProductName));
                // Exit code 1605 means msiexec found nothing to remove, so only a real uninstall
                // proves this machine held our product, and that proof is what later allows the
                // shared drivers and install folder to be purged.
                ourProductRemoved = r.ExitCode != 1605;
                Diag.Note($"Motor anterior desinstalado (código msiexec {r.ExitCode})");
            }
            finally { if (dir != null) TryDelete(dir); }
        }

        if (OperatingSystem.IsWindows())
        {
            bool svc;
            // Read after the uninstall. A service that survives it belongs to someone else and
            // blocks the shared driver purge.
            using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\usbipd")) svc = k != null;
            var scope = ScopeOfClassicPurge(ourProductRemoved, ourTraces, svc, IsVirtualBoxInstalled());
            if (!scope.SharedDrivers)
                Diag.Note("Motor anterior: los drivers y servicios compartidos no se tocan (no hay prueba de que sean nuestros, o los usa otro programa)");

            if (scope.SharedDrivers)
            {
                // The drivers are stopped before their packages are deleted from the store, and
                // the services are deleted last. Each step swallows its own failure so the rest
                // still runs.
                foreach (var drv in new[] { "VBoxUSBMon", "VBoxUSB" })
                    try { await ProcessRunner.RunAsync("sc.exe", ["stop", drv], TimeSpan.FromSeconds(15), ct); } catch { }
                try
                {
                    var enumerated = await ProcessRunner.RunAsync("pnputil.exe", ["/enum-drivers"], TimeSpan.FromSeconds(30), ct);
                    // Only oem*.inf packages whose pnputil block mentions VBoxUSB or VBoxUSBMon
                    // are deleted. Output that does not parse yields an empty list and deletes
                    // nothing.
                    foreach (var oem in ParseVBoxOemInfs(enumerated.Output))
                    {
                        try
                        {
                            await ProcessRunner.RunAsync("pnputil.exe", ["/delete-driver", oem, "/uninstall", "/force"], TimeSpan.FromSeconds(30), ct);
                            Diag.Note("Driver OEM eliminado del almacén: " + oem);
                        }
                        catch { }
                    }
                }
                catch { }
                foreach (var drv in new[] { "VBoxUSBMon", "VBoxUSB" })
                    try { await ProcessRunner.RunAsync("sc.exe", ["delete", drv], TimeSpan.FromSeconds(10), ct); } catch { }
                // Runs only after the VBoxUSB drivers are gone, on a pool thread so the blocking
                // call does not tie up the caller.
                await Task.Run(Customer.Evteza.Win32EvtezaBackend.RestoreOrphanedVBoxUsbDevices, ct);
            }

            if (scope.InstallFolder)
                TryDelete(Util.ProgramFiles("usbipd-win"));
        }

        // Always runs, even when the scope leaves shared drivers alone, because these paths are
        // this tool's own files.
        CleanupCustomerMotorFiles(Path.GetDirectoryName(Customer.FastEngine.ExePath)!, ClassicJournalPath);
    }

    private static void KillProcessIfRunning(string name)
    {
        try
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                // Each process handle is disposed even if Kill fails. Processes that have already
                // exited are ignored.
                try { try { process.Kill(entireProcessTree: true); } catch { } }
                finally { process.Dispose(); }
            }
        }
        catch { }
    }

    /// <summary>¿Está instalado el producto del MSI embebido? Se consulta una sola vez; null si no se sabe.</summary>
    private static bool? IsBundledProductInstalled()
    {
        lock (ProductGate)
        {
            // The flag is set before the work, so even a failed query is cached as null and the
            // MSI is never extracted twice.
            if (_bundledChecked) return _bundledInstalled;
            _bundledChecked = true;
            if (!OperatingSystem.IsWindows() || !IsBundled) return null;
            string? tempDir = null;
            try
            {
                // Sync-over-async on a pool thread keeps it from capturing a caller's
                // synchronization context while the lock is held.
                tempDir = Task.Run(() => ExtractAsync(".msi", CancellationToken.None)).GetAwaiter().GetResult();
                return _bundledInstalled = IsProductInstalled(ReadMsiProductCode(Path.Combine(tempDir, "motor.msi")));
            }
            catch { return _bundledInstalled = null; }
            finally { if (tempDir != null) TryDelete(tempDir); }
        }
    }

    /// <summary>¿Está instalado el producto con este ProductCode? Se pregunta al motor MSI de Windows; null si no se sabe.</summary>
    private static bool? IsProductInstalled(string? productCode)
    {
        if (productCode == null || !OperatingSystem.IsWindows()) return null;
        // Only INSTALLSTATE_DEFAULT (5) counts as installed. Advertised, absent or unknown
        // products give false.
        try { return MsiQueryProductStateW(productCode) == InstallStateDefault; }
        catch { return null; }
    }

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiOpenDatabaseW(string szDatabasePath, nint szPersist, out uint phDatabase);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiDatabaseOpenViewW(uint hDatabase, string szQuery, out uint phView);
    [DllImport("msi.dll")]
    private static extern uint MsiViewExecute(uint hView, uint hRecord);
    [DllImport("msi.dll")]
    private static extern uint MsiViewFetch(uint hView, out uint phRecord);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordGetStringW(uint hRecord, uint iField, StringBuilder? szValueBuf, ref uint pcchValueBuf);
    [DllImport("msi.dll")]
    private static extern uint MsiCloseHandle(uint hAny);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiQueryProductStateW(string szProduct);
    private const int InstallStateDefault = 5; // INSTALLSTATE_DEFAULT

    /// <summary>ProductCode del MSI indicado, leído de su tabla Property; null si no se puede leer.</summary>
    private static string? ReadMsiProductCode(string msiPath)
    {
        if (!OperatingSystem.IsWindows()) return null;
        uint db = 0, view = 0, rec = 0;
        try
        {
            // Each native call returns zero on success. Any other result gives null, and the
            // finally block closes whatever handles were opened.
            if (MsiOpenDatabaseW(msiPath, 0, out db) != 0) return null;
            if (MsiDatabaseOpenViewW(db, "SELECT `Value` FROM `Property` WHERE `Property`='ProductCode'", out view) != 0) return null;
            if (MsiViewExecute(view, 0) != 0 || MsiViewFetch(view, out rec) != 0) return null;
            // A braced GUID is 38 characters, so 64 is enough. A larger value fails the call and
            // returns null instead of growing the buffer.
            var buf = new StringBuilder(64);
            uint len = (uint)buf.Capacity;
            if (MsiRecordGetStringW(rec, 1, buf, ref len) != 0) return null;
            var code = buf.ToString().Trim();
            // Only a braced GUID such as {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx} is returned.
            // Anything else reads as no code.
            return Guid.TryParseExact(code, "B", out _) ? code : null;
        }
        catch { return null; }
        finally
        {
            // Handles close in reverse order of opening: record, then view, then database.
            try { if (rec != 0) MsiCloseHandle(rec); if (view != 0) MsiCloseHandle(view); if (db != 0) MsiCloseHandle(db); }
            catch { }
        }
    }

    /// <summary>Borra la carpeta del motor y el journal. Los errores se anotan en el diagnóstico y se sigue.</summary>
    public static void CleanupCustomerMotorFiles(string motorDir, string journalPath)
    {
        try { if (Directory.Exists(motorDir)) Directory.Delete(motorDir, recursive: true); }
        catch (Exception ex) { Diag.Note($"No se pudo borrar {motorDir}: {ex.Message}"); }
        try { if (File.Exists(journalPath)) File.Delete(journalPath); }
        catch (Exception ex) { Diag.Note($"No se pudo borrar {journalPath}: {ex.Message}"); }
    }

    /// <summary>Técnico: corre el instalador embebido elevado y en silencio, con un límite de 10 minutos; si falla, el log en %TEMP% da la razón.</summary>
    public static async Task InstallTechnicianAsync(IProgress<string> progress, CancellationToken ct)
    {
        var why = WhyUnsupported(true);
        if (why != null) throw new InvalidOperationException(why);
        progress.Report(Text.T("a.install.tech", "product", ProductName));

        var dir = await ExtractAsync(".exe", ct);
        var log = Path.Combine(Path.GetTempPath(), "TorvaLin-motor-usb.log");
        try
        {
            Process proc;
            try
            {
                var psi = new ProcessStartInfo(Path.Combine(dir, "motor.exe"))
                {
                    UseShellExecute = true,                         // elevate — spawn hidden
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Arguments = $"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /COMPONENTS=\"main,client\" /TASKS=\"vcredist\" /LOG=\"{log}\"",
                };
                proc = Process.Start(psi) ?? throw new InvalidOperationException(Text.T("a.install.nostart"));
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            { throw new InvalidOperationException(Text.T("a.install.denied")); }

            using (proc)
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The 10-minute limit is linked to the caller's token, so the two kinds of
                // cancellation can be told apart below.
                limit.CancelAfter(TimeSpan.FromMinutes(10));
                try { await proc.WaitForExitAsync(limit.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    try { proc.Kill(entireProcessTree: true); } catch { }
                    throw new InvalidOperationException(Text.T("a.install.timeout"));
                }

                if (proc.ExitCode != 0)
                {
                    string tail = "";
                    try { tail = await File.ReadAllTextAsync(log); } catch { }
                    // The log is read in full to recognise the installer's Windows version
                    // rejection and turn it into a clearer message.
                    if (tail.Contains("does not support the version of Windows", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(Text.T("a.install.oldwin", "product", ProductName));
                    throw new InvalidOperationException(Text.T("a.install.code", "code", proc.ExitCode, "log", log));
                }
            }
        }
        finally { TryDelete(dir); }
    }

    /// <summary>Extrae el instalador embebido a %TEMP%\TorvaLin-{nonce}\motor{extension} y devuelve la carpeta.</summary>
    private static async Task<string> ExtractAsync(string extension, CancellationToken ct)
    {
        using var stream = Assembly.GetEntryAssembly()?.GetManifestResourceStream(Resource)
                           ?? throw new InvalidOperationException(RuntimeInformation.OSArchitecture == Architecture.Arm64
                               ? Text.T("a.install.noarm", "product", ProductName)
                               : Text.T("a.install.missing", "product", ProductName));
        // Twelve hex digits of a fresh GUID give each extraction its own folder, so concurrent or
        // cached queries never share a file.
        var dir = Path.Combine(Path.GetTempPath(), "TorvaLin-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(dir);
        // The resource is copied in full before returning, and the file is closed when the method
        // ends, so callers can run it right away.
        await using var dst = File.Create(Path.Combine(dir, "motor" + extension));
        await stream.CopyToAsync(dst, ct);
        return dir;
    }

    private static void TryDelete(string dir)
    {
        // Failures are ignored, since a leftover temp folder does not affect the outcome.
        try { Directory.Delete(dir, recursive: true); } catch { }
    }
}
