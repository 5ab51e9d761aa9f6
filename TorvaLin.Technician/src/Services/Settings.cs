using System.IO;
using System.Text.Json;

namespace TorvaLin.Technician.Services;

/// <summary>
/// Preferences of the technician tool, kept in %APPDATA%\Pandonymus\TorvaLin\tecnico.json.
/// </summary>
public sealed class TechSettings
{
    /// <summary>Whether the hub routes support requests to this technician.</summary>
    public bool Accepting { get; set; }

    /// <summary>Whether the login is remembered on this computer.</summary>
    public bool Remember { get; set; }

    public bool AutoLogin { get; set; }

    /// <summary>Sound cue when a request arrives (on by default).</summary>
    public bool SoundOn { get; set; } = true;

    /// <summary>Interface language ("es" / "en"), remembered between runs.</summary>
    public string Lang { get; set; } = "es";

    /// <summary>VIDs of the brands this technician watches; never null, even when an older file
    /// stored null.</summary>
    public List<string> Watch { get => _watch; set => _watch = value ?? []; }
    private List<string> _watch = [];

    /// <summary>Last-seen version of the news announcements.</summary>
    public string? NewsSeen { get; set; }
}

public static class Storage
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Dralavik", "TorvaLin");
    private static readonly string SessionPath = Path.Combine(Dir, "cuenta.dat");
    private static readonly string OldLicensePath = Path.Combine(Dir, "license.dat");
    private static readonly string SettingsPath = Path.Combine(Dir, "tecnico.json");
    /// <summary>
    /// The entropy must match on save and load; changing this string makes every existing
    /// cuenta.dat unreadable, so LoadSession returns null and the technician has to log in again.
    /// </summary>
    private static readonly byte[] Entropy =
        System.Text.Encoding.UTF8.GetBytes("Dralavik.TorvaLin.Technician.v1");

    public static void SaveSession(SessionCache c)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var json = JsonSerializer.SerializeToUtf8Bytes(c);
            // CurrentUser scope ties the file to this Windows account, so copying it to another
            // user or machine yields no session.
            File.WriteAllBytes(SessionPath, System.Security.Cryptography.ProtectedData.Protect(
                json, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        catch { }
    }

    public static SessionCache? LoadSession()
    {
        // The key-only license cache is no longer used (sessions are persistent accounts);
        // drop the leftover file so nothing reads it by mistake.
        try { File.Delete(OldLicensePath); } catch { }
        try
        {
            if (!File.Exists(SessionPath)) return null;
            var raw = File.ReadAllBytes(SessionPath);
            var json = System.Security.Cryptography.ProtectedData.Unprotect(
                raw, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // Any failure here (missing file, wrong user, corrupt bytes, bad JSON) returns null,
            // which callers treat as no saved session.
            return JsonSerializer.Deserialize<SessionCache>(json);
        }
        catch { return null; }
    }

    /// <summary>Forgets the session token, optionally keeping the stored login for prefill.</summary>
    public static void ForgetToken(bool keepLogin)
    {
        // If nothing can be loaded there is nothing to clear, so no file is written.
        var s = LoadSession();
        if (s is null) return;
        // The token is blanked rather than the file deleted so the login can survive for prefill
        // when keepLogin is true.
        s.Token = "";
        if (!keepLogin) s.Login = "";
        SaveSession(s);
    }

    public static TechSettings LoadSettings()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, so defaults are used
            // instead.
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<TechSettings>(File.ReadAllText(SettingsPath)) ?? new();
        }
        catch { }
        return new();
    }

    public static void SaveSettings(TechSettings s)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Errors are swallowed, so a failed save silently keeps the previous file.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(s));
        }
        catch { }
    }
}
