/*
 * Represents a constant value together with the CLR type recorded for it.
 */
using System;

namespace Carbon.Templating.Ast
{
    public sealed class LiteralExpression : Expression
    {
        public LiteralExpression(int position, Type type, object value) : base(position, NodeKind.LiteralExpression)
        {
            Type = type;
            Value = value;
        }

        /// <summary>
        /// True only when the recorded Type is an array type; it does not inspect Value.
        /// </summary>
        public bool IsArray => Type.IsArray;

        public Type Type { get; }

        public object Value { get; }
    }
}
