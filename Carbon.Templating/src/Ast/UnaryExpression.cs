/*
 * Represents a prefix operator applied to one operand. The kind and position both come from the
 * operator token.
 */
namespace Carbon.Templating.Ast
{
    public sealed class UnaryExpression : Expression
    {
        public UnaryExpression(Token opToken, Node operand)
            : base(opToken.Position, opToken.GetNodeKind())
        {
            Operator = opToken;
            Operand = operand;
        }

        public Token Operator { get; }

        public Node Operand { get; }
    }
}
