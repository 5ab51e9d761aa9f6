namespace TorvaLin.Shared.Screen;

/// <summary>
/// Frame type numbers of the transfer channel. The customer sends types below 128 (8..16), the
/// technician 128 and up (138..147); each customer type has its technician twin 131 higher,
/// except the clipboard image (16/146).
/// </summary>
public static class TransferTypes
{
    private const byte TechOffset = 131;

    public static byte ClipText(TransferSide side) => For(side, 8);
    public static byte FileBegin(TransferSide side) => For(side, 10);
    public static byte FileData(TransferSide side) => For(side, 11);
    public static byte FileEnd(TransferSide side) => For(side, 12);
    public static byte FileAck(TransferSide side) => For(side, 13);
    public static byte FileCancel(TransferSide side) => For(side, 14);
    public static byte ClipImage(TransferSide side) => side == TransferSide.Technician ? (byte)146 : (byte)16;

    /// <summary>The clipboard content a frame type carries; Empty for any other type.</summary>
    public static ClipboardKind ClipKind(byte type) => type switch
    {
        8 or 139 => ClipboardKind.Text,
        16 or 146 => ClipboardKind.Image,
        _ => ClipboardKind.Empty
    };

    /// <summary>Whether the side sends frames of this type.</summary>
    public static bool IsFrom(byte type, TransferSide side) => (type >= 128) == (side == TransferSide.Technician);

    public static TransferSide Other(TransferSide side)
        => side == TransferSide.Technician ? TransferSide.Customer : TransferSide.Technician;

    private static byte For(TransferSide side, byte customer)
        => side == TransferSide.Technician ? (byte)(customer + TechOffset) : customer;
}

/// <summary>
/// Transfer ids: the top bit tells the side that numbered it, so the two ends never hand out
/// the same id.
/// </summary>
public static class TransferIds
{
    private const uint TechBit = 0x80000000;

    public static uint Make(TransferSide side, uint number)
        => side == TransferSide.Technician ? number | TechBit : number & ~TechBit;

    public static bool IsFrom(uint id, TransferSide side)
        => (id & ~TechBit) != 0 && ((id & TechBit) != 0) == (side == TransferSide.Technician);
}

/// <summary>Limits on what travels over the transfer channel.</summary>
public static class TransferLimits
{
    /// <summary>Largest clipboard body of each kind: 1 MiB of text, 16 MiB of PNG.</summary>
    public static int MaxClip(ClipboardKind kind) => kind switch
    {
        ClipboardKind.Text => 1024 * 1024,
        ClipboardKind.Image => 16 * 1024 * 1024,
        _ => 0
    };
}
