/*
 * Represents one attribute of a markup element as a name and an optional value node.
 */
using System;

namespace Carbon.Templating.Ast
{
    public sealed class ElementAttributeNode : Node
    {
        public ElementAttributeNode(int position, string name, Node value)
            : base(position, NodeKind.ElementAttribute)
        {
            // A null name throws at construction; a null value is accepted and makes IsEmpty true.
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Value = value;
        }

        public string Name { get; }

        public Node Value { get; }

        public bool IsEmpty => Value == null;
    }
}
