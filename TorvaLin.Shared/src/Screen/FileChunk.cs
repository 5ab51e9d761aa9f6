using System;
using System.Buffers.Binary;
 
namespace TorvaLin.Shared.Screen;
 
    /// <summary>Un trozo de un archivo en el canal rápido de datagrama.</summary>
    public readonly record struct FileChunk(uint Id, ushort Index, ReadOnlyMemory<byte> Data)
    {
        /// <summary>
        /// Layout is a 4-byte big-endian Id then a 2-byte big-endian Index, payload follows; both
        /// sides must agree on these six bytes.
        /// </summary>
        public const int HeaderSize = 6;

        public static void WriteHeader(Span<byte> into, uint id, ushort index)
        {
            BinaryPrimitives.WriteUInt32BigEndian(into, id);
            BinaryPrimitives.WriteUInt16BigEndian(into[4..], index);
        }

        public byte[] ToBytes()
        {
            byte[] b = new byte[HeaderSize + Data.Length];
            WriteHeader(b, Id, Index);
            Data.Span.CopyTo(b.AsSpan(HeaderSize));
            return b;
        }

        public static bool TryParse(ReadOnlyMemory<byte> p, out FileChunk c)
        {
            c = default;
            ReadOnlySpan<byte> s = p.Span;
            // más allá del tope se rechaza: cortar el envío, no llenar la memoria
            if (s.Length <= HeaderSize || s.Length - HeaderSize > 32768) return false;
            c = new FileChunk(BinaryPrimitives.ReadUInt32BigEndian(s),
                BinaryPrimitives.ReadUInt16BigEndian(s[4..]),
                p[HeaderSize..]);
            return true;
        }
    }
