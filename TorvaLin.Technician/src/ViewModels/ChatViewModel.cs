using System.Collections.ObjectModel;
using System.Windows.Input;
using TorvaLin.Agent;
using TorvaLin.UI;

namespace TorvaLin.Technician.ViewModels;

/// <summary>
/// The chat with the customer of the selected tab. Sent lines are not added here: the server
/// echoes them back, and they arrive through <see cref="Add"/> like any other line.
/// </summary>
public sealed class ChatViewModel : ObservableObject
{
	readonly string _me;
	readonly Func<string, bool> _send;
	string _draft = "";

	public ChatViewModel(string me, Func<string, bool> send)
	{
		_me = me;
		_send = send;
		SendCommand = new RelayCommand(Send, () => !string.IsNullOrWhiteSpace(Draft));
	}

	/// <summary>Raised for a line from the other side that was not added quietly.</summary>
	public event Action? Incoming;

	public ObservableCollection<ChatRow> Lines { get; } = [];
	public bool HasLines => Lines.Count > 0;
	public ICommand SendCommand { get; }

	public string Draft
	{
		get => _draft;
		set { if (Set(ref _draft, value)) CommandManager.InvalidateRequerySuggested(); }
	}

	/// <summary>Quiet lines (history replayed on a tab switch) never raise <see cref="Incoming"/>.</summary>
	public void Add(ChatLine line, bool quiet = false)
	{
		var mine = line.From == _me;
		Lines.Add(new ChatRow(line, mine));
		OnPropertyChanged(nameof(HasLines));
		if (!quiet && !mine && !line.IsSystem) Incoming?.Invoke();
	}

	public void Clear()
	{
		Lines.Clear();
		OnPropertyChanged(nameof(HasLines));
	}

	/// <summary>The draft is kept when nothing could be sent (no session, no connection).</summary>
	void Send()
	{
		if (_send(Draft)) Draft = "";
	}
}

/// <summary>One chat line as the view shows it: who wrote it and when.</summary>
public sealed record ChatRow(ChatLine Line, bool Mine)
{
	public string Text => Line.Text;
	public bool IsSystem => Line.IsSystem;
	public string Time => Line.At.ToLocalTime().ToString("HH:mm");
}
