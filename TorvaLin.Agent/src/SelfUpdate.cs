using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using TorvaLin.Shared;
using TorvaLin.Shared.Protocol;

namespace TorvaLin.Agent;

/// <summary>Una actualización ofrecida por la central: la versión, dónde bajarla y su huella.</summary>
public sealed record UpdateInfo(string Version, string Url, string Sha256, bool Required)
{
    /// <summary>Convierte el mensaje del comando. Sólo se acepta un origen HTTPS y estrictamente
    /// versiones mayores a la instalada. La huella se verifica en local al terminar, así un origen
    /// comprometido no puede sustituir el binario.
    /// <c>required</c> viene del comando: exige la actualización antes de usar nada.</summary>
    public static UpdateInfo? From(Msg m, string current, bool required = false)
    {
        if (string.IsNullOrWhiteSpace(m.LatestVersion) ||
            string.IsNullOrWhiteSpace(m.DownloadUrl) ||
            string.IsNullOrWhiteSpace(m.Sha256)) return null;
        if (!m.DownloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;
        // An equal or older version also yields null, so re-sending the current version never
        // triggers a download.
        return AppVersions.IsOlder(current, m.LatestVersion)
            ? new UpdateInfo(m.LatestVersion, m.DownloadUrl, m.Sha256, required)
            : null;
    }
}

/// <summary>Actualización del propio programa (técnico y cliente comparten este motor): bajar el
/// archivo nuevo, comprobar su huella, sustituir el binario en marcha y reabrir.</summary>
public static partial class SelfUpdate
{
    /// <summary>Argumento con el que se reabre el programa tras actualizarse.</summary>
    public const string RestartArg = "--actualizado";
    private const string PartSuffix = ".descarga";
    private const string NewSuffix = ".nuevo";
    private const string OldSuffix = ".anterior";

    /// <summary>Corte de una descarga que se queda muda: entre chunk y chunk no puede pasar más.</summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(45);

    /// <summary>Ruta de este mismo programa.</summary>
    public static string? ExePath => Environment.ProcessPath;

    /// <summary>Baja <paramref name="u"/> a un archivo nuevo junto a <paramref name="exe"/> y comprueba su
    /// huella. El propio <paramref name="exe"/> NO se toca: al terminar deja en pie el
    /// programa, con lo que si la descarga no llega el usuario sigue usándolo sin enterarse.
    /// <paramref name="idleTimeout"/> corta la descarga si se queda muda (red caída a medias):
    /// entre chunk y chunk no puede pasar más. El reloj se rearma en cada recepción, así que un
    /// archivo grande por una red lenta es lícito; lo que no acaba nunca deja de serlo.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo u, string exe, IProgress<double>? progress,
        CancellationToken ct, TimeSpan? idleTimeout = null)
    {
        var tmp = exe + PartSuffix;
        var idle = idleTimeout ?? IdleTimeout;
        // Linked source: it fires on either the caller's token or the idle timer, and the catch
        // below tells them apart through outer.
        using var alive = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var outer = ct;
        ct = alive.Token;
        try
        {
            // Arms the idle timer before the request so a server that never answers headers is
            // also cut.
            alive.CancelAfter(idle);
            // El tope absoluto se mantiene: un actualizador no puede viajar sin techo.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
            // El origen lo valida el llamador (UpdateInfo.From): sólo HTTPS.
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"TorvaLin/{BuildInfo.Version}");
            // ResponseHeadersRead streams the body instead of buffering it, so progress and the
            // idle timer see each chunk.
            using var resp = await http.GetAsync(u.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) throw new IOException(Text.T("a.update.later"));
            var total = resp.Content.Headers.ContentLength ?? -1;

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buf = new byte[81920];
                long done = 0;
                for (int n; (n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0;)
                {
                    hash.AppendData(buf, 0, n);
                    await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                    done += n;
                    // Re-arms the idle window after every chunk; the 20-minute HttpClient timeout
                    // remains the absolute cap.
                    alive.CancelAfter(idle);
                    // Without a Content-Length, total is -1 and no progress is reported.
                    if (total > 0) progress?.Report((double)done / total);
                }
            }
            // The file is hashed while it is written, so it is never read a second time; hex case
            // is ignored.
            if (!Convert.ToHexString(hash.GetHashAndReset())
                .Equals(u.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(Text.T("a.update.corrupt"));
            // Lo que se baja va junto a nuestro .exe: se cambia con él (NTFS) y el cambio puede esperar.
            MoveWithRetry(tmp, exe + NewSuffix, true);
            return exe + NewSuffix;
        }
        catch (OperationCanceledException) when (!outer.IsCancellationRequested)
        {
            // Lo que cortó fue la red muda, no la cancelación de quien llamó: se reintenta más tarde.
            TryDelete(tmp);
            // A silent network becomes an IOException so callers treat it as "try later" rather
            // than as their own cancellation.
            throw new IOException(Text.T("a.update.later"));
        }
        catch
        {
            TryDelete(tmp);
            throw;
        }
    }

    /// <summary>¿Lo que acabamos de bajar es <b>de verdad</b> más nuevo que este programa? Lo responde
    /// el archivo: su versión de producto contra la del proceso que sigue corriendo. Si no se puede
    /// leer => sí.</summary>
    public static bool IsNewerThanRunning(string file)
    {
        string? productVersion;
        try { productVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(file).ProductVersion; }
        catch { return true; }   // no se puede leer => sí
        return IsNewerVersion(productVersion, BuildInfo.Version);
    }

    /// <summary>La decisión de <see cref="IsNewerThanRunning"/> sola: si la versión del archivo está
    /// vacía => sí; si lleva separador de construcción ("1.18.0+&lt;sello&gt;") se compara sólo la parte
    /// anterior.</summary>
    public static bool IsNewerVersion(string? productVersion, string current)
    {
        if (string.IsNullOrWhiteSpace(productVersion)) return true;
        var plus = productVersion.IndexOf('+');
        // Example: "1.18.0+abc" is compared as "1.18.0" against the running version.
        return AppVersions.IsOlder(current, plus >= 0 ? productVersion[..plus] : productVersion);
    }

    /// <summary>Sustituye nuestro exe por el descargado: mueve el exe a "&lt;exe&gt;.anterior" y pone en
    /// su lugar el nuevo. Si eso falla, devuelve el anterior a su sitio. Este proceso sigue corriendo
    /// desde el archivo retirado (en NTFS es seguro renombrar un ejecutable en marcha).</summary>
    public static void Replace(string downloaded, string exe)
    {
        var old = exe + OldSuffix;
        // Removes a leftover .anterior from an earlier update so the rename of the running exe
        // does not collide with it.
        TryDelete(old);
        MoveWithRetry(exe, old, true);              // nuestro .exe presente desaparece del nombre visible original
        try { MoveWithRetry(downloaded, exe, false); }
        catch
        {
            // Rollback restores the original exe; the exception is rethrown either way.
            try { MoveWithRetry(old, exe, true); } catch { /* queda ".anterior": nada peor que un .exe ausente */ }
            throw;
        }
        // No se reinicia: este proceso sigue corriendo desde el "<exe>.anterior" retirado (en NTFS,
        // renombrar un ejecutable en marcha es seguro).
    }

    /// <summary>Abre <paramref name="exe"/> con <see cref="RestartArg"/> y los argumentos dados; si pide
    /// elevación, lo reintenta a través del shell.</summary>
    public static void Start(string exe, params string[] args)
    {
        // Blank arguments are dropped; RestartArg always comes first, e.g. "--actualizado x".
        var arguments = string.Join(' ', new[] { RestartArg }.Concat(args).Where(a => !string.IsNullOrWhiteSpace(a)));
        var dir = Path.GetDirectoryName(exe) ?? "";
        try
        {
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = dir, Arguments = arguments });
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 740)   // requiere elevación
        {
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = dir, Arguments = arguments });
        }
    }

    /// <summary>Hay una actualización esperando junto al exe, en "&lt;exe&gt;.nuevo".</summary>
    public static bool HasPending(string exe) =>
        !string.IsNullOrEmpty(exe) && File.Exists(exe + NewSuffix);

    /// <summary>Aplica la actualización pendiente si de verdad es más nueva que este programa; si no lo
    /// es, o no se puede aplicar, la descarta.</summary>
    public static bool ApplyPending(string exe)
    {
        if (!HasPending(exe)) return false;
        var pending = exe + NewSuffix;
        try
        {
            // A pending file that is not newer, for example one left by a downgrade, is deleted
            // rather than applied.
            if (!IsNewerVersion(FileVersionInfo.GetVersionInfo(pending).ProductVersion, BuildInfo.Version))
            {
                TryDelete(pending);
                return false;
            }
            Replace(pending, exe);
            return true;
        }
        catch
        {
            // Any failure while reading or replacing discards the pending file so it is not
            // retried on every start.
            TryDelete(pending);
            return false;
        }
    }

    /// <summary>Retira los restos de una actualización: el "&lt;exe&gt;.anterior", la descarga a medias y,
    /// salvo que <paramref name="keepPending"/> lo guarde, el "&lt;exe&gt;.nuevo".</summary>
    public static void Cleanup(string exe, bool keepPending = false)
    {
        if (string.IsNullOrEmpty(exe)) return;
        TryDelete(exe + OldSuffix);
        TryDelete(exe + PartSuffix);
        if (!keepPending) TryDelete(exe + NewSuffix);
    }

    /// <summary>Descarta un archivo descargado.</summary>
    public static void Discard(string file) => TryDelete(file);

    /// <summary>Mueve <paramref name="from"/> a <paramref name="to"/>; un antivirus o el indexador pueden
    /// tener el archivo abierto un momento, así que se reintenta unas veces antes de rendirse.</summary>
    private static void MoveWithRetry(string from, string to, bool overwrite)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { File.Move(from, to, overwrite); return; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException && attempt < 10 && File.Exists(from))
            {
                Thread.Sleep(200 * attempt);
            }
        }
    }

    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
}
