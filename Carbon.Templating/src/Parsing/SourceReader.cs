/*
 * A forward cursor over a template's text for the parser: Current and LA read ahead without
 * moving, Advance, Skip and Consume move on, and Unmark returns the text between the position
 * saved by Mark and the current one.
 */
namespace Carbon.Templating.Parsing
{
    /// <summary>
    /// Reads a template's text one character at a time; past the end Current and the look-aheads
    /// return '\0'. Mark and Unmark cut the text read since the mark.
    /// </summary>
    public sealed class SourceReader
    {
        private readonly string text;
        private int position;
        private int markedPosition;

        public SourceReader(string text)
        {
            this.text = text ?? throw new System.ArgumentNullException(nameof(text));
        }

        public int Position => position;

        public int MarkedPosition => markedPosition;

        public bool IsEof => position >= text.Length;

        public char Current => LA(0);

        public char Peek() => LA(1);

        /// <summary>
        /// Any index at or past the end gives '\0', so look-ahead needs no bounds check; for "ab"
        /// at position 1, LA(1) is '\0'.
        /// </summary>
        public char LA(int offset) => position + offset < text.Length ? text[position + offset] : '\0';

        public void Advance() => position++;

        public void Skip(int count) => position += count;

        public char Consume() => text[position++];

        public string Consume(int count)
        {
            var value = text.Substring(position, count);

            position += count;

            return value;
        }

        public void SkipWhitespace()
        {
            // Also stops at the end of the text, since Current is then '\0', which is not
            // whitespace.
            while (char.IsWhiteSpace(Current))
            {
                position++;
            }
        }

        public void Mark() => markedPosition = position;

        public string Unmark() => text.Substring(markedPosition, position - markedPosition);
    }

    public enum LexicalMode
    {
        Text,
        Element,
        Block,
        Expression,
        SingleQuotes,
        DoubleQuotes
    }
}
