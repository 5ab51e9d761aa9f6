namespace TorvaLin.Shared.Screen;

/// <summary>One frame of the transfer channel: its type number and its payload.</summary>
public readonly record struct TransferFrame(byte Type, byte[] Payload);
