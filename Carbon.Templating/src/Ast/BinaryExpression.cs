/*
 * Represents an infix operation on two expressions. The node kind comes from the operator token
 * through GetNodeKind, and the position comes from the left operand, so a + b starts where a
 * starts.
 */
namespace Carbon.Templating.Ast
{
    public sealed class BinaryExpression : Expression
    {
        public BinaryExpression(Expression left, Token operatorToken, Expression right)
            : base(left.Position, operatorToken.GetNodeKind())
        {
            Left = left;
            Right = right;
            Operator = operatorToken;
        }

        public Expression Left { get; }

        public Expression Right { get; }

        public Token Operator { get; }
    }
}
