namespace TorvaLin.Shared.Screen;

/// <summary>Un fichero o carpeta dentro de una transferencia.</summary>
public sealed record TransferItem(
    string SourcePath,
    string Name,
    long Size);
