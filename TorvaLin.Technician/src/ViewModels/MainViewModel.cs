/*
 * Small view models for the main window's lists. DeviceRow holds the observable state of one USB
 * device, keyed by bus id; its commands pass the row itself back to callbacks from the owner,
 * which decide what toggling or opening a console does. ConsoleQuickAction ties a fixed command
 * text to a run callback, and SessionTab reports its Id to a select callback. The owner sets every
 * displayed value.
 */
using System.Windows.Input;
using TorvaLin.Shared;
using TorvaLin.UI;

namespace TorvaLin.Technician.ViewModels;

public sealed class DeviceRow : ObservableObject
{
	public string BusId { get; }
	public ICommand ToggleCommand { get; }
	public ICommand OpenConsoleCommand { get; }

	/// <summary>
	/// The callbacks receive this exact row, so the owner can update its Busy, Tone and Error in
	/// place.
	/// </summary>
	public DeviceRow(string busId, Action<DeviceRow> toggle, Action<DeviceRow> openConsole)
	{
		BusId = busId;
		ToggleCommand = new RelayCommand(() => toggle(this));
		OpenConsoleCommand = new RelayCommand(() => openConsole(this));
	}

	string description = "", vidPid = "", modeLine = "", stateText = "";
	string tone = "idle", error = "", actionText = "", stopText = "";
	UsbKind kind;
	bool want, busy, canToggle, mounted, supportsConsole;

	public string Description { get => description; set => Set(ref description, value); }
	public UsbKind Kind { get => kind; set => Set(ref kind, value); }
	public string ModeLine { get => modeLine; set => Set(ref modeLine, value); }
	public string VidPid { get => vidPid; set => Set(ref vidPid, value); }
	public string StateText { get => stateText; set => Set(ref stateText, value); }
	public string Tone { get => tone; set => Set(ref tone, value); }
	public string Error { get => error; set => Set(ref error, value); }
	public bool Want { get => want; set => Set(ref want, value); }
	/// <summary>
	/// ShowConsoleAction depends on both Mounted and SupportsConsole, so a change to either one
	/// announces it again.
	/// </summary>
	public bool Mounted { get => mounted; set { if (Set(ref mounted, value)) OnPropertyChanged(nameof(ShowConsoleAction)); } }
	public bool SupportsConsole { get => supportsConsole; set { if (Set(ref supportsConsole, value)) OnPropertyChanged(nameof(ShowConsoleAction)); } }
	public bool ShowConsoleAction => Mounted && SupportsConsole;
	public bool Busy { get => busy; set => Set(ref busy, value); }
	public bool CanToggle { get => canToggle; set => Set(ref canToggle, value); }
	public string ActionText { get => actionText; set => Set(ref actionText, value); }
	public string StopText { get => stopText; set => Set(ref stopText, value); }
}

public sealed class ConsoleQuickAction
{
	public string Label { get; }
	public string CommandText { get; }
	public string Tone { get; }
	public ICommand RunCommand { get; }

	public ConsoleQuickAction(string label, string commandText, string tone, Action<string> run)
	{
		Label = label;
		CommandText = commandText;
		Tone = tone;
		// The command text is fixed at construction. Each run passes that same string to the
		// callback.
		RunCommand = new RelayCommand(() => run(commandText));
	}
}

public sealed class SessionTab : ObservableObject
{
	public string Id { get; }
	public ICommand SelectCommand { get; }

	public SessionTab(string id, Action<string> select)
	{
		Id = id;
		// Reports only the Id; the owner is expected to set IsSelected and HasNews on the tabs.
		SelectCommand = new RelayCommand(() => select(Id));
	}

	string title = "";
	bool isSelected, hasNews;

	public string Title { get => title; set => Set(ref title, value); }
	public bool IsSelected { get => isSelected; set => Set(ref isSelected, value); }
	public bool HasNews { get => hasNews; set => Set(ref hasNews, value); }
}
