/*
 * Finds the differences between two lists of objects keyed by path and tags each difference
 * Create, Update or Delete. Compare indexes both sides by key. It walks the left list to find
 * removed and altered entries, then walks the right list to find new ones. Added, Modified and
 * Deleted filter the stored result again on every read, each time into a new array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carbon.Data;

namespace Almeto.Transporter
{
    public class ChangeSet
    {
        private readonly IReadOnlyList<ObjectInfo> items;

        private ChangeSet(IReadOnlyList<ObjectInfo> items)
        {
            this.items = items;
        }

        public int Count => items.Count;

        public IReadOnlyList<ObjectInfo> Items => items;

        public IReadOnlyList<ObjectInfo> Added => items.Where(i => i.Status == DataOperation.Create).ToArray();

        public IReadOnlyList<ObjectInfo> Modified => items.Where(i => i.Status == DataOperation.Update).ToArray();

        public IReadOnlyList<ObjectInfo> Deleted => items.Where(i => i.Status == DataOperation.Delete).ToArray();

        public static ChangeSet Compare(IReadOnlyList<ObjectInfo> left, IReadOnlyList<ObjectInfo> right)
        {
            if (left == null)
                throw new ArgumentNullException(nameof(left));

            if (right == null)
                throw new ArgumentNullException(nameof(right));

            var leftIndex = GetIndex(left);

            var rightIndex = GetIndex(right);

            var changes = new List<ObjectInfo>();

            foreach (var i in left)
            {
                // An entry counts as updated when its size or its hash bytes differ. The
                // right-hand entry is the one reported. Example: left a.txt at 10 bytes and right
                // a.txt at 12 bytes gives one Update that carries the 12-byte entry.
                if (rightIndex.TryGetValue(i.Key, out var newFile))
                {
                    if (newFile.Size != i.Size || !newFile.Hash.SequenceEqual(i.Hash))
                    {
                        changes.Add(newFile.WithStatus(DataOperation.Update));
                    }
                }
                else
                {
                    changes.Add(i.WithStatus(DataOperation.Delete));
                }
            }

            foreach (var i in right)
            {
                if (!leftIndex.ContainsKey(i.Key))
                {
                    changes.Add(i.WithStatus(DataOperation.Create));
                }
            }

            return new ChangeSet(changes);
        }

        /// <summary>
        /// An entry with a repeated key overwrites the earlier one, so the index holds the last
        /// occurrence of each key.
        /// </summary>
        private static Dictionary<string, ObjectInfo> GetIndex(IReadOnlyList<ObjectInfo> entries)
        {
            var hashTable = new Dictionary<string, ObjectInfo>(entries.Count);

            foreach (var entry in entries)
            {
                hashTable[entry.Key] = entry;
            }

            return hashTable;
        }
    }
}
