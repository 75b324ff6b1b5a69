/*
 * Represents a markup element with its namespace, name, attributes, children, arguments, a flags
 * value and whether it is balanced. The closing and self-closed states are derived from the flags
 * value.
 */
using System;
using System.Collections.Generic;

namespace Carbon.Templating.Ast
{
    public sealed class ElementNode : Node
    {
        public ElementNode(int position, ElementFlags flags, string ns, string name, IReadOnlyList<Node> attributes, IReadOnlyList<Node> children, ArgumentNode[] arguments, bool isBalanced)
            : base(position, NodeKind.Element)
        {
            Namespace = ns;
            Name = name;
            Attributes = attributes;
            Arguments = arguments;
            Children = children;
            Type = flags;
            IsBalanced = isBalanced;
        }

        public string Namespace { get; }

        public string Name { get; }

        public IReadOnlyList<Node> Attributes { get; }

        public ArgumentNode[] Arguments { get; }

        public IReadOnlyList<Node> Children { get; }

        /// <summary>
        /// IsClosing and IsSelfClosed test Type for equality, so each is true only when Type is
        /// exactly that one value. A Type that combines other bits matches neither.
        /// </summary>
        public bool IsClosing => Type == ElementFlags.Close;

        /// <summary>
        /// Unlike the other members, Type can be set after construction, and changing it changes
        /// IsClosing and IsSelfClosed too.
        /// </summary>
        public ElementFlags Type { get; set; }

        public bool IsSelfClosed => Type == ElementFlags.SelfClosed;

        public bool IsBalanced { get; }
    }
}
