/*
 * Represents indexing into an expression, such as items[i]. It keeps the expression being indexed
 * and the index expression, each as its own subtree.
 */
namespace Carbon.Templating.Ast
{
    public sealed class ArrayAccessExpression : Expression
    {
        public ArrayAccessExpression(int position, Expression expression, Expression index) 
            : base(position, NodeKind.ArrayAccessExpression)
        {
            Expression = expression;
            Index = index;
        }

        public Expression Expression { get; }

        public Expression Index { get; }
    }
}
