// Stand-in for the maker's Carbon.Storage and Carbon.Packaging, which no registry serves: blobs,
// buckets (one plain bucket over a local folder) and a zip package fetched over HTTP.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Almeto.Cloud;

namespace Carbon.Storage
{
    public interface IBlob : IDisposable
    {
        string Key { get; }

        Task<Stream> OpenAsync();
    }

    public interface IBucket
    {
        Task<IReadOnlyList<IBlob>> ListAsync();

        Task<IBlob> GetAsync(string key);
    }

    public sealed class BlobProperties
    {
        public string ContentType { get; set; }
    }

    /// <summary>
    /// A bucket whose objects are the files under a local folder, keyed by their relative paths.
    /// </summary>
    public sealed class LocalBucket : IBucket
    {
        private readonly string root;

        public LocalBucket(string root)
        {
            this.root = Path.GetFullPath(root);
        }

        public Task<IReadOnlyList<IBlob>> ListAsync() => Task.FromResult<IReadOnlyList<IBlob>>(
            Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                     .Select(file => Open(Path.GetRelativePath(root, file).Replace('\\', '/')))
                     .ToArray());

        public Task<IBlob> GetAsync(string key) =>
            File.Exists(Path.Combine(root, key)) ? Task.FromResult(Open(key)) : throw new FileNotFoundException(key);

        private IBlob Open(string key) => new Blob(key, () => File.OpenRead(Path.Combine(root, key)));
    }

    internal sealed class Blob : IBlob
    {
        private readonly Func<Stream> open;

        public Blob(string key, Func<Stream> open)
        {
            Key = key;
            this.open = open;
        }

        public string Key { get; }

        public Task<Stream> OpenAsync() => Task.FromResult(open());

        public void Dispose()
        {
        }
    }
}

namespace Carbon.Packaging
{
    using Carbon.Storage;

    /// <summary>
    /// The entries of a downloaded zip, as blobs keyed by their paths in the zip.
    /// </summary>
    public sealed class ZipPackage : IEnumerable<IBlob>
    {
        private readonly List<IBlob> blobs = new List<IBlob>();

        /// <summary>
        /// useCache: false asks every cache on the way for a fresh copy; verify: the answer must be
        /// a zip (application/zip). Every entry is read (and checked) here.
        /// </summary>
        public static async Task<ZipPackage> DownloadAsync(Uri uri, bool useCache = true, bool verify = false)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, CloudAddress.For(uri));

            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = !useCache };

            using var response = await CloudAddress.Http.SendAsync(request).ConfigureAwait(false);

            response.EnsureSuccessStatusCode();

            if (verify && response.Content.Headers.ContentType?.MediaType != "application/zip")
                throw new InvalidDataException(uri + " is not a zip package");

            var package = new ZipPackage();

            using (var zip = new ZipArchive(await response.Content.ReadAsStreamAsync().ConfigureAwait(false)))
            {
                foreach (var entry in zip.Entries.Where(e => !e.FullName.EndsWith('/')))
                {
                    var data = new MemoryStream();

                    using (var source = entry.Open())
                        await source.CopyToAsync(data).ConfigureAwait(false);

                    package.blobs.Add(new Blob(entry.FullName, () => new MemoryStream(data.ToArray(), false)));
                }
            }

            return package;
        }

        public IEnumerator<IBlob> GetEnumerator() => blobs.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => blobs.GetEnumerator();
    }
}
