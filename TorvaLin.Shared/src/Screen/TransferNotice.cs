using System;
using System.Buffers.Binary;
 
namespace TorvaLin.Shared.Screen;
 
    /// <summary>Avisos sobre una transferencia: un código y un argumento.
    /// La aceptación no va aquí: la confirma la propia <see cref="FileAck"/>.</summary>
    public readonly record struct TransferNotice(byte Code, uint Arg = 0)
    {
        /// <summary>En pausa.</summary>
        public const byte Paused = 1;
        /// <summary>
        /// Clears a prior Paused for the same transfer.
        /// </summary>
        public const byte Resumed = 2;
        /// <summary>Soltaron aquí lo que se copió.</summary>
        public const byte Pasted = 3;
        /// <summary>Se abrió la carpeta de destino. Va aparte de <see cref="Pasted"/>.</summary>
        public const byte FolderOpened = 4;

        /// <summary>
        /// One code byte then a 4-byte big-endian Arg.
        /// </summary>
        public const int Size = 5;

        public byte[] ToBytes()
        {
            byte[] b = new byte[] { Code, 0, 0, 0, 0 };
            BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(1), Arg);
            return b;
        }

        public static bool TryParse(ReadOnlySpan<byte> p, out TransferNotice n)
        {
            n = default;
            if (p.Length < Size) return false;
            // Unknown codes are not rejected here; the receiver decides what to ignore.
            n = new TransferNotice(p[0], BinaryPrimitives.ReadUInt32BigEndian(p[1..]));
            return true;
        }
    }
