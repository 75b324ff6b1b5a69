namespace Almeto.Transporter
{
    public enum RepositoryStatus
    {
        /// <summary>
        /// Unchanged and Changed share the value 1, so they cannot be told apart at run time.
        /// </summary>
        Unchanged = 1,
        Changed = 1,

        Syncing,
        Commiting
    }
}
