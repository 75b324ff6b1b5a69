/*
 * Represents a string built from a list of expression parts, kept in order. The indexer returns
 * the part at a given index.
 */
using System.Collections.Generic;

namespace Carbon.Templating.Ast
{
    public sealed class InterpolatedStringExpression : Expression
    {
        public InterpolatedStringExpression(int position, List<Expression> expressions)
            : base(position, NodeKind.String)
        {
            Expressions = expressions;
        }

        public Expression this[int index] => Expressions[index];

        public IReadOnlyList<Expression> Expressions { get; }
    }
}
