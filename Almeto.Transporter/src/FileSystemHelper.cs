/*
 * Walks a Zio file system from its root, opens each file for reading to compute its hash, and
 * returns one ObjectInfo per file with status Unknown. Hidden files are skipped unless skipHidden
 * is false, and only the top directory is read when recurse is false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Carbon.Data;
using Zio;

namespace Almeto.Transporter
{
    public static class FileSystemHelper
    {
        public static IReadOnlyList<ObjectInfo> List(this IFileSystem fileSystem, bool skipHidden = true, bool recurse = true)
        {
            var entries = new List<ObjectInfo>();

            foreach (var file in fileSystem.EnumerateFileEntries(UPath.Root, "*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                if (skipHidden && FileHelper.IsHidden(file.FullName))
                    continue;

                // Keys drop the leading slash, so "/docs/a.txt" becomes "docs/a.txt". That is the
                // relative form ChangeSet.Compare matches on.
                var key = file.FullName.TrimStart('/');

                using (var fs = file.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var hash = FileHelper.CalculateHash(fs);

                    entries.Add(new ObjectInfo(
                        key: key,
                        hash: hash,
                        size: file.Length,
                        authorId: default,
                        status: DataOperation.Unknown
                    ));
                }
            }

            return entries;            
        }
    }
}
