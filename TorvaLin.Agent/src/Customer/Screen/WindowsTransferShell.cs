/*
 * Opens Windows Explorer on a received folder and selects the first listed item that lies inside
 * it, still exists and has no quote in its path; if there is none, it opens the folder itself. It
 * returns false instead of throwing when not on Windows, when explorer.exe or the folder is
 * missing, or when one of the caught exceptions occurs. True only means that a process was
 * started.
 */
using System.ComponentModel;
using System.Diagnostics;
using TorvaLin.Shared;

namespace TorvaLin.Agent.Customer.Screen;

/// <summary>Abre el Explorador en la carpeta de lo recibido, con lo primero que llegó seleccionado.</summary>
public sealed class WindowsTransferShell : ITransferShell
{
    public bool ShowInFolder(string folder, IReadOnlyList<string> items)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            if (!File.Exists(explorer) || !Directory.Exists(folder)) return false;

            var root = Path.GetFullPath(folder).TrimEnd('\\', '/');
            var start = new ProcessStartInfo(explorer) { UseShellExecute = false, WorkingDirectory = root };
            var prefix = root + Path.DirectorySeparatorChar;
            // Paths are compared in full against the root plus a separator, ignoring case, so a
            // sibling such as C:\x\TorvaLin2 does not count as inside C:\x\TorvaLin.
            var first = items
                .Select(i => Path.GetFullPath(i).TrimEnd('\\', '/'))
                .FirstOrDefault(i => i.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !i.Contains('"')
                    && (File.Exists(i) || Directory.Exists(i)));

            // Una ruta con comillas no se puede pasar entera al Explorador: se deja fuera.
            start.Arguments = first is not null ? "/select,\"" + first + "\"" : root.Contains('"') ? "" : "\"" + root + "\"";
            // Empty arguments mean there is no usable item and the root contains a quote, so
            // nothing is launched.
            if (start.Arguments.Length == 0) return false;

            using var process = Process.Start(start);
            return process is not null;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            Diag.Note("Archivos: no se pudo abrir la carpeta de lo recibido (" + e.GetType().Name + ")");
            return false;
        }
    }
}
