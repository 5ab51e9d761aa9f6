/*
 * Runs the install or uninstall screen as three progress rows. The constructor picks the mode,
 * builds the rows and compares the installed version with this build to choose the primary
 * button's label and action. Primary_Click runs InstallAsync or UninstallAsync, which move each
 * InstallStep through its states as the work finishes. Launch hands over to the installed copy.
 * Secondary_Click either cancels or goes on portable through the ContinueWithoutInstalling
 * callback. Result records how the window ended.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorvaLin.Agent;
using TorvaLin.Agent.Technician;
using TorvaLin.Shared;
using TorvaLin.Technician.Services;
using TorvaLin.UI;
using TorvaLin.UI.Controls;

namespace TorvaLin.Technician.Views;

// The installation screen. One row per thing being done, with a small light
// that goes on when the step ends — so the person sees progress instead of a
// single spinning icon. Also used as the uninstall screen.
public partial class InstallWindow : HudWindow
{
    /// <summary>
    /// Result is set to None or Portable by Secondary_Click, to Launched by Launch, and to
    /// Uninstalled by UninstallAsync.
    /// </summary>
    public enum Outcome { None, Launched, Portable, Uninstalled }

    private readonly bool _uninstall;
    private readonly InstallStep _program;
    private readonly InstallStep _motor;
    private readonly InstallStep _links;
    /// <summary>
    /// Set only when the installed version is newer than this build; the primary button then just
    /// launches the installed copy and skips installing.
    /// </summary>
    private bool _openInstalled;

    public Outcome Result { get; private set; }
    /// <summary>
    /// Invoked only in install mode, from the secondary button, before the window closes, so the
    /// next window is already open; App passes its OpenAccount here.
    /// </summary>
    public System.Action? ContinueWithoutInstalling { get; init; }
    public ObservableCollection<InstallStep> Steps { get; } = [];

    public InstallWindow(bool uninstall = false)
    {
        InitializeComponent();
        DataContext = this;
        _uninstall = uninstall;
        VersionText.Text = "v" + BuildInfo.Version;
        Title = Text.T("i.title");
        Role = Text.T("i.role");
        TitleTop.Text = "TORVALIN";
        TitleBottom.Text = Text.T("i.brand2");

        if (uninstall)
        {
            Kicker.Text = Text.T("i.kicker.uninstall");
            Panel.Header = Text.T("i.panel.uninstall");
            Intro.Text = Text.T("i.intro.uninstall");
            _program = new InstallStep("01", Text.T("i.step.program"), Text.T("i.program.remove"));
            _links = new InstallStep("02", Text.T("i.step.links"), Text.T("i.links.remove"));
            // The motor is kept on purpose.
            _motor = new InstallStep("03", Text.T("i.step.motor"), Text.T("i.motor.keep")) { State = "done" };
            Steps.Add(_program); Steps.Add(_links); Steps.Add(_motor);
            DesktopCheck.Visibility = Visibility.Collapsed;
            SecondaryButton.Content = Text.T("i.cancel");
            PrimaryButton.Style = (Style)FindResource("Btn.Danger");
            PrimaryText.Text = Text.T("i.uninstall");
            PrimaryIcon.Data = (Geometry)FindResource("I.Close");
            return;
        }

        Kicker.Text = Text.T("i.kicker");
        Panel.Header = Text.T("i.panel");
        DesktopCheck.Content = Text.T("i.desktop");
        Intro.Text = Text.T("i.intro");
        _program = new InstallStep("01", Text.T("i.step.program"), Text.T("i.program.copy"));
        // The driver is checked up front: already installed, or not supported
        // on this machine.
        var motorReady = new UsbipWin2().IsInstalled;
        // True only when the driver is missing and WhyUnsupported gives a reason; InstallAsync
        // then skips the driver. For example, an Arm64 machine without the driver gets a "warn"
        // row with the Arm text.
        _motorUnsupported = !motorReady && ComponentInstaller.WhyUnsupported(true) != null;
        // The driver row starts as "done" when the driver is already there, "warn" when it is
        // unsupported, and "pending" otherwise; only the "pending" case is attempted during
        // install.
        _motor = new InstallStep("02", Text.T("i.step.motor"),
            motorReady ? Text.T("i.motor.ready")
            : _motorUnsupported
                ? (RuntimeInformation.OSArchitecture == Architecture.Arm64 ? Text.T("i.motor.arm") : Text.T("i.motor.oldwin"))
            : Text.T("i.motor.permission"))
        { State = motorReady ? "done" : _motorUnsupported ? "warn" : "pending" };
        _links = new InstallStep("03", Text.T("i.step.links"), Text.T("i.links.start"));
        Steps.Add(_program); Steps.Add(_motor); Steps.Add(_links);
        SecondaryButton.Content = Text.T("i.skip");
        PrimaryText.Text = Text.T("i.install");

        // On an installed machine the screen says what the click will do: a
        // newer version asks for the update, the same one only reinstalls, and
        // an older one (the portable copy) hands over to the installed copy.
        if (Installer.IsInstalled && Installer.InstalledVersion is { } installed)
        {
            // IsOlder(installed, BuildInfo.Version) means the installed copy is older than this
            // build, so the click updates it. The reverse test means this build is the older copy,
            // and equal versions fall through to reinstall.
            if (AppVersions.IsOlder(installed, BuildInfo.Version))
            {
                PrimaryText.Text = Text.T("i.update", "version", BuildInfo.Version);
                Intro.Text = Text.T("i.update.intro", "installed", installed);
            }
            else if (AppVersions.IsOlder(BuildInfo.Version, installed))
            {
                _openInstalled = true;
                PrimaryText.Text = Text.T("i.open");
                PrimaryIcon.Data = (Geometry)FindResource("I.Bolt");
                Intro.Text = Text.T("i.newer.intro", "installed", installed);
                DesktopCheck.Visibility = Visibility.Collapsed;
            }
            else
            {
                PrimaryText.Text = Text.T("i.reinstall");
                Intro.Text = Text.T("i.reinstall.intro");
            }
        }
    }

    private void Secondary_Click(object sender, RoutedEventArgs e)
    {
        // _working blocks both buttons while an operation runs, on top of the buttons being
        // disabled.
        if (_working) return;
        if (_uninstall)
        {
            Result = Outcome.None;
            CloseNow();
            return;
        }
        Result = Outcome.Portable;
        // Called before CloseNow so the app still has a window to show after this one closes.
        ContinueWithoutInstalling?.Invoke();
        CloseNow();
    }

    private bool _working;
    private readonly bool _motorUnsupported;

    /// <summary>
    /// The same tone colours both the text and the border of the status box.
    /// </summary>
    private void Show(string text, string tone)
    {
        StatusText.Text = text;
        StatusText.Foreground = Palette.ForTone(tone);
        StatusBox.BorderBrush = Palette.ForTone(tone);
        StatusBox.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Exceptions from InstallAsync or UninstallAsync stop here. Any row still "working" becomes
    /// "warn", and the controls are enabled again so the user can retry or skip. On success
    /// _working stays true, because the window closes through Launch or CloseNow.
    /// </summary>
    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        if (_working) return;

        // If a newer version is already installed, this button only opens it.
        if (_openInstalled)
        {
            // No work is started, so _working and the buttons are left as they are.
            Launch();
            return;
        }

        _working = true;
        SecondaryButton.IsEnabled = DesktopCheck.IsEnabled = PrimaryButton.IsEnabled = false;
        StatusBox.Visibility = Visibility.Collapsed;
        try
        {
            if (_uninstall) await UninstallAsync();
            else await InstallAsync();
        }
        catch (Exception ex)
        {
            foreach (var s in Steps)
                if (s.State == "working") s.State = "warn";
            Show(Text.T("i.failed", "error", ex.Message), "error");
            _working = false;
            SecondaryButton.IsEnabled = DesktopCheck.IsEnabled = PrimaryButton.IsEnabled = true;
        }
    }

    private async System.Threading.Tasks.Task InstallAsync()
    {
        _program.State = "working";
        // Runs off the UI thread. If the copy fails, the exception reaches Primary_Click, which
        // marks this row "warn".
        await System.Threading.Tasks.Task.Run(Installer.CopyProgram);
        _program.State = "done";

        _program.Detail = Text.T("i.program.done");

        // A driver failure is caught here rather than passed up, so the shortcuts and registration
        // still run and the install completes with a "warn" row.
        if (_motor.State != "done" && !_motorUnsupported)
        {
            _motor.State = "working";
            _motor.Detail = Text.T("i.motor.accept");
            try
            {
                await TorvaLin.Agent.ComponentInstaller.InstallTechnicianAsync(
                    new Progress<string>(s => _motor.Detail = s), System.Threading.CancellationToken.None);
                _motor.State = "done";
                _motor.Detail = Text.T("i.motor.done");
            }
            catch (Exception)
            {
                // The program is already in place; the driver can be set up later.
                _motor.State = "warn";
                _motor.Detail = Text.T("i.motor.later");
            }
        }

        _links.State = "working";
        // The checkbox is read on the UI thread before Task.Run, because WPF controls cannot be
        // read from a worker thread.
        var desktop = DesktopCheck.IsChecked == true;
        await System.Threading.Tasks.Task.Run(() =>
        {
            Installer.CreateShortcuts(desktop);
            Installer.Register();
        });
        _links.State = "done";
        _links.Detail = Text.T(desktop ? "i.links.both" : "i.links.start");

        Show(Text.T("i.done"), "ok");
        // Leaves the success message on screen for 900 ms before handing over to the installed
        // copy.
        await System.Threading.Tasks.Task.Delay(900);
        Launch();
    }

    private async System.Threading.Tasks.Task UninstallAsync()
    {
        // Both rows cover the single Installer.Uninstall call, so they are marked together before
        // and after it.
        _links.State = "working";
        _program.State = "working";
        await System.Threading.Tasks.Task.Run(Installer.Uninstall);
        _links.State = _program.State = "done";
        _program.Detail = Text.T("i.program.removing");
        Show(Text.T("i.removed"), "ok");
        // The result stays on screen for a moment before the window closes.
        await System.Threading.Tasks.Task.Delay(1400);
        Result = Outcome.Uninstalled;
        CloseNow();
    }

    private void Launch()
    {
        // The single-instance lock is released before Installer.Launch, so the started copy is not
        // turned away as a second instance.
        Result = Outcome.Launched;
        ((App)Application.Current).ReleaseInstance();
        Installer.Launch();
        CloseNow();
    }
}

// One row of the installation screen: what is being done and the light that
// shows whether it went well.
public sealed class InstallStep : ObservableObject
{
    private string _detail;
    private string _state;

    public InstallStep(string number, string title, string detail)
    {
        _detail = detail;
        _state = "pending";
        Number = number;
        Title = title;
    }

    public string Number { get; }
    public string Title { get; }
    public string Detail { get => _detail; set => Set(ref _detail, value); }

    // pending · working · done · warn
    public string State
    {
        get => _state;
        // Tone's change notification is raised only when Set reports that State actually changed.
        set { if (Set(ref _state, value)) OnPropertyChanged(nameof(Tone)); }
    }

    /// <summary>
    /// "pending" and any unrecognised state both map to "idle".
    /// </summary>
    public string Tone => State switch
    {
        "done" => "ok",
        "working" => "info",
        "warn" => "warn",
        _ => "idle",
    };
}
