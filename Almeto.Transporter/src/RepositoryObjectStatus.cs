/*
 * States of a tracked object; Ignored entries are skipped, never queued for upload.
 */
namespace Almeto.Transporter
{
    public enum RepositoryObjectStatus
    {
        Unknown,
        Nonexistent,
        Ignored,
        Unaltered,
        New,
        Modified,
        Deleted,
        Conflicted,
        Unreadable
    }
}
