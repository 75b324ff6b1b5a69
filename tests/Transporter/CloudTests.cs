/*
 * Integration tests that run the sync client against the local cloud server from TestCloud. They
 * cover client registration and mailed-code sign-in, the queued FileChangeProcessor and the
 * RepositoryWatcher that feeds it, and SynchronizationService's compare, push, pull and static
 * sync calls. Remote files are seeded and checked straight on disk under
 * TestCloud.Data/buckets/{bucket}/{key}. The bucket name pairs the repository id with a branch, as
 * in "11@master". Each test works in its own temporary directory.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Almeto.Cloud.Security;
using Almeto.Cloud.Storage;
using Almeto.Transporter;
using Almeto.Transporter.Models;
using Almeto.Transporter.Services;
using Carbon.Data;
using Carbon.Logging;
using Carbon.Storage;
using Xunit;
using Zio;
using Zio.FileSystems;

namespace Transporter.Tests
{
    /// <summary>
    /// xUnit never runs tests of one collection in parallel with each other, and TestCloud's server
    /// prints its mail to the console.
    /// </summary>
    [Collection("Console")]
    public class CloudTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder, and
        /// Dispose deletes it recursively.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("sync").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        [Fact]
        public async Task CreateRegistersANewClient()
        {
            // Touching Server runs TestCloud's static initializer, so the server is listening and
            // ALMETO_CLOUD is set before the first client call.
            Assert.NotNull(TestCloud.Server);

            var first = await Client.CreateAsync("Tests");
            var second = await Client.CreateAsync("Tests");

            // Each call registers a separate client, so the two ids must differ, and neither may
            // be the default.
            Assert.NotEqual(default, first.Id);
            Assert.NotEqual(first.Id, second.Id);
            Assert.Equal("Tests", first.UserAgent);
        }

        [Fact]
        public async Task AuthorizationTakesTheMailedCodeOnce()
        {
            Assert.NotNull(TestCloud.Server);
            var client = await Client.CreateAsync("Tests");
            var authorization = new AuthorizationService(client.Id);

            // Assert.ThrowsAsync checks the exact type, so authorizing before any code has been
            // sent must fail with a plain Exception, not an HttpRequestException.
            await Assert.ThrowsAsync<Exception>(() => authorization.AuthorizeAsync("123456"));
            await authorization.SendAuthorizationCodeAsync("someone@example.test");
            var code = TestCloud.MailedCode("someone@example.test");

            // The wrong code is chosen so that it can never equal the mailed one: if the real code
            // is "000000" the test sends "000001", otherwise it sends "000000".
            await Assert.ThrowsAsync<HttpRequestException>(() => authorization.AuthorizeAsync(code == "000000" ? "000001" : "000000"));
            var token = Assert.IsType<RefreshToken>(await authorization.AuthorizeAsync(code));
            // A code is accepted only once, so the same correct code is refused the second time.
            await Assert.ThrowsAsync<HttpRequestException>(() => authorization.AuthorizeAsync(code));

            // The issued token must be good enough to list a bucket, and "1@master" is empty here.
            var storage = new TransporterClient("cloud.example", client.Id, token).Storage;
            Assert.Empty(await storage.ListBucketAsync(new ListBucketRequest("1@master")));

            // A refresh token the server never issued must get a 401 status, not just some
            // failure.
            var stranger = new TransporterClient("cloud.example", client.Id, new RefreshToken("not-issued")).Storage;
            var refused = await Assert.ThrowsAsync<HttpRequestException>(() => stranger.ListBucketAsync(new ListBucketRequest("1@master")));
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, refused.StatusCode);
        }

        [Fact]
        public async Task ProcessorUploadsUpdatesAndSendsDeletes()
        {
            var processor = new FileChangeProcessor(await TestCloud.StorageAsync(), NullLogger.Instance);
            // OnSynced pushes each finished object into this collection, so the test can block
            // with a timeout until the background loop reports.
            var synced = new BlockingCollection<RepositoryObject>();
            processor.OnSynced = synced.Add;
            // The processing loop runs until Stop; it is awaited at the end so that it finishes
            // before Dispose deletes the folder.
            var run = processor.RunAsync();
            // Id 11 with the default head "master" makes the remote bucket "11@master".
            var repository = TestCloud.NewRepository(dir, 11);
            repository.FileSystem.WriteAllText("/a.txt", "hello");

            // Enqueue returns the repository object at once, still Pending, and the loop later
            // reports that same instance as synced.
            var pending = processor.Enqueue(new FileChange(repository, repository.Head, "/a.txt", DataOperation.Update));
            Assert.Equal(SyncStatus.Pending, pending.SyncStatus);
            Assert.True(synced.TryTake(out var uploaded, 10000));

            Assert.Same(pending, uploaded);
            Assert.Equal(SyncStatus.Synced, uploaded.SyncStatus);
            // The stored hash is the SHA-256 of the file content, worked out here from the same
            // five bytes.
            Assert.Equal(FileHelper.CalculateHash(new MemoryStream("hello"u8.ToArray())), uploaded.Hash);
            Assert.Equal("hello", File.ReadAllText(TestCloud.Bucket("11@master", "a.txt")));

            // The file is deleted on disk before the Delete change is queued, so the processor
            // sees a real removal.
            repository.FileSystem.DeleteFile("/a.txt");
            processor.Enqueue(new FileChange(repository, repository.Head, "/a.txt", DataOperation.Delete));
            Assert.True(synced.TryTake(out var deleted, 10000));

            Assert.NotNull(deleted.Deleted);
            Assert.False(File.Exists(TestCloud.Bucket("11@master", "a.txt")));
            // Stop ends RunAsync; awaiting it surfaces any exception the loop threw.
            processor.Stop();
            await run;
        }

        [Fact]
        public void ProcessorSkipsIgnoredFiles()
        {
            // RunAsync is never started and the token is never used, so only Enqueue itself
            // decides the status.
            var processor = new FileChangeProcessor(new StorageClient("storage.cloud.example", new RefreshToken("unused")), NullLogger.Instance);
            var repository = TestCloud.NewRepository(dir, 12);
            repository.Initialize();
            // The pattern is added after Initialize, so the repository already exists to take the
            // ignore rule.
            repository.Ignore("*.log");
            repository.FileSystem.WriteAllText("/debug.log", "x");

            var entry = processor.Enqueue(new FileChange(repository, repository.Head, "/debug.log", DataOperation.Update));

            Assert.Equal(SyncStatus.Skipped, entry.SyncStatus);
        }

        [Fact]
        public void WatcherQueuesAChangedFile()
        {
            // Without a running processor loop, a change the watcher queues stays Pending and
            // never moves on.
            var processor = new FileChangeProcessor(new StorageClient("storage.cloud.example", new RefreshToken("unused")), NullLogger.Instance);
            var repository = TestCloud.NewRepository(dir, 13);
            repository.FileSystem.WriteAllText("/a.txt", "a");

            // The watcher is disposed before the final assertion, so it stops watching the folder
            // that Dispose removes.
            using (var watcher = new RepositoryWatcher(repository, processor))
            {
                watcher.Start();
                repository.FileSystem.AppendAllText("/a.txt", "b");

                var clock = Stopwatch.StartNew();
                // Polls every 20 ms for up to 10 s, since file-system events arrive late.
                // Objects["a.txt"] can be null until the watcher has seen the file, which is why
                // ?. is used.
                while (repository.Objects["a.txt"]?.SyncStatus != SyncStatus.Pending && clock.ElapsedMilliseconds < 10000)
                    Thread.Sleep(20);
            }

            Assert.Equal(SyncStatus.Pending, repository.Objects["a.txt"]?.SyncStatus);
        }

        [Fact]
        public async Task ServiceComparesLocalAndRemote()
        {
            // The two results mirror each other: local changes report local-only files as Added
            // and remote-only files as Deleted, and remote changes report the reverse.
            var service = new SynchronizationService(await TestCloud.StorageAsync());
            var repository = TestCloud.NewRepository(dir, 21);
            repository.FileSystem.WriteAllText("/local.txt", "l");
            repository.FileSystem.WriteAllText("/both.txt", "local");
            TestCloud.Seed("21@master", "both.txt", "remote");
            TestCloud.Seed("21@master", "remote.txt", "r");

            var local = await service.GetLocalChangesAsync(repository);
            var remote = await service.GetRemoteChangesAsync(repository);

            Assert.Equal(new[] { "local.txt" }, local.Added.Select(i => i.Key));
            Assert.Equal(new[] { "remote.txt" }, local.Deleted.Select(i => i.Key));
            Assert.Equal(new[] { "both.txt" }, local.Modified.Select(i => i.Key));
            Assert.Equal(new[] { "remote.txt" }, remote.Added.Select(i => i.Key));
            Assert.Equal(new[] { "local.txt" }, remote.Deleted.Select(i => i.Key));
            // Each Modified entry carries the size of the side being reported: "local" is 5 bytes,
            // and the seeded "remote" is 6 bytes.
            Assert.Equal(5, local.Modified.Single().Size);
            Assert.Equal(6, remote.Modified.Single().Size);
        }

        [Fact]
        public async Task PushUploadsChangedFiles()
        {
            var service = new SynchronizationService(await TestCloud.StorageAsync());
            var repository = TestCloud.NewRepository(dir, 22);
            repository.FileSystem.CreateDirectory("/sub");
            repository.FileSystem.WriteAllText("/sub/a.txt", "a");
            repository.FileSystem.WriteAllText("/b.txt", "new");
            TestCloud.Seed("22@master", "b.txt", "old");

            // Push creates the nested key "sub/a.txt" with a forward slash and overwrites the
            // older remote b.txt.
            await service.PushAsync(repository);

            Assert.Equal("a", File.ReadAllText(TestCloud.Bucket("22@master", "sub/a.txt")));
            Assert.Equal("new", File.ReadAllText(TestCloud.Bucket("22@master", "b.txt")));
            // After the push no difference may remain, so the count of added, deleted and modified
            // files together is zero.
            Assert.Equal(0, (await service.GetLocalChangesAsync(repository)).Count);
        }

        [Fact]
        public async Task PullDownloadsMissingAndChangedFiles()
        {
            var service = new SynchronizationService(await TestCloud.StorageAsync());
            var repository = TestCloud.NewRepository(dir, 23);
            repository.FileSystem.WriteAllText("/b.txt", "old");
            repository.FileSystem.WriteAllText("/keep.txt", "k");
            TestCloud.Seed("23@master", "sub/a.txt", "a");
            TestCloud.Seed("23@master", "b.txt", "new");

            // Pull fetches the missing and the changed files but keeps keep.txt, which exists only
            // locally.
            await service.PullAsync(repository);

            Assert.Equal("a", repository.FileSystem.ReadAllText("/sub/a.txt"));
            Assert.Equal("new", repository.FileSystem.ReadAllText("/b.txt"));
            Assert.Equal("k", repository.FileSystem.ReadAllText("/keep.txt"));
        }

        [Fact]
        public async Task ForcePullOverwritesFromThePackage()
        {
            Assert.NotNull(TestCloud.Server);
            TestCloud.Seed("24@dev", "sub/a.txt", "a");
            TestCloud.Seed("24@dev", "b.txt", "new");
            var fs = new MemoryFileSystem();
            fs.WriteAllText("/b.txt", "old");

            // The static call needs no repository: id 24 and branch "dev" choose bucket "24@dev",
            // and its files overwrite any file system, here an in-memory one.
            await SynchronizationService.ForcePullAsync(fs, 24, "dev");

            Assert.Equal("a", fs.ReadAllText("/sub/a.txt"));
            Assert.Equal("new", fs.ReadAllText("/b.txt"));
        }

        [Fact]
        public async Task SyncCopiesFilesOfABucket()
        {
            var folder = Path.Combine(dir, "bucket");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "sub/a.txt"), "a");
            // A name without an extension, such as LICENSE, is left out of the copy.
            File.WriteAllText(Path.Combine(folder, "LICENSE"), "no dot");
            var fs = new MemoryFileSystem();

            await SynchronizationService.SyncAsync(fs, new LocalBucket(folder));

            Assert.Equal("a", fs.ReadAllText("/sub/a.txt"));
            Assert.False(fs.FileExists("/LICENSE"));
        }

        [Fact]
        public async Task SynchronizeDownloadsTheBranchPackage()
        {
            Assert.NotNull(TestCloud.Server);
            TestCloud.Seed("25@master", "views/splash.tpl", "splash");
            TestCloud.Seed("25@master", "shell.tpl", "shell");
            var fs = new MemoryFileSystem();

            // Only a host and an id are passed; the files come from the master bucket "25@master",
            // and nested keys become nested paths.
            await SynchronizationHelper.SynchronizeAsync("storage.cloud.example", fs, 25);

            Assert.Equal("splash", fs.ReadAllText("/views/splash.tpl"));
            Assert.Equal("shell", fs.ReadAllText("/shell.tpl"));
        }
    }
}
