/*
 * Keeps the in-memory list of repositories being synced, each mounted as a sub file system of the
 * working directory. TryAdd and Remove match repositories by id, so each id is held at most once.
 * The list is a plain List<T> with no locking, so changes from several threads need outside
 * coordination.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Almeto.Cloud.Storage;

using Zio;
using Zio.FileSystems;

namespace Almeto.Transporter.Services
{
    public class RepositoryManager
    {
        private readonly IFileSystem workingDirectory;
        private readonly string workingDirectoryPath;

        private readonly List<Repository> repositories = new List<Repository>();

        public RepositoryManager(IFileSystem workingDirectory, string workingDirectoryPath)
        {
            this.workingDirectory = workingDirectory ?? throw new ArgumentNullException(nameof(workingDirectory));
            // Trailing slashes are trimmed so that appending a path that starts with "/" gives a
            // single separator.
            this.workingDirectoryPath = workingDirectoryPath.TrimEnd('/');
        }

        public IReadOnlyList<Repository> Repositories => repositories;

        /// <summary>
        /// Linear search; returns null when no repository has the id.
        /// </summary>
        public Repository Find(long id)
        {
            foreach (var repository in repositories)
            {
                if (repository.Id == id)
                {
                    return repository;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns false and changes nothing when a repository with the same id is already listed.
        /// </summary>
        public bool TryAdd(RepositoryDetails repository)
        {
            if (repositories.Any(a => a.Id == repository.Id))
            {
                return false;
            }

            // Normalizes to exactly one leading slash, e.g. "projects/site/" becomes
            // "/projects/site", so absolutePath becomes "<working directory>/projects/site".
            var path = "/" + repository.Path.Trim('/');

            var absolutePath = workingDirectoryPath + path;

            // Repositories are store in a subdirectory
            var fs = workingDirectory.GetOrCreateSubFileSystem(path);

            // The repository receives the sub file system, so its own paths are relative to its
            // folder.
            repositories.Add(new Repository(repository, fs, absolutePath));

            return true;
        }

        /// <summary>
        /// Matches by id rather than by reference and only drops the in-memory entry; no files are
        /// touched.
        /// </summary>
        public bool Remove(RepositoryDetails repository)
        {
            var item = repositories.FirstOrDefault(r => r.Id == repository.Id);

            if (item == null)
            {
                return false;
            }

            repositories.Remove(item);

            return true;
        }

    }
}
