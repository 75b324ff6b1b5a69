/*
 * Represents a name reference, keeping the whole token and taking its position from it.
 */
namespace Carbon.Templating.Ast
{
    public sealed class IdentifierName : Expression
    {
        public IdentifierName(Token token) : base(token.Position, NodeKind.Identifier)
        {
            Token = token;
        }

        public Token Token { get; }
    }
}
