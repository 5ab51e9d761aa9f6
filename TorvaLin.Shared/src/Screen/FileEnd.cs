/*
 * Packs the close of file Id into seven bytes: Id and Index big-endian, then one status byte, and
 * TryParse reads the same layout back.
 */
using System;
using System.Buffers.Binary;
 
namespace TorvaLin.Shared.Screen;
 
    /// <summary>Cierre de un archivo: total de trozos y si el contenido se verificó.</summary>
    public readonly record struct FileEnd(uint Id, ushort Index, bool Ok)
    {
        public const int Size = 7;

        public byte[] ToBytes()
        {
            byte[] b = new byte[Size];
            BinaryPrimitives.WriteUInt32BigEndian(b, Id);
            BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(4), Index);
            // The status byte is inverted: 0 means Ok and 1 means not Ok.
            b[6] = Ok ? (byte)0 : (byte)1;
            return b;
        }

        public static bool TryParse(ReadOnlySpan<byte> p, out FileEnd e)
        {
            e = default;
            // A status byte above 1, such as 2, rejects the whole message instead of being read as
            // a flag.
            if (p.Length < Size || p[6] > 1) return false;
            e = new FileEnd(BinaryPrimitives.ReadUInt32BigEndian(p),
                BinaryPrimitives.ReadUInt16BigEndian(p[4..]), p[6] == 0);
            return true;
        }
    }
