/*
 * Immutable description of one stored object: its key, content hash, size, author id and the
 * operation it takes part in. WithStatus copies every field and swaps only the operation, which is
 * how ChangeSet tags entries without changing its inputs.
 */
using System;
using Carbon.Data;
using Carbon.Json;

namespace Almeto.Transporter
{
    public readonly struct ObjectInfo
    {
        public ObjectInfo(string key, byte[] hash, long size, long authorId, DataOperation status = DataOperation.Unknown)
        {
            // Key and hash must not be null, while size and author id are taken as given.
            Key      = key ?? throw new ArgumentNullException(nameof(key));
            Hash     = hash ?? throw new ArgumentNullException(nameof(hash));
            Size     = size;
            Status   = status;
            AuthorId = authorId;
        }

        public string Key { get; }

        public long Size { get; }

        public byte[] Hash { get; }

        public long AuthorId { get; }

        public DataOperation Status { get; }

        public ObjectInfo WithStatus(DataOperation status) => new ObjectInfo(
            key: Key,
            hash: Hash,
            size: Size,
            authorId: AuthorId,
            status: status
        );
    }
}
