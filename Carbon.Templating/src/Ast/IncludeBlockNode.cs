/*
 * Represents an include block: an expression that names what to include, plus the arguments passed
 * with it.
 */
namespace Carbon.Templating.Ast
{
    public sealed class IncludeBlockNode : Node
    {
        public IncludeBlockNode(int position, Expression name, ArgumentNode[] arguments)
            : base(position, NodeKind.BlockInclude)
        {
            Name = name;
            Arguments = arguments;
        }

        public Expression Name { get; }

        public ArgumentNode[] Arguments { get; }
    }
}
