using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using TorvaLin.Shared;

namespace TorvaLin.Agent.Technician;

/// <summary>
/// The technician's ADB / Fastboot terminal: runs one command at a time with the local adb or
/// fastboot (Android platform-tools), never a shell, and streams its output lines. Commands that
/// would never end or that are not adb/fastboot are refused; a command that acts on a device runs
/// only against the customer's device mounted in this terminal, or one named with -s.
/// </summary>
public sealed class AdbFastbootConsole : IDisposable
{
    /// <summary>Output lines shown per command; the rest is cut.</summary>
    public const int MaxLines = 2000;
    /// <summary>How long one command may run.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(120);

    // Commands that talk to the adb server or fastboot alone, not to a device.
    private static readonly HashSet<string> AdbNoDevice = new(StringComparer.OrdinalIgnoreCase)
        { "devices", "version", "help", "start-server", "kill-server", "connect", "disconnect", "pair", "mdns", "keygen" };
    private static readonly HashSet<string> FastbootNoDevice = new(StringComparer.OrdinalIgnoreCase) { "devices", "help" };
    // Options that take a value before the command word.
    private static readonly HashSet<string> AdbValued = new(StringComparer.Ordinal) { "-s", "-t", "-H", "-P", "-L" };
    private static readonly HashSet<string> FastbootValued = new(StringComparer.Ordinal) { "-s", "--slot", "-S" };
    private static readonly string[] LogcatDump = ["-d", "-c", "-t", "-g", "--clear"];

    private readonly object _gate = new();
    private CancellationTokenSource? _current;
    private bool _disposed;

    /// <summary>Where the platform-tools are looked for before PATH.</summary>
    public static string ToolsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dralavik", "TorvaLin", "platform-tools");

    /// <summary>The terminal is offered for a device in ADB or Fastboot mode.</summary>
    public static bool SupportsAdbOrFastboot(UsbKind kind) => kind is UsbKind.Adb or UsbKind.Fastboot;

    private static string ToolName(ConsoleTool tool) => tool == ConsoleTool.Fastboot ? "fastboot" : "adb";

    private static string? FindTool(ConsoleTool tool)
    {
        var file = ToolName(tool) + (OperatingSystem.IsWindows() ? ".exe" : "");
        return Util.FindExecutable(file, Path.Combine(ToolsFolder, file));
    }

    private const string PlatformToolsUrl = "https://dl.google.com/android/repository/platform-tools-latest-windows.zip";

    /// <summary>
    /// On Windows, fetches the official platform-tools once: the archive's platform-tools/ folder
    /// becomes <see cref="ToolsFolder"/>. False when it could not be had.
    /// </summary>
    private static async Task<bool> DownloadToolsAsync(Action<LogKind, string> output, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) return false;
        output(LogKind.Info, Text.T("t.con.downloading"));
        var zip = Path.Combine(Path.GetTempPath(), $"platform-tools-{Guid.NewGuid():N}.zip");
        try
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            await using (var src = await http.GetStreamAsync(PlatformToolsUrl, ct).ConfigureAwait(false))
            await using (var dst = File.Create(zip))
                await src.CopyToAsync(dst, ct).ConfigureAwait(false);
            ZipFile.ExtractToDirectory(zip, Path.GetDirectoryName(ToolsFolder)!, overwriteFiles: true);
            output(LogKind.Success, Text.T("t.con.downloaded"));
            return true;
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            // HttpClient's own time limit surfaces as a cancellation too: that is a failed download.
            Diag.Note($"platform-tools: no se pudo descargar ({e.GetType().Name}: {e.Message})");
            return false;
        }
        finally { try { File.Delete(zip); } catch { } }
    }

    /// <summary>Stops the command that is running, if any.</summary>
    public void CancelCurrent()
    {
        lock (_gate)
        {
            try { _current?.Cancel(); } catch (ObjectDisposedException) { }
        }
    }

    public void Dispose()
    {
        lock (_gate) _disposed = true;
        CancelCurrent();
    }

    /// <summary>
    /// Runs <paramref name="command"/> (with or without its leading "adb"/"fastboot", which then
    /// picks the tool) and reports each line through <paramref name="output"/>.
    /// <paramref name="target"/> is the customer's device this terminal is anchored to.
    /// </summary>
    public async Task<ConsoleRunResult> RunAsync(string command, ConsoleTool tool, Action<LogKind, string> output,
        CancellationToken ct, ConsoleTargetHint? target = null)
    {
        var (plan, resolve) = Plan(command, tool, target is not null);
        if (plan.Status != ConsolePlanStatus.Ready) return Refuse(plan.Status, output);

        CancellationTokenSource run;
        lock (_gate)
        {
            if (_disposed) return new ConsoleRunResult(ConsolePlanStatus.Ready, -1, false, true);
            if (_current is not null) return Refuse(ConsolePlanStatus.Busy, output);
            _current = run = CancellationTokenSource.CreateLinkedTokenSource(ct);
        }
        try
        {
            output(LogKind.Info, "$ " + plan.DisplayCommand);
            var exe = FindTool(plan.Tool);
            if (exe is null && await DownloadToolsAsync(output, run.Token).ConfigureAwait(false))
                exe = FindTool(plan.Tool);
            if (exe is null)
            {
                output(LogKind.Error, Text.T("t.con.missing", "tool", ToolName(plan.Tool), "folder", ToolsFolder));
                return new ConsoleRunResult(ConsolePlanStatus.Ready, -1, false, false, ToolName(plan.Tool));
            }

            var args = plan.Arguments;
            if (resolve)
            {
                // The mounted device is the only one the tool may act on: it is named with -s.
                await TechUsbPnp.EnsureReadyBeforeConsoleCommandAsync(run.Token).ConfigureAwait(false);
                var (status, serial) = await ResolveAsync(exe, plan.Tool, target!, output, run.Token).ConfigureAwait(false);
                if (status != ConsolePlanStatus.Ready) return Refuse(status, output);
                // Only the options before the command word pick a device; "logcat -d" keeps its -d.
                var at = VerbIndex(plan.Tool, args);
                args = ["-s", serial!, .. args.Where((a, i) => i >= at || a is not "-d" and not "-e")];
            }

            var verb = Verb(plan.Tool, args);
            if (plan.Tool == ConsoleTool.Fastboot && args.Any(a => a is "unlock" or "unlock_critical"))
                output(LogKind.Info, Text.T("t.con.unlock.hint"));

            var lines = new List<string>();
            var shown = 0;
            var r = await ExecAsync(exe, args, Timeout, run.Token, line =>
            {
                lock (lines) if (lines.Count < MaxLines) lines.Add(line);
                if (plan.IsDeviceInfo) return;
                if (Interlocked.Increment(ref shown) <= MaxLines) output(KindOf(line), line);
            }).ConfigureAwait(false);

            if (r.StartError is { } startError)
            {
                output(LogKind.Error, Text.T("t.con.startfail", "tool", ToolName(plan.Tool), "error", startError));
                return new ConsoleRunResult(ConsolePlanStatus.Ready, -1, false, false);
            }
            if (shown > MaxLines) output(LogKind.Warning, Text.T("t.con.truncated", "max", MaxLines));
            if (r.TimedOut) output(LogKind.Error, Text.T("t.con.timeout", "secs", (int)Timeout.TotalSeconds));
            else if (r.Cancelled) output(LogKind.Warning, Text.T("t.con.cancelled"));
            else if (r.ExitCode != 0) output(LogKind.Error, Text.T("t.con.exitcode", "code", r.ExitCode));
            else Report(plan, verb, args, lines, output);
            return new ConsoleRunResult(ConsolePlanStatus.Ready, r.ExitCode, r.TimedOut, r.Cancelled);
        }
        catch (OperationCanceledException) when (run.IsCancellationRequested)
        {
            // Stopped while the tools were fetched or the device was made ready or looked up.
            output(LogKind.Warning, Text.T("t.con.cancelled"));
            return new ConsoleRunResult(ConsolePlanStatus.Ready, -1, false, true);
        }
        finally
        {
            lock (_gate) _current = null;
            run.Dispose();
        }
    }

    /// <summary>What a clean run adds after the tool's own output.</summary>
    private static void Report(ConsoleCommandPlan plan, string? verb, IReadOnlyList<string> args, List<string> lines,
        Action<LogKind, string> output)
    {
        if (plan.IsDeviceInfo) { DeviceInfo(lines, output); return; }
        if (plan.Tool == ConsoleTool.Fastboot && args.Contains("get_unlock_data"))
        {
            // Motorola prints the token over several "(bootloader) …" lines: joined, it is pasted in one go.
            var token = string.Concat(lines.Select(l => l.Trim())
                .Where(l => l.StartsWith("(bootloader)", StringComparison.Ordinal))
                .Select(l => l["(bootloader)".Length..].Trim())
                .Where(l => l.Length > 0 && !l.Contains(' ')));
            if (token.Length > 0) output(LogKind.Success, Text.T("t.con.moto.token", "token", token));
        }
        if (string.Equals(verb, "reboot", StringComparison.OrdinalIgnoreCase) || string.Equals(verb, "reboot-bootloader", StringComparison.OrdinalIgnoreCase))
            output(LogKind.Success, Text.T("t.con.rebooting"));
        else if (lines.All(l => l.Trim().Length == 0))
            output(LogKind.Success, Text.T("t.con.done.silent"));
    }

    /// <summary>The device's identity from "getprop", one labelled line per field.</summary>
    private static void DeviceInfo(List<string> lines, Action<LogKind, string> output)
    {
        var props = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var l in lines)
        {
            // [ro.product.model]: [Pixel 7]
            var t = l.Trim();
            var mid = t.IndexOf("]: [", StringComparison.Ordinal);
            if (t.StartsWith('[') && t.EndsWith(']') && mid > 0) props[t[1..mid]] = t[(mid + 4)..^1];
        }
        (string Key, string[] Props)[] rows =
        [
            ("t.con.info.brand", ["ro.product.brand", "ro.product.manufacturer"]),
            ("t.con.info.model", ["ro.product.model", "ro.product.device"]),
            ("t.con.info.android", ["ro.build.version.release", "ro.build.version.security_patch"]),
            ("t.con.info.build", ["ro.build.display.id"]),
            ("t.con.info.serial", ["ro.serialno"]),
            ("t.con.info.baseband", ["gsm.version.baseband"]),
            ("t.con.info.carrier", ["ro.csc.sales_code", "gsm.sim.operator.alpha"]),
            ("t.con.info.security", ["ro.boot.flash.locked", "ro.boot.verifiedbootstate"]),
            ("t.con.info.usb", ["sys.usb.state"]),
        ];
        var any = false;
        foreach (var (key, names) in rows)
        {
            var values = names.Select(n => props.GetValueOrDefault(n)?.Trim()).Where(v => !string.IsNullOrEmpty(v)).Distinct().ToList();
            if (values.Count == 0) continue;
            any = true;
            output(LogKind.Success, $"{Text.T(key)} : {string.Join(" / ", values)}");
        }
        if (!any) output(LogKind.Warning, Text.T("t.con.info.empty"));
    }

    private static LogKind KindOf(string line)
    {
        var t = line.TrimStart();
        return t.StartsWith("error", StringComparison.OrdinalIgnoreCase) || t.StartsWith("FAILED", StringComparison.Ordinal)
            ? LogKind.Error : LogKind.Info;
    }

    private static ConsoleRunResult Refuse(ConsolePlanStatus status, Action<LogKind, string> output)
    {
        var key = status switch
        {
            ConsolePlanStatus.Busy => "t.con.busy",
            ConsolePlanStatus.BlockedTool => "t.con.blocked.tool",
            ConsolePlanStatus.BlockedShell => "t.con.blocked.shell",
            ConsolePlanStatus.BlockedLogcat => "t.con.blocked.logcat",
            ConsolePlanStatus.NoTarget => "t.con.target.none",
            ConsolePlanStatus.AmbiguousTarget => "t.con.target.ambiguous",
            ConsolePlanStatus.DaemonFailed => "t.con.daemon.failed",
            _ => null,
        };
        if (key is not null) output(LogKind.Warning, Text.T(key));
        return new ConsoleRunResult(status, -1, false, false);
    }

    /// <summary>
    /// Reads the command: its tool, its arguments and whether it may run. The second value says that
    /// the device it acts on must be looked up (no -s given, a mounted device to use).
    /// </summary>
    private static (ConsoleCommandPlan Plan, bool Resolve) Plan(string command, ConsoleTool tool, bool hasTarget)
    {
        var args = Split(command);
        ConsoleCommandPlan Make(ConsolePlanStatus s, bool info = false) =>
            new(s, tool, args, string.Join(' ', [ToolName(tool), .. args.Select(Quote)]), info);
        if (args.Count == 0) return (Make(ConsolePlanStatus.Empty), false);

        var first = args[0].ToLowerInvariant();
        if (first.EndsWith(".exe", StringComparison.Ordinal)) first = first[..^4];
        if (first is "adb" or "fastboot")
        {
            tool = first == "adb" ? ConsoleTool.Adb : ConsoleTool.Fastboot;
            args = args.Skip(1).ToList();
        }
        else if (first.IndexOfAny(['/', '\\', '.', ':']) >= 0 || first is "cmd" or "powershell" or "pwsh" or "sh" or "bash")
            return (Make(ConsolePlanStatus.BlockedTool), false);

        var at = VerbIndex(tool, args);
        var verb = at < 0 ? null : args[at].ToLowerInvariant();
        var rest = at < 0 ? [] : args.Skip(at + 1).ToList();
        var info = false;
        if (tool == ConsoleTool.Adb)
        {
            if (verb == "shell" && rest.Count == 0) return (Make(ConsolePlanStatus.BlockedShell), false);
            var logcat = verb == "logcat" ? rest : verb == "shell" && rest[0] == "logcat" ? rest.Skip(1).ToList() : null;
            if (logcat is not null && !logcat.Any(a => LogcatDump.Any(d => a.StartsWith(d, StringComparison.Ordinal))))
                return (Make(ConsolePlanStatus.BlockedLogcat), false);
            if (verb == "device-info")
            {
                // A command of this terminal: the device's properties, read and labelled.
                info = true;
                args = [.. args.Take(at), "shell", "getprop"];
            }
        }

        var noDevice = verb is null || (tool == ConsoleTool.Adb ? AdbNoDevice : FastbootNoDevice).Contains(verb);
        var hasSerial = args.Take(at < 0 ? args.Count : at).Contains("-s");
        if (noDevice || hasSerial) return (Make(ConsolePlanStatus.Ready, info), false);
        return hasTarget ? (Make(ConsolePlanStatus.Ready, info), true) : (Make(ConsolePlanStatus.NoTarget), false);
    }

    /// <summary>Index of the command word, after the options and their values; -1 when there is none.</summary>
    private static int VerbIndex(ConsoleTool tool, IReadOnlyList<string> args)
    {
        var valued = tool == ConsoleTool.Adb ? AdbValued : FastbootValued;
        for (var i = 0; i < args.Count; i++)
        {
            if (!args[i].StartsWith('-')) return i;
            if (valued.Contains(args[i])) i++;
        }
        return -1;
    }

    private static string? Verb(ConsoleTool tool, IReadOnlyList<string> args) =>
        VerbIndex(tool, args) is var i and >= 0 ? args[i] : null;

    /// <summary>
    /// The customer's device among those listed by "adb devices" / "fastboot devices": none or
    /// several and the command does not run. An ADB server that does not start stops it too.
    /// </summary>
    private static async Task<(ConsolePlanStatus, string?)> ResolveAsync(string exe, ConsoleTool tool,
        ConsoleTargetHint target, Action<LogKind, string> output, CancellationToken ct)
    {
        var lines = new List<string>();
        var r = await ExecAsync(exe, ["devices"], TimeSpan.FromSeconds(30), ct, l => { lock (lines) lines.Add(l); }).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        if (tool == ConsoleTool.Adb && (r.StartError is not null || r.ExitCode != 0
            || lines.Any(l => l.Contains("daemon", StringComparison.OrdinalIgnoreCase) && l.Contains("fail", StringComparison.OrdinalIgnoreCase))))
            return (ConsolePlanStatus.DaemonFailed, null);

        // "SERIAL\tdevice" (adb) or "SERIAL\tfastboot" (fastboot); adb's own notes start with '*'.
        var devices = lines.Select(l => l.Split('\t', StringSplitOptions.TrimEntries))
            .Where(p => p.Length >= 2 && p[0].Length > 0 && !p[0].StartsWith('*') && !p[0].StartsWith("List ", StringComparison.Ordinal))
            .ToList();
        var (status, serial) = PickDevice(tool, devices.Select(d => d[0]).ToList(), target, TechUsbPnp.GetVirtualUsbTargets());
        if (status != ConsolePlanStatus.Ready) return (status, null);
        var state = devices.First(d => d[0] == serial)[1];
        if (state == "unauthorized") output(LogKind.Warning, Text.T("t.con.adb.unauthorized"));
        else if (state == "sideload") output(LogKind.Info, Text.T("t.con.sideload.hint"));
        return (ConsolePlanStatus.Ready, serial);
    }

    /// <summary>
    /// The listed serial that is the serial of the USB/IP-mounted device with the hint's VID and PID
    /// and the tool's interface; none or several and the command does not run.
    /// </summary>
    internal static (ConsolePlanStatus Status, string? Serial) PickDevice(ConsoleTool tool, IReadOnlyList<string> listed,
        ConsoleTargetHint target, IReadOnlyList<TechUsbPnp.VirtualUsbTarget> mounted)
    {
        var matches = listed.Where(s => mounted.Any(m =>
            string.Equals(m.Serial, s, StringComparison.OrdinalIgnoreCase)
            && string.Equals(m.Vid, target.Vid, StringComparison.OrdinalIgnoreCase)
            && string.Equals(m.Pid, target.Pid, StringComparison.OrdinalIgnoreCase)
            && (tool == ConsoleTool.Fastboot ? m.HasFastboot : m.HasAdb))).ToList();
        return matches.Count switch
        {
            0 => (ConsolePlanStatus.NoTarget, null),
            1 => (ConsolePlanStatus.Ready, matches[0]),
            _ => (ConsolePlanStatus.AmbiguousTarget, null),
        };
    }

    private readonly record struct Exec(int ExitCode, bool TimedOut, bool Cancelled, string? StartError);

    /// <summary>Runs the tool with its arguments as given (no shell), handing each output line on.</summary>
    private static async Task<Exec> ExecAsync(string exe, IReadOnlyList<string> args, TimeSpan timeout,
        CancellationToken ct, Action<string> line)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = new Process { StartInfo = psi };
        try { p.Start(); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { return new Exec(-1, false, false, e.Message); }
        // Nothing is ever typed in: a prompt ends at once instead of waiting.
        p.StandardInput.Close();

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        var pump = Task.WhenAll(Pump(p.StandardOutput, line), Pump(p.StandardError, line));
        try
        {
            await p.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            await pump.ConfigureAwait(false);
            return new Exec(p.ExitCode, false, false, null);
        }
        catch (OperationCanceledException)
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            try { await pump.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); } catch { }
            return new Exec(-1, !ct.IsCancellationRequested, ct.IsCancellationRequested, null);
        }
    }

    private static async Task Pump(StreamReader reader, Action<string> line)
    {
        for (string? l; (l = await reader.ReadLineAsync().ConfigureAwait(false)) is not null;) line(l);
    }

    /// <summary>Splits a command line into arguments; double quotes group, as typed in a terminal.</summary>
    private static List<string> Split(string command)
    {
        var args = new List<string>();
        var cur = new StringBuilder();
        bool quoted = false, any = false;
        foreach (var c in command ?? "")
        {
            if (c == '"') { quoted = !quoted; any = true; }
            else if (char.IsWhiteSpace(c) && !quoted) { if (any) args.Add(cur.ToString()); cur.Clear(); any = false; }
            else { cur.Append(c); any = true; }
        }
        if (any) args.Add(cur.ToString());
        return args;
    }

    private static string Quote(string a) => a.Length == 0 || a.Any(char.IsWhiteSpace) ? $"\"{a}\"" : a;
}
