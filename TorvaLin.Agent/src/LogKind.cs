namespace TorvaLin.Agent;

/// <summary>Tone of a log or console line.</summary>
public enum LogKind { Info, Warning, Error, Success }
