using System;
using System.Buffers.Binary;
 
namespace TorvaLin.Shared.Screen;
 
    /// <summary>Confirmación de un archivo entero: bytes ya guardados, archivos correctos
    /// y marcas de aceptado y terminado.</summary>
    public readonly record struct FileAck(uint Id, long Received, ushort FilesOk, byte Flags)
    {
        public const byte FlagAccepted = 1;
        public const byte FlagDone = 2;
        /// <summary>
        /// Layout: 4-byte Id, 8-byte Received, 2-byte FilesOk, 1-byte Flags, all big-endian, 15
        /// bytes total.
        /// </summary>
        public const int Size = 15;

        public bool Accepted => (Flags & FlagAccepted) != 0;
        public bool Done => (Flags & FlagDone) != 0;

        public byte[] ToBytes()
        {
            byte[] b = new byte[Size];
            BinaryPrimitives.WriteUInt32BigEndian(b, Id);
            // A negative Received would become a huge ulong here and then fail the bound check in
            // TryParse.
            BinaryPrimitives.WriteUInt64BigEndian(b.AsSpan(4), (ulong)Received);
            BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(12), FilesOk);
            b[14] = Flags;
            return b;
        }

        public static bool TryParse(ReadOnlySpan<byte> p, out FileAck a)
        {
            a = default;
            if (p.Length < Size) return false;
            // un valor fuera de rango se rechaza (daría cifras absurdas a la barra y al cálculo)
            ulong n = BinaryPrimitives.ReadUInt64BigEndian(p[4..]);
            // The bound is 8 GiB (8 × 1024³ bytes); anything above, including negatives written as
            // ulong, is rejected, so the cast to long never goes negative.
            if (n > 8589934592UL) return false;
            a = new FileAck(BinaryPrimitives.ReadUInt32BigEndian(p),
                (long)n,
                BinaryPrimitives.ReadUInt16BigEndian(p[12..]), p[14]);
            return true;
        }
    }
