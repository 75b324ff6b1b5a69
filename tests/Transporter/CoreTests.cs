/*
 * Unit tests for pure helpers with no server. ChangeSet.Compare classifies object lists.
 * FileHelper supplies hashing, hidden and temporary-name checks and MIME lookup, and the List
 * extension scans a Zio file system. RepositoryManager keeps repositories keyed by id.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Almeto.Cloud.Storage;
using Almeto.Transporter;
using Almeto.Transporter.Services;
using Carbon.Data;
using Xunit;
using Zio;
using Zio.FileSystems;

namespace Transporter.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Builds an object with a one-byte hash, which is enough to make two entries differ by
        /// hash alone.
        /// </summary>
        private static ObjectInfo Info(string key, long size, byte hash) => new ObjectInfo(key, new[] { hash }, size, 0);

        [Fact]
        public void CompareFindsCreatedUpdatedAndDeleted()
        {
            // Worked case: "same" matches on both sides, and "gone" exists only on the left.
            // "resized" changes size from 1 to 2, "rehashed" changes hash from 1 to 2, and "new"
            // exists only on the right.
            var left = new[] { Info("same", 1, 1), Info("gone", 1, 1), Info("resized", 1, 1), Info("rehashed", 1, 1) };
            var right = new[] { Info("same", 1, 1), Info("resized", 2, 1), Info("rehashed", 1, 2), Info("new", 1, 1) };

            var changes = ChangeSet.Compare(left, right);

            // Count totals all three lists: 1 added, 1 deleted and 2 modified make 4. A change in
            // either size or hash alone counts as modified.
            Assert.Equal(4, changes.Count);
            Assert.Equal(new[] { "new" }, changes.Added.Select(i => i.Key));
            Assert.Equal(new[] { "gone" }, changes.Deleted.Select(i => i.Key));
            Assert.Equal(new[] { "resized", "rehashed" }, changes.Modified.Select(i => i.Key));
            // A modified entry carries the right-hand (new) size, so 2 rather than 1.
            Assert.Equal(2, changes.Modified[0].Size);
        }

        [Fact]
        public void FileHelperRules()
        {
            // The hash is SHA-256 over the whole stream, including an empty stream.
            Assert.Equal(SHA256.HashData(Array.Empty<byte>()), FileHelper.CalculateHash(new MemoryStream()));
            Assert.Equal(SHA256.HashData(Encoding.UTF8.GetBytes("abc")), FileHelper.CalculateHash(new MemoryStream(Encoding.UTF8.GetBytes("abc"))));

            // Any path segment that starts with a dot makes the path hidden, and the empty path
            // also counts as hidden.
            Assert.True(FileHelper.IsHidden(""));
            Assert.True(FileHelper.IsHidden(".git/config"));
            Assert.True(FileHelper.IsHidden("/a/.DS_Store"));
            Assert.False(FileHelper.IsHidden("/a/b.txt"));

            // Only the "._t_" suffix marks a temporary file; the same text in the middle of a name
            // does not.
            Assert.True(FileHelper.IsTemp("a.txt._t_"));
            Assert.False(FileHelper.IsTemp("a._t_.txt"));
            Assert.False(FileHelper.IsTemp(""));

            // A name without an extension gets null, ".tpl" maps to text/plain, and an unknown
            // extension falls back to application/octet-stream.
            Assert.Null(FileHelper.GetMime("/README"));
            Assert.Equal("text/plain", FileHelper.GetMime("/views/shell.tpl"));
            Assert.Equal("image/png", FileHelper.GetMime("/a.png"));
            Assert.Equal("application/octet-stream", FileHelper.GetMime("/a.unknown"));
        }

        [Fact]
        public void ListHashesFilesAndSkipsHidden()
        {
            var fs = new MemoryFileSystem();
            // Creating "/d/.git" also creates "/d", which the write to "/d/b.txt" needs.
            fs.CreateDirectory("/d/.git");
            fs.WriteAllText("/a.txt", "abc");
            fs.WriteAllText("/d/b.txt", "de");
            fs.WriteAllText("/d/.git/c", "x");
            fs.WriteAllText("/.e", "x");

            var list = fs.List();

            // Keys are relative, with no leading slash. Both the ".git" folder's content and the
            // root dotfile ".e" are skipped by default.
            Assert.Equal(new[] { "a.txt", "d/b.txt" }, list.Select(i => i.Key).OrderBy(k => k));
            var a = list.Single(i => i.Key == "a.txt");
            Assert.Equal(3, a.Size);
            Assert.Equal(SHA256.HashData(Encoding.UTF8.GetBytes("abc")), a.Hash);
            // With hidden files included, all four files are listed; without recursion, only the
            // visible root file remains.
            Assert.Equal(4, fs.List(skipHidden: false).Count);
            Assert.Equal(new[] { "a.txt" }, fs.List(recurse: false).Select(i => i.Key));
        }

        [Fact]
        public void ManagerHoldsOneRepositoryPerId()
        {
            var dir = Directory.CreateTempSubdirectory("manager").FullName;
            try
            {
                var disk = new PhysicalFileSystem();
                // The manager is rooted at the temporary folder through a SubFileSystem, so each
                // repository's Path resolves beneath it.
                var manager = new RepositoryManager(new SubFileSystem(disk, disk.ConvertPathFromInternal(dir)), dir + "/");
                var details = new RepositoryDetails { Id = 7, Name = "seven", Path = "projects/seven/" };

                Assert.True(manager.TryAdd(details));
                // Ids must be unique: a second entry with id 7 is refused even though its path
                // differs.
                Assert.False(manager.TryAdd(new RepositoryDetails { Id = 7, Path = "other" }));
                Assert.True(Directory.Exists(Path.Combine(dir, "projects/seven")));
                Assert.Equal("seven", manager.Find(7).Name);
                Assert.Null(manager.Find(8));

                manager.Find(7).FileSystem.WriteAllText("/a.txt", "a");
                Assert.True(File.Exists(Path.Combine(dir, "projects/seven/a.txt")));

                // Remove matches by id alone, so a bare details object with Id 7 removes the
                // entry, and a second removal returns false.
                Assert.True(manager.Remove(new RepositoryDetails { Id = 7 }));
                Assert.False(manager.Remove(details));
                Assert.Null(manager.Find(7));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
