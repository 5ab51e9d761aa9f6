using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using TorvaLin.Shared;
using TorvaLin.Shared.Screen;

namespace TorvaLin.Agent.Customer.Screen;

/// <summary>
/// Dónde cae lo que el técnico manda y desde dónde se manda lo que el cliente pega. Dos lugares, dos ritmos:
/// la carpeta <c>TorvaLin</c> dentro de Downloads es lo que ve el cliente — nunca se toca sola, lo segundo ya
/// está en su portapapeles y puede esperar días — y <c>%TEMP%\TorvaLin\recibidos</c> es por donde pasa cada pegado,
/// limpio al arrancar y barrido cuando llegan nuevos (el último envío puede estar todavía pegándose).
/// </summary>
public sealed class CustomerTransferFolders
{
    public const string FolderName = "TorvaLin";

    /// <summary>
    /// Cuánto se mira hacia atrás antes de que una carpeta de pegado sin confirmar se retire. Lo que está a esto de
    /// antigüedad viene de un envío que todavía puede estar pegándose o cuyo aviso tarda en volver, y el portapapeles
    /// la lista mientras siga ahí. Por encima se barre.
    /// </summary>
    public static readonly TimeSpan KeepRecent = TimeSpan.FromMinutes(10);

    public CustomerTransferFolders(string? downloads = null, string? temp = null)
    {
        // The optional roots let the folders be placed elsewhere; if they are left out, the real
        // Downloads and the system temp folder are used.
        DropFolder = Path.Combine(downloads ?? Downloads(), FolderName);
        PasteRoot = Path.Combine(temp ?? Path.GetTempPath(), "TorvaLin", "recibidos");
    }

    /// <summary>A dónde bajan los soltados por el técnico — Downloads\<see cref="FolderName"/>. Se crea, no se vacía.</summary>
    public string DropFolder { get; }

    /// <summary>Debajo quedan las carpetas de lo pegado, una por envío.</summary>
    public string PasteRoot { get; }

    /// <summary>La carpeta efímera de un pegado — <c>{stamp}-{id}</c>.</summary>
    public string PasteFolder(string stamp, uint id) => Path.Combine(PasteRoot, $"{stamp}-{id:x8}");

    /// <summary>
    /// Quita las carpetas de pegados ya consumidos; lo que el técnico soltó en Downloads no se toca nunca. Se guarda
    /// lo que el portapapeles siga listando, que no se vacía por cerrar el agente. Lo que tiene menos de
    /// <see cref="KeepRecent"/> se queda: viene de un envío que todavía puede estar pegándose o cuyo aviso tarda en
    /// volver. Devuelve cuántas se retiraron.
    /// </summary>
    public int CleanPasteRoot(IClipboardPort? clipboard, TimeSpan? keepRecent = null)
    {
        var cleared = 0;
        try
        {
            if (!Directory.Exists(PasteRoot)) return 0;

            var keep = keepRecent ?? KeepRecent;
            // Starts empty so that a clipboard read which throws still leaves a valid list, and
            // the sweep falls back to age alone.
            IReadOnlyList<string> offered = Array.Empty<string>();
            try
            {
                // Sin portapapeles, o sin archivos en él, se barre sólo por antigüedad.
                offered = clipboard?.Read() is { Kind: ClipboardKind.Files, Files: { } f } ? f : [];
            }
            catch { /* no se pudo mirar: mejor barrer por antigüedad que dejarlo todo */ }

            // Deleting while enumerating is fine because the full list of folders is taken once up
            // front; a folder that appears afterwards is left for the next pass.
            foreach (var dir in Directory.GetDirectories(Path.GetFullPath(PasteRoot)))
            {
                try
                {
                    // The trailing separator keeps a folder named "x-1" from claiming files under
                    // "x-10"; the match is case-insensitive to fit Windows paths.
                    var prefix = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    if (offered.Any(f => SafeFull(f).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                        continue; // lo que el portapapeles sigue ofreciendo se queda — es lo que el cliente puede estar pegando
                    // Age is the folder's last write time, so a paste that is still writing files
                    // stays young and is kept.
                    if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(dir) < keep)
                        continue;
                    Directory.Delete(dir, recursive: true);
                    cleared++;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // la limpieza es educación, no condición de arranque — se rehace en el próximo
                }
            }
            return cleared;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return cleared;
        }
    }

    /// <summary>
    /// La ruta completa de un archivo ofrecido por el portapapeles. Si no se resuelve, vacía — y así no coincide con
    /// ninguna carpeta de pegado.
    /// </summary>
    private static string SafeFull(string path)
    {
        // GetFullPath throws on malformed or unsupported paths; an empty result starts with no
        // folder prefix, so it protects nothing.
        try { return Path.GetFullPath(path); }
        catch { return ""; }
    }

    private static string Downloads()
    {
        if (OperatingSystem.IsWindows())
        {
            try { if (KnownDownloads() is { Length: > 0 } d) return d; } catch { /* fuera del Shell normal: sigue por abajo */ }
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    [SupportedOSPlatform("windows")]
    private static string? KnownDownloads()
    {
        // This is the Shell's known-folder identifier for Downloads, which is the only folder it
        // is asked for.
        var id = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        var result = SHGetKnownFolderPath(ref id, 0, 0, out var path);
        // A nonzero HRESULT or a null pointer means there is no path, and the caller falls back to
        // UserProfile\Downloads.
        if (result != 0 || path == 0) return null;
        try { return Marshal.PtrToStringUni(path); }
        finally { Marshal.FreeCoTaskMem(path); }
    }

    // Downloads puede estar movida a otra unidad: la ruta real la da el Shell.
    [DllImport("shell32.dll", ExactSpelling = true)]
    private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, nint token, out nint path);
}
