/*
 * Tests of the git-backed Repository through LibGit2Sharp, each run in its own temporary folder
 * with repositories at {folder}/repo. They cover initialization and scanning, picking the head
 * branch, staging, committing, change tracking, and push and pull between two clones of one bare
 * remote.
 */
using System;
using System.IO;
using System.Linq;
using Almeto.Transporter;
using LibGit2Sharp;
using Xunit;
using Zio;
using Repository = Almeto.Transporter.Repository;

namespace Transporter.Tests
{
    public class RepositoryTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("repository").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Writes each named file with its own name as content, then initializes git and sets a
        /// local commit identity. The first Initialize must return true.
        /// </summary>
        private Repository Initialized(string folder, params string[] files)
        {
            var repository = TestCloud.NewRepository(Path.Combine(dir, folder), 1);

            foreach (var file in files)
                repository.FileSystem.WriteAllText("/" + file, file);

            Assert.True(repository.Initialize());
            SetUser(repository);
            return repository;
        }

        /// <summary>
        /// Commits need a user name and email, and setting them at local level keeps the machine's
        /// global git config untouched.
        /// </summary>
        private static void SetUser(Repository repository)
        {
            repository.Native.Config.Set("user.name", "Tester", ConfigurationLevel.Local);
            repository.Native.Config.Set("user.email", "tester@example.test", ConfigurationLevel.Local);
        }

        [Fact]
        public void InitializeIgnoresAndScansAndCheckFindsNewFiles()
        {
            var repository = Initialized("a", "a.txt");

            // A second Initialize returns false, and the first one wrote a .gitignore holding only
            // ".DS_Store".
            Assert.False(repository.Initialize());
            Assert.Equal(".DS_Store\n", File.ReadAllText(Path.Combine(dir, "a/repo/.gitignore")));
            Assert.Equal(RepositoryObjectStatus.New, repository.Objects["a.txt"].Status);
            // Files inside .git are never tracked as repository objects.
            Assert.DoesNotContain(repository.Objects, o => o.Key.StartsWith(".git/"));

            repository.FileSystem.CreateDirectory("/sub");
            repository.FileSystem.WriteAllText("/sub/b.txt", "b");
            // Check rescans the file system, so a file added later in a new subfolder shows up as
            // New.
            repository.Check();

            Assert.Equal(RepositoryObjectStatus.New, repository.Objects["sub/b.txt"].Status);
        }

        [Fact]
        public void HeadFallsBackToTheFirstBranchWhenNoneMatchesGit()
        {
            // Only "main" is configured, but git initializes with "master"; since no configured
            // branch matches, Head falls back to the first configured one.
            var repository = TestCloud.NewRepository(Path.Combine(dir, "a"), 1, "main");
            repository.Initialize();

            Assert.Equal("master", repository.Native.Head.FriendlyName);
            Assert.Equal("main", repository.Head.Name);
        }

        [Fact]
        public void StageCommitAndChanges()
        {
            var repository = Initialized("a", "a.txt", "b.txt");

            // Stage reports missing paths in InvalidPaths instead of failing, and only existing
            // files are staged.
            var staged = repository.Stage("a.txt", "missing.txt");

            Assert.Equal(new[] { "missing.txt" }, staged.InvalidPaths);
            Assert.True(staged.Objects.Single().IsStaged);
            Assert.Equal(new[] { "a.txt" }, repository.Objects.Staged.Select(o => o.Key));
            // Changes include the .gitignore that Initialize wrote, along with both unstaged and
            // staged files.
            Assert.Equal(new[] { ".gitignore", "a.txt", "b.txt" }, repository.Changes.Select(o => o.Key).OrderBy(k => k));

            repository.Commit("first");

            // After the commit a.txt is Unaltered and gets a git object hash, while unstaged files
            // remain in Changes.
            Assert.Equal(RepositoryObjectStatus.Unaltered, repository.Objects["a.txt"].Status);
            Assert.NotNull(repository.Objects["a.txt"].GitHash);
            Assert.Equal(new[] { ".gitignore", "b.txt" }, repository.Changes.Select(o => o.Key).OrderBy(k => k));

            repository.FileSystem.WriteAllText("/a.txt", "changed");

            // Editing a committed file makes it Modified in Changes without calling Check first.
            Assert.Equal(RepositoryObjectStatus.Modified, repository.Changes.Single(o => o.Key == "a.txt").Status);
        }

        [Fact]
        public void PushAndPullThroughABareRemote()
        {
            var remote = Path.Combine(dir, "remote.git");
            LibGit2Sharp.Repository.Init(remote, true);

            var first = Initialized("a", "a.txt");
            first.Stage("a.txt");
            first.Commit("first");
            first.Native.Network.Remotes.Add("origin", remote);
            // The upstream is set to the same branch name on origin, so Push and Pull know where
            // to go.
            first.Native.Branches.Update(first.Native.Head, b => b.Remote = "origin", b => b.UpstreamBranch = first.Native.Head.CanonicalName);
            first.Push();

            LibGit2Sharp.Repository.Clone(remote, Path.Combine(dir, "b/repo"));
            // The clone already sits at b/repo, so NewRepository picks up the existing git data
            // instead of starting empty.
            var second = TestCloud.NewRepository(Path.Combine(dir, "b"), 1);
            // The clone does not go through Initialized, so it needs its own identity before
            // committing.
            SetUser(second);
            Assert.Equal("a.txt", second.FileSystem.ReadAllText("/a.txt"));

            second.FileSystem.WriteAllText("/b.txt", "b");
            second.Stage("b.txt");
            second.Commit("second");
            second.Push();

            // The first repository has no commits of its own since the push, so pulling the
            // second's commit is a fast-forward.
            var result = first.Pull();

            Assert.Equal(MergeStatus.FastForward, result.Status);
            Assert.Equal("b", first.FileSystem.ReadAllText("/b.txt"));
        }
    }
}
