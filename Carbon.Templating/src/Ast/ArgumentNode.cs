/*
 * Holds one argument of a call or include: its name and the node giving its value, at a source
 * position.
 */
namespace Carbon.Templating.Ast
{
    public sealed class ArgumentNode : Node
    {
        public ArgumentNode(int position, string name, Node value)
            : base(position, NodeKind.Argument)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public Node Value { get; }
    }
}
