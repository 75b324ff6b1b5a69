using System.Text;

namespace Carbon.Templating.Caching
{
    /// <summary>
    /// Keeps one StringBuilder per thread so repeated rendering avoids allocations.
    /// </summary>
    public static class StringBuilderCache
    {
        [System.ThreadStatic] private static StringBuilder cachedInstance;

        public static StringBuilder Acquire()
        {
            StringBuilder sb = cachedInstance;

            if (sb == null)
            {
                return new StringBuilder(100);
            }

            sb.Length = 0;

            // The slot is cleared while the builder is lent out, so a nested Acquire on the same
            // thread gets a fresh builder.
            cachedInstance = null;

            return sb;
        }

        public static void Release(StringBuilder sb)
        {
            cachedInstance = sb;
        }

        /// <summary>
        /// The builder is only cached back; it is cleared on the next Acquire.
        /// </summary>
        public static string ExtractAndRelease(StringBuilder sb)
        {
            var result = sb.ToString();

            cachedInstance = sb;

            return result;
        }
    }
}
