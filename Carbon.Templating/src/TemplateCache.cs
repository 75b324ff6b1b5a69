/*
 * Parses template files once and serves them from a static LRU cache shared by all TemplateCache
 * instances.
 */
using System.IO;

namespace Carbon.Templating
{
    public sealed class TemplateCache: ITemplateCache
    {
        private static readonly LRUCache<string, Template> cache = new LRUCache<string, Template>();

        public Template GetOrAdd(FileInfo file)
        {
            // Because the key includes the write time, an edited file misses and is parsed again.
            string key = file.FullName + "/" + file.LastWriteTimeUtc.Ticks;

            if (!cache.TryGetValue(key, out var template))
            {
                template = Template.Parse(File.ReadAllText(file.FullName));

                cache.TryAdd(key, template);
            }

            return template;
        }
    }
}
