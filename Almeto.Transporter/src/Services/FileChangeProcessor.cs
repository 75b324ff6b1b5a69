/*
 * Queues file changes and applies them to remote storage one at a time. Enqueue refreshes the
 * repository's object entry, drops ignored or skippable changes, marks the rest Pending and writes
 * them to an unbounded channel. RunAsync is the single consumer loop: it reads each change, calls
 * ProcessAsync to upload or delete, and reports the resulting entry through OnSynced. Stop cancels
 * the token, which ends the loop at its next read.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

using Almeto.Cloud.Storage;
using Almeto.Transporter.Models;

using Carbon.Data;
using Carbon.Logging;
using Carbon.Storage;

using Zio;
using Zio.FileSystems;

namespace Almeto.Transporter.Services
{
    public class FileChangeProcessor
    {
        private readonly StorageClient              storage;
        private readonly ILogger                    log;
        /// <summary>
        /// Only Stop cancels this; RunAsync checks it between changes and passes it to the channel
        /// read.
        /// </summary>
        private readonly CancellationTokenSource    cts;
        private readonly Channel<FileChange>        channel;

        public FileChangeProcessor(StorageClient storage, ILogger log)
        {
            cts     = new CancellationTokenSource();
            // Many watchers may write but only RunAsync reads, matching the SingleReader and
            // SingleWriter options; being unbounded, the channel never rejects a write for lack of
            // space.
            channel = Channel.CreateUnbounded<FileChange>(new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false
            });

            this.storage = storage ?? throw new ArgumentNullException(nameof(storage));
            this.log     = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// Invoked from the RunAsync loop for each change that yields an entry; changes that return
        /// null raise nothing.
        /// </summary>
        public Action<RepositoryObject> OnSynced { get; set; }

        /// <summary>
        /// Returns the entry at once so the caller can show its state; the upload or delete itself
        /// happens later in RunAsync.
        /// </summary>
        public RepositoryObject Enqueue(FileChange change)
        {
            if (change == null)
            {
                throw new ArgumentNullException(nameof(change));
            }

            // The log label is "<repository id>@<branch name>" plus the path, e.g. repository 42,
            // branch "main", path "/docs/a.txt" gives "42@main/docs/a.txt".
            var logPath = GetBucketName(change) + change.Path.ToString();

            // Entries are keyed by the path without its leading slash, the same key ProcessAsync
            // uses.
            var entry = change.Repository.Objects.GetOrAdd(change.Path.ToRelative().ToString());

            // Clearing Synced marks the entry as not yet confirmed for this change.
            entry.Synced = null;

            // A failed refresh is only logged, so the change still goes through the ignore and
            // skip checks.
            try
            {
                entry.Refresh();
            }
            catch (Exception ex)
            {
                log.Error("Could not refresh " + logPath + " - " + ex.Message);
            }

            // Ignored entries are marked Skipped and never queued.
            if (entry.Status == RepositoryObjectStatus.Ignored)
            {
                entry.SyncStatus = SyncStatus.Skipped;

                log.Info("Ingored " + logPath);

                return entry;
            }

            // A change rejected by ShouldSkip keeps whatever SyncStatus its entry already had.
            if (ShouldSkip(change))
            {
                log.Info("Skipped " + logPath);
                
                return entry;
            }

            entry.SyncStatus = SyncStatus.Pending;

            // Hands the change to RunAsync; the entry stays Pending until it is processed.
            channel.Writer.TryWrite(change);

            return entry;
        }

        /// <summary>
        /// ReadAsync throws when the token is cancelled, and the catch turns that into a loop exit.
        /// An error while processing one change is logged, and the loop moves on to the next.
        /// </summary>
        public async Task RunAsync()
        {
            while (!cts.IsCancellationRequested)
            {
                FileChange change;

                try
                {
                    change = await channel.Reader.ReadAsync(cts.Token).ConfigureAwait(false);
                }
                catch
                {
                    break;
                }

                // e.g. an update in repository 42 on "main" at "/docs/a.txt" logs as "UPDATE
                // /42@main/docs/a.txt".
                var logPath = change.Type.ToString().ToUpper() + " /" + GetBucketName(change) + change.Path.ToString();

                try
                {
                    var entry = await ProcessAsync(change).ConfigureAwait(false);

                    if (entry != null)
                    {
                        OnSynced?.Invoke(entry);
                    }

                    // When ProcessAsync returns null, the message and id parts of the log line are
                    // empty.
                    log.Info("Processed " + logPath + " - " + entry?.Message + " - " + entry?.Id);
                }
                catch (Exception exception)
                {
                    log.Error("Error processing " + logPath + " : " + exception.Message);
                }
            }
        }

        public void Stop()
        {
            cts.Cancel();
        }

        /// <summary>
        /// Virtual so a subclass can change the filter; by default only SelectAll and None are
        /// skipped, so Insert, Update and Delete are queued.
        /// </summary>
        public virtual bool ShouldSkip(FileChange operation)
        {
            if (operation.Type == DataOperation.SelectAll || operation.Type == DataOperation.None)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Pairs repository id and branch, e.g. repository 42 on branch "main" gives "42@main";
        /// SynchronizationService builds the same format.
        /// </summary>
        public static string GetBucketName(FileChange change)
        {
            return change.Repository.Id + "@" + change.Head.Name;
        }

        /// <summary>
        /// Insert and Update upload the file's current content, and Delete removes the remote
        /// object. Returns null when nothing was done: the file to upload no longer exists, the
        /// deleted file exists again, or the operation type is not handled.
        /// </summary>
        public async Task<RepositoryObject> ProcessAsync(FileChange change)
        {
            var relativePath = change.Path.ToRelative().ToString();

            if (change.Type == DataOperation.Insert || change.Type == DataOperation.Update)
            {
                // The file may have been removed since the change was queued; then nothing is
                // uploaded and null is returned.
                var file = change.Repository
                                    .FileSystem
                                    .TryGetFileSystemEntry(change.Path);

                if (file != null)
                {
                    var properties = new BlobProperties
                    {
                        ContentType = FileHelper.GetMime(change.Path.ToString())
                    };

                    // The file is opened read-only with FileShare.Read, so other readers can still
                    // open it while the upload streams it.
                    using (var stream = change.Repository.FileSystem.OpenFile(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        var request = new PutObjectRequest(GetBucketName(change),
                                                        relativePath,
                                                        stream,
                                                        properties);

                        RepositoryObject entry;

                        // If the upload fails, the entry is still returned, marked Error with the
                        // exception type, message and path, so OnSynced reports the failure too.
                        try
                        {
                            var result = await storage.PutObjectAsync(request).ConfigureAwait(false);

                            // Objects.Update turns the storage result into the repository's entry,
                            // which is then marked Synced with the current UTC time.
                            entry = change.Repository.Objects.Update(result);

                            entry.SyncStatus = SyncStatus.Synced;
                            entry.Synced     = DateTime.UtcNow;
                            entry.Message    = "ok";
                        }
                        catch (Exception x)
                        {
                            log.Error("Exception processing " + relativePath + "|" + x.Message);

                            entry = change.Repository.Objects.GetOrAdd(relativePath);

                            entry.SyncStatus    = SyncStatus.Error;
                            entry.Message       = x.GetType().Name + " " + x.Message   + " / " + relativePath;
                        }

                        return entry;
                    }
                }
            }
            
            else if (change.Type == DataOperation.Delete)
            {
                // Deletes are rare so performing an explicit sync check should be OK

                if (change.Repository.FileSystem.FileExists(change.Path))
                {
                    // A file present locally was recreated after the delete event, so the remote
                    // copy is kept and null is returned.
                    return null;
                }

                // Unlike the upload, this call is outside the try, so a storage failure propagates
                // to RunAsync, which logs it without changing the entry.
                var result = await storage.DeleteObjectAsync(new DeleteObjectRequest(GetBucketName(change),
                                                                                     relativePath)).ConfigureAwait(false);

                RepositoryObject entry;
                
                try
                {
                    entry = change.Repository.Objects.Update(result);
                    
                    entry.SyncStatus = SyncStatus.Synced;
                    entry.Synced     = DateTime.UtcNow;
                    entry.Message    = "ok";
                }
                catch (Exception x)
                {
                    entry = change.Repository.Objects.GetOrAdd(relativePath);

                    entry.SyncStatus = SyncStatus.Error;
                    entry.Message    = x.GetType().Name + " " + x.Message;
                }

                return entry;
            }

            else
            {
                // Any other operation type is only logged, and null is returned.
                log.Info("Unexpected change type:" + change.Type.ToString());
            }

            return null;
        }
    }
}
