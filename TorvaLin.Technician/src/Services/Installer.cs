using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using TorvaLin.Agent;
using TorvaLin.Shared;

namespace TorvaLin.Technician.Services;

/// <summary>
/// Instalación PER-USUARIO, sin UAC (igual que el resto del ecosistema TorvaLin):
/// copia el exe a %LocalAppData%\Programs\TorvaLin, crea accesos directos y lo
/// apunta en "Aplicaciones instaladas". La desinstalación la hace el programa
/// mismo tras salir (no puede borrarse a sí mismo con el exe abierto).
/// </summary>
public static class Installer
{
    public const string UninstallArg = "--desinstalar";
    public const string PortableArg = "--portable";

    const string ExeName = "TorvaLin_Tecnico.exe";
    const string DisplayName = "TorvaLin Técnico";
    const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TorvaLin.Technician";

    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TorvaLin");
    public static string ExePath => Path.Combine(Dir, ExeName);
    static string StartMenuLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TorvaLin Técnico.lnk");
    static string DesktopLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TorvaLin Técnico.lnk");

    // En modo demo no se instala.
    public static bool Enabled => !TorvaLin.Agent.Demo.Enabled;

    /// <summary>
    /// Full paths are compared case-insensitively. A null process path resolves to the working
    /// folder and will not match.
    /// </summary>
    public static bool IsInstalledCopy => string.Equals(
        Path.GetFullPath(Environment.ProcessPath ?? "."), Path.GetFullPath(ExePath), StringComparison.OrdinalIgnoreCase);

    public static bool IsInstalled => File.Exists(ExePath);

    public static string? InstalledVersion
    {
        get
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(RegKey);
                return k?.GetValue("DisplayVersion") as string;
            }
            catch { return null; }
        }
    }

    public static void CopyProgram()
    {
        Directory.CreateDirectory(Dir);
        // The temporary file sits in the same folder, so the move is a rename on one volume and
        // never leaves a half-copied exe under the final name.
        var tmp = ExePath + ".copiando";
        File.Copy(Environment.ProcessPath!, tmp, overwrite: true);
        File.Move(tmp, ExePath, overwrite: true); // sustitución atómica
        SelfUpdate.Cleanup(ExePath, false);
    }

    public static void CreateShortcuts(bool desktop)
    {
        CreateLink(StartMenuLink);
        if (desktop) CreateLink(DesktopLink);
    }

    /// <summary>
    /// Throws when WScript.Shell is unavailable. Both COM objects are released even if saving
    /// fails.
    /// </summary>
    static void CreateLink(string path)
    {
        // WScript.Shell por enlace tardío: sin referencia COM en compilación.
        object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
                       ?? throw new InvalidOperationException("Windows no permite crear accesos directos."))!;
        try
        {
            dynamic dyn = shell;
            object lnk = dyn.CreateShortcut(path);
            try
            {
                dynamic l = lnk;
                l.TargetPath = ExePath;
                l.WorkingDirectory = Dir;
                l.IconLocation = ExePath + ",0";
                l.Description = "Soporte USB a distancia";
                l.Save();
            }
            finally { Marshal.FinalReleaseComObject(lnk); }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }

    public static void Register()
    {
        // Writes under HKCU, so it needs no elevation. Register runs again on update and
        // overwrites every value.
        using var k = Registry.CurrentUser.CreateSubKey(RegKey)!;
        k.SetValue("DisplayName", DisplayName);
        k.SetValue("DisplayVersion", BuildInfo.Version);
        k.SetValue("Publisher", "Dralavik");
        k.SetValue("DisplayIcon", ExePath + ",0");
        k.SetValue("InstallLocation", Dir);
        // The path is quoted so the space in "TorvaLin" does not split it.
        k.SetValue("UninstallString", "\"" + ExePath + "\" " + UninstallArg);
        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // Size is in KiB and truncated, e.g. a 5,300,000-byte exe is recorded as 5175.
        k.SetValue("EstimatedSize", (int)(new FileInfo(ExePath).Length / 1024), RegistryValueKind.DWord);
        // Local date as eight digits, e.g. 20240315.
        k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
    }

    // Si la copia instalada no coincide con la versión registrada, alinea la
    // versión mostrada en "Aplicaciones instaladas".
    public static void RefreshRegistration()
    {
        // Only the installed copy may rewrite the entry, so a portable or downloaded copy does not
        // change the registered version.
        if (!IsInstalledCopy) return;
        if (InstalledVersion == BuildInfo.Version) return;
        try { Register(); } catch { }
    }

    /// <summary>Lanza la copia instalada tras actualizarla.</summary>
    public static void Launch()
    {
        // The "--actualizado" argument tells the started copy that it comes from an update.
        var psi = new ProcessStartInfo(ExePath) { UseShellExecute = true, WorkingDirectory = Dir, Arguments = "--actualizado" };
        Process.Start(psi);
    }

    /// <summary>
    /// Quita accesos y registro, y lanza un cmd diferido (el exe que se desinstala
    /// no puede borrarse con su propio PID abierto) para borrar la carpeta.
    /// </summary>
    public static void Uninstall()
    {
        // Shortcuts and the uninstall entry are removed before the folder. Each step ignores its
        // own failure so the rest still run.
        TryDelete(StartMenuLink);
        TryDelete(DesktopLink);
        try { Registry.CurrentUser.DeleteSubKeyTree(RegKey, throwOnMissingSubKey: false); } catch { }
        // Ping 127.0.0.1 como espera: deja salir a la app (confirmación + cierre).
        Process.Start(new ProcessStartInfo("cmd.exe",
            "/c ping 127.0.0.1 -n 4 >nul & rmdir /s /q \"" + Dir + "\"")
        { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
    }

    static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
