/*
 * Maps a repository status to a data operation: New to Create, Modified to Update, Deleted to
 * Delete. Any other status, such as Unaltered or Conflicted, maps to Unknown.
 */
using Carbon.Data;

namespace Almeto.Transporter
{
    public static class RepositoryObjectStatusExtensions
    {
        public static DataOperation ToDataOperation(this RepositoryObjectStatus status) => status switch
        {
            RepositoryObjectStatus.Deleted => DataOperation.Delete,
            RepositoryObjectStatus.Modified => DataOperation.Update,
            RepositoryObjectStatus.New => DataOperation.Create,
            _ => DataOperation.Unknown,
        };
    }
}
