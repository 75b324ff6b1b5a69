/*
 * Translates LibGit2Sharp file states into the transporter's own statuses and tells whether a
 * state counts as staged. Index and working-directory variants fold into the same status. Both
 * switches compare whole values, so a combination of flags, such as a file modified in both index
 * and workdir, falls through to the default arm.
 */
using LibGit2Sharp;

namespace Almeto.Transporter
{
    public static class LibGit2SharpExtensions
    {
        /// <summary>
        /// Renames and type changes both map to Modified. Any value not listed, including combined
        /// flags, maps to Unknown.
        /// </summary>
        public static RepositoryObjectStatus ToStatus(this FileStatus status)
        {
            return status switch
            {
                FileStatus.Nonexistent => RepositoryObjectStatus.Nonexistent,
                FileStatus.Unaltered => RepositoryObjectStatus.Unaltered,
                FileStatus.NewInIndex => RepositoryObjectStatus.New,
                FileStatus.ModifiedInIndex => RepositoryObjectStatus.Modified,
                FileStatus.DeletedFromIndex => RepositoryObjectStatus.Deleted,
                FileStatus.RenamedInIndex => RepositoryObjectStatus.Modified,
                FileStatus.TypeChangeInIndex => RepositoryObjectStatus.Modified,
                FileStatus.NewInWorkdir => RepositoryObjectStatus.New,
                FileStatus.ModifiedInWorkdir => RepositoryObjectStatus.Modified,
                FileStatus.DeletedFromWorkdir => RepositoryObjectStatus.Deleted,
                FileStatus.TypeChangeInWorkdir => RepositoryObjectStatus.Modified,
                FileStatus.RenamedInWorkdir => RepositoryObjectStatus.Modified,
                FileStatus.Unreadable => RepositoryObjectStatus.Unreadable,
                FileStatus.Ignored => RepositoryObjectStatus.Ignored,
                FileStatus.Conflicted => RepositoryObjectStatus.Conflicted,
                _ => RepositoryObjectStatus.Unknown,
            };
        }

        /// <summary>
        /// Only the five single InIndex states return true. Unaltered, workdir states and
        /// combinations all return false.
        /// </summary>
        public static bool IsStaged(this FileStatus status) => status switch
        {
            FileStatus.ModifiedInIndex => true,
            FileStatus.NewInIndex => true,
            FileStatus.TypeChangeInIndex => true,
            FileStatus.DeletedFromIndex => true,
            FileStatus.RenamedInIndex => true,
            _ => false,
        };
    }
}
