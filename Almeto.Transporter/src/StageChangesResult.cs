/*
 * Carries the result of Repository.Stage: the refreshed objects for the staged paths and the
 * requested paths that had no Git status entry.
 */
using System.Collections.Generic;

namespace Almeto.Transporter
{
    public sealed class StageChangesResult
    {
        public StageChangesResult(IReadOnlyList<RepositoryObject> objects, IReadOnlyList<string> invalidPaths)
        {
            Objects = objects;
            InvalidPaths = invalidPaths;
        }

        public IReadOnlyList<RepositoryObject> Objects { get; }

        public IReadOnlyList<string> InvalidPaths { get; }
    }
}
