// Stand-in for the maker's Carbon.Media, which no registry serves: file formats by extension and
// the MIME types of the common ones.
using System.Collections.Generic;
using System.IO;

namespace Carbon.Media
{
    /// <summary>
    /// A format with no entry gives false and a null Mime; a null format is looked up as "".
    /// </summary>
    public static class FileFormat
    {
        /// <summary>
        /// The extension, lower-case and without its dot ("" when there is none).
        /// </summary>
        public static string FromPath(string path) => Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
    }

    public sealed class Mime
    {
        private static readonly Dictionary<string, Mime> byFormat = new Dictionary<string, Mime>();

        public static readonly Mime Txt = Add("text/plain", "txt", "text", "log");

        static Mime()
        {
            Add("text/html", "html", "htm");
            Add("text/css", "css");
            Add("text/csv", "csv");
            Add("text/markdown", "md");
            Add("text/javascript", "js", "mjs");
            Add("application/json", "json", "map");
            Add("application/xml", "xml");
            Add("application/pdf", "pdf");
            Add("application/zip", "zip");
            Add("application/wasm", "wasm");
            Add("image/png", "png");
            Add("image/jpeg", "jpg", "jpeg");
            Add("image/gif", "gif");
            Add("image/webp", "webp");
            Add("image/svg+xml", "svg");
            Add("image/x-icon", "ico");
            Add("font/woff", "woff");
            Add("font/woff2", "woff2");
            Add("font/ttf", "ttf");
            Add("audio/mpeg", "mp3");
            Add("video/mp4", "mp4");
        }

        private Mime(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static bool TryGetFromFormat(string format, out Mime mime) => byFormat.TryGetValue(format ?? "", out mime);

        public static explicit operator string(Mime mime) => mime?.Name;

        public override string ToString() => Name;

        private static Mime Add(string name, params string[] formats)
        {
            var mime = new Mime(name);

            foreach (var format in formats)
                byFormat[format] = mime;

            return mime;
        }
    }
}
