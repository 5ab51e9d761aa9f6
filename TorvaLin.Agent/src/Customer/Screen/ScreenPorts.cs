namespace TorvaLin.Agent.Customer.Screen;

/// <summary>Shows received files to the customer (<see cref="WindowsTransferShell"/>).</summary>
public interface ITransferShell
{
    /// <summary>Opens <paramref name="folder"/> with the first of <paramref name="items"/> selected; false when nothing opened.</summary>
    bool ShowInFolder(string folder, IReadOnlyList<string> items);
}

/// <summary>
/// The actions a technician may ask of this machine during a screen session
/// (<see cref="CustomerOptions.Actions"/>). No code of this build calls a member of it yet.
/// </summary>
public interface IScreenActions
{
}
