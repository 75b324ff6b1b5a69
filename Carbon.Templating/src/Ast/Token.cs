/*
 * Defines the lexed token value and the token kinds the tokenizer produces and the parser
 * dispatches on. Each Token carries its kind, its text, the reader offset at creation and any
 * whitespace read before it. An operator token can report the expression node kind it builds, so
 * the parser turns an operator into a binary or unary node without a mapping of its own. Names are
 * lexed as different kinds depending on the character that follows them, which lets the parser
 * decide with one token of lookahead.
 */
using System;

namespace Carbon.Templating.Ast
{
    /// <summary>
    /// One lexed token. Position is the reader offset when the token was created (after its text
    /// and any whitespace read with it); LeadingTrivia holds that whitespace.
    /// </summary>
    public readonly struct Token
    {
        public Token(int position, TokenKind kind, string text, string leadingTrivia = null)
        {
            Position = position;
            Kind = kind;
            Text = text;
            LeadingTrivia = leadingTrivia;
        }

        /// <summary>
        /// Parse errors built from a token report this offset, so their message points just past
        /// the token's text rather than at its start.
        /// </summary>
        public int Position { get; }

        public TokenKind Kind { get; }

        public string Text { get; }

        public string LeadingTrivia { get; }

        /// <summary>
        /// The node kind of an expression built on an operator token.
        /// </summary>
        public NodeKind GetNodeKind() => Kind switch
        {
            TokenKind.OperatorPlus                => NodeKind.Add,
            TokenKind.OperatorMinus               => NodeKind.Subtract,
            TokenKind.OperatorMultiply            => NodeKind.Multiply,
            TokenKind.OperatorDivide              => NodeKind.Divide,
            TokenKind.OperatorModulus             => NodeKind.Modulo,
            TokenKind.OperatorAnd                 => NodeKind.And,
            TokenKind.OperatorOr                  => NodeKind.Or,
            TokenKind.OperatorEquals              => NodeKind.Equal,
            TokenKind.OperatorNotEquals           => NodeKind.NotEqual,
            TokenKind.OperatorGreaterThan         => NodeKind.GreaterThan,
            TokenKind.OperatorGreaterThanOrEquals => NodeKind.GreaterThanOrEqual,
            TokenKind.OperatorLessThan            => NodeKind.LessThan,
            TokenKind.OperatorLessThanOrEquals    => NodeKind.LessThanOrEqual,
            TokenKind.QuestionQuestionToken       => NodeKind.Coalesce,
            TokenKind.OperatorNot                 => NodeKind.Not,
            _ => throw new InvalidOperationException(Kind + " is not an operator")
        };

        /// <summary>
        /// Returns only the text, without trivia, so joining tokens through ToString drops their
        /// whitespace.
        /// </summary>
        public override string ToString() => Text;
    }

    public enum TokenKind
    {
        EndOfFile,
        Text,

        // markup
        TagNameOpenToken,           // <
        TagNameEndToken,            // >
        ElementAttributeName,       // name before =

        // template tags
        TemplateExpressionOpenToken,  // {
        TemplateExpressionCloseToken, // }
        BlockTag,                   // {#
        BlockCloseTag,              // {/
        BlockIncludeTag,            // {>

        // names and literals
        Identifier,
        MemberAccessIdentifier,     // name before .
        MethodCallName,             // name before (
        /// <summary>
        /// The parser also reads this kind as the prefix of ns:name in tags and attributes, and as
        /// the key in { key: value } object literals.
        /// </summary>
        NamedArgumentName,          // name before :
        NumberLiteral,
        TrueKeyword,
        FalseKeyword,
        QuotesToken,                // opening ' or "
        QuotesCloseToken,
        StringText,

        // punctuation
        CommaToken,
        PeriodToken,
        ColonToken,
        OpenParenToken,
        CloseParenToken,
        OpenBracket,
        CloseBracket,

        // operators
        OperatorPlus,
        OperatorMinus,
        OperatorMultiply,
        /// <summary>
        /// Besides division, the parser treats this token as the slash in &lt;/name&gt; and
        /// &lt;name/&gt;.
        /// </summary>
        OperatorDivide,
        OperatorModulus,
        OperatorAnd,
        OperatorOr,
        OperatorNot,
        /// <summary>
        /// Also separates an attribute name from its value inside a tag.
        /// </summary>
        OperatorEquals,
        OperatorNotEquals,
        OperatorGreaterThan,
        OperatorGreaterThanOrEquals,
        OperatorLessThan,
        OperatorLessThanOrEquals,
        QuestionQuestionToken
    }
}
