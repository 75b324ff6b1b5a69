/*
 * Represents literal template text, copying the token's text and position.
 */
namespace Carbon.Templating.Ast
{
    public sealed class TextNode : Node
    {
        public TextNode(in Token token) : base(token.Position, NodeKind.Text)
        {
            Content = token.Text;
        }

        public string Content { get; }
    }
}
