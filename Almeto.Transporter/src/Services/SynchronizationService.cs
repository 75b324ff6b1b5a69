/*
 * Compares and moves whole repositories between the local file system and remote storage. The
 * remote manifest lists the bucket "<repository id>@<branch>" and keeps only objects with a hash.
 * The two change methods diff that manifest against a recursive local listing, PullAsync downloads
 * missing or differing files, and PushAsync uploads local files that differ. The static
 * ForcePullAsync and SyncAsync write every file from a zip package or a bucket without comparing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Almeto.Cloud.Storage;

using Carbon.Packaging;
using Carbon.Storage;

using Zio;

namespace Almeto.Transporter.Services
{
    using Carbon.Data;

    using Zio.FileSystems;

    public sealed class SynchronizationService
    {
        /// <summary>
        /// Host used only by ForcePullAsync to download the package zip.
        /// </summary>
        private const string baseUrl = "https://storage.cloud.example";

        private readonly StorageClient storageClient;

        public SynchronizationService(StorageClient storageClient)
        {
            this.storageClient = storageClient;
        }

        /// <summary>
        /// This method and GetLocalChangesAsync differ only in the order given to
        /// ChangeSet.Compare: here local then remote, there remote then local.
        /// </summary>
        public async Task<ChangeSet> GetRemoteChangesAsync(Repository repository)
        {
            var localFiles    = repository.FileSystem.List(recurse: true);
            var remoteFiles   = await GetRemoteManifestAsync(repository).ConfigureAwait(false);

            var changes = ChangeSet.Compare(localFiles, remoteFiles);

            return changes;
        }

        public async Task<ChangeSet> GetLocalChangesAsync(Repository repository)
        {
            var localFiles = repository.FileSystem.List(recurse: true);

            var remoteFiles = await GetRemoteManifestAsync(repository).ConfigureAwait(false);

            var changes = ChangeSet.Compare(remoteFiles, localFiles);

            return changes;
        }

        /// <summary>
        /// Builds ObjectInfo records from the bucket listing: objects without a blob hash are
        /// dropped, a missing author becomes 0, and every record is tagged SelectAll.
        /// </summary>
        public async Task<IReadOnlyList<ObjectInfo>> GetRemoteManifestAsync(Repository repository)
        {
            var bucketName = $"{repository.Id}@{repository.Head.Name}";

            var objects = await storageClient.ListBucketAsync(new ListBucketRequest(bucketName)).ConfigureAwait(false);

            // Capacity is the full listing length, an upper bound because hashless objects are
            // dropped.
            var list = new List<ObjectInfo>(objects.Length);

            foreach (var info in objects)
            {
                if (info.Blob?.Hash != null)
                {
                    var result = new ObjectInfo(info.Key, info.Blob.Hash, info.Blob.Size, info.Author?.Id ?? 0, DataOperation.SelectAll);

                    list.Add(result);
                }
            }

            return list;
        }
        

        /// <summary>
        /// Downloads each remote object whose local copy is missing or differs in size or hash;
        /// local files with no remote object are left alone.
        /// </summary>
        public async Task PullAsync(Repository repository)
        {
            if (repository == null)
            {
                throw new ArgumentNullException(nameof(repository));
            }

            var remoteFiles = await GetRemoteManifestAsync(repository);

            foreach (var remoteEntry in remoteFiles)
            {
                // Keys carry no leading slash, so one is added, e.g. key "docs/a.txt" becomes
                // "/docs/a.txt" with directory "/docs".
                var path = new UPath("/" + remoteEntry.Key);

                var directory = path.GetDirectory();

                // The root always exists, so only deeper directories are created.
                if (directory != UPath.Root)
                {
                    if (!repository.FileSystem.DirectoryExists(directory))
                    {
                        repository.FileSystem.CreateDirectory(directory);
                    }
                }

                // Short-circuiting means AreSame, which hashes the whole local file, runs only for
                // files that exist.
                if (!repository.FileSystem.FileExists(path) || !AreSame(repository.FileSystem.GetFileEntry(path), remoteEntry))
                {
                    // The local file is opened for writing before the remote blob is fetched, so a
                    // failure while fetching or copying leaves it incomplete.
                    using (var localStream = repository.FileSystem.CreateFile(path))

                    using (var remoteBlob = await GetRemoteBlobAsync(repository, remoteEntry.Key).ConfigureAwait(false))

                    using (var remoteStream = await remoteBlob.OpenAsync().ConfigureAwait(false))
                    {
                        await remoteStream.CopyToAsync(localStream).ConfigureAwait(false);
                    }
                }
            }

            return;
        }

        /// <summary>
        /// Uploads every local file whose size or hash differs from the remote manifest, including
        /// files missing remotely; remote objects with no local file are not deleted.
        /// </summary>
        public async Task PushAsync(Repository repository)
        {
            if (repository == null)
            {
                throw new ArgumentNullException(nameof(repository));
            }

            // Same "<id>@<branch>" format as GetRemoteManifestAsync and
            // FileChangeProcessor.GetBucketName.
            var bucketName = repository.Id.ToString() + '@' + repository.Head.Name;

            var localFiles  = repository.FileSystem.List(recurse: true);
            var remoteFiles = await GetRemoteManifestAsync(repository).ConfigureAwait(false);

            foreach (var localEntry in localFiles)
            {
                // This is a linear lookup for each local file, so the work grows with local count
                // times remote count.
                var remoteEntry = remoteFiles.FirstOrDefault(r => r.Key == localEntry.Key);

                // A file not on the remote side gives a default entry without a hash, which
                // AreSame counts as a difference.
                if (!AreSame(remoteEntry, localEntry))
                {
                    var path = new UPath("/" + localEntry.Key);

                    var directory = path.GetDirectory();

                    if (directory != UPath.Root)
                    {
                        if (!repository.FileSystem.DirectoryExists(directory))
                        {
                            repository.FileSystem.CreateDirectory(directory);
                        }
                    }

                    // The key is turned back into a rooted path to open the file for reading.
                    var file = repository.FileSystem.GetFileEntry(path);

                    using (var localStream = file.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        var properties = new BlobProperties
                        {
                            ContentType = FileHelper.GetMime(localEntry.Key)
                        };

                        // Each upload is awaited before the next, so files go up one at a time and
                        // an exception stops the remaining uploads.
                        await storageClient.PutObjectAsync(new PutObjectRequest(bucketName, localEntry.Key, localStream, properties)).ConfigureAwait(false);
                    }
                }
            }

        }

        /// <summary>
        /// Downloads the branch's package zip with the cache off and writes every entry to "/" plus
        /// its key, creating directories as needed. No manifest is consulted, and local files
        /// absent from the package are left in place.
        /// </summary>
        public static async Task ForcePullAsync(IFileSystem fileSystem, long repositoryId, string branchName)
        {
            if (fileSystem == null)
            {
                throw new ArgumentNullException(nameof(fileSystem));
            }

            if (branchName == null)
            {
                throw new ArgumentNullException(nameof(branchName));
            }

            // e.g. repository 42 on branch "main" fetches "<base URL>/42@main/package.zip".
            var package = await ZipPackage.DownloadAsync(new Uri(baseUrl + $"/{repositoryId}@{branchName}/package.zip"), useCache: false).ConfigureAwait(false);

            foreach (var blob in package)
            {
                var path = new UPath("/" + blob.Key);

                var directory = path.GetDirectory();

                if (directory != UPath.Root)
                {
                    if (!fileSystem.DirectoryExists(directory))
                    {
                        fileSystem.CreateDirectory(directory);
                    }
                }

                using (var localStream = fileSystem.CreateFile(path))
                using (var source = await blob.OpenAsync().ConfigureAwait(false))
                {
                    await source.CopyToAsync(localStream).ConfigureAwait(false);
                }
            }
            
        }

        /// <summary>
        /// Copies every blob in the container whose key contains a dot to "/" plus its key in the
        /// file system; a failure while creating a file is rethrown with the key in the message.
        /// </summary>
        public static async Task SyncAsync(IFileSystem fileSystem, IBucket container)
        {
            if (fileSystem == null)
            {
                throw new ArgumentNullException(nameof(fileSystem));
            }

            if (container == null)
            {
                throw new ArgumentNullException(nameof(container));
            }

            var blobs = await container.ListAsync().ConfigureAwait(false);
                      
            foreach (var blob in blobs)
            {
                using (var source = await container.GetAsync(blob.Key).ConfigureAwait(false))
                using (var input = await source.OpenAsync().ConfigureAwait(false))
                {
                    // Keys without a dot are taken as not being file names and skipped; this check
                    // runs after the blob has been fetched and opened.
                    if (blob.Key.IndexOf('.') == -1)
                    {
                        continue;  // not file name
                    }

                    var dest = new UPath("/" + blob.Key);

                    try
                    {
                        var directory = dest.GetDirectory();

                        if (directory != UPath.Root)
                        {
                            if (!fileSystem.DirectoryExists(directory))
                            {
                                fileSystem.CreateDirectory(directory);
                            }
                        }

                        using (var localStream = fileSystem.CreateFile(dest))
                        {
                            await input.CopyToAsync(localStream).ConfigureAwait(false);
                        }

                    }
                    catch (Exception x)
                    {
                        // The original exception is kept as the inner exception.
                        throw new Exception("Error creating:" + blob.Key, x);
                    }
                }
            }
        }

        // Private

        private async Task<IBlob> GetRemoteBlobAsync(Repository repository, string key)
        {
            var bucketName = $"{repository.Id}@{repository.Head.Name}";

            return await storageClient.GetObjectAsync(new GetObjectRequest(bucketName, key)).ConfigureAwait(false);
        }

        /// <summary>
        /// Two entries match only when both have a hash, their sizes agree and the hash bytes are
        /// equal; a missing hash on either side counts as a difference and forces a transfer.
        /// </summary>
        private static bool AreSame(ObjectInfo remoteEntry, ObjectInfo localEntry)
        {
            if (remoteEntry.Hash == null || localEntry.Hash == null)
            {
                return false;
            }
            if (remoteEntry.Size != localEntry.Size)
            {
                return false;
            }
            return remoteEntry.Hash.SequenceEqual(localEntry.Hash);
        }

        /// <summary>
        /// Existence and length are checked first, so the local file is hashed only when the sizes
        /// already agree; a remote entry without a hash counts as different.
        /// </summary>
        private static bool AreSame(FileEntry localFile, ObjectInfo remoteEntry)
        {
            if (!localFile.Exists)
            {
                return false;
            }

            if (localFile.Length != remoteEntry.Size)
            {
                return false;
            }

            if (remoteEntry.Hash == null)
            {
                return false;
            }

            using (var localStream = localFile.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The match holds only if FileHelper.CalculateHash produces the same kind of hash
                // the storage reports for the blob.
                return FileHelper.CalculateHash(localStream).SequenceEqual(remoteEntry.Hash);
            }
        }

    }
}
