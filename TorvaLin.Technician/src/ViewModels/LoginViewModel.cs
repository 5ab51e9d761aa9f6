/*
 * Drives the technician sign-in screen. It checks the typed login and password, then sends a login
 * or rebind request through AccountClient along with the machine's hardware id. The reply becomes
 * one of four outcomes: a status line, an other-PC choice, an update install, or a saved session
 * raised through SignedIn. LoginAsync and OtherPcAsync both go through RunAsync, which owns the
 * Busy flag; once an update is downloaded, _installing keeps Busy on until InstallFailed clears
 * it. Remember, AutoLogin and the language choice are saved to storage as soon as they change.
 */
using System.Windows.Input;
using TorvaLin.Agent;
using TorvaLin.Shared;
using TorvaLin.Shared.Net;
using TorvaLin.Shared.Protocol;
using TorvaLin.Technician.Services;
using TorvaLin.UI;

namespace TorvaLin.Technician.ViewModels;

public sealed class LoginViewModel : ObservableObject
{
	readonly Hwid _hwid;
	/// <summary>
	/// Loaded once per view model. Remember, AutoLogin and the language toggle all change and
	/// re-save this same instance, so each save writes all three values together.
	/// </summary>
	readonly TechSettings _settings = Storage.LoadSettings();
	string _login;
	string _password = "";
	bool _busy, _granted, _showPassword, _needsLicense;

	public LoginViewModel(Hwid hwid, string? code, string? message, string? login)
	{
		_hwid = hwid;
		_login = login ?? "";
		// Both login commands are disabled while a request runs or after access is granted.
		// Other's setter calls InvalidateRequerySuggested so OtherPcCommand and BackCommand
		// refresh when a choice appears or clears.
		LoginCommand = new AsyncCommand(LoginAsync, () => !Busy && !Granted);
		OtherPcCommand = new AsyncCommand(OtherPcAsync, () => !Busy && !Granted && Other != null);
		BackCommand = new RelayCommand(() => Other = null, () => !Busy && Other != null);
		CopyHwidCommand = new RelayCommand(() =>
		{
			Desktop.Copy(_hwid.Display);
			Show(Text.T("t.login.hwid.copied"), "info");
		});
		CreateCommand = new RelayCommand(() =>
			Desktop.Open("https://store.example/cuenta?lang=" + Text.Code(Text.Current) + "#registro"));
		ForgotCommand = new RelayCommand(() => Show(Text.T("t.login.forgot.text"), "info"));
		BuyCommand = new RelayCommand(() =>
			Desktop.Open($"https://store.example/?cuenta={Uri.EscapeDataString(Login.Trim())}" +
				$"&lang={Text.Code(Text.Current)}#licencias"));
		TogglePasswordCommand = new RelayCommand(() => ShowPassword = !ShowPassword);
		ToggleLangCommand = new RelayCommand(() =>
		{
			var next = Text.Other(Text.Current);
			_settings.Lang = Text.Code(next);
			Storage.SaveSettings(_settings);
			Text.Set(next);
		});
		// The incoming code only picks the colour of the message, for example "ok" shows as "ok".
		// A code of "expired" also turns on the license prompt.
		if (message != null) Show(message, ToneFor(code));
		NeedsLicense = code == "expired";
		// Runs after the incoming message, so a placeholder server configuration replaces that
		// message with the error.
		if (ServerConfig.IsPlaceholder) Show(Text.T("t.login.misconfigured"), "error");
	}

	public string HwidDisplay => _hwid.Display;
	public string ServerText => string.Join("  ·  ", ServerConfig.Servers.Select(s => s.ToString()));

	public string Login { get => _login; set => Set(ref _login, value); }
	public string Password { get => _password; set => Set(ref _password, value); }

	public bool ShowPassword
	{
		get => _showPassword;
		// PasswordTip is derived from ShowPassword, so it is announced only when the flag actually
		// changes.
		set { if (Set(ref _showPassword, value)) OnPropertyChanged(nameof(PasswordTip)); }
	}

	public string PasswordTip => Text.T(ShowPassword ? "t.login.hide" : "t.login.show");

	public bool Remember
	{
		get => _settings.Remember;
		set
		{
			// An unchanged value returns early, with no disk write and no change notification.
			if (_settings.Remember == value) return;
			_settings.Remember = value;
			Storage.SaveSettings(_settings);
			OnPropertyChanged(nameof(Remember));
		}
	}

	public bool AutoLogin
	{
		get => _settings.AutoLogin;
		set
		{
			if (_settings.AutoLogin == value) return;
			_settings.AutoLogin = value;
			Storage.SaveSettings(_settings);
			OnPropertyChanged(nameof(AutoLogin));
		}
	}

	string _status = "", _tone = "";
	public string Status { get => _status; private set => Set(ref _status, value); }
	public string Tone { get => _tone; private set => Set(ref _tone, value); }
	public bool Busy { get => _busy; private set => Set(ref _busy, value); }
	public bool Granted { get => _granted; private set => Set(ref _granted, value); }

	OtherPc? _other;
	public OtherPc? Other { get => _other; private set { if (Set(ref _other, value)) { OnPropertyChanged(nameof(HasOther)); CommandManager.InvalidateRequerySuggested(); } } }
	public bool HasOther => Other != null;
	public bool NeedsLicense { get => _needsLicense; private set => Set(ref _needsLicense, value); }

	public ICommand BuyCommand { get; }

	public ICommand LoginCommand { get; }
	public ICommand OtherPcCommand { get; }
	public ICommand BackCommand { get; }
	public ICommand CopyHwidCommand { get; }
	public ICommand CreateCommand { get; }
	public ICommand ForgotCommand { get; }
	public ICommand TogglePasswordCommand { get; }
	public ICommand ToggleLangCommand { get; }
	public string LangLabel => Text.Native(Text.Other(Text.Current));

	public event Action<SessionCache>? SignedIn;
	public event Action? UpdateDownloaded;

	/// <summary>
	/// Probe failures are dropped silently. An offered update starts only when no request is
	/// running and access has not been granted.
	/// </summary>
	public async Task CheckUpdateAsync()
	{
		if (!Installer.Enabled || ServerConfig.IsPlaceholder) return;
		ProbeResult result;
		try
		{
			result = await CompanionClient.ProbeAsync(ServerConfig.Servers,
				BuildInfo.Version, default, "tech");
		}
		catch
		{
			return;
		}
		if (result.Update is { } update && !Busy && !Granted) await UpdateNowAsync(update);
	}

	/// <summary>
	/// Set once a newer build has been downloaded and handed to the host. It stops RunAsync's
	/// finally block from clearing Busy during the restart, and only InstallFailed resets it.
	/// </summary>
	bool _installing;

	public void InstallFailed()
	{
		_installing = false;
		Busy = false;
		Show(Text.T("t.login.update.failed"), "warn");
	}

	/// <summary>
	/// Returns true only when the downloaded file is newer than the running build and
	/// UpdateDownloaded has been raised. On false, Busy is cleared and the caller goes on with its
	/// normal handling. Progress arrives as a fraction: 0.375 is shown as 37 percent.
	/// </summary>
	async Task<bool> UpdateNowAsync(UpdateInfo u)
	{
		if (!Installer.Enabled || SelfUpdate.ExePath is not { } exe) return false;
		Busy = true;
		Show(Text.T("t.login.updating", "version", u.Version), "info");
		try
		{
			var file = await SelfUpdate.DownloadAsync(u, exe,
				new Progress<double>(f => Show(Text.T("t.login.updating.pct",
					"version", u.Version, "pct", (int)(f * 100)), "info")),
				CancellationToken.None);
			// A download that is not newer is deleted and the status cleared, as if no update had
			// been offered.
			if (!SelfUpdate.IsNewerThanRunning(file))
			{
				SelfUpdate.Discard(file);
				Status = "";
				Busy = false;
				return false;
			}
			Show(Text.T("t.login.updating.restart", "version", u.Version), "ok");
			_installing = true;
			UpdateDownloaded?.Invoke();
			return true;
		}
		catch (Exception)
		{
			Show(Text.T("t.login.update.failed"), "warn");
			Busy = false;
			return false;
		}
	}

	public void Relabel()
	{
		OnPropertyChanged(nameof(PasswordTip));
		OnPropertyChanged(nameof(LangLabel));
		// Re-assigns a copy of the other-PC choice, whose Text and Action strings are built from
		// the current language.
		if (Other is { } o) Other = o with { };
	}

	void Show(string text, string tone)
	{
		Status = text;
		Tone = tone;
	}

	/// <summary>
	/// For example, "token_invalid" maps to "warn", a null or empty code to "info", and any code
	/// not listed to "error".
	/// </summary>
	static string ToneFor(string? code) => code switch
	{
		"ok" => "ok",
		"expired" or "rate_limited" or "token_invalid" => "warn",
		null or "" => "info",
		_ => "error"
	};

	/// <summary>
	/// Both empty checks run before any network call. A leftover other-PC choice is cleared so the
	/// new reply decides what is shown.
	/// </summary>
	async Task LoginAsync()
	{
		var login = Login.Trim();
		if (login.Length == 0) { Show(Text.T("t.login.empty.user"), "warn"); return; }
		if (Password.Length == 0) { Show(Text.T("t.login.empty.password"), "warn"); return; }

		Other = null;
		// PartsAsync is awaited inside the send delegate, so the hardware parts are read after
		// Busy is already set and the working message is shown.
		await RunAsync(Text.T("t.login.checking"), login, async () => await AccountClient.LoginAsync(
			ServerConfig.Servers, login, Password, _hwid.Full, Environment.MachineName,
			CancellationToken.None, await PartsAsync()));
	}

	async Task OtherPcAsync()
	{
		if (Other is not { } choice) return;
		// When the credits don't cover the cost, the action opens the account page instead of
		// sending a rebind.
		if (choice.NeedsCredits) { Desktop.Open("https://store.example/cuenta?lang=" + Text.Code(Text.Current)); return; }

		var login = Login.Trim();
		// "free" is used when there is no wait date; otherwise "fast" is sent, which the offer
		// describes as spending Cost credits.
		var mode = choice.FreeNow ? "free" : "fast";
		await RunAsync(Text.T("t.login.rebinding"), login, async () => await AccountClient.RebindAsync(
			ServerConfig.Servers, login, Password, _hwid.Full, Environment.MachineName,
			mode, CancellationToken.None, await PartsAsync()));
	}

	/// <summary>
	/// Reads the hardware parts on a thread-pool thread so the UI thread is not held.
	/// </summary>
	Task<IReadOnlyList<string>> PartsAsync() =>
		Task.Run(() => (IReadOnlyList<string>)_hwid.Parts);

	/// <summary>
	/// Shared request flow for login and rebind. It sets Busy, shows the working text, and then
	/// decides between a session, an update, an other-PC choice or a message.
	/// </summary>
	async Task RunAsync(string working, string login, Func<Task<Msg>> send)
	{
		UpdateInfo? update = null;
		Busy = true;
		NeedsLicense = false;
		Show(working, "info");
		try
		{
			var r = await send();
			// Success requires all three: a login_result type, code ok and a non-empty token.
			if (r is { Type: "login_result", Code: "ok", Token: { Length: > 0 } })
			{
				Other = null;
				Password = "";
				var session = new SessionCache
				{
					Token = r.Token, Username = r.Username ?? login,
					Login = Remember ? login : "", Hwid = _hwid.Full, ExpiresAt = r.ExpiresAt
				};
				// Without AutoLogin, the token and expiry are left out of the saved session. Login
				// itself is stored empty unless Remember is on.
				Storage.SaveSession(AutoLogin
					? session
					: new SessionCache { Login = session.Login, Username = session.Username, Hwid = session.Hwid });
				Granted = true;
				Show(Text.T("t.login.granted", "user", session.Username), "ok");
				// Keeps the granted message visible briefly before SignedIn handlers take over.
				await Task.Delay(1100);
				SignedIn?.Invoke(session);
				return;
			}
			// Any other login_result can carry an update. If it installs, the rest of the reply is
			// ignored.
			if (r is { Type: "login_result" }) update = UpdateInfo.From(r, BuildInfo.Version, false);
			if (update != null && await UpdateNowAsync(update)) return;
			// A hwid_mismatch reply without a cost falls through to the plain message branch.
			if (r is { Type: "login_result", Code: "hwid_mismatch" } && r.Cost is { } cost)
			{
				Status = "";
				// An empty host gets a generic localized label, and missing credits count as 0.
				var host = r.Host is { Length: > 0 } ? r.Host : Text.T("srv.acc.anotherpc");
				Other = new OtherPc(host, r.Credits ?? 0, cost, r.FreeAt);
			}
			else
			{
				Show(r.Message ?? Text.T("t.login.offline"), ToneFor(r.Code));
				NeedsLicense = r.Code == "expired";
			}
		}
		catch (ServerIdentityException)
		{
			Show(Text.T("t.login.cert"), "error");
		}
		catch (Exception)
		{
			Show(Text.T("t.login.offline"), "error");
		}
		finally
		{
			// While an install is pending, the form stays locked.
			if (!_installing) Busy = false;
		}
	}
}

/// <summary>
/// Holds three exclusive states. FreeNow means there is no wait date. CanPay means there is a wait
/// date and Credits is at least Cost. NeedsCredits covers the rest, for example Credits 3 with Cost
/// 5.
/// </summary>
public sealed record OtherPc(string Pc, int Credits, int Cost, DateTimeOffset? FreeAt)
{
	public bool FreeNow => FreeAt == null;
	public bool CanPay => !FreeNow && Credits >= Cost;
	public bool NeedsCredits => !FreeNow && !CanPay;

	/// <summary>
	/// Read only from the non-free branches, so FreeAt always has a value here.
	/// </summary>
	string Date => FreeAt!.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
	public string Text => FreeNow ? Shared.Text.T("t.login.otherpc.free")
		: CanPay ? Shared.Text.T("t.login.otherpc.wait", "date", Date, "credits", Cost, "have", Credits)
		: Shared.Text.T("t.login.otherpc.nocredits", "date", Date, "credits", Cost, "have", Credits);
	public string Action => FreeNow ? Shared.Text.T("t.login.otherpc.go.free") : CanPay
		? Shared.Text.T("t.login.otherpc.go.fast", "credits", Cost)
		: Shared.Text.T("t.login.otherpc.buy");
	public string PcText => Shared.Text.T("t.login.otherpc.pc", "pc", Pc);
}
