namespace TorvaLin.Shared.Screen;

/// <summary>Per-tile codec choice.</summary>
public enum TileClass : byte { Solid, Flat, Photo }
