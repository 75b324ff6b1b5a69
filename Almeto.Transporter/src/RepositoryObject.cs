/*
 * Couples one cloud storage record with its Git state in the local repository. Serialized fields
 * such as Key, Size and Hash read straight through to the details. Status, GitStatus and
 * GitIndexEntry are cached. Refresh sets them by querying Git for this key, and UpdateGitStatus
 * copies a status entry already retrieved by Repository. IsChanged and the other Is checks read
 * the cached Status, so they are only as current as the last update.
 */
using System;
using System.Runtime.Serialization;
using LibGit2Sharp;

namespace Almeto.Transporter
{
    public class RepositoryObject
    {
        private readonly Almeto.Cloud.Storage.StorageObjectDetails details;
        private readonly Repository repository;

        public RepositoryObject(Almeto.Cloud.Storage.StorageObjectDetails details, Repository repository)
        {
            this.details = details ?? throw new ArgumentNullException(nameof(details));
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));

            // Status is filled in at construction. Without a native repository it keeps its
            // default value.
            this.Refresh();
        }

        [IgnoreDataMember]
        public Almeto.Cloud.Storage.StorageObjectDetails Details => details;

        [DataMember(Name = "id")]
        public string Id => details.Id;

        [DataMember(Name = "key")]
        public string Key => details.Key;

        [DataMember(Name = "size")]
        public long Size => details.Size;

        [DataMember(Name = "version")]
        public long Version => details.Version;

        [DataMember(Name = "status")]
        public RepositoryObjectStatus Status { get; private set; }

        [DataMember(Name = "isStaged")]
        public bool IsStaged => GitStatus.IsStaged();

        [DataMember(Name = "synced")]
        public DateTime? Synced { get; set; }

        [DataMember(Name = "hash")]
        public byte[] Hash => this.Details.Blob?.Hash;

        [DataMember(Name = "repositoryId")]
        public long RepositoryId => repository.Id;

        [DataMember(Name = "isChecked")]
        public bool IsChecked { get; set; }

        [DataMember(Name ="syncStatus")]
        public SyncStatus SyncStatus { get; set; }

        [DataMember(Name = "isSynced")]
        public bool IsSynced => this.SyncStatus == SyncStatus.Synced;

        public FileStatus GitStatus { get; private set; }

        /// <summary>
        /// Null unless the last refresh saw the object as Unaltered and found an index entry for
        /// it.
        /// </summary>
        [DataMember(Name = "gitHash")]
        public string GitHash => GitIndexEntry?.Id.Sha;

        [IgnoreDataMember]
        public IndexEntry GitIndexEntry { get; private set; }

        public void Refresh()
        {
            try
            {
                RefreshInternal();
            }
            catch (Exception x)
            {
                // The error is printed and swallowed, so any fields already set by the failed
                // refresh keep their values.
                Console.WriteLine("Error refreshing '" + Key + "' " + x.Message);
            }
        }

        internal void UpdateGitStatus(StatusEntry status)
        {
            // Unlike a refresh, this sets only the two statuses and leaves GitIndexEntry as it
            // was.
            this.GitStatus = status.State;
            this.Status = status.State.ToStatus();
        }

        private void RefreshInternal()
        {
            if (repository.Native == null)
                return;

            this.GitStatus  = repository.Native.RetrieveStatus(Key);
            this.Status     = GitStatus.ToStatus();

            // The index entry is read only for unaltered files, and a failed lookup keeps the
            // previous entry. Every other status clears it.
            if (this.Status == RepositoryObjectStatus.Unaltered)
            {
                try
                { 
                    this.GitIndexEntry = repository.Native.Index[Key];
                }
                catch
                {
                 
                }
            }
            else
            {
                this.GitIndexEntry = null;
            }
        }

        [DataMember(Name = "deleted")]
        public DateTime? Deleted => details.Deleted;

        [DataMember(Name = "modified", EmitDefaultValue = false)]
        public DateTime? Modified => details.Modified == DateTime.MinValue ? default(DateTime?) : details.Modified;

        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }

        [IgnoreDataMember]
        public bool IsChanged => !IsUnaltered && !IsIgnored && !IsNonexistent && !IsUnreadable && Status != RepositoryObjectStatus.Unknown;

        [IgnoreDataMember]
        public bool IsUnaltered => Status == RepositoryObjectStatus.Unaltered;

        [IgnoreDataMember]
        public bool IsNew => Status == RepositoryObjectStatus.New;

        [IgnoreDataMember]
        public bool IsModified => Status == RepositoryObjectStatus.Modified;

        [IgnoreDataMember]
        public bool IsIgnored => Status == RepositoryObjectStatus.Ignored;

        [IgnoreDataMember]
        public bool IsUnreadable => Status == RepositoryObjectStatus.Unreadable;

        [IgnoreDataMember]
        public bool IsNonexistent => Status == RepositoryObjectStatus.Nonexistent;
    }
}
