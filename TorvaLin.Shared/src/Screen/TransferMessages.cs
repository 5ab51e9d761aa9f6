namespace TorvaLin.Shared.Screen;

/// <summary>Файловый доступ этой машины для передачи файлов.</summary>
public interface ITransferFiles
{
    bool FileExists(string path);
    bool DirectoryExists(string path);
    long FileLength(string path);
    IEnumerable<string> ListFiles(string directory);
    IEnumerable<string> ListDirectories(string directory);

    /// <summary>Открыть файл на чтение.</summary>
    Stream OpenRead(string path);

    /// <summary>Приём: создание папки / файла.</summary>
    void CreateDirectory(string path);
    /// <summary>
    /// CreateNew is for receiving, so an existing file at the path is expected to fail rather than
    /// be overwritten.
    /// </summary>
    Stream CreateNew(string path);

    /// <summary>Удаление файла и пустой папки.</summary>
    void DeleteFile(string path);
    /// <summary>
    /// Only an empty folder is removed, so cleanup after a partial receive never deletes other
    /// content.
    /// </summary>
    void DeleteDirectoryIfEmpty(string path);

    /// <summary>Пометить файл как полученный с другого компьютера.</summary>
    void MarkFromOtherPc(string path);

    /// <summary>Свободно байт на диске указанного пути; null — неизвестно.</summary>
    long? FreeBytes(string directory);
}

/// <summary>Сторона передачи.</summary>
public enum TransferSide : byte { Customer, Technician }

/// <summary>
/// Values start at 1, so the default zero never names a valid purpose.
/// </summary>
public enum TransferPurpose : byte { ClipboardCopy = 1, Drop = 2, Paste = 3 }

public enum TransferError : byte
{
    /// <summary>
    /// None is zero, so a default TransferError means success.
    /// </summary>
    None, Cancelled, NoSpace, TooBig, TooMany, BadName, Busy, Protocol, Disk,
    Expired, NotAllowed, Stopped, Timeout, Empty
}
