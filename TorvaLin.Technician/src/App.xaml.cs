using System;
using System.Linq;
using System.Windows;
using TorvaLin.Agent;
using TorvaLin.Agent.Technician;
using TorvaLin.Shared;
using TorvaLin.Technician.Services;
using TorvaLin.Technician.ViewModels;
using TorvaLin.Technician.Views;
using TorvaLin.UI;

namespace TorvaLin.Technician;

public partial class App : Application
{
    private const string InstanceName = "TorvaLin.Technician";
    private SingleInstance? _single;

    public Hwid Hwid { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;

        // Elevated helper mode: repairs the USB/IP device setup and exits
        // without showing any window.
        if (args.Length != 0 && string.Equals(args[0], "--fix-usbip-pnp", System.StringComparison.OrdinalIgnoreCase))
        {
            Environment.ExitCode = TechUsbPnp.RunElevatedFixFromCli(args);
            Shutdown();
            return;
        }

        // Catch crashes and start the diagnostics folder.
        CrashLog.Install(this, showMessage: true);
        Diag.Start("tecnico", $"TorvaLin Técnico v{BuildInfo.Version} · {Environment.OSVersion.VersionString} · {Environment.MachineName}");
        TechnicianViewModel.ApplySavedLanguage();

        var uninstalling = args.Contains("--desinstalar");
        // After an update it waits longer for the old copy to finish closing.
        _single = SingleInstance.Acquire(InstanceName,
            args.Contains("--actualizado") ? System.TimeSpan.FromSeconds(20) : System.TimeSpan.Zero);
        if (!_single.IsFirst)
        {
            // There is already another instance: we bring it to the front
            // and close this one.
            if (uninstalling)
                MessageBox.Show(Text.T("t.already.uninstall"), "TorvaLin", MessageBoxButton.OK, MessageBoxImage.Information);
            else if (Installer.Enabled && !Installer.IsInstalledCopy && IsNewerThanInstalled)
            {
                // Opened from the portable copy while an older version is
                // installed: the app already running is that one, so we bring
                // it to the front and say how to install the new version.
                SingleInstance.ShowExisting(InstanceName);
                MessageBox.Show(Text.T("t.already.update"), "TorvaLin", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (!SingleInstance.ShowExisting(InstanceName))
                MessageBox.Show(Text.T("t.already"), "TorvaLin", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }
        // If another copy asks for the window later, we bring it to the front.
        _single.OnShowRequested(() => Dispatcher.BeginInvoke(() =>
        {
            // The request can arrive on another thread, hence the dispatcher; nothing happens
            // while no main window is set.
            if (MainWindow is { } w) Desktop.BringToFront(w);
        }));

        // Uninstalling shows only the installation screen in its uninstall mode.
        if (uninstalling)
        {
            ShowWindow(new InstallWindow(uninstall: true));
            return;
        }

        // A pending update is applied and the new version is started in place
        // of this one.
        var exe = SelfUpdate.ExePath;
        if (Installer.Enabled && SelfUpdate.ApplyPending(exe))
        {
            // The single-instance lock is let go first, otherwise the started version would find
            // this copy still holding it and close itself.
            ReleaseInstance();
            // The portable flag is passed on only from a copy that is not installed, so the
            // restarted version keeps skipping the install offer.
            SelfUpdate.Start(exe, !Installer.IsInstalledCopy && args.Contains("--portable") ? new[] { "--portable" } : []);
            Shutdown();
            return;
        }
        SelfUpdate.Cleanup(exe, keepPending: false);
        // If we come back from updating, we remove the leftover in a few seconds.
        if (args.Contains("--actualizado"))
            System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(8)).ContinueWith(_ => SelfUpdate.Cleanup(exe, keepPending: false));

        // The registration is refreshed; a copy that is not installed offers
        // the installation, with the option to go on without installing.
        Installer.RefreshRegistration();
        if (Installer.Enabled && !Installer.IsInstalledCopy && !args.Contains("--portable"))
        {
            // There is already a copy installed and this is the old one:
            // we hand over to the installed copy as if it were a startup.
            if (Installer.IsInstalled && !IsNewerThanInstalled)
            {
                // Released before launching, so the installed copy becomes the first instance
                // instead of deferring to this one.
                ReleaseInstance();
                Installer.Launch();
                Shutdown();
            }
            else
                ShowWindow(new InstallWindow { ContinueWithoutInstalling = OpenAccount });
        }
        else
            OpenAccount();
    }

    // A newer version than the one installed, or no known installed version.
    private static bool IsNewerThanInstalled
        => !Installer.IsInstalled || Installer.InstalledVersion is not { } v || AppVersions.IsOlder(v, BuildInfo.Version);

    private void OpenAccount()
    {
        var session = Storage.LoadSession();
        var settings = Storage.LoadSettings();
        Hwid = Hwid.Compute(session?.Hwid);
        // The saved sign-in counts only when it was stored with this machine's id; a missing
        // session makes this false.
        var hwidOk = session?.Hwid == Hwid.Full;
        if (!Demo.Enabled && Diag.Enabled)
        {
            // The identity stamped on the cloud logs: machine, start of the
            // device id, driver and user.
            DiagCloud.Start("tech", "tecnico",
                $"{Environment.MachineName} · {Hwid.Full[..System.Math.Min(8, Hwid.Full.Length)]}",
                "usbip-win2", session?.Username ?? (hwidOk || settings.Remember ? session?.Login : null));
        }
        // The session is resumed only if the same device and the option are on.
        if (hwidOk && settings.AutoLogin && session!.Token.Length > 0)
            ShowMain(session);
        else
            ShowLogin(null, null, login: settings.Remember ? session?.Login : null);
    }

    private void ShowWindow(Window w)
    {
        MainWindow = w;
        w.Show();
    }

    // It lets go of the single-instance lock before handing over to another process.
    public void ReleaseInstance()
    {
        // Safe to call twice, since the field is cleared after disposing.
        _single?.Dispose();
        _single = null;
    }

    // Starts the updated exe in place of this copy, which the caller then shuts down. The lock is
    // let go first and the portable flag is passed on, as at startup.
    public void StartUpdated(string exe)
    {
        ReleaseInstance();
        SelfUpdate.Start(exe, !Installer.IsInstalledCopy && Environment.GetCommandLineArgs().Contains("--portable") ? new[] { "--portable" } : []);
    }

    public void ShowLogin(string? code, string? message, string? login)
    {
        var w = new LoginWindow(Hwid, code, message, login);
        MainWindow = w;
        w.Show();
    }

    public void ShowMain(SessionCache session)
    {
        DiagCloud.Update(session.Username, null);
        var w = new MainWindow(session, Hwid);
        MainWindow = w;
        w.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _single?.Dispose();
        base.OnExit(e);
    }
}
