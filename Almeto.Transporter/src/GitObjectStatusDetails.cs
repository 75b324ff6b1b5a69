/*
 * Wraps a LibGit2Sharp status entry to expose its path and, for renames, the old and new paths. It
 * takes them from the head-to-index details or the index-to-workdir details, depending on where
 * the rename was recorded.
 */
using LibGit2Sharp;

namespace Almeto.Transporter
{
    public readonly struct GitObjectStatusDetails
    {
        private readonly StatusEntry entry;

        public GitObjectStatusDetails(StatusEntry entry)
        {
            this.entry = entry;
        }

        public string Path => entry.FilePath;

        /// <summary>
        /// The switch compares the whole State value, so a rename combined with any other flag
        /// yields null here and in OldPath.
        /// </summary>
        public string NewPath =>
            entry.State switch
            {
                FileStatus.RenamedInIndex => entry.HeadToIndexRenameDetails.NewFilePath,
                FileStatus.RenamedInWorkdir => entry.IndexToWorkDirRenameDetails.NewFilePath,
                _ => null,
            };

        public string OldPath =>
            entry.State switch
            {
                FileStatus.RenamedInIndex => entry.HeadToIndexRenameDetails.OldFilePath,
                FileStatus.RenamedInWorkdir => entry.IndexToWorkDirRenameDetails.OldFilePath,
                _ => null,
            };
    }
}
