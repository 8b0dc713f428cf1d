// Stand-in for the compiler core of the ahead-of-time compiler: hashes, handed on to System.IO.Hashing.
using System;
using System.IO.Hashing;
using System.Text;

namespace Smash
{
    /// <summary>A 128-bit hash.</summary>
    public readonly struct Hash128 : IEquatable<Hash128>
    {
        private readonly UInt128 _value;

        private Hash128(UInt128 value)
        {
            _value = value;
        }

        /// <summary>XXH128 of the UTF-8 bytes of <paramref name="text"/>.</summary>
        public static Hash128 Compute(string text) => new Hash128(XxHash128.HashToUInt128(Encoding.UTF8.GetBytes(text)));

        /// <inheritdoc/>
        public bool Equals(Hash128 other) => _value == other._value;

        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is Hash128 other && Equals(other);

        /// <inheritdoc/>
        public override int GetHashCode() => _value.GetHashCode();

        /// <summary>32 lower-case hex digits.</summary>
        public override string ToString() => _value.ToString("x32");
    }

    /// <summary>An incremental xxHash.</summary>
    public sealed class xxHash
    {
        private readonly XxHash64 _hash;

        private xxHash(long seed)
        {
            _hash = new XxHash64(seed);
        }

        /// <summary>A 64-bit xxHash with the given seed.</summary>
        public static xxHash Create64(long seed) => new xxHash(seed);

        /// <summary>Adds the UTF-8 bytes of <paramref name="text"/>.</summary>
        public void Write(string text) => _hash.Append(Encoding.UTF8.GetBytes(text));

        /// <summary>The hash of everything written.</summary>
        public ulong Compute() => _hash.GetCurrentHashAsUInt64();
    }
}
