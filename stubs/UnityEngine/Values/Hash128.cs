// Stand-in for UnityEngine.Hash128 (Unity engine): 128-bit value, written as 32 hex digits in byte order and read back by Parse.
using System;
using System.Buffers.Binary;

namespace UnityEngine
{
    [Serializable]
    public struct Hash128 : IEquatable<Hash128>
    {
        [SerializeField] ulong u64_0, u64_1;

        public static Hash128 Parse(string hashString)
        {
            Span<byte> bytes = stackalloc byte[16];
            for (int i = 0; i < 32 && i < (hashString?.Length ?? 0); i++)
            {
                int n = Math.Max(0, "0123456789abcdef".IndexOf(char.ToLowerInvariant(hashString[i])));
                bytes[i / 2] |= (byte)(i % 2 == 0 ? n << 4 : n);
            }
            return new Hash128 { u64_0 = BinaryPrimitives.ReadUInt64LittleEndian(bytes[..8]), u64_1 = BinaryPrimitives.ReadUInt64LittleEndian(bytes[8..]) };
        }

        public override string ToString()
        {
            Span<byte> bytes = stackalloc byte[16];
            BinaryPrimitives.WriteUInt64LittleEndian(bytes, u64_0);
            BinaryPrimitives.WriteUInt64LittleEndian(bytes[8..], u64_1);
            return Convert.ToHexStringLower(bytes);
        }

        public bool Equals(Hash128 o) => u64_0 == o.u64_0 && u64_1 == o.u64_1;
        public override bool Equals(object o) => o is Hash128 h && Equals(h);
        public override int GetHashCode() => HashCode.Combine(u64_0, u64_1);
        public static bool operator ==(Hash128 a, Hash128 b) => a.Equals(b);
        public static bool operator !=(Hash128 a, Hash128 b) => !a.Equals(b);
    }
}
