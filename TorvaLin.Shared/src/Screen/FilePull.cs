/*
 * Encodes a request for file Id as four big-endian bytes, and TryParse reads them back.
 */
using System;
using System.Buffers.Binary;
 
namespace TorvaLin.Shared.Screen;
 
    /// <summary>"Mándame el archivo <c>Id</c>."</summary>
    public readonly record struct FilePull(uint Id)
    {
        public const int Size = 4;

        public byte[] ToBytes()
        {
            byte[] b = new byte[Size];
            BinaryPrimitives.WriteUInt32BigEndian(b, Id);
            return b;
        }

        public static bool TryParse(ReadOnlySpan<byte> p, out FilePull pull)
        {
            pull = default;
            // Input under four bytes fails and leaves pull at its default; extra trailing bytes
            // are ignored.
            if (p.Length < Size) return false;
            pull = new FilePull(BinaryPrimitives.ReadUInt32BigEndian(p));
            return true;
        }
    }
