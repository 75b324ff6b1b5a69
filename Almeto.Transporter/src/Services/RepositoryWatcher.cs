/*
 * Turns file system events in one repository into queued uploads and deletes. The watcher covers
 * the repository root, and Start wires the Changed and Deleted events to handlers. Each handler
 * wraps the event in a FileChange against the repository's head and passes it to the
 * FileChangeProcessor. Dispose releases the watcher.
 */
using System;

using Almeto.Transporter.Models;

using Carbon.Data;

using Zio;

namespace Almeto.Transporter.Services
{
    using Zio.FileSystems;

    public sealed class RepositoryWatcher : IDisposable
    {
        private readonly IFileSystemWatcher     watcher;
        private readonly Repository             repository;
        private readonly FileChangeProcessor    processor;

        public RepositoryWatcher(Repository repository, FileChangeProcessor processor)
        {
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
            this.processor  = processor ?? throw new ArgumentNullException(nameof(processor));

            // The watcher is created here but raises nothing until Start enables it.
            watcher = repository.FileSystem.Watch(UPath.Root);
        }

        /// <summary>
        /// Handlers are attached before events are enabled, so no event arrives without a handler.
        /// Calling Start twice would attach each handler twice and enqueue every change twice.
        /// </summary>
        public void Start()
        {
            watcher.Changed += Watcher_Changed;
            watcher.Deleted += Watcher_Deleted;

            // Subdirectories are included so changes anywhere below the repository root are seen.
            watcher.IncludeSubdirectories = true;
            watcher.EnableRaisingEvents = true;
        }

        private void Watcher_Deleted(object sender, FileChangedEventArgs e)
        {
            Console.WriteLine(e.ChangeType + " : " + e.FullPath);

            // Only events of type Deleted are enqueued, as Delete operations.
            if (e.ChangeType == WatcherChangeTypes.Deleted)
            {
                processor.Enqueue(new FileChange(repository, repository.Head, e.FullPath, DataOperation.Delete));
            }
        }

        private void Watcher_Changed(object sender, FileChangedEventArgs e)
        {
            Console.WriteLine(e.ChangeType + " : " + e.FullPath);

            // Changed events become Update operations; Created and Renamed events are not
            // subscribed here.
            if (e.ChangeType == WatcherChangeTypes.Changed)
            {
                processor.Enqueue(new FileChange(repository, repository.Head, e.FullPath, DataOperation.Update));
            }
        }

        /// <summary>
        /// Only the watcher is released; the processor keeps running.
        /// </summary>
        public void Dispose()
        {
            watcher?.Dispose();
        }

    }
}
