/*
 * Immutable record of one change to a file in a repository branch: the repository, branch head,
 * path and data operation. The constructor rejects a null repository or head.
 */
using System;

using Almeto.Cloud.Storage;

using Carbon.Data;

using Zio;

namespace Almeto.Transporter.Models
{
    public sealed class FileChange
    {
        public FileChange(Repository repository, IBranch head, UPath path, DataOperation type)
        {
            Repository  = repository ?? throw new ArgumentNullException(nameof(repository));
            Path        = path;
            Head        = head ?? throw new ArgumentNullException(nameof(head));
            Type        = type;
        }

        public DataOperation Type { get; }

        public Repository Repository { get; }

        public IBranch Head { get; }

        public UPath Path { get; }

        /// <summary>
        /// The constructor never assigns Source, so it keeps its default UPath value.
        /// </summary>
        public UPath Source { get; }
    }
}
