using System.Windows;
using TorvaLin.Agent;
using TorvaLin.Shared;
using TorvaLin.Technician.Services;
using TorvaLin.Technician.ViewModels;
using TorvaLin.UI;
using TorvaLin.UI.Controls;

namespace TorvaLin.Technician.Views;

/// <summary>
/// The sign-in screen. The view model does the work; this keeps the password box in step with it,
/// hands over to the main window once signed in and restarts into a downloaded update.
/// </summary>
public partial class LoginWindow : HudWindow
{
    private readonly LoginViewModel _vm;
    private readonly Hwid _hwid;
    private bool _syncingPassword;

    public LoginWindow(Hwid hwid, string? code, string? message, string? login)
    {
        InitializeComponent();
        _hwid = hwid;
        _vm = new LoginViewModel(hwid, code, message, login);
        DataContext = _vm;

        // A PasswordBox cannot be bound, so its text is copied both ways by hand; the flag stops
        // the copy from echoing back.
        PasswordBox.PasswordChanged += (_, _) =>
        {
            if (!_syncingPassword) _vm.Password = PasswordBox.Password;
        };
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LoginViewModel.Password) && PasswordBox.Password != _vm.Password)
            {
                _syncingPassword = true;
                PasswordBox.Password = _vm.Password;
                _syncingPassword = false;
            }
        };

        _vm.SignedIn += session =>
        {
            // The main window is shown first, so the app still has a window when this one closes.
            ((App)Application.Current).ShowMain(session);
            Close();
        };
        _vm.UpdateDownloaded += OnUpdateDownloaded;
        Loaded += async (_, _) =>
        {
            (string.IsNullOrEmpty(_vm.Login) ? LoginBox : (UIElement)PasswordBox).Focus();
            await _vm.CheckUpdateAsync();
        };
        Text.Changed += OnLanguage;
        Closed += (_, _) => Text.Changed -= OnLanguage;
        Labels();
    }

    private void OnLanguage() => Desktop.Ui(() =>
    {
        _vm.Relabel();
        Labels();
    });

    /// <summary>The fixed texts of the screen, in the current language.</summary>
    private void Labels()
    {
        Title = Text.T("t.login.title");
        Role = Text.T("t.role");
        Kicker.Text = Text.T("t.login.kicker");
        TitleTop.Text = Text.T("t.login.glitch1");
        TitleBottom.Text = Text.T("t.login.glitch2");
        Intro.Text = Text.T("t.login.intro");
        BootText.Text = string.Join("\n",
            Text.T("t.login.boot1", "version", BuildInfo.Version),
            Text.T("t.login.boot2"),
            Text.T("t.login.boot3"),
            Text.T("t.login.boot4", "hwid", _hwid.Display),
            Text.T("t.login.boot5", "node", ServerConfig.Servers.FirstOrDefault()?.ToString() ?? "—"),
            Text.T("t.login.boot6"));
        HwidLabel.Text = Text.T("t.login.hwid");
        CopyHwidButton.Content = Text.T("t.login.hwid.copy");
        Panel.Header = Text.T("t.login.panel");
        Chip.Text = Text.T("t.login.chip");
        UserLabel.Text = Text.T("t.login.user");
        Input.SetPlaceholder(LoginBox, Text.T("t.login.user.ph"));
        PasswordLabel.Text = Text.T("t.login.password");
        Input.SetPlaceholder(PasswordText, Text.T("t.login.password.ph"));
        RememberCheck.Content = Text.T("t.login.remember");
        AutoCheck.Content = Text.T("t.login.auto");
        LoginButton.Content = Text.T("t.login.button");
        OtherTitle.Text = Text.T("t.login.otherpc.title");
        BackButton.Content = Text.T("t.login.otherpc.back");
        BuyButton.Content = Text.T("t.login.buy");
        NoAccount.Text = Text.T("t.login.noaccount");
        CreateButton.Content = Text.T("t.login.create");
        ForgotButton.Content = Text.T("t.login.forgot");
    }

    /// <summary>
    /// The update is already beside the exe: it is put in place and started, and this copy
    /// closes. If it cannot be put in place, the screen says so and sign-in goes on.
    /// </summary>
    private void OnUpdateDownloaded()
    {
        try
        {
            var exe = SelfUpdate.ExePath;
            if (exe is null || !SelfUpdate.ApplyPending(exe))
            {
                _vm.InstallFailed();
                return;
            }
            var app = (App)Application.Current;
            app.StartUpdated(exe);
            app.Shutdown();
        }
        catch (Exception)
        {
            _vm.InstallFailed();
        }
    }
}
