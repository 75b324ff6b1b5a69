/*
 * Downloads one branch of a repository as a zip package over HTTPS and writes each entry into the
 * given file system under a rooted path. Parent directories of nested keys are created before the
 * file is written.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Carbon.Packaging;
using Carbon.Storage;
using Zio;

namespace Almeto.Transporter
{
    public static class SynchronizationHelper
    {
        public static async Task SynchronizeAsync(string host, IFileSystem fileSystem, long repositoryId, string branchName = "master")
        {
            if (fileSystem == null)
                throw new ArgumentNullException(nameof(fileSystem));

            // Example: repository 42 and branch "main" give the path /42@main/package.zip on the
            // given host.
            var uri = new Uri($"https://{host}" + string.Format("/{0}@{1}/package.zip", repositoryId, branchName));

            var package = await ZipPackage.DownloadAsync(uri, verify: true);

            foreach (var blob in package)
            {
                var destination = '/' + blob.Key;

                // Nested keys get their parent directory created before the file is written.
                if (Path.GetDirectoryName(destination) != "/")
                {
                    fileSystem.CreateDirectory(Path.GetDirectoryName(destination));
                }

                using (var fs = fileSystem.CreateFile(destination))
                using (var source = await blob.OpenAsync())
                {
                    await source.CopyToAsync(fs);
                }
            }
        }
    }
}
