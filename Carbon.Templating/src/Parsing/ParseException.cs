/*
 * Defines parse errors that carry the offset in the template text where parsing failed, with
 * subclasses for an unexpected character and an unexpected token.
 */
using System;
using Carbon.Templating.Ast;

namespace Carbon.Templating.Parsing
{
    public class ParseException : Exception
    {
        /// <summary>
        /// The offset is appended to the message and also kept in Position for callers.
        /// </summary>
        public ParseException(string message, int position)
            : base(message + " at position " + position)
        {
            Position = position;
        }

        /// <summary>
        /// A token's Position is the offset after its text and trivia, so errors built from a token
        /// point just past it.
        /// </summary>
        public ParseException(string message, Token token)
            : this(message, token.Position)
        { }

        /// <summary>
        /// Offset in the template text where the fault was found.
        /// </summary>
        public int Position { get; }
    }

    public sealed class UnexpectedCharacterException : ParseException
    {
        public UnexpectedCharacterException(LexicalMode mode, SourceReader reader)
            : base($"Unexpected character '{reader.Current}' in {mode}", reader.Position)
        { }
    }

    public sealed class UnexpectedTokenException : ParseException
    {
        public UnexpectedTokenException(LexicalMode mode, TokenKind expected, Token token)
            : base($"Expected {expected} in {mode}, found {token.Kind}", token)
        { }
    }
}
