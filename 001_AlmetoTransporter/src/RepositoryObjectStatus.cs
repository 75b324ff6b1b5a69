namespace Almeto.Transporter
{
    public enum RepositoryObjectStatus
    {
        Unknown,
        Nonexistent,
        /// <summary>
        /// The misspelled name is the one the processor checks, so renaming it means updating those
        /// uses.
        /// </summary>
        Ingored,
        Unaltered,
        New,
        Modified,
        Deleted,
        Conflicted,
        Unreadable
    }
}
