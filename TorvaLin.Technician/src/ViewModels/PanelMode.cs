using TorvaLin.Agent.Technician;
using TorvaLin.Shared;
using TorvaLin.Technician.Services;
using TorvaLin.UI;

namespace TorvaLin.Technician.ViewModels;

/// <summary>Which panel the tool area shows.</summary>
public enum PanelMode { Offline, Idle, Request, Session }
