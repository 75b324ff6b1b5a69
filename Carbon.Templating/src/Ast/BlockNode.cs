/*
 * Represents an opened named block with its attribute nodes. Children has a public setter and is
 * not set by the constructor, so it is filled in after the node is created.
 */
using System.Collections.Generic;

namespace Carbon.Templating.Ast
{
    public sealed class BlockNode : Node
    {
        public BlockNode(int position, string name, IReadOnlyList<Node> attributes)
            : base(position, NodeKind.Block)
        {
            Name = name;
            Attributes = attributes;
        }

        public string Name { get; }

        public IReadOnlyList<Node> Attributes { get; }

        public Node[] Children { get; set; }
    }
}
