/*
 * Packs a cancellation of transfer Id into five bytes, the Id big-endian and then the reason as
 * one byte, and TryParse reads the same layout back.
 */
using System;
using System.Buffers.Binary;
 
namespace TorvaLin.Shared.Screen;
 
    public readonly record struct FileCancel(uint Id, TransferError Reason)
    {
        public const int Size = 5;

        public byte[] ToBytes()
        {
            byte[] b = new byte[Size];
            BinaryPrimitives.WriteUInt32BigEndian(b, Id);
            b[4] = (byte)Reason;
            return b;
        }

        public static bool TryParse(ReadOnlySpan<byte> p, out FileCancel c)
        {
            c = default;
            // Only input shorter than five bytes fails and trailing bytes are ignored; a reason
            // byte outside 1 to 13, such as 0, becomes Cancelled instead.
            if (p.Length < Size) return false;
            // un motivo raro no tumba la cancelación, que solo dice "para"
            TransferError reason = p[4] is >= 1 and <= 13 ? (TransferError)p[4] : TransferError.Cancelled;
            c = new FileCancel(BinaryPrimitives.ReadUInt32BigEndian(p), reason);
            return true;
        }
    }
