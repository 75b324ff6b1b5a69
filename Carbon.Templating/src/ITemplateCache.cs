/*
 * Declares a cache that returns the Template for a file.
 */
using System.IO;

namespace Carbon.Templating
{
    public interface ITemplateCache
    {
        Template GetOrAdd(FileInfo file);
    }
}
