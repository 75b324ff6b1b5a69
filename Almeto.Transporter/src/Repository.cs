/*
 * Binds a cloud repository record to a local file system and, when a physical path is given, to a
 * LibGit2Sharp repository. A manifest tracks RepositoryObject entries by relative path. Initialize
 * creates the Git repository, then Check registers each working file in the manifest and refreshes
 * its Git status. Stage, Commit and Changes then update entries in that same manifest. Members
 * that reach Native need it set, which happens only when a .git directory exists at construction
 * or after Initialize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Almeto.Cloud.Storage;
using LibGit2Sharp;
using Zio;

namespace Almeto.Transporter
{
    public class Repository
    {
        private readonly Almeto.Cloud.Storage.RepositoryDetails info;
        private readonly string physicalPath;
        private readonly RepositoryManifest manifest;

        public Repository(Almeto.Cloud.Storage.RepositoryDetails info, IFileSystem fileSystem, string physicalPath = null)
        {
            this.info = info ?? throw new ArgumentNullException(nameof(info));
            this.physicalPath = physicalPath;

            FileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));

            // Native is opened only for an existing .git directory. If opening fails, the message
            // goes to the console and Native stays null, which turns RepositoryObject refreshes
            // into no-ops.
            if (physicalPath != null && IsInitialized)
            {
                try
                {
                    Native = new LibGit2Sharp.Repository(physicalPath);
                }
                catch (Exception x)
                {
                    System.Console.WriteLine("error:" + x.Message);
                }
            }

            manifest = new RepositoryManifest(this);
        }

        public long Id => info.Id;

        public string Name => info.Name;

        public Almeto.Cloud.Iam.ActorDetails[] Collaborators => info.Collaborators;

        public IFileSystem FileSystem { get; }

        public RepositoryManifest Objects => manifest;

        public bool Initialize()
        {
            // Returns false and changes nothing when .git already exists, and returns true after
            // creating it. The .DS_Store pattern is written to .gitignore before Init.
            if (IsInitialized)
                return false;

            if (physicalPath == null)
                throw new Exception("Initialization requires physicalPath to be set");

            Ignore(".DS_Store");

            LibGit2Sharp.Repository.Init(physicalPath);

            // Note that we have to init the library again else we failed to initialize the client
            Native = new LibGit2Sharp.Repository(physicalPath);

            Check();

            return true;
        }

        // The user made changes from outside of the transporter via editor or something
        public void Check()
        {
            // Clearing the cached status forces Changes to query Git again on its next read.
            _status = null;

            foreach (var file in FileSystem.EnumerateFiles(UPath.Root, "*", SearchOption.AllDirectories))
            {
                // GetOrAdd throws on an empty key, so a path whose relative form is empty is
                // skipped.
                if (string.IsNullOrEmpty(file.ToRelative().ToString()))
                    continue;

                if (file.ToString().StartsWith("/.git/"))
                    continue;

                Objects.GetOrAdd(file.ToRelative().ToString());
            }

            // Every manifest entry is refreshed, including ones added before this call, not only
            // the files just enumerated.
            foreach (var o in Objects)
            {
                o.Refresh();
            }
        }

        public void Ignore(params string[] paths)
        {
            foreach (var path in paths)
            {
                // Each pattern is appended as its own line, and an existing entry is not checked
                // for, so repeating a pattern writes it again.
                if (!string.IsNullOrEmpty(path))
                    FileSystem.AppendAllText("/.gitignore", path + "\n", Encoding.UTF8);
            }
        }

        public bool IsInitialized => FileSystem.DirectoryExists("/.git/");

        public LibGit2Sharp.Repository Native { get; private set; }

        public RepositoryDetails Model => info;

        public string Path => info.Path;

        public string[] Permissions => info.Permissions;

        public GitUser User
        {
            get
            {
                // Reads the Git configuration through Native, so an uninitialized repository
                // cannot supply a user.
                var name  = Native.Config.Get<string>("user.name").Value;
                var email = Native.Config.Get<string>("user.email").Value;

                return new GitUser(name, email);
            }
        }

        public LibGit2Sharp.Commit Commit(string message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            GitUser user = User;

            var author = new Signature(user.Name, user.Email, DateTimeOffset.UtcNow);

            // Commits what is currently staged, with the configured user as both author and
            // committer at the current UTC time. Only objects marked as changed are refreshed
            // afterwards.
            var commit = Native.Commit(
                message: message,
                author: author,
                committer: author,
                options: new CommitOptions()
                {
                    PrettifyMessage = true
                }
            );

            foreach (var o in Objects)
            {
                if (o.IsChanged)
                {
                    o.Refresh();
                }
            }

            return commit;
        }        

        public StageChangesResult Stage(params string[] paths)
        {
            // A path is staged only if a fresh status listing, without ignored files, has an entry
            // whose FilePath equals it exactly. Example: Stage("a.txt", "b.txt") with only a.txt
            // modified stages a.txt, returns its refreshed object and reports "b.txt" as invalid.
            if (paths.Length == 0) return new StageChangesResult(Array.Empty<RepositoryObject>(), Array.Empty<string>());

            var status = Native.RetrieveStatus(new StatusOptions
            {
                IncludeIgnored = false
            });

            var invalidPaths = new List<string>();
            var validPaths = new List<string>();

            foreach (var path in paths)
            { 
                var e = status.FirstOrDefault(c => c.FilePath == path);

                if (e == null)
                {
                    invalidPaths.Add(path);
                }
                else
                {
                    validPaths.Add(path);
                }
            }

            if (validPaths.Count > 0)
                Commands.Stage(Native, validPaths);

            // Refresh objects
            var objects = new List<RepositoryObject>();

            foreach (var path in validPaths)
            {
                var obj = this.Objects.GetOrAdd(path);

                obj.Refresh();

                objects.Add(obj);
            }

            return new StageChangesResult(objects, invalidPaths);
        }

        /// <summary>
        /// Cached status and the object list built from it. Check resets the cache.
        /// </summary>
        private LibGit2Sharp.RepositoryStatus _status;

        private List<RepositoryObject> _changes;
        
        public IReadOnlyList<RepositoryObject> Changes
        {
            get
            {
                // The list is rebuilt when nothing is cached or the cached status reports a dirty
                // repository. Otherwise the same list instance is returned. Each entry's status
                // comes from the status listing, not from a per-file query.
                if (_status == null || _status.IsDirty)
                {
                    _changes = new List<RepositoryObject>();

                    _status = Native.RetrieveStatus(new StatusOptions
                    {
                        IncludeIgnored = false
                    });

                    foreach (var change in _status)
                    {
                        if (change.FilePath.StartsWith(".git/"))
                        {
                            continue;
                        }

                        var obj = this.Objects.GetOrAdd(change.FilePath);

                        obj.UpdateGitStatus(change);

                        _changes.Add(obj);
                    }
                }

                return _changes;
            }
        }

        public DateTime Modified => Objects.Modified;

        public MergeResult Pull()
        {
            // Pulls into the current head and signs any merge commit as the configured user.
            // FailOnConflict makes the merge fail rather than leave conflicted files.
            var result = Commands.Pull(
                Native,
                new Signature(User.Name, User.Email, DateTimeOffset.UtcNow),
                new PullOptions
                {
                    MergeOptions = new MergeOptions
                    {
                        FailOnConflict = true,
                    }
                }
            );

            return result;
        }

        public void Push()
        {
            Native.Network.Push(Native.Head);
        }

        public Almeto.Cloud.Iam.ActorDetails Owner => info.Owner;

        public IBranch[] Branches
        {
            get
            {
                return info.Branches;
            }
        }

        /// <summary>
        /// Finds the cloud branch matching the local head name; when Native is missing, no branch
        /// matches or the lookup throws, falls back to the first known branch.
        /// </summary>
        public IBranch Head
        {
            get
            {
                if (Native != null)
                {
                    try
                    {
                        return Branches.FirstOrDefault(b => b.Name == Native.Head.FriendlyName)
                            ?? info.Branches.FirstOrDefault();
                    }
                    catch
                    {
                    }
                }

                return info.Branches.FirstOrDefault();
            }
        }
    }
}
