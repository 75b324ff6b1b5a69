/*
 * Sync state of a repository object; Error is fixed at 5, so no member has the value 4.
 */
namespace Almeto.Transporter
{
    public enum SyncStatus
    {
        Unknown = 0,
        Pending,
        Synced,
        Skipped,
        Error = 5
    }
}
