/*
 * Turns template source into tokens one at a time, using a stack of lexical modes for text, block
 * tags, expressions, single- and double-quoted strings and markup elements. Next reads with the
 * method for the current mode. Those methods enter a new mode on an opening delimiter such as '{',
 * '{#', a quote or '<', and return to the saved mode on the matching close. TokenReader wraps the
 * Tokenizer with the current token for a parser and stops at the first EndOfFile token.
 */
using Carbon.Templating.Ast;
using System;
using System.Collections.Generic;

namespace Carbon.Templating.Parsing
{
    // Tokenizer

    public class Tokenizer
    {
        /// <summary>
        /// Every reader treats a Current equal to this character as the end of input.
        /// </summary>
        const char EOF = '\0';

        readonly SourceReader reader;
        /// <summary>
        /// Holds the saved outer modes; the active mode lives in the mode field, not on the stack.
        /// </summary>
        readonly Stack<LexicalMode> modes;

        LexicalMode mode = LexicalMode.Text;

        internal Tokenizer(SourceReader reader)
        {
            this.reader = reader;
            this.mode = LexicalMode.Text;

            modes = new Stack<LexicalMode>(3);

            // Text is pushed as a floor, so a single LeaveMode with no matching EnterMode still
            // lands back in Text. A second one would pop an empty stack and throw
            // InvalidOperationException.
            modes.Push(mode);
        }

        /// <summary>
        /// Each call reads exactly one token in the current mode, and that token may change the
        /// mode used by the next call. Both quote modes share ReadString, which checks the mode to
        /// know which quote ends the string.
        /// </summary>
        public Token Next()
        {
            switch (mode)
            {
                case LexicalMode.Text: return ReadText();
                case LexicalMode.Block: return ReadBlock();
                case LexicalMode.Expression: return ReadExpression();
                case LexicalMode.SingleQuotes: return ReadString();
                case LexicalMode.DoubleQuotes: return ReadString();
                case LexicalMode.Element: return ReadElement();
                default: throw new ParseException("Unexpected mode: " + mode.ToString(), reader.Position);
            }
        }

        /// <summary>
        /// Saves the active mode so the matching LeaveMode restores it. Nesting such as text, then
        /// an expression, then a string inside it unwinds correctly only when each EnterMode is
        /// paired with one LeaveMode.
        /// </summary>
        void EnterMode(LexicalMode mode)
        {
            modes.Push(this.mode);
            this.mode = mode;
        }

        void LeaveMode()
        {
            mode = modes.Pop();
        }

        /// <summary>
        /// Only StringText has doubled double quotes collapsed: say""hi"" becomes say"hi". This
        /// also runs for single-quoted strings, and doubled single quotes are not collapsed.
        /// </summary>
        Token CreateToken(TokenKind kind, string value, string leading = null)
        {
            // Remove double-double quotes ("" -> ")
            if (kind == TokenKind.StringText && value.IndexOf('"') > -1)
            {
                value = value.Replace("\"\"", "\"");
            }

            // Arguments are evaluated left to right, so by the time this runs, the token's
            // characters and any trivia passed in have already been consumed. Position therefore
            // marks the end of the token, not its start.
            return new Token(reader.Position, kind, value, leading);
        }
        Token CreateToken(TokenKind kind, char value, string leading = null)
        {
            return new Token(reader.Position, kind, value.ToString(), leading);
        }

        /// <summary>
        /// Reads a run of letters and digits. The do-while takes the first character
        /// unconditionally, since callers have already checked that it is a letter or '@'. In
        /// Element mode hyphens are also accepted, so data-id reads as one name.
        /// </summary>
        Token ReadNameOrKeyword()
        {
            reader.Mark();
            // First must be letter

            if (mode == LexicalMode.Element)
            {
                do
                {
                    reader.Advance();
                }
                while (char.IsLetterOrDigit(reader.Current) || reader.Current == '-');
            }
            else
            {
                do
                {
                    reader.Advance();
                }
                while (char.IsLetterOrDigit(reader.Current));
            }


            string name = reader.Unmark();

            // True and false are returned before whitespace is skipped; the next ReadExpression
            // skips that whitespace itself.
            if (name == "true") return CreateToken(TokenKind.TrueKeyword, name);
            if (name == "false") return CreateToken(TokenKind.FalseKeyword, name);

            // Whitespace is skipped before the next character is looked at, so 'name (' is still a
            // method call name. It also means the ReadTrivia calls below find no whitespace left.
            ReadTrivia();

            // A name followed by '=' inside a tag, as in class="x", is an attribute name. This
            // check comes before the '(', '.' and ':' checks.
            if (mode == LexicalMode.Element && reader.Current == '=')
            {
                return CreateToken(TokenKind.ElementAttributeName, name);
            }

            // The next character is only looked at, never consumed: '(' gives a method call name,
            // '.' a name before member access, ':' a named argument name as in size: 3, and
            // anything else a plain identifier. The next call reads that character as its own
            // token.
            switch (reader.Current)
            {
                case '(':
                    return CreateToken(TokenKind.MethodCallName, name, ReadTrivia());

                case '.':
                    return CreateToken(TokenKind.MemberAccessIdentifier, name, ReadTrivia());

                default:

                    if (reader.Current == ':')
                    {
                        return CreateToken(TokenKind.NamedArgumentName, name, ReadTrivia());
                    }

                    return CreateToken(TokenKind.Identifier, name, ReadTrivia());
            }
        }

        /// <summary>
        /// Takes an optional leading minus and then any mix of digits and periods, so 3.14 is one
        /// NumberLiteral and so is 1.2.3.
        /// </summary>
        Token ReadNumber()
        {
            reader.Mark();

            if (reader.Current == '-')
            {
                reader.Advance();
            }

            while (char.IsDigit(reader.Current) || reader.Current == '.')
            {
                reader.Advance();
            }

            return CreateToken(TokenKind.NumberLiteral, reader.Unmark());
        }

        /// <summary>
        /// Inside a {#, {/ or {&gt; tag, a '}' leaves Block mode and closes the tag; anything else
        /// is read as an expression token.
        /// </summary>
        Token ReadBlock()
        {
            reader.SkipWhitespace();

            if (reader.Current == '}')
            {
                LeaveMode();
                return CreateToken(TokenKind.TemplateExpressionCloseToken, reader.Consume());
            }

            return ReadExpression();
        }

        /// <summary>
        /// Skips whitespace and picks one token from the current character. Two-character operators
        /// are recognised by peeking one character ahead. This method also serves Block and Element
        /// modes, through ReadBlock and ReadElement.
        /// </summary>
        Token ReadExpression()
        {
            reader.SkipWhitespace();

            switch (reader.Current)
            {
                case EOF: return CreateToken(TokenKind.EndOfFile, EOF);

                case ',':
                    return CreateToken(TokenKind.CommaToken, reader.Consume(), ReadTrivia());

                case '.':
                    return CreateToken(TokenKind.PeriodToken, reader.Consume(), ReadTrivia());

                case '(':
                    return CreateToken(TokenKind.OpenParenToken, reader.Consume(), ReadTrivia());

                case ')':
                    return CreateToken(TokenKind.CloseParenToken, reader.Consume(), ReadTrivia());

                // A nested '{' enters another Expression mode, so braces must balance for the mode
                // stack to unwind.
                case '{':
                    EnterMode(LexicalMode.Expression);
                    return CreateToken(TokenKind.TemplateExpressionOpenToken, reader.Consume(), ReadTrivia());

                // Leaves whichever mode was entered last; when reached from ReadBlock or
                // ReadElement, that is Block or Element.
                case '}':
                    LeaveMode();
                    return CreateToken(TokenKind.TemplateExpressionCloseToken, reader.Consume());

                case '[':
                    return CreateToken(TokenKind.OpenBracket, reader.Consume(), ReadTrivia());

                case ']':
                    return CreateToken(TokenKind.CloseBracket, reader.Consume(), ReadTrivia());

                // Only the same quote style ends the string, so "it's" stays one string.
                case '"':
                    EnterMode(LexicalMode.DoubleQuotes);
                    return CreateToken(TokenKind.QuotesToken, reader.Consume());

                case '\'':
                    EnterMode(LexicalMode.SingleQuotes);
                    return CreateToken(TokenKind.QuotesToken, reader.Consume());

                case '0':
                case '1':
                case '2':
                case '3':
                case '4':
                case '5':
                case '6':
                case '7':
                case '8':
                case '9':
                    return ReadNumber();

                // A lone '?', and likewise a lone '|', '&' or '=', breaks out of the switch. It is
                // not a letter or '@', so it ends in UnexpectedCharacterException.
                case '?':
                    {
                        if (reader.Peek() == '?') // ??
                        {
                            reader.Skip(2);
                            return CreateToken(TokenKind.QuestionQuestionToken, "??", ReadTrivia());
                        }
                    }
                    break;

                // A '-' followed by a digit starts a negative number. So a-1 gives the identifier
                // a and then the number -1, while a - 1 gives a minus operator.
                case '-':
                    {
                        if (!char.IsDigit(reader.Peek()))
                        {
                            return CreateToken(TokenKind.OperatorMinus, reader.Consume());
                        }
                        return ReadNumber();
                    }

                case '|':
                    {
                        if (reader.Peek() == '|')
                        {
                            reader.Skip(2);
                            return CreateToken(TokenKind.OperatorOr, "||", ReadTrivia());
                        }
                    }
                    break;

                case '&':
                    {
                        if (reader.Peek() == '&')
                        {
                            reader.Skip(2);
                            return CreateToken(TokenKind.OperatorAnd, "&&", ReadTrivia());
                        }
                    }
                    break;

                // '!=' consumes both characters; a lone '!' is the not operator.
                case '!':
                    {
                        if (reader.Peek() != '=')
                        {
                            return CreateToken(TokenKind.OperatorNot, reader.Consume(), ReadTrivia());
                        }
                        return CreateToken(TokenKind.OperatorNotEquals, reader.Consume(2), ReadTrivia());
                    }

                // Only '==' is recognised here, and its token takes no trivia. A single '=' inside
                // a tag is caught earlier, by ReadElement.
                case '=':
                    {
                        if (reader.Peek() == '=')
                        {
                            reader.Skip(2);
                            return CreateToken(TokenKind.OperatorEquals, "==");
                        }
                    }
                    break;

                case '*':
                    return CreateToken(TokenKind.OperatorMultiply, reader.Consume(), ReadTrivia());

                case '+':
                    return CreateToken(TokenKind.OperatorPlus, reader.Consume(), ReadTrivia());

                case '/':
                    return CreateToken(TokenKind.OperatorDivide, reader.Consume(), ReadTrivia());

                case '%':
                    return CreateToken(TokenKind.OperatorModulus, reader.Consume(), ReadTrivia());

                // '>=' and '<=' consume two characters. Inside a tag, ReadElement catches '<' and
                // '>' before they reach here.
                case '>':
                    {
                        if (reader.Peek() != '=')
                        {
                            return CreateToken(TokenKind.OperatorGreaterThan, reader.Consume(), ReadTrivia());
                        }
                        return CreateToken(TokenKind.OperatorGreaterThanOrEquals, reader.Consume(2), ReadTrivia());
                    }

                case '<':
                    {
                        if (reader.Peek() != '=')
                        {
                            return CreateToken(TokenKind.OperatorLessThan, reader.Consume(), ReadTrivia());
                        }
                        return CreateToken(TokenKind.OperatorLessThanOrEquals, reader.Consume(2), ReadTrivia());
                    }

                case ':':
                    return CreateToken(TokenKind.ColonToken, reader.Consume(), ReadTrivia());
            }

            // '@' may start a name as well as a letter, and ReadNameOrKeyword then reads letters
            // and digits after it.
            if (char.IsLetter(reader.Current) || reader.Current == '@')
            {
                return ReadNameOrKeyword();
            }

            throw new UnexpectedCharacterException(mode, reader);
        }

        /// <summary>
        /// Reads string content up to the closing quote of the current style or an embedded '{'
        /// expression. It returns StringText for the text read so far; when nothing has been read
        /// since the mark, it returns the delimiter instead. For "a{x}b" the tokens after the
        /// opening quote are StringText a, an expression open, x, a close, StringText b, then
        /// QuotesCloseToken.
        /// </summary>
        Token ReadString()
        {
            reader.Mark();

            while (true)
            {
                switch (reader.Current)
                {
                    // End of input inside a string yields EndOfFile, and text read since the mark
                    // is not returned.
                    case EOF:
                        return CreateToken(TokenKind.EndOfFile, EOF);

                    // A '{' followed by whitespace is kept as content, and '{{' is taken as two
                    // content characters without being collapsed.
                    case '{':
                        char next = reader.Peek();

                        if (char.IsWhiteSpace(next))
                        {
                            reader.Consume();
                            continue;
                        }

                        if (next == '{')
                        {
                            reader.Skip(2);
                            continue;
                        }

                        // The expression opener is returned only at the start of a token;
                        // otherwise the pending text is returned first and the '{' is read again
                        // on the next call.
                        if (reader.MarkedPosition == reader.Position)
                        {
                            EnterMode(LexicalMode.Expression);
                            return CreateToken(TokenKind.TemplateExpressionOpenToken, reader.Consume());
                        }

                        return CreateToken(TokenKind.StringText, reader.Unmark());

                    case '\'':

                        if (mode == LexicalMode.SingleQuotes)
                        {
                            // When LA(1) is also a single quote, both characters are kept as
                            // content; the same rule applies to double quotes below.
                            if (reader.LA(1) == '\'')
                            {
                                reader.Skip(2);
                                continue;
                            }

                            if (reader.Position == reader.MarkedPosition)
                            {
                                LeaveMode();
                                return CreateToken(TokenKind.QuotesCloseToken, reader.Consume());
                            }

                            return CreateToken(TokenKind.StringText, reader.Unmark());
                        }

                        // A quote of the other style is ordinary content.
                        break;

                    case '"':

                        if (mode == LexicalMode.DoubleQuotes)
                        {
                            if (reader.LA(1) == '"')
                            {
                                reader.Skip(2);
                                continue;
                            }

                            if (reader.Position == reader.MarkedPosition)
                            {
                                LeaveMode();
                                return CreateToken(TokenKind.QuotesCloseToken, reader.Consume());
                            }

                            return CreateToken(TokenKind.StringText, reader.Unmark());
                        }

                        break;
                }

                reader.Consume();
            }
        }

        /// <summary>
        /// Reads one token inside a tag. '&lt;', '=' and '(' become tokens, '&gt;' ends the tag and
        /// leaves Element mode, '{' is handed to ReadText, and everything else, names included,
        /// goes through ReadExpression. So '&lt;/div&gt;' gives '&lt;', then '/' as OperatorDivide,
        /// then div, then '&gt;'.
        /// </summary>
        Token ReadElement()
        {
            reader.SkipWhitespace();

            switch (reader.Current)
            {
                case EOF: return CreateToken(TokenKind.EndOfFile, EOF);

                case '<':
                    // A '<' inside a tag gives another TagNameOpenToken without entering a new
                    // mode.
                    return CreateToken(TokenKind.TagNameOpenToken, reader.Consume(), ReadTrivia());

                case '=':
                    return CreateToken(TokenKind.OperatorEquals, reader.Consume(), ReadTrivia());

                case '(':
                    return CreateToken(TokenKind.OpenParenToken, reader.Consume(), ReadTrivia());

                case '>':
                    LeaveMode();
                    return CreateToken(TokenKind.TagNameEndToken, reader.Consume());

                // ReadText is still in Element mode here, so a '{' opens an expression even when a
                // space follows. In <a href={x}>, that gives an attribute name, '=', an expression
                // open, x, a close and '>'.
                case '{':
                    return ReadText();
            }

            return ReadExpression();
        }

        /// <summary>
        /// Collects literal text until a '&lt;' that starts a tag or a '{' that starts an
        /// expression or block tag. Any text read so far is returned first, and the delimiter comes
        /// on the next call.
        /// </summary>
        Token ReadText()
        {
            reader.Mark();

            while (true)
            {
                switch (reader.Current)
                {
                    case EOF:

                        // Pending text is returned first; EndOfFile follows on the next call.
                        if (reader.MarkedPosition != reader.Position)
                        {
                            return CreateToken(TokenKind.Text, reader.Unmark());
                        }

                        return CreateToken(TokenKind.EndOfFile, EOF);

                    case '<':
                        {
                            // Only the two characters '<!' are taken as text. A later '<' or '{'
                            // inside a comment body is still tokenized normally.
                            if (reader.Peek() == '!') // comment <!
                            {
                                reader.Skip(2);
                                continue;
                            }

                            // A '<' opens an element only at the start of a token and only when
                            // '/' or a letter follows; otherwise it is consumed as text.
                            if (reader.MarkedPosition == reader.Position)
                            {
                                char next = reader.Peek();

                                if (next == '/' || char.IsLetter(next))
                                {
                                    EnterMode(LexicalMode.Element);
                                    return CreateToken(TokenKind.TagNameOpenToken, reader.Consume());
                                }
                            }
                            else
                            {
                                // Pending text is cut at any '<', even one that turns out not to
                                // start a tag. So 'a < b' comes out as two Text tokens, "a " and
                                // "< b".
                                return CreateToken(TokenKind.Text, reader.Unmark());
                            }

                            break;
                        }

                    case '{':
                        char c = reader.Peek();

                        // In Text mode, a '{' followed by whitespace is plain text, so 'a { color:
                        // red }' passes through unchanged.
                        if (mode == LexicalMode.Text && char.IsWhiteSpace(c))
                        {
                            reader.Consume();
                            continue;
                        }

                        // '{{' is taken as two text characters and is not collapsed.
                        if (c == '{')
                        {
                            reader.Skip(2);
                            continue;
                        }

                        // At the start of a token, '{#' opens a block, '{/' a block close and '{>'
                        // an include, and each enters Block mode. Any other '{' opens an
                        // expression.
                        if (reader.MarkedPosition == reader.Position)
                        {
                            switch (reader.Peek())
                            {
                                case '#':
                                    reader.Skip(2);

                                    EnterMode(LexicalMode.Block);

                                    return CreateToken(TokenKind.BlockTag, "{#");

                                case '/':
                                    reader.Skip(2);

                                    EnterMode(LexicalMode.Block);

                                    return CreateToken(TokenKind.BlockCloseTag, "{/");

                                case '>':
                                    reader.Skip(2);

                                    EnterMode(LexicalMode.Block);

                                    return CreateToken(TokenKind.BlockIncludeTag, "{>");
                            }

                            EnterMode(LexicalMode.Expression);
                            return CreateToken(TokenKind.TemplateExpressionOpenToken, reader.Consume());
                        }

                        return CreateToken(TokenKind.Text, reader.Unmark());
                }

                reader.Consume();
            }
        }

        /// <summary>
        /// Collects the whitespace at the current position and returns it. The IsEof test ends the
        /// loop at the end of input.
        /// </summary>
        string ReadTrivia()
        {
            reader.Mark();

            while (char.IsWhiteSpace(reader.Current) && !reader.IsEof)
            {
                reader.Advance();
            }

            return reader.Unmark();
        }

    }


    // TokenReader

    public class TokenReader
    {
        readonly Tokenizer tokenizer;
        /// <summary>
        /// Holds no token until the first MoveNext or ReadNext, so Current and Position mean
        /// nothing before that call.
        /// </summary>
        Token current;
        /// <summary>
        /// Set once an EndOfFile token has been read; every later MoveNext throws ParseException.
        /// </summary>
        bool isEnd;

        internal TokenReader(Tokenizer tokenizer)
        {
            this.tokenizer = tokenizer;
        }

        public int Position => current.Position;

        public Token Current => current;

        public bool IsEof => isEnd;

        public Token ReadNext()
        {
            MoveNext();
            return current;
        }

        /// <summary>
        /// Reads one token from the tokenizer. When it is EndOfFile, that token stays as Current,
        /// the method returns false, and any further call throws.
        /// </summary>
        public bool MoveNext()
        {
            if (isEnd)
            {
                throw new ParseException("Unexpected end of file", current);
            }

            current = tokenizer.Next();

            if (current.Kind == TokenKind.EndOfFile)
            {
                isEnd = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Advances only when the current token has the given kind. A match on EndOfFile still
        /// calls MoveNext and therefore throws.
        /// </summary>
        public bool ConsumeIf(TokenKind kind)
        {
            if (current.Kind == kind)
            {
                MoveNext();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the token that was current before advancing, so the caller gets the token it
        /// just stepped over.
        /// </summary>
        public Token Consume()
        {
            var current = this.current;
            MoveNext();
            return current;
        }

        public Token Consume(LexicalMode mode, TokenKind expectedKind)
        {
            // A current token of any other kind throws UnexpectedTokenException with the mode and
            // expected kind; otherwise that token is returned and the reader advances.
            if (current.Kind != expectedKind)
            {
                throw new UnexpectedTokenException(mode, expectedKind, current);
            }

            var token = current;

            MoveNext();

            return token;
        }
    }
}
