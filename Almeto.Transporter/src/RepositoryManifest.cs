/*
 * Keeps the repository's objects in a concurrent map keyed by relative path, so a given key
 * resolves to one RepositoryObject shared by Check, Stage and Changes. GetOrAdd creates entries
 * for local files. Update merges cloud metadata into an entry and bumps Version and Modified.
 * Staged and Changes return snapshots sorted by key and filtered on Git status.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Almeto.Transporter
{
    public sealed class RepositoryManifest : IEnumerable<RepositoryObject>
    {
        private readonly Repository repository;

        /// <summary>
        /// Counts Update calls. GetOrAdd does not change it.
        /// </summary>
        private long _version;

        private readonly ConcurrentDictionary<string, RepositoryObject> map = new ConcurrentDictionary<string, RepositoryObject>();

        public RepositoryManifest(Repository repository)
        {
            this.repository = repository;
        }

        public ConcurrentDictionary<string, RepositoryObject> Map => map;

        public long Count => map.Count;

        public ICollection<RepositoryObject> Items => map.Values;

        public bool Contains(string key) => map.ContainsKey(key);

        public RepositoryObject this[string key]
        {
            get
            {
                map.TryGetValue(key, out var value);
                return value;
            }
        }

        public IReadOnlyList<RepositoryObject> Staged
        {
            get
            {
                var entries = new List<RepositoryObject>();

                foreach (var (_, o) in map)
                {
                    if (o.IsStaged)
                        entries.Add(o);
                }

                // Key order follows string.CompareTo, which is culture-sensitive.
                entries.Sort((s1, s2) => s1.Key.CompareTo(s2.Key));

                return entries;
            }
        }

        public IReadOnlyList<RepositoryObject> Changes
        {
            get
            {
                List<RepositoryObject> list = null;

                foreach (var (_, o) in map)
                {
                    // Entries still at Unknown are refreshed first, so one read of Changes can run
                    // a Git status query for each such entry.
                    if (o.Status == RepositoryObjectStatus.Unknown)
                        o.Refresh();

                    if (o.IsChanged)
                    {
                        list = list ?? new List<RepositoryObject>();

                        list.Add(o);
                    }
                }

                if (list != null)
                {
                    list.Sort((s1, s2) => s1.Key.CompareTo(s2.Key));

                    return list;
                }

                // When nothing has changed, the shared empty array is returned and no list is
                // allocated.
                return Array.Empty<RepositoryObject>();
            }
        }

        public long Version => _version;

        public RepositoryObject GetOrAdd(string key)
        {
            // Keys must be non-null, non-empty and relative, with no leading slash.
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            if (key.Length == 0)
                throw new ArgumentException("Must not be empty", nameof(key));

            if (key[0] == '/')
                throw new ArgumentException("Must not start with '/'", nameof(key));

            // A new entry starts with details that carry only the key, and its constructor
            // refreshes Git status right away. Under concurrent calls the factory may run more
            // than once, but only one object is stored and returned.
            return map.GetOrAdd(key, new Func<string, RepositoryObject>(k => new RepositoryObject(new Almeto.Cloud.Storage.StorageObjectDetails()
            {
                Key = k
            }, repository)));
        }

        public RepositoryObject Update(Almeto.Cloud.Storage.StorageObjectDetails @object)
        {
            if (@object == null)
                throw new ArgumentNullException(nameof(@object));

            RepositoryObject o;

            // An existing entry keeps its identity: its cloud fields are overwritten and then
            // refreshed. An unknown key gets a new object built around the passed details
            // instance. Both paths set Modified to the current UTC time and add one to Version.
            if (map.TryGetValue(@object.Key, out o))
            {
                o.Details.Id         = @object.Id;
                o.Details.Version    = @object.Version;
                o.Details.Deleted    = @object.Deleted;
                o.Details.Modified   = @object.Modified;
                o.Details.Size       = @object.Size;
                o.Details.Properties = @object.Properties;
                o.Details.Blob       = @object.Blob;
                o.Refresh();
            }
            else
            {
                o = new RepositoryObject(@object, repository);

                map[@object.Key] = o;
            }

            this.Modified = DateTime.UtcNow;
            _version += 1;
            return o;
        }

        public DateTime Modified { get; set; }

        public IEnumerator<RepositoryObject> GetEnumerator() => map.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => map.Values.GetEnumerator();
    }
}
