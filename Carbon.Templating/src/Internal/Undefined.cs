/*
 * Marks a missing value: it equals null or any Undefined, always hashes to 0, and prints as empty
 * text.
 */
namespace Carbon.Templating.Internal
{
    public readonly struct Undefined
    {
        public static readonly Undefined Instance;

        public override bool Equals(object obj)
        {
            return obj == null || obj is Undefined;
        }

        public override int GetHashCode()
        {
            return 0;
        }

        public override string ToString()
        {
            return string.Empty;
        }
    }
}
