// Stand-in for the maker's Carbon.Data (+ .Encodings, .Sequences), which no registry serves: the data
// operation kinds, the SHA-256 Merkle tree that hashes files, hex decoding and a text id.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Carbon.Data
{
    public enum DataOperation
    {
        Unknown,
        None,
        SelectAll,
        Create,
        Insert,
        Update,
        Delete
    }

    /// <summary>
    /// SHA-256 of each block, then pairs hashed together level by level (an odd last node moves up
    /// as it is); one block gives the plain SHA-256 of the data.
    /// </summary>
    public sealed class Sha256MerkleTree
    {
        private readonly int blockSize;

        public Sha256MerkleTree(int blockSize)
        {
            this.blockSize = blockSize;
        }

        public byte[] Compute(Stream stream)
        {
            var level = new List<byte[]>();
            var buffer = new byte[Math.Min(blockSize, 81920)];
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long inBlock = 0;
            int read;

            while ((read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, blockSize - inBlock))) > 0)
            {
                sha.AppendData(buffer, 0, read);

                if ((inBlock += read) == blockSize)
                {
                    level.Add(sha.GetHashAndReset());
                    inBlock = 0;
                }
            }

            if (inBlock > 0 || level.Count == 0)
                level.Add(sha.GetHashAndReset());

            while (level.Count > 1)
            {
                var next = new List<byte[]>();

                for (var i = 0; i < level.Count; i += 2)
                    next.Add(i + 1 < level.Count ? SHA256.HashData([.. level[i], .. level[i + 1]]) : level[i]);

                level = next;
            }

            return level[0];
        }
    }
}

namespace Carbon.Data.Encodings
{
    public static class HexString
    {
        public static byte[] ToBytes(ReadOnlySpan<char> hex) => Convert.FromHexString(hex);
    }
}

namespace Carbon.Data.Sequences
{
    /// <summary>
    /// A 128-bit id, written as 32 lower-case hex digits.
    /// </summary>
    [JsonConverter(typeof(UidJsonConverter))]
    public readonly struct Uid : IEquatable<Uid>
    {
        private readonly UInt128 value;

        public Uid(UInt128 value)
        {
            this.value = value;
        }

        public static Uid Parse(string text) => new Uid(UInt128.Parse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));

        public bool Equals(Uid other) => value == other.value;

        public override bool Equals(object obj) => obj is Uid other && Equals(other);

        public override int GetHashCode() => value.GetHashCode();

        public override string ToString() => value.ToString("x32", CultureInfo.InvariantCulture);
    }

    internal sealed class UidJsonConverter : JsonConverter<Uid>
    {
        public override Uid Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => Uid.Parse(reader.GetString());

        public override void Write(Utf8JsonWriter writer, Uid value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString());
    }
}
