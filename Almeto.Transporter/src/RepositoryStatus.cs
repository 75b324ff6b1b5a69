/*
 * Repository states numbered from 1, so Syncing follows as 3 and Committing as 4.
 */
namespace Almeto.Transporter
{
    public enum RepositoryStatus
    {
        Unchanged = 1,
        Changed = 2,

        Syncing,
        Committing
    }
}
