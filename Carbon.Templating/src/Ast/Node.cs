/*
 * Base of every syntax tree node: a fixed kind and the source position set at construction.
 */
namespace Carbon.Templating.Ast
{
    public abstract class Node
    {
        public Node(int position, NodeKind kind)
        {
            Position = position;
            Kind = kind;
        }

        public NodeKind Kind { get; }

        public int Position { get; }
    }
}
